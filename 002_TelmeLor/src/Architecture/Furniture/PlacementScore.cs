/*
 * Holds the outcome of judging one PlacementPose: a total, a validity flag, one score part per
 * criterion and the messages for any broken constraints. It only stores values; nothing here
 * computes or adds them up.
 */
using System.Collections.Generic;

namespace TelmeLor.Architecture.Furniture
{
    public class PlacementScore
    {
        public PlacementPose Pose { get; set; }
        public double TotalScore { get; set; }
        public bool IsValid { get; set; }

        // Score line items
        public double WallAlignmentScore { get; set; }
        public double DoorClearanceScore { get; set; }
        public double CirculationScore { get; set; }
        public double CenteringScore { get; set; }
        public double WallFitScore { get; set; }
        public double SpacingScore { get; set; }
        public double PlacementPrefScore { get; set; }
        public double CommandingPositionScore { get; set; }

        /// <summary>
        /// Starts as an empty list on each new instance.
        /// </summary>
        public List<string> ConstraintViolations { get; set; } = new List<string>();
    }
}
