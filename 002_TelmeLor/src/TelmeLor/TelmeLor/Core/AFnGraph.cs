/*
 * Builds and processes planar halfedge graphs of line networks on the XY plane. GraphFromLines
 * turns lines into a HeGraph3d and stores it in the instance. It also records each halfedge's
 * signed angle about Z, measured from the first outgoing halfedge of its start vertex, and sorts
 * outgoing halfedges by those angles. The other instance methods read that stored graph, so it
 * must first be built or passed to the constructor. The offset methods turn each halfedge into a
 * quad between the edge and a parallel line, and GetDisjointGraphs rebuilds one sub-graph per Next
 * cycle, while the static helpers peel dangling edges off a network and clean raw segments by
 * snapping, splitting and de-duplicating.
 */
using TelmeLor;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using SpatialSlur.Meshes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using SpatialSlur.Rhino;
using Rhino;

namespace TelmeLor
{
    public class AFnGraph
    {
        /// <summary>
        /// Graph the instance works on; GraphFromLines replaces it, and the offset, cycle and
        /// sub-graph methods read it.
        /// </summary>
        HeGraph3d graph;
        /// <summary>
        /// Per-halfedge angle indexed by halfedge Index. GraphFromLines fills it and passes
        /// heAngComparer to SortOutgoingHalfedges to order halfedges by it, so it only matches the
        /// graph after that call.
        /// </summary>
        double[] heAngles;

        public AFnGraph()
        {
            // Starts with an empty graph, so the offset methods have no edges until GraphFromLines
            // runs.
            graph = new HeGraph3d(4, 4);
        }
        public AFnGraph(HeGraph3d heGraph)
        {
            // Uses the given graph as it is; heAngles stays null until GraphFromLines runs on this
            // instance.
            graph = heGraph;
        }
        /// <summary>
        /// Builds one quad per halfedge between the edge and a copy shifted sideways by offset,
        /// with mitred corners so neighbouring quads meet, and joins them into one mesh. The quad
        /// corners are start, end, offset end and offset start.
        /// </summary>
        public Mesh OffsetGraph(double offset)
        {
            // The perpendicular vecA × Z points to the right of the halfedge, e.g. (1,0,0) ×
            // (0,0,1) = (0,-1,0). Negating the offset makes a positive value shift to the left,
            // here to (0, offset, 0).
            offset *= -1;
            Mesh meshes = new Mesh();
            foreach (HeGraph3d.Halfedge he in graph.Halfedges)
            {
                Polyline poly = new Polyline();

                poly.Add(he.Start.Position);
                poly.Add(he.End.Position);

                Vector3d vecA = he.End.Position - he.Start.Position;
                vecA.Unitize();

                Vector3d vecB = he.Next.End.Position - he.Next.Start.Position;
                vecB.Unitize();

                Vector3d vecC = he.Previous.End.Position - he.Previous.Start.Position;
                vecC.Unitize();

                // Dangling end: the end corner is a plain perpendicular shift, and only the start
                // corner is mitred against the previous halfedge.
                if (he.End.IsDegree1)
                {
                    Vector3d dirA = Vector3d.CrossProduct(vecA, Vector3d.ZAxis);
                    dirA.Unitize();


                    Vector3d vecDC = Vector3d.CrossProduct(vecC, Vector3d.ZAxis);
                    vecDC.Unitize();


                    // The midpoint of the two unit perpendicular tips at the start gives dirB, the
                    // bisector of this edge's normal and the previous edge's normal.
                    Point3d dirPt = (he.Start.Position + dirA + (he.Start.Position + vecDC)) * 0.5;
                    Vector3d dirB = (dirPt - he.Start.Position);
                    dirB.Unitize();

                    var ang = Vector3d.VectorAngle(dirA, dirB);

                    poly.Add(he.End.Position + dirA * (offset));
                    // Dividing by the cosine of the half-angle keeps the corner at distance offset
                    // from both edges. For a 90° corner the angle is 45° and its cosine about
                    // 0.707, so the corner sits offset × 1.414 along the bisector.
                    poly.Add(he.Start.Position + dirB * (offset / Math.Cos(ang)));


                }
                else if (he.Start.IsDegree1)
                {
                    // Dangling start: the mirror case, where the mitre is at the end, against the
                    // next halfedge.
                    Vector3d dirA = Vector3d.CrossProduct(vecA, Vector3d.ZAxis);
                    dirA.Unitize();


                    Vector3d vecDB = Vector3d.CrossProduct(vecB, Vector3d.ZAxis);
                    vecDB.Unitize();


                    Point3d dirPt = (he.End.Position + dirA + (he.End.Position + vecDB)) * 0.5;
                    Vector3d dirB = (dirPt - he.End.Position);
                    dirB.Unitize();

                    var ang = Vector3d.VectorAngle(dirA, dirB);



                    poly.Add(he.End.Position + dirB * (offset / Math.Cos(ang)));
                    poly.Add(he.Start.Position + dirA * offset);
                }
                else
                {

                    // Both ends join other edges: the end corner is mitred between this edge's and
                    // the next edge's normals, and the start corner between this edge's and the
                    // previous edge's.
                    Vector3d vecDA = Vector3d.CrossProduct(vecA, Vector3d.ZAxis);
                    vecDA.Unitize();


                    Vector3d vecDB = Vector3d.CrossProduct(vecB, Vector3d.ZAxis);
                    vecDB.Unitize();

                    Vector3d vecDC = Vector3d.CrossProduct(vecC, Vector3d.ZAxis);
                    vecDC.Unitize();



                    Point3d dirPtCR = (he.End.Position + vecDA + (he.End.Position + vecDB)) * 0.5;
                    Vector3d dirB = (dirPtCR - he.End.Position);
                    dirB.Unitize();
                    var ang1 = Vector3d.VectorAngle(vecDA, dirB);


                    Point3d dirPtEP = (he.Start.Position + vecDA + (he.Start.Position + vecDC)) * 0.5;
                    Vector3d dirC = (dirPtEP - he.Start.Position);
                    dirC.Unitize();
                    var ang2 = Vector3d.VectorAngle(vecDA, dirC);


                    poly.Add(he.End.Position + dirB * (offset / Math.Cos(ang1)));
                    poly.Add(he.Start.Position + dirC * (offset / Math.Cos(ang2)));

                }

                poly.Add(he.Start.Position);

                Mesh heplane = new Mesh();
                heplane.Vertices.AddVertices(poly);
                heplane.Faces.AddFace(0, 1, 2, 3);

                // Quads that fail Rhino's validity check are dropped instead of appended.
                if (heplane.IsValid)
                    meshes.Append(heplane);

            }

            // Weld uses a 0.01 radian angle tolerance; combining identical vertices afterwards
            // merges the corners that neighbouring quads share.
            meshes.Weld(0.01);
            meshes.Vertices.CombineIdentical(true, true);
            return meshes;
        }

