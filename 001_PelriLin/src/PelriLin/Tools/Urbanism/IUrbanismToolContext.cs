namespace PelriLin.Tools.Urbanism;

/// <summary>
/// Interface that Rhino must implement to provide urbanism tool implementations.
/// Covers multi-building outline/shape operations, masterplan-level metrics/query
/// tools, parcel constraints and parcel/masterplan regeneration.
/// </summary>
public interface IUrbanismToolContext
{
    // ──────────────────────────────────────────────
    // MULTI-BUILDING GEOMETRY (add/remove levels, setbacks, overhangs)
    // ──────────────────────────────────────────────

    string GetUrbanBuildingContextSummary();
    List<UrbanBuildingInfo> GetUrbanBuildingsData(int? parcelId = null);

    UrbanGeometryResult AddRemoveLevels(
        string scope, int[]? parcelIds, int[]? buildingIds, int levelDelta, double? levelHeight);

    UrbanGeometryResult CreateSetbacks(
        string scope, int[]? parcelIds, int[]? buildingIds, double setbackDistance, int[] levels);

    UrbanGeometryResult CreateOverhangs(
        string scope, int[]? parcelIds, int[]? buildingIds, double overhangDistance, int[] levels);

    // ──────────────────────────────────────────────
    // EXTEND / SHORTEN SHAPE (Grasshopper-style polyline offsetting)
    // ──────────────────────────────────────────────

    UrbanGeometryResult ExtendShortenGraph(
        string scope, int[]? parcelIds, int[]? buildingIds,
        double amountMeters, int[] levels, string pattern, string? direction = null);

    // ──────────────────────────────────────────────
    // URBAN METRICS TOOLS
    // ──────────────────────────────────────────────

    UrbanMetricsData GetUrbanMetrics();
    List<ParcelMetricsData> GetPerParcelMetrics();
    void SetUrbanTargets(UrbanTargetsData targets);
    UrbanTargetsData? GetUrbanTargets();
    UrbanTargetGapData? EvaluateTargetGap();

    // ──────────────────────────────────────────────
    // PARCEL CONSTRAINT & MODIFICATION
    // ──────────────────────────────────────────────

    List<ParcelConstraintsData> GetParcelConstraints(int? parcelId = null);

    bool ModifyParcelConstraint(int parcelId, string field, double value);

    // ──────────────────────────────────────────────
    // INDEPENDENT PARCEL REGENERATION
    // ──────────────────────────────────────────────

    MasterplanRegenerationResult RegenerateMasterplan(MasterplanParametersData? parameters = null);
    MasterplanRegenerationResult RegenerateParcel(int parcelId, ParcelParameterOverrides? overrides = null);
}
