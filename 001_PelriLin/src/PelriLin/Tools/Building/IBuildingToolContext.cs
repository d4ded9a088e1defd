using TelmeLor.Architecture;
using PelriLin.Schema;

namespace PelriLin.Tools.Building;

/// <summary>
/// Interface that Rhino must implement to provide building tool implementations.
/// PelriLin defines the interface; DorsaroUpToRhino provides the concrete implementation.
/// </summary>
public interface IBuildingToolContext
{
    /// <summary>
    /// Gets the current building instance for editing.
    /// </summary>
    ABuildingBase? GetCurrentBuilding(int buildingId);

    /// <summary>
    /// Sets the current building to a new instance (for editing existing building).
    /// </summary>
    void SetCurrentBuilding(ABuildingBase building);

    /// <summary>
    /// Gets all buildings in the current masterplan.
    /// </summary>
    IEnumerable<ABuildingBase> GetAllBuildings();

    /// <summary>
    /// Converts a Rhino NurbsCurve to a serializable SimplePolyline.
    /// </summary>
    SimplePolyline? CurveToPolyline(object curve);

    /// <summary>
    /// Converts a SimplePolyline back to a NurbsCurve.
    /// </summary>
    object? PolylineToCurve(SimplePolyline polyline);

    /// <summary>
    /// Gets selected polylines from the scene (user selection).
    /// Used by the agent to let users draw building footprints.
    /// </summary>
    IEnumerable<SimplePolyline> GetSelectedPolylines();

    /// <summary>
    /// Prompts user to select polylines from the scene.
    /// </summary>
    Task<IEnumerable<SimplePolyline>> PromptSelectPolylinesAsync(string prompt);

    /// <summary>
    /// Computes unit mix distribution across all UnitZone accessibility regions.
    /// </summary>
    Task<UnitMixResult> ComputeUnitMixAsync(
        string[] unitTypes, double[] ratios, int[]? buildingIds = null, string? placementRules = null);

    /// <summary>
    /// Applies user-approved unit type assignments to UnitZone accessibility regions,
    /// regenerates furniture layouts, and returns updated unit data.
    /// </summary>
    Task<UnitMixResult> ApplyUnitAssignmentsAsync(List<UnitAssignment> assignments);

    /// <summary>
    /// Applies parametric unit size mix with area range constraints across UnitZone regions.
    /// </summary>
    Task<UnitSizeMixResult> ApplyUnitSizeMixAsync(
        double[] minAreas, double[] maxAreas, double[] ratios,
        string[] names, int[]? buildingIds = null);

    /// <summary>
    /// Applies unit size mix WITHOUT removing base units — only changes the selected/targeted
    /// UnitZone subdivisions. Base units from TP3DLayout are preserved by default.
    /// </summary>
    Task<UnitSizeMixResult> ApplyUnitSizeMixScopedAsync(
        List<UnitSizeScope>? scopes, int[]? buildingIds = null);

    string GetBuildingContextSummary(int? buildingId = null);

    /// <summary>
    /// Extracts per-unit data from all (or a specific) building(s).
    /// Used by the agent to discover unit positions for targeted piloti modifications.
    /// </summary>
    List<UnitQueryData> GetUnitsData(int? buildingId = null, int? level = null);

    // ──────────────────────────────────────────────
    // DATA EXTRACTION (QUERY TOOLS)
    // ──────────────────────────────────────────────

    /// <summary>
    /// Extracts structured wall data from a building instance.
    /// </summary>
    List<WallQueryData> GetWallsData(int buildingId);

    /// <summary>
    /// Extracts structured door data from a building instance.
    /// </summary>
    List<DoorQueryData> GetDoorsData(int buildingId);

    /// <summary>
    /// Extracts level curve coordinate data from a building instance. Optional level filter.
    /// </summary>
    List<LevelCurveData> GetLevelCurves(int buildingId, int? level = null);

