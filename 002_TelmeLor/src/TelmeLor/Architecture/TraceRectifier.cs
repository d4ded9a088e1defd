using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace TelmeLor.Architecture
{
    /// <summary>Traced layout input: walls as segments, doors as points,
    /// rooms as labelled points.</summary>
    public class TracedLayoutInput
    {
        public List<TracedWall> Walls { get; set; } = new List<TracedWall>();
        public List<TracedDoor> Doors { get; set; } = new List<TracedDoor>();
        public List<TracedRoom> Rooms { get; set; } = new List<TracedRoom>();
        public string FacadeSide { get; set; }    // N/S/E/W
        public string EntranceSide { get; set; }  // N/S/E/W
        public string Notes { get; set; }
    }
    public class TracedWall { public double X0 { get; set; } public double Y0 { get; set; } public double X1 { get; set; } public double Y1 { get; set; } }
    public class TracedDoor { public double X { get; set; } public double Y { get; set; } }
    public class TracedRoom { public string Type { get; set; } public double X { get; set; } public double Y { get; set; } }

    /// <summary>Result of rectifying a traced sketch: the wall skeleton, snapped doors,
    /// room labels and a graded scorecard of the snapped layout.</summary>
    public class TraceRectifyResult
    {
        public List<Line> Walls = new List<Line>();            // the traced wall skeleton, untouched
        public List<Line> OpenWalls = new List<Line>();        // fusion gaps standing open (grey in sandbox)
        public List<Point3d> DoorPoints = new List<Point3d>(); // one per input door, snapped (side, edge)
        public List<int> DoorSourceIndices = new List<int>();  // parallel to DoorPoints: input door index, -1 = synthesized
        public Dictionary<Point3d, string> RoomMap = new Dictionary<Point3d, string>();
        public int DoorsDroppedOnOpenWalls;                    // doors whose wall line had a fusion gap
        public List<string> Log = new List<string>();
        public LayoutCandidate Diagnostics;                    // graded scorecard of the snapped layout
        public bool Success => Walls.Count > 0;
        public bool MirroredX;                                 // traced wings were flipped horizontally to match
    }
}
