namespace PelriLin.Tools.Layout;

/// <summary>
/// Interface that Rhino must implement to provide layout query tool data access.
/// Complements ILayoutToolContext with read-only query methods for interior layout
/// introspection, schema discovery, and metadata-based filtering/aggregation.
/// </summary>
public interface ILayoutQueryToolContext
{
    /// <summary>
    /// Scans the current active building for unit layouts matching the given filters.
    /// The building is in GridLayout mode with UnitRegistry populated by SubdivideGrid.
    /// In interior layout mode, each unit has full metadata (RoomId, RoomType, FurnitureId, etc.)
    /// on its subpolylines in RhinoDoc.
    /// </summary>
    /// <param name="buildingId">Optional building ID filter (null = current building only).</param>
    /// <param name="level">Optional level filter (0-based).</param>
    /// <param name="unitType">Optional unit type filter (e.g., "air_conditioned", "standard", "PilotisUnit").</param>
    /// <param name="minBedrooms">Optional minimum accommodation capacity filter.</param>
    /// <param name="maxBedrooms">Optional maximum accommodation capacity filter.</param>
    /// <returns>List of matching unit layout data.</returns>
    List<UnitLayoutData> ScanUnitLayouts(
        int? buildingId = null,
        int? level = null,
        string? unitType = null,
        int? minBedrooms = null,
        int? maxBedrooms = null
    );

    /// <summary>
    /// Returns the schema of available metadata keys and possible values
    /// extracted from current building layouts.
    /// </summary>
    /// <param name="buildingId">Optional building ID (null = current building).</param>
    /// <returns>Schema metadata with available keys and their possible values.</returns>
    LayoutSchemaData GetLayoutSchema(int? buildingId = null);

    /// <summary>
    /// Computes total area grouped by a specified metadata key.
    /// Useful for finding optimization targets (e.g., total bathroom area, total kitchen area)
    /// and making internal allocation decisions.
    /// </summary>
    /// <param name="buildingId">Optional building ID (null = current building).</param>
    /// <param name="groupByKey">Metadata key to group by (e.g., "room_type", "unit_type").</param>
    /// <param name="filterRoomType">Optional room type filter.</param>
    /// <param name="filterUnitType">Optional unit type filter.</param>
    /// <returns>Dictionary mapping group value to total area in m².</returns>
    Dictionary<string, double> ComputeRoomAreasByGroup(
        int? buildingId = null,
        string groupByKey = "room_type",
        string? filterRoomType = null,
        string? filterUnitType = null
    );
}