    /// <summary>
    /// Extracts facade curve coordinate data from a building instance.
    /// </summary>
    List<FacadeCurveData> GetFacadeCurves(int buildingId);

    /// <summary>
    /// Extracts development metrics from a building or the current masterplan.
    /// </summary>
    DevelopmentMetricsData GetDevelopmentMetrics(int? buildingId = null);

    /// <summary>
    /// Extracts parcel restriction data from the current urbanism context.
    /// </summary>
    List<ParcelQueryData> GetParcelsData(int? parcelId = null);

    /// <summary>
    /// Extracts urbanism element data from the current urbanism context.
    /// </summary>
    List<UrbanismElementData> GetUrbanismElements(string? elementType = null);

    /// <summary>
    /// Whether the tool context is in urban (masterplan) mode vs single-building mode.
    /// When true, GetBuildingContextSummary() includes masterplan-level aggregated metrics.
    /// </summary>
    bool IsUrbanMode { get; set; }

    /// <summary>
    /// Sets masterplan-level development targets (FAR, coverage, dwellings).
    /// In urban mode, these propagate to individual buildings via proportional allocation.
    /// </summary>
    void SetDevelopmentTargets(DevelopmentTargetData targets);

    /// <summary>
    /// Gets current development targets from the masterplan constraints.
    /// </summary>
    DevelopmentTargetData? GetDevelopmentTargets();

    // ──────────────────────────────────────────────
    // CONSTRAINT QUERY TOOLS (PHASE 1)
    // ──────────────────────────────────────────────

    /// <summary>
    /// Gets all constraint values for a building: setbacks, heights, FAR, coverage, etc.
    /// </summary>
    BuildingConstraintsData GetBuildingConstraints(int buildingId);

    /// <summary>
    /// Modifies a single parcel constraint. Triggers full mesh regeneration
    /// (setbacks → envelope → footprints → building layout) and recomputes metrics.
    /// </summary>
    ModifyParcelConstraintResult ModifyParcelConstraint(int parcelId, string constraintType, double newValue);

    /// <summary>
    /// Gets computed development metrics for masterplan or a specific building.
    /// Alias for GetDevelopmentMetrics with clearer agent semantics.
    /// </summary>
    List<MasterplanMetricsData> GetMasterplanMetrics(int? masterplanId = null);

    // ──────────────────────────────────────────────
    // ALGORITHMIC GEOMETRY MODIFICATION TOOLS
    // ──────────────────────────────────────────────

    /// <summary>
    /// Fillets (rounds) building corners with the specified radius.
    /// </summary>
    GeometryModificationResult FilletBuildingCorners(int buildingId, double radius, int[]? levels = null);

    /// <summary>
    /// Creates setback patterns across selected levels.
    /// </summary>
    GeometryModificationResult CreateSetback(int buildingId, double setbackDistance, int[] levels, string direction = "all");

    /// <summary>
    /// Adds levels to a building by duplicating an existing level or generating new ones.
    /// </summary>
    GeometryModificationResult AddLevels(int buildingId, int count, double? levelHeight = null, int? sourceLevel = null);

    /// <summary>
    /// Removes levels from the top or bottom of a building.
    /// </summary>
    GeometryModificationResult RemoveLevels(int buildingId, int count, bool fromTop = true);

    /// <summary>
    /// Offsets building outline boundary by a fixed distance.
    /// </summary>
    GeometryModificationResult OffsetBuildingOutline(int buildingId, double offset, int? level = null);

    /// <summary>
    /// Chamfers building corners with angled cuts at specified distance.
    /// </summary>
    GeometryModificationResult ChamferBuildingCorners(int buildingId, double distance, int[]? levels = null);

    /// <summary>
    /// Sets individual level heights for a building, using known-good
    /// MoveMesh + DeleteAndRegenerateMesh + ResetFacadeMesh pipeline.
    /// </summary>
    GeometryModificationResult SetLevelHeights(int buildingId, List<LevelHeightSpec> heights);
}
