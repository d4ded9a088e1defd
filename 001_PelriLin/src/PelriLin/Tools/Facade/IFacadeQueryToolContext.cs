namespace PelriLin.Tools.Facade;

/// <summary>
/// Interface that Rhino must implement to provide facade query tool data access.
/// Follows the same pattern as layout tools — Rhino handles facadeParams metadata,
/// PelriLin handles JSON serialization.
/// </summary>
public interface IFacadeQueryToolContext
{
    List<FacadeElementData> ScanFacadeElements(int buildingId, Dictionary<string, string>? filters = null);
    Dictionary<string, double> ComputeAreasByGroup(int buildingId, string groupByKey, Dictionary<string, string>? filters = null);
    Dictionary<string, List<string>> GetAvailableMetadataSchema(int buildingId);
    List<FacadeGeometryInfo> GetGeometryInfo(int buildingId, Dictionary<string, string>? filters = null);
}