        /// <summary>
        /// Variable-width version: one offset per halfedge, indexed by halfedge Index, with corners
        /// taken from GetOffsetGraphLines. It returns null when the number of offsets differs from
        /// the halfedge count.
        /// </summary>
        public Mesh OffsetGraph(List<double> offset)
        {
            if (offset.Count != graph.Halfedges.Count)
                return null;

            var lines = GetOffsetGraphLines(offset);
            Mesh meshes = new Mesh();

            foreach (HeGraph3d.Halfedge he in graph.Halfedges)
            {
                Mesh heplane = new Mesh();

                List<Point3d> ptList = new List<Point3d>();
                ptList.Add(he.Start.Position);
                ptList.Add(he.End.Position);


                // The offset line's endpoints go in reverse order (To, then From), so the quad
                // runs start, end, offset end, offset start around its boundary.
                ptList.Add(lines[he.Index].To);
                ptList.Add(lines[he.Index].From);

                heplane.Vertices.AddVertices(ptList);
                heplane.Faces.AddFace(0, 1, 2, 3);

                if (heplane.IsValid)
                    meshes.Append(heplane);
            }

            meshes.Weld(0.01);
            meshes.Vertices.CombineIdentical(true, true);
            return meshes;
        }

        //Splits the graph into sub-graphs, one per halfedge cycle
        public HeGraph3d[] GetDisjointGraphs()
        {
            // No graph or no halfedges gives an empty array.
            if (graph == null || graph.Halfedges.Count == 0)
                return new HeGraph3d[0];

            // visited is shared with TraverseCycle, so each halfedge ends up in exactly one
            // collected cycle and no cycle is rebuilt twice.
            bool[] visited = new bool[graph.Halfedges.Count];
            List<HeGraph3d> subGraphs = new List<HeGraph3d>();

            for (int i = 0; i < visited.Length; i++)
            {
                if (visited[i])
                    continue;

                List<HeGraph3d.Halfedge> collected = TraverseCycle(graph.Halfedges[i], visited);
                HeGraph3d subGraph = BuildSubgraph(collected);
                subGraphs.Add(subGraph);
            }

            return subGraphs.ToArray();
        }

