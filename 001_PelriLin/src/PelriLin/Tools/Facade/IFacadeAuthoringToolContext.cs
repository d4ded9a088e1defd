namespace PelriLin.Tools.Facade;

/// <summary>
/// Interface that Rhino must implement to provide facade authoring tool implementations.
/// Uses the ABuildingBase method-based API for reliable facade element placement.
/// This replaces the file-based Python script execution with direct method calls that
/// properly apply metadata and regenerate panel geometry.
/// </summary>
public interface IFacadeAuthoringToolContext
{
    Task<FacadeAuthoringResult> CreateWindowPanelAsync(WindowPanelParams parameters, FacadeTarget target);
    Task<FacadeAuthoringResult> CreateSolidPanelAsync(SolidPanelParams parameters, FacadeTarget target);
    Task<FacadeAuthoringResult> CreateCurtainWallAsync(CurtainWallParams parameters, FacadeTarget target);
    Task<FacadeAuthoringResult> CreatePilastersAsync(PilasterParams parameters, FacadeTarget target);
    Task<FacadeAuthoringResult> CreateStringCourseAsync(StringCourseParams parameters, FacadeTarget target);
    Task<FacadeAuthoringResult> CreateHorizontalLouversAsync(LouverParams parameters, FacadeTarget target);
    Task<FacadeAuthoringResult> CreateVerticalLouversAsync(LouverParams parameters, FacadeTarget target);
    Task<FacadeAuthoringResult> CreateRailingMullionsAsync(RailingMullionParams parameters, FacadeTarget target);
    Task<FacadeAuthoringResult> CreateRailingPanelAsync(RailingPanelParams parameters, FacadeTarget target);
    Task<FacadeAuthoringResult> SetFacadeMaterialAsync(string component, string material, FacadeTarget target);
    Task<FacadeAuthoringResult> SetFacadeColorAsync(string component, string color, FacadeTarget target);
    Task<FacadeAuthoringResult> RemoveFacadeComponentsAsync(string component, FacadeTarget target);
    /// <summary>Generic atomic facade primitive — one surface, any category/shape, explicit frame + depth.</summary>
    Task<FacadeAuthoringResult> CreateFacadeFieldAsync(FacadeFieldSpec spec);
    /// <summary>List every facade surface of the given masterplan buildings (ids). idx is GLOBAL (the same
    /// index create_for_building's 'surfaces' filter keys on); each surface carries its world→surface
    /// matrix and opaque frame dims. divisionDistance subdivides curved surfaces into sub-facades. Empty
    /// buildingIds = every building.</summary>
    Task<List<FacadeSurfaceData>> ListFacadeSurfacesAsync(int[] buildingIds, double? divisionDistance);
}
