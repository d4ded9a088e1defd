using Rhino.Geometry;
using System.Collections.Generic;

namespace TelmeLor
{
    /// <summary>One geometric problem found while scanning a road drawing.</summary>
    public class ARoadGraphIssue
    {
        public ERoadGraphIssue Kind;

        /// <summary>The stroke this issue belongs to (-1 if none).</summary>
        public int StrokeIndex = -1;
        /// <summary>The other stroke involved, for issues between two strokes (-1 otherwise).</summary>
        public int OtherIndex = -1;

        public Point3d Location = Point3d.Unset;
        public double Distance;

        /// <summary>False for warnings (informational), true for actual problems.</summary>
        public bool IsError = true;

        public string Message = "";
    }

    public class ARoadGraphOptions
    {
        /// <summary>How close an endpoint has to be before it counts as a junction at all.</summary>
        public double SnapTolerance = 3.0;

        /// <summary>Distance beyond which an endpoint counts as a dead end rather than a near-miss.</summary>
        public double DeadEndLimit = 8.0;

        public double GraphTolerance = 0.01;

        /// <summary>Minimum stroke length.</summary>
        public double MinStrokeLength = 0.5;
    }

    /// <summary>What cleaning decided about one stroke.</summary>
    public class ARoadStrokeEdit
    {
        /// <summary>Index into the original `strokes` array this describes.</summary>
        public int SourceIndex;

        /// <summary>True if the whole stroke was dropped.</summary>
        public bool Deleted;

        /// <summary>The cleaned replacement geometry when not Deleted.</summary>
        public Polyline Cleaned;

        public double TrimStart;
        public double TrimEnd;
        public bool Closed;

        public bool StartMoved { get { return NewStart != Point3d.Unset; } }
        public bool EndMoved { get { return NewEnd != Point3d.Unset; } }
        public bool Trimmed { get { return TrimStart > 1e-6 || TrimEnd > 1e-6; } }

        public Point3d NewStart = Point3d.Unset;
        public Point3d NewEnd = Point3d.Unset;
    }

    public class ARoadGraphResult
    {
        /// <summary>One entry per input stroke.</summary>
        public List<ARoadStrokeEdit> Edits = new List<ARoadStrokeEdit>();

        /// <summary>Just the non-deleted cleaned polylines.</summary>
        public List<Polyline> Cleaned = new List<Polyline>();

        public List<Polyline> Blocks = new List<Polyline>();

        public List<ARoadGraphIssue> Issues = new List<ARoadGraphIssue>();

        public bool HasBlocks { get { return Blocks != null && Blocks.Count > 0; } }

        /// <summary>Indices (into the ORIGINAL strokes array) involved in any issue at all.</summary>
        public List<int> ProblemStrokes()
        {
            var seen = new List<int>();
            foreach (var issue in Issues)
                if (issue.StrokeIndex >= 0 && !seen.Contains(issue.StrokeIndex))
                    seen.Add(issue.StrokeIndex);
            return seen;
        }
    }
}