        /// <summary>
        /// Follows Next from startHe, collecting and marking halfedges. It stops on return to
        /// startHe or on reaching a halfedge already marked in this or an earlier call, so chains
        /// that run into an earlier cycle still end.
        /// </summary>
        private List<HeGraph3d.Halfedge> TraverseCycle(HeGraph3d.Halfedge startHe, bool[] visited)
        {
            List<HeGraph3d.Halfedge> cycle = new List<HeGraph3d.Halfedge>();
            HeGraph3d.Halfedge curHE = startHe;

            while (true)
            {
                cycle.Add(curHE);
                visited[curHE.Index] = true;
                curHE = curHE.Next;

                if (curHE == startHe || visited[curHE.Index])
                    break;
            }

            return cycle;
        }

        /// <summary>
        /// Rebuilds the collected halfedges through GraphFromLines on a separate AFnGraph, leaving
        /// this instance's graph and angles untouched. The empty HeGraph3d created first is
        /// replaced by the result.
        /// </summary>
        private HeGraph3d BuildSubgraph(List<HeGraph3d.Halfedge> collected)
        {
            HeGraph3d subGraph = new HeGraph3d(4, 4);
            List<Line> lines = new List<Line>();

            foreach (HeGraph3d.Halfedge he in collected)
                lines.Add(he.ToLine());

            AFnGraph fnGraph = new AFnGraph(subGraph);
            subGraph = fnGraph.GraphFromLines(lines);
            return subGraph;
        }

        //உ graph build methods

        //Given a list of lnes, offset each lines by given offset value --> returns the offset lines
        public List<Line> GetOffsetGraphLines(List<double> offsets, Curve containment = null)
        {
            //planar method

            List<Line> lines = new List<Line>();

            foreach (HeGraph3d.Halfedge he in graph.Halfedges)
            {
                // Each line is shifted by -offsets[he.Index] along the right-hand perpendicular,
                // so a positive offset moves it left. A halfedge from (0,0,0) to (2,0,0) with
                // offset 1 becomes (0,1,0)-(2,1,0).
                Vector3d dir = Vector3d.CrossProduct(he.End.Position - he.Start.Position, Vector3d.ZAxis);
                dir.Unitize();
                dir *= -offsets[he.Index];

                lines.Add(new Line(he.Start.Position + dir, he.End.Position + dir));
            }



            //to fix the intersection issues
            foreach (HeGraph3d.Halfedge he in graph.Halfedges)
            {

                // At a shared start, From moves to where this line meets the previous halfedge's
                // offset line. Edges closer to parallel than |cos| 0.999 are skipped, since nearly
                // parallel lines meet far away or not at all.
                if (he.Start.GetDegree() > 1)
                {
                    // Both vectors point backwards along their halfedges, so their dot product
                    // still measures how parallel the two edges are.
                    Vector3d vecA = he.Start.Position - he.End.Position;
                    Vector3d vecB = he.Previous.Start.Position - he.Previous.End.Position;

                    vecA.Unitize();
                    vecB.Unitize();

                    double ang = Vector3d.Multiply(vecA, vecB);

                    if (Math.Abs(ang) < 0.999)
                    {
                        Point3d? pt = null;

                        Line l1 = lines[he.Index];
                        Line l2 = lines[he.Previous.Index];

                        // The list is edited in place, so a neighbour trimmed earlier in this loop
                        // is intersected in its trimmed form.
                        bool t = AFnLine.Intersection(l1, l2, out pt);

                        if (t)
                            lines[he.Index] = new Line(ClampToRegion(pt.Value, containment), lines[he.Index].To);
                    }
                }


                // Same trimming at a shared end, against the next halfedge's offset line, this
                // time replacing To.
                if (he.End.GetDegree() > 1)
                {
                    Vector3d vecA = he.End.Position - he.Start.Position;
                    Vector3d vecB = he.Next.End.Position - he.Next.Start.Position;

                    vecA.Unitize();
                    vecB.Unitize();

                    double ang = Vector3d.Multiply(vecA, vecB);

                    if (Math.Abs(ang) < 0.999)
                    {
                        Point3d? pt = null;

                        Line l1 = lines[he.Index];
                        Line l2 = lines[he.Next.Index];

                        bool t = AFnLine.Intersection(l1, l2, out pt);

                        if (t)
                            lines[he.Index] = new Line(lines[he.Index].From, ClampToRegion(pt.Value, containment));
                    }


                }


            }

            // Keep every offset endpoint inside the containment curve.
            if (containment != null)
            {
                // This pass also covers endpoints that no intersection moved.
                for (int i = 0; i < lines.Count; i++)
                    lines[i] = new Line(ClampToRegion(lines[i].From, containment), ClampToRegion(lines[i].To, containment));
            }

            return lines;
        }

