/*
 * Plain data carriers for the furniture-fitting stage: a candidate item with its bounding box,
 * clearances and affordances, a pose giving position and rotation, and a score that wraps a pose
 * with its validity, violations and per-criterion breakdown.
 */
namespace PelriLin.Tools.Layout;

/// <summary>
/// A candidate furniture item.
/// </summary>
public class FurnitureCandidateData
{
    public string Id { get; set; } = null!;
    public string RoomType { get; set; } = null!;
    public string PlacementType { get; set; } = null!;
    public string SizeCategory { get; set; } = null!;
    public double BboxX { get; set; }
    public double BboxY { get; set; }
    public double BboxZ { get; set; }
    public double ClearanceFront { get; set; }
    public double ClearanceBack { get; set; }
    public double ClearanceLeft { get; set; }
    public double ClearanceRight { get; set; }
    /// <summary>
    /// The values are untyped objects, so consumers must check the runtime type before using one.
    /// </summary>
    public Dictionary<string, object> Affordances { get; set; } = new();
}

/// <summary>
/// A generated placement pose: position + rotation for a furniture item.
/// </summary>
public class PlacementPoseData
{
    public string CandidateId { get; set; } = null!;
    /// <summary>
    /// The value a caller later returns as pose_index when applying a placement.
    /// </summary>
    public int PoseIndex { get; set; }
    public double[] Position { get; set; } = null!;
    public double RotationDegrees { get; set; }
    /// <summary>
    /// Both default to -1 when not set. GeneratePosesTool reports the RoomIndex of the first pose
    /// as the room used.
    /// </summary>
    public int RoomIndex { get; set; } = -1;
    public int WallIndex { get; set; } = -1;
}

/// <summary>
/// Score result for a placement pose.
/// </summary>
public class PlacementScoreData
{
    public PlacementPoseData Pose { get; set; } = null!;
    public double TotalScore { get; set; }
    /// <summary>
    /// Kept separate from TotalScore, so a pose can score well and still be invalid;
    /// ConstraintViolations lists the reasons.
    /// </summary>
    public bool IsValid { get; set; }
    public List<string> ConstraintViolations { get; set; } = new();
    public Dictionary<string, double> ScoreBreakdown { get; set; } = new();
}
