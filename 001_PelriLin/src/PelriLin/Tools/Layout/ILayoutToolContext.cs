namespace PelriLin.Tools.Layout;

/// <summary>
/// Interface that Rhino must implement to provide layout tool implementations.
/// Same pattern as IBuildingToolContext — PelriLin defines the contract, DorsaroUpToRhino implements it.
/// </summary>
public interface ILayoutToolContext
{
    /// <summary>
    /// Extracts room features from a unit's subpolylines for furniture placement.
    /// Analyzes room polylines, door positions, window positions, and wet zones.
    /// </summary>
    /// <param name="buildingId">Building instance ID.</param>
    /// <param name="level">Building level (0-based).</param>
    /// <param name="unitId">Unit ID within the level's UnitRegistry.</param>
    /// <param name="roomType">Optional specific room type to extract features for.</param>
    /// <param name="roomIndex">Optional index within the subpolyline group for this room type.</param>
    RoomFeatureData ExtractRoomFeatures(
        int buildingId,
        int level,
        int unitId,
        string? roomType = null,
        int? roomIndex = null);

    /// <summary>
    /// Extracts features for all rooms in a unit — for batch layout generation.
    /// </summary>
    List<RoomFeatureData> ExtractAllRoomFeatures(
        int buildingId,
        int level,
        int unitId);

    /// <summary>
    /// Retrieves furniture candidates from the knowledge base for a given room type.
    /// Considers room type, area, and circulation requirements.
    /// </summary>
    List<FurnitureCandidateData> RetrieveFurnitureCandidates(
        string roomType,
        double roomArea);

    /// <summary>
    /// Generates geometrically feasible furniture placement poses for a room.
    /// Uses FurnitureGenerator.GenerateCandidatesFromFrontAccess with forced type.
    /// </summary>
    List<PlacementPoseData> GeneratePlacementPoses(
        int buildingId,
        int level,
        int unitId,
        string roomType,
        string[] candidateIds,
        int? roomIndex = null);

    /// <summary>
    /// Evaluates and scores candidate placements for a room.
    /// Weights: daylight/ventilation, circulation, wet zone, geometric fit, typological fit.
    /// </summary>
    List<PlacementScoreData> ScorePlacements(
        int buildingId,
        int level,
        int unitId,
        string roomType,
        string[] candidateIds,
        int? roomIndex = null);

    /// <summary>
    /// Applies the selected furniture placements to the building geometry.
    /// Places blocks, carves occupied openings, updates registry with FurnitureIds.
    /// </summary>
    FurniturePlacementResult ApplyFurniturePlacement(
        int buildingId,
        int level,
        int unitId,
        List<SelectedPlacement> placements);

    /// <summary>
    /// Clears all furniture from a room, removing blocks and restoring original geometry.
    /// </summary>
    bool ClearFurniture(
        int buildingId,
        int level,
        int unitId,
        string? roomType = null);
}