        /// <summary>
        /// Moves a point that lies outside the containment curve onto the
        /// closest point of the curve, keeping the point's own Z. Points inside
        /// or on the curve, and all points when there is no curve, are returned
        /// unchanged.
        /// </summary>
        private static Point3d ClampToRegion(Point3d p, Curve containment)
        {
            if (containment == null || !p.IsValid)
                return p;

            // Uses the active document's absolute tolerance, or 0.001 when there is no active
            // document.
            double tol = RhinoDoc.ActiveDoc != null
                ? RhinoDoc.ActiveDoc.ModelAbsoluteTolerance
                : 0.001;

            // Inside, Coincident and Unset results all keep the point; only Outside moves it.
            if (containment.Contains(p, Plane.WorldXY, tol) != PointContainment.Outside)
                return p;

            // If no closest point is found, the outside point is kept as it is.
            if (!containment.ClosestPoint(p, out double t))
                return p;

            Point3d cp = containment.PointAt(t);
            return new Point3d(cp.X, cp.Y, p.Z);
        }



        //நಿ reading the graph structure

        //helpers
        public HeGraph3d GraphFromLines(List<Line> lines)
        {
            //tryparse - improved graph structure
            var tolerance = 0.01;
            var intersection = false;
            var collinear = false;



            // Replaces this instance's graph with one built from the lines at tolerance 0.01, with
            // the intersection and collinear flags both off.
            graph = HeGraphFactoryExtensions.CreateFromLineSegments(HeGraph3d.Factory, lines, tolerance, intersection, collinear);

            // For an empty or failed build the method returns null, and the field keeps that
            // result.
            if (graph == null || graph.Vertices.Count == 0)
                return null;

            // One angle slot per halfedge, indexed by halfedge Index.
            heAngles = new double[graph.Halfedges.Count()];

            foreach (HeGraph3d.Vertex V in graph.Vertices)
            {
                var outHE = V.OutgoingHalfedges;

                // The first outgoing halfedge at each vertex is the reference direction. Every
                // outgoing halfedge of the vertex, itself included, gets its signed angle about Z
                // from that reference, so each halfedge's slot is written exactly once.
                var curveA = outHE.ElementAt(0);

                //set angles for all outcurves relative to the first extracted curve
                foreach (HeGraph3d.Halfedge heCrv in outHE)
                {
                    double heAng = AMath.SignedAngle(curveA.End.Position - curveA.Start.Position, heCrv.End.Position - heCrv.Start.Position, Vector3d.ZAxis);
                    heAngles[heCrv.Index] = heAng;
                }
            }

            //comparison deligates
            graph.SortOutgoingHalfedges(heAngComparer, true);

            //ordering with cycles

            var cycles = new List<Line>();
            HeGraph3d.Halfedge curHE = graph.Halfedges.First();
            var cont = true;
            while (cont)
            {
                cycles.Add(curHE.ToLine());
                curHE = curHE.Next;
                if (curHE == graph.Halfedges.First())
                    cont = false;
            }

            return graph;
        }

