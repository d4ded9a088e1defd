/*
 * Turns a brief into a bubble graph, with one node for each room instance and an edge for each
 * adjacency request. Each room requirement is expanded into Count nodes that copy its limits and
 * take the midpoint of its area range as their target. Adjacency requests are then resolved by
 * room type, using the first node created for each type. A final class bundles a boundary with
 * orientation, entrance and segment data for partitioning.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace TelmeLor.Architecture
{
    /// <summary>One room requirement as a graph node (Target = (Min+Max)/2).</summary>
    public class ALayoutNode
    {
        public string RoomType;
        /// <summary>
        /// Set to the midpoint of MinArea and MaxArea, so a 10–14 range gives 12.
        /// </summary>
        public double TargetArea;
        public double MinArea;
        public double MaxArea;
        public double MinAspectRatio;
        public bool RequiresFacade;
        public bool RequiresDaylight;
        /// <summary>
        /// Zero-based position of this node among the Count copies made from one requirement.
        /// </summary>
        public int InstanceIndex;
    }

    /// <summary>Pairwise functional edge between two room nodes.</summary>
    public class ALayoutEdge
    {
        /// <summary>
        /// A and B are indices into the graph's Nodes list.
        /// </summary>
        public int A;
        public int B;
        public EAdjacencyKind Kind;
    }

    /// <summary>Functional / bubble graph of rooms and their adjacency requirements.</summary>
    public class ALayoutGraph
    {
        public List<ALayoutNode> Nodes = new List<ALayoutNode>();
        public List<ALayoutEdge> Edges = new List<ALayoutEdge>();

        /// <summary>Build a graph from brief rooms and adjacency requirements.</summary>
        public static ALayoutGraph FromBrief(AUnitBrief brief)
        {
            var g = new ALayoutGraph();
            if (brief == null) return g;

            // Keyed with the default case-sensitive string comparer, so an adjacency must spell a
            // room type exactly as the room list does.
            var firstIndexByType = new Dictionary<string, List<int>>();
            foreach (var r in brief.Rooms)
            {
                if (r == null || string.IsNullOrWhiteSpace(r.RoomType)) continue;
                // A Count of zero or less still yields one node, so every named room appears in
                // the graph.
                int count = r.Count < 1 ? 1 : r.Count;
                for (int i = 0; i < count; i++)
                {
                    // An aspect ratio of zero or less falls back to 0.4.
                    var node = new ALayoutNode
                    {
                        RoomType = r.RoomType,
                        MinArea = r.MinArea,
                        MaxArea = r.MaxArea,
                        TargetArea = (r.MinArea + r.MaxArea) * 0.5,
                        MinAspectRatio = r.MinAspectRatio <= 0 ? 0.4 : r.MinAspectRatio,
                        RequiresFacade = r.RequiresFacade,
                        RequiresDaylight = r.RequiresDaylight,
                        InstanceIndex = i
                    };
                    // The index is taken before Add, so it equals the new node's position.
                    int idx = g.Nodes.Count;
                    g.Nodes.Add(node);
                    if (!firstIndexByType.ContainsKey(r.RoomType))
                        firstIndexByType[r.RoomType] = new List<int>();
                    firstIndexByType[r.RoomType].Add(idx);
                }
            }

            if (brief.Adjacencies != null)
            {
                foreach (var adj in brief.Adjacencies)
                {
                    if (adj == null) continue;
                    // An adjacency naming a type that produced no nodes is dropped without notice.
                    if (!firstIndexByType.ContainsKey(adj.RoomA) ||
                        !firstIndexByType.ContainsKey(adj.RoomB))
                        continue;
                    // Edges join only the first instance of each type. With two bedrooms, a
                    // bedroom–bath request links only the bedroom with InstanceIndex 0. Repeated
                    // requests add duplicate edges.
                    g.Edges.Add(new ALayoutEdge
                    {
                        A = firstIndexByType[adj.RoomA][0],
                        B = firstIndexByType[adj.RoomB][0],
                        Kind = adj.Kind
                    });
                }
            }

            return g;
        }

        /// <summary>
        /// Order-insensitive. True for any edge between i and j whose kind is not MustNotTouch.
        /// </summary>
        public bool AreAdjacentRequired(int i, int j)
        {
            foreach (var e in Edges)
            {
                if (e.Kind == EAdjacencyKind.MustNotTouch) continue;
                if ((e.A == i && e.B == j) || (e.A == j && e.B == i)) return true;
            }
            return false;
        }

        public double TotalTargetArea()
        {
            double t = 0;
            // Each node counts at least 0.1, so zero or negative targets still add a little.
            // Targets 12 and 0 sum to 12.1.
            foreach (var n in Nodes) t += Math.Max(0.1, n.TargetArea);
            return t;
        }
    }

    /// <summary>Context-driven spatial partition inputs.</summary>
    public class PartitionInput
    {
        public Polyline Boundary;
        /// <summary>
        /// Unset acts as the default for axis, entrance point and entrance segment, meaning none
        /// was supplied.
        /// </summary>
        public Vector3d PrimaryAxis = Vector3d.Unset;
        public Point3d EntrancePoint = Point3d.Unset;
        public List<Line> FacadeSegments = new List<Line>();
        public List<Line> CirculationSegments = new List<Line>();
        public Line EntranceSegment = Line.Unset;
        public bool AllowJitter = true;
    }
}
