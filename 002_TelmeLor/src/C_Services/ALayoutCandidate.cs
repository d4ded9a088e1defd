using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace TelmeLor.Architecture
{
    /// <summary>
    /// One partitioned cell in the zone: a room outline tagged with its room type.
    /// </summary>
    public class ARoomCell
    {
        public string RoomType { get; set; }
        public Polyline Boundary { get; set; }
        public int RoomId { get; set; } = -1;
        public double Area { get; set; }
    }

    /// <summary>
    /// A group of cells that serve ONE spatial function (a room made of
    /// partition blocks). Area is the sum of its cells' areas.
    /// </summary>
    public class RoomGroup
    {
        public string RoomType { get; set; }
        public List<ARoomCell> Cells { get; set; } = new List<ARoomCell>();

        public double Area => Cells.Sum(c => c.Area);
    }

    /// <summary>
    /// Output of rule-based room partitioning: room-tagged cells, door points and room separation lines.
    /// </summary>
    public class LayoutCandidate
    {
        /// <summary>Which generator/strategy produced this candidate.</summary>
        public string StrategyName { get; set; }

        /// <summary>Composite score from layout rules (higher is better).</summary>
        public double Score { get; set; }

        public List<ARoomCell> Rooms { get; set; } = new List<ARoomCell>();
        public List<Point3d> DoorPoints { get; set; } = new List<Point3d>();
        public List<Line> RoomSeparationLines { get; set; } = new List<Line>();
        public List<string> Violations { get; set; } = new List<string>();

        public bool IsValid => Violations == null || Violations.Count == 0;

        /// <summary>
        /// Merge cells that share a RoomId into RoomGroups for functional size/geometry checks.
        /// Cells without RoomId (-1) are treated as their own single-cell group.
        /// </summary>
        public List<RoomGroup> GroupRooms()
        {
            var groups = new List<RoomGroup>();
            var byId = new Dictionary<int, RoomGroup>();
            foreach (var c in Rooms)
            {
                if (c == null) continue;
                if (c.RoomId < 0)
                {
                    groups.Add(new RoomGroup { RoomType = c.RoomType, Cells = new List<ARoomCell> { c } });
                    continue;
                }
                if (!byId.TryGetValue(c.RoomId, out var g))
                {
                    g = new RoomGroup { RoomType = c.RoomType };
                    byId[c.RoomId] = g;
                    groups.Add(g);
                }
                g.Cells.Add(c);
            }
            return groups;
        }

    }
}