        /// <summary>
        /// Peels open edges off a line network: repeatedly removes the edge of a
        /// degree-1 vertex until no vertex of degree 1 remains, returning the
        /// remaining closed network separately from the removed edges. Returns
        /// false when nothing was removed.
        /// </summary>
        public static bool TryPeelOpenEdges(HeGraph3d graph, out List<Line> closedLines, out List<Line> openLines)
        {
            // Both lists are created before any return, so callers always receive non-null lists,
            // which stay empty on a false result.
            closedLines = new List<Line>();
            openLines = new List<Line>();
            if (graph == null)
                return false;

            int vertexCount = graph.Vertices.Count;
            if (vertexCount == 0)
                return false;

            // Collect each undirected edge once, with its vertex pair and line.
            var edgeA = new List<int>();
            var edgeB = new List<int>();
            var edgeLines = new List<Line>();
            var deg = new int[vertexCount];

            foreach (HeGraph3d.Halfedge he in graph.Halfedges)
            {
                // Unused halfedges and the second halfedge of each pair are skipped, so each edge
                // is taken once.
                if (he.IsUnused || !he.IsFirstInEdge)
                    continue;

                int a = he.Start.Index;
                int b = he.End.Index;

                // Edges with a vertex index outside the vertex range are skipped and add nothing
                // to the degrees.
                if (a < 0 || a >= vertexCount || b < 0 || b >= vertexCount)
                    continue;

                edgeA.Add(a);
                edgeB.Add(b);
                edgeLines.Add(he.ToLine());
                deg[a]++;
                // A self-loop (a == b) adds 2 to its vertex's degree, so it never makes that
                // vertex dangling by itself.
                deg[b]++;
            }

            int edgeCount = edgeLines.Count;
            if (edgeCount == 0)
                return false;

            // Incident edges per vertex.
            var incidence = new List<int>[vertexCount];
            for (int e = 0; e < edgeCount; e++)
            {
                int a = edgeA[e];
                int b = edgeB[e];

                if (incidence[a] == null)
                    incidence[a] = new List<int>();
                incidence[a].Add(e);

                // A self-loop is listed only once in its vertex's incidence list.
                if (a == b)
                    continue;

                if (incidence[b] == null)
                    incidence[b] = new List<int>();
                incidence[b].Add(e);
            }

            var removed = new bool[edgeCount];
            var pending = new Stack<int>();
            // Seeds the stack with every vertex that starts at degree 1.
            for (int v = 0; v < vertexCount; v++)
                if (deg[v] == 1)
                    pending.Push(v);

            int removedCount = 0;
            while (pending.Count > 0)
            {
                int v = pending.Pop();
                // Stale entries are skipped: a vertex may drop to degree 0 after being pushed,
                // when its last edge was peeled from the other side.
                if (deg[v] != 1)
                    continue;

                // The single still-live incident edge.
                int removedEdge = -1;
                List<int> incident = incidence[v];
                if (incident != null)
                    for (int n = 0; n < incident.Count; n++)
                        if (!removed[incident[n]])
                        {
                            removedEdge = incident[n];
                            break;
                        }

                // With no live edge left, the degree is zeroed so the vertex is not handled again.
                if (removedEdge < 0)
                {
                    deg[v] = 0;
                    continue;
                }

                removed[removedEdge] = true;
                removedCount++;
                deg[edgeA[removedEdge]]--;
                deg[edgeB[removedEdge]]--;

                // Removing the edge can leave its other end dangling, which is then peeled in
                // turn. For a tail a–b–c hanging off a loop at c, a goes first, b drops to degree
                // 1 and goes next, and c drops from 3 to 2 and stays.
                int other = edgeA[removedEdge] == v ? edgeB[removedEdge] : edgeA[removedEdge];
                if (deg[other] == 1)
                    pending.Push(other);
            }

            // Nothing was dangling, so both lists stay empty.
            if (removedCount == 0)
                return false;

            // Removed edges become open lines and the rest closed lines, each in collection order.
            for (int e = 0; e < edgeCount; e++)
            {
                if (removed[e])
                    openLines.Add(edgeLines[e]);
                else
                    closedLines.Add(edgeLines[e]);
            }

            return true;
        }

