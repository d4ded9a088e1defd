/*
 * Holds one candidate pose for a furniture block: where it sits, how it is turned, and the
 * outlines it occupies.
 */
using Rhino.Geometry;

namespace TelmeLor.Architecture.Furniture
{
    public class PlacementPose
    {
        public string CandidateId { get; set; }
        public int PoseIndex { get; set; }
        public Point3d Position { get; set; }
        public double RotationDegrees { get; set; }
        public Transform Transform { get; set; }
        public Polyline Footprint { get; set; }
        public Polyline ClearanceZone { get; set; }
        /// <summary>
        /// -1 means no wall is assigned.
        /// </summary>
        public int WallIndex { get; set; } = -1;
    }
}