        /// <summary>
        /// Builds a graph from the lines, peels its open edges off and rebuilds
        /// the graph from the closed remainder. Returns null when nothing closed
        /// remains. The peeled edges are returned through <paramref name="openWalls"/>.
        /// </summary>
        public static HeGraph3d GraphFromLinesPeeled(List<Line> cleanedLines, out List<Line> openWalls)
        {
            openWalls = new List<Line>();

            if (cleanedLines == null || cleanedLines.Count == 0)
                return null;

            // Uses a fresh AFnGraph each time, so no instance state is shared between the two
            // builds.
            var graph = new AFnGraph(new HeGraph3d(4, 4)).GraphFromLines(cleanedLines);
            if (graph == null)
                return null;

            // With nothing to peel, the first graph is returned and openWalls stays empty.
            if (!TryPeelOpenEdges(graph, out var closedLines, out var rawOpenWalls))
                return graph;

            openWalls = rawOpenWalls;

            if (closedLines.Count == 0)
                return null;

            // The closed remainder is rebuilt, so the returned graph's halfedges and angles
            // describe only the closed lines.
            return new AFnGraph(new HeGraph3d(4, 4)).GraphFromLines(closedLines);
        }

        //Constructs a graph from given polyline list.
        //Projects the polylines to XY, creates edges from their segments
        //and orders halfedges by angle relative to the first edge.
        public static HeGraph3d GetGraphFromPolylines(List<Polyline> circulation)
        {
            // Polyline is a reference type, so setting Z to 0 here also changes the caller's
            // polylines.
            foreach (Polyline polyline in circulation)
            {
                if (polyline == null) continue;
                for (int i = 0; i < polyline.Count; i++)
                {
                    var z = polyline[i];
                    polyline[i] = new Point3d(z.X, z.Y, 0);
                }
            }

            List<Line> cycles = new List<Line>();
            foreach (Polyline polyline in circulation)
            {
                if (polyline == null) continue;

                // Each pair of consecutive points becomes one line; a polyline with fewer than two
                // points adds none.
                for (int i = 0; i < polyline.Count - 1; i++)
                {
                    Point3d pt0 = polyline[i];
                    Point3d pt1 = polyline[i + 1];
                    Line line = new Line(pt0, pt1);
                    cycles.Add(line);
                }
            }

            HeGraph3d heGraph = new HeGraph3d(4, 4);
            AFnGraph graph = new AFnGraph(heGraph);
            heGraph = graph.GraphFromLines(cycles);
            return heGraph;
        }
        /// <summary>
        /// Orders halfedges by descending stored angle, so the larger angle comes first and equal
        /// angles compare as 0. heAngles must have been filled by GraphFromLines for the same
        /// graph.
        /// </summary>
        private int heAngComparer(HeGraph3d.Halfedge heID_a, HeGraph3d.Halfedge heID_b)
        {
            if (heAngles[heID_a.Index] > heAngles[heID_b.Index])
                return -1;
            else if (heAngles[heID_a.Index] < heAngles[heID_b.Index])
                return 1;

            return 0;
        }

        //Splits the polyline segments at their mutual intersections and removes duplicates
        public static List<Line> GetNonOverlappingSegments(List<Polyline> polylines, double tolerance = 1e-6)
        {
            // Consecutive points of each polyline become segments, which the Line overload then
            // processes with the same tolerance.
            List<Line> segments = new List<Line>();

            foreach (Polyline polyline in polylines)
            {
                for (int i = 0; i < polyline.Count - 1; i++)
                    segments.Add(new Line(polyline[i], polyline[i + 1]));
            }

            return GetNonOverlappingSegments(segments, tolerance);
        }

        //Snaps the segments to the tolerance grid, splits them at their mutual intersections and removes duplicates
        public static List<Line> GetNonOverlappingSegments(List<Line> allSegments, double tolerance = 1e-6)
        {
            // Snapping first makes endpoints within rounding of each other exactly equal. The
            // exact comparisons in the HashSet and in Distinct below rely on this.
            List<Line> snapped = new List<Line>(allSegments.Count);

            foreach (Line line in allSegments)
                snapped.Add(new Line(SnapToGrid(line.From, tolerance), SnapToGrid(line.To, tolerance)));

            // Split points are gathered from all snapped segments before any splitting. Each
            // segment is then cut at the points lying on it, and AFnLine removes duplicate pieces.
            HashSet<Point3d> splitPoints = GetAllIntersectionPoints(snapped, tolerance);
            List<Line> split = SplitSegmentsAtPoints(snapped, splitPoints, tolerance);
            List<Line> result = AFnLine.RemoveDuplicateSegments(split, tolerance);
            return result;
        }

        /// <summary>
        /// Rounds each coordinate to the nearest multiple of tolerance; with 0.01, x = 1.234 gives
        /// round(123.4) × 0.01 = 1.23. A zero or negative tolerance leaves the point unchanged,
        /// which also avoids dividing by zero.
        /// </summary>
        private static Point3d SnapToGrid(Point3d p, double tolerance)
        {
            if (tolerance <= 0)
                return p;

            return new Point3d(
                Math.Round(p.X / tolerance) * tolerance,
                Math.Round(p.Y / tolerance) * tolerance,
                Math.Round(p.Z / tolerance) * tolerance);
        }

        //Collects all segment endpoints and the intersection points of every pair of segments
        private static HashSet<Point3d> GetAllIntersectionPoints(List<Line> segments, double tolerance)
        {
            // Every endpoint becomes a split point, so a segment is also cut where another
            // segment's endpoint lies on it.
            HashSet<Point3d> points = new HashSet<Point3d>();

            foreach (Line line in segments)
            {
                points.Add(line.From);
                points.Add(line.To);
            }

            int count = segments.Count;
            double[] minX = new double[count];
            double[] maxX = new double[count];
            double[] minY = new double[count];
            double[] maxY = new double[count];

            // Bounding boxes in XY, widened by tolerance, let pairs that cannot meet be skipped
            // cheaply; Z is not checked here.
            for (int i = 0; i < count; i++)
            {
                Line line = segments[i];
                minX[i] = Math.Min(line.From.X, line.To.X) - tolerance;
                maxX[i] = Math.Max(line.From.X, line.To.X) + tolerance;
                minY[i] = Math.Min(line.From.Y, line.To.Y) - tolerance;
                maxY[i] = Math.Max(line.From.Y, line.To.Y) + tolerance;
            }

            for (int i = 0; i < count; i++)
            {
                // Each pair is tested once, since j starts after i.
                for (int j = i + 1; j < count; j++)
                {
                    if (minX[i] > maxX[j] || minX[j] > maxX[i] || minY[i] > maxY[j] || minY[j] > maxY[i])
                        continue;

                    Line lineA = segments[i];
                    Line lineB = segments[j];

                    double ta, tb;
                    // Finite-segment intersection within tolerance, with both parameters required
                    // to lie in [0, 1]. The point on lineA is snapped so it matches grid-snapped
                    // endpoints exactly.
                    if (Intersection.LineLine(lineA, lineB, out ta, out tb, tolerance, true))
                    {
                        if (ta >= 0 && ta <= 1 && tb >= 0 && tb <= 1)
                            points.Add(SnapToGrid(lineA.PointAt(ta), tolerance));
                    }
                }
            }

            return points;
        }

        //Splits every segment at the given points that lie on it
        private static List<Line> SplitSegmentsAtPoints(List<Line> segments, HashSet<Point3d> points, double tolerance)
        {
            // Every segment is checked against every point, using the widened XY box as a quick
            // reject before the on-line test.
            List<Line> result = new List<Line>();

            foreach (Line segment in segments)
            {
                double minX = Math.Min(segment.From.X, segment.To.X) - tolerance;
                double maxX = Math.Max(segment.From.X, segment.To.X) + tolerance;
                double minY = Math.Min(segment.From.Y, segment.To.Y) - tolerance;
                double maxY = Math.Max(segment.From.Y, segment.To.Y) + tolerance;

                List<Point3d> onSegment = new List<Point3d>();
                foreach (Point3d pt in points)
                {
                    if (pt.X < minX || pt.X > maxX || pt.Y < minY || pt.Y > maxY)
                        continue;

                    if (AFnLine.IsPointInLine(segment, pt, tolerance))
                        onSegment.Add(pt);
                }

                // The segment's own endpoints are added so the pieces cover the whole segment.
                onSegment.Add(segment.From);
                onSegment.Add(segment.To);

                // Distinct removes exact duplicates, and ordering by ClosestParameter puts the
                // points in order from From to To.
                onSegment = onSegment.Distinct().OrderBy(p => segment.ClosestParameter(p)).ToList();

                for (int i = 0; i < onSegment.Count - 1; i++)
                {
                    Point3d start = onSegment[i];
                    Point3d end = onSegment[i + 1];

                    // Consecutive points equal within tolerance in each coordinate produce no
                    // piece.
                    if (!start.EpsilonEquals(end, tolerance))
                        result.Add(new Line(start, end));
                }
            }

            return result;
        }
    }
}
