/*
 * Builds per-storey floor geometry for the building graph from matched spine segments
 * (circulationGraph) and offset segments (offsets). These outputs are flat plate meshes,
 * optionally extruded, plus their closed boundary loops. Plate loops come from BuildFlatLevelMesh,
 * then ExtractClosedBoundaryLoops (cleaned by StripRetracedSpurs), then LoopsBoundPlate
 * validation; any failing storey voids the whole result. GetClosedLevelFootprints merges each
 * storey's loops with the lifted loops of the storey below and appends a lifted top footprint.
 * Central-core buildings get no exact loops, and GetLevelMeshes traces a halfedge loop over
 * hegraph for them; GetSectionIsoPolylineBetweenLines sections the wrapper mesh horizontally and
 * walks the section between two lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.Collections;
using Rhino;
using Rhino.Geometry.Intersect;
using SpatialSlur.Meshes;


namespace TelmeLor.Architecture
{
    public partial class ABuildingGraph : ABuildingBase
    {
        // 两级偏移线中点之间若 |高度差| 太大，直接连线会切穿建筑体；改为沿「原偏移线组 lineA」与「下一级 lineB」
        // 的共同等值线上取一条最短可同向多段折线（切片断线再按参数顺序首尾相接）。

        Polyline GetSectionIsoPolylineBetweenLines(Line lineA, Line lineB)
        {
            // Returns null whenever a step fails: no wrapper mesh, no Brep conversion, no section
            // curve, or no crossing with either line, so callers must handle null.
            if (wrapper == null)
                return null;

            // The wrapper mesh is converted to a Brep so that Intersection.BrepPlane can section
            // it.
            var brepWrapper = Brep.CreateFromMesh(wrapper, false);
            if (brepWrapper == null)
                return null;

            double tol = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            var origin = lineA.From;
            // The plane passes through lineA.From with a Z normal, so it is the horizontal plane
            // at that point's height and the section lies at that height.
            var srfXZ = new Plane(origin, Vector3d.ZAxis);

            if (!Intersection.BrepPlane(brepWrapper, srfXZ, tol, out Curve[] sectionCurves, out _) ||
                sectionCurves == null || sectionCurves.Length == 0)
                return null;

            // Only the first section curve is used; if the plane cuts several separate loops, the
            // others are ignored and both lines must cross this one.
            var crvIsoLevel = sectionCurves[0];

            // 第一条参考线
            var cciA = Intersection.CurveCurve(crvIsoLevel, lineA.ToNurbsCurve(), tol, tol);
            if (cciA == null || cciA.Count == 0)
                return null;

            IntersectionEvent evtA = null;
            double dMinA = double.MaxValue;
            // When lineA crosses the section several times, the crossing nearest lineA.From is
            // kept; PointA and ParameterA belong to the section curve, so t1 is a parameter on
            // crvIsoLevel.
            foreach (IntersectionEvent evt in cciA)
            {
                double d = evt.PointA.DistanceTo(lineA.From);
                if (d < dMinA)
                {
                    dMinA = d;
                    evtA = evt;
                }
            }
            if (evtA == null)
                return null;

            var ptStartOnLine = evtA.PointA;
            double t1 = evtA.ParameterA;

            // 第二条参考线
            var cciB = Intersection.CurveCurve(crvIsoLevel, lineB.ToNurbsCurve(), tol, tol);
            if (cciB == null || cciB.Count == 0)
                return null;

            IntersectionEvent evtB = null;
            double dMinB = double.MaxValue;
            // Same selection for lineB, measured from lineB.From, giving t2 on the same section
            // curve.
            foreach (IntersectionEvent evt in cciB)
            {
                double d = evt.PointA.DistanceTo(lineB.From);
                if (d < dMinB)
                {
                    dMinB = d;
                    evtB = evt;
                }
            }
            if (evtB == null)
                return null;

            var ptEndOnLine = evtB.PointA;
            double t2 = evtB.ParameterA;

            // 比较正反两个方向的参数跨度，取较短的一侧
            var dom = crvIsoLevel.Domain;
            double L = dom.Length;

            double e1 = t1 - dom.Min;
            double e2 = t2 - dom.Min;

            // Spans are measured from dom.Min so the curve is treated as cyclic; with domain
            // [0,10], t1=8 and t2=2, e1=8 and e2=2, the forward span is 10-8+2=4 and the backward
            // span is 6, so the forward way, wrapping through 10/0, is chosen. Spans are compared
            // in parameter, not in length.
            double dTimeFwd = (e2 >= e1) ? (e2 - e1) : (L - e1 + e2);
            double dTimeBwd = L - dTimeFwd;
            // A tie goes to the forward direction.
            bool useForward = (dTimeFwd <= dTimeBwd);

            // 收集两交点之间的不连续参数。若中间无不连续点，退化为 [交线A, 交线B] 两点线。
            var discPoints = new List<Tuple<double, Point3d>>();
            // Walks C1 discontinuities from startParam towards endParam until GetNextDiscontinuity
            // reports none; only strictly interior parameters are kept, so the two crossing points
            // never reappear as corners.
            Action<double, double> collectInterior = (startParam, endParam) =>
            {
                double tCur = startParam;
                while (crvIsoLevel.GetNextDiscontinuity(
                           Continuity.C1_continuous,
                           tCur,
                           endParam,
                           out double tNext))
                {
                    if (tNext > startParam && tNext < endParam)
                    {
                        discPoints.Add(Tuple.Create(tNext, crvIsoLevel.PointAt(tNext)));
                    }
                    tCur = tNext;
                }
            };

            if (useForward)
            {
                if (t1 <= t2)
                {
                    collectInterior(t1, t2);
                }
                else
                {
                    // Forward with t1 > t2 means the path wraps past dom.Max, so the range is
                    // split into two ascending pieces.
                    collectInterior(t1, dom.Max);
                    collectInterior(dom.Min, t2);
                }
            }
            else
            {
                // 反向走 => 在由 t2 到 t1 的前向定义域方向上枚举不连续参数后再倒序，且插入的参数已排除两端端点。
                if (t2 <= t1)
                {
                    collectInterior(t2, t1);
                }
                else
                {
                    collectInterior(t2, dom.Max);
                    collectInterior(dom.Min, t1);
                }
                // The reversal makes the list descending, but the sort below in shifted
                // coordinates decides the final order either way.
                discPoints.Reverse();
            }

            // 为了保证首尾相接，把折点按参数顺序排好
            var pointsInOrder = new List<Point3d>();

            if (useForward)
            {
                // cyclic 排序：把跨越 Min/Max 的参数“拉伸”成连续，然后按连续参数升序
                var discCyclic = new List<Tuple<double, Point3d>>();
                foreach (var dp in discPoints)
                {
                    double pt = dp.Item1;
                    // Corners collected after the wrap (below t1) are shifted up by L so they sort
                    // after those between t1 and dom.Max; with t1=8 and L=10, a corner at 1
                    // becomes 11 and follows one at 9.
                    double pCyc = (pt < t1) ? pt + L : pt;
                    discCyclic.Add(Tuple.Create(pCyc, dp.Item2));
                }
                discCyclic.Sort((a, b) => a.Item1.CompareTo(b.Item1));

                foreach (var t in discCyclic)
                    pointsInOrder.Add(t.Item2);
            }
            else
            {
                // 反向：用 cyclic 的负方向排序，使得整体始终沿反向走且能首尾相接
                var discCyclicNeg = new List<Tuple<double, Point3d>>();
                foreach (var dp in discPoints)
                {
                    double pt = dp.Item1;
                    // For the backward walk, parameters above t1 are shifted down by L and sorted
                    // descending; with t1=2, t2=8, L=10, corners at 1 and 9 become 1 and -1,
                    // giving the order 1 then 9, from t1 down through the wrap to t2.
                    double pCyc = (pt > t1) ? pt - L : pt;
                    discCyclicNeg.Add(Tuple.Create(pCyc, dp.Item2));
                }
                discCyclicNeg.Sort((a, b) => b.Item1.CompareTo(a.Item1));

                foreach (var t in discCyclicNeg)
                    pointsInOrder.Add(t.Item2);
            }

            // The result is the lineA crossing, the ordered corners, then the lineB crossing; with
            // no corners it is a two-point polyline.
            var finalPts = new List<Point3d>();
            finalPts.Add(ptStartOnLine);
            finalPts.AddRange(pointsInOrder);
            finalPts.Add(ptEndOnLine);

            return new Polyline(finalPts);
        }
        /// <summary>
        /// Builds one storey's plate as quads, each spanned by spine segment k and offset segment
        /// k; offsets[level] and circulationGraph[level] must both exist and match one to one by
        /// index, otherwise null is returned.
        /// </summary>
        Mesh BuildFlatLevelMesh(int level)
        {
            // 只有偏移段与骨架段一一对应时才可构造
            if (offsets[level].Count != circulationGraph[level].Count)
                return null;

            var topoMesh = new Mesh();

            for (int k = 0; k < offsets[level].Count; k++)
            {
                // 本层骨架段与其对应的偏移段围成一个四边形
                Point3d p0 = circulationGraph[level][k].From;
                Point3d p1 = circulationGraph[level][k].To;

                Point3d p2 = offsets[level][k].To;
                Point3d p3 = offsets[level][k].From;

                var quadMesh = new Mesh();
                quadMesh.Vertices.AddVertices(new Point3d[] { p0, p1, p2, p3 });

                // n is the normal at corner p0 from edges p1-p0 and p3-p0; when its Z is negative
                // the face winding is reversed, so each quad's winding gives a non-negative Z
                // normal at that corner.
                Vector3d n = Vector3d.CrossProduct(p1 - p0, p3 - p0);
                if (n.Z >= 0)
                    quadMesh.Faces.AddFace(0, 1, 2, 3);
                else
                    quadMesh.Faces.AddFace(0, 3, 2, 1);

                // Invalid quads are skipped rather than failing the storey; if all are skipped the
                // mesh comes back with no faces, which TryGetExactPlateLoopsPerLevel rejects.
                if (quadMesh.IsValid)
                    topoMesh.Append(quadMesh);
            }

            // Adjacent quads repeat shared spine and offset endpoints; merging identical vertices
            // joins them into one connected mesh, so GetNakedEdges later yields the plate's
            // outline instead of every quad edge.
            topoMesh.Vertices.CombineIdentical(true, true);
            topoMesh.Weld(RhinoMath.ToRadians(1.0));
            topoMesh.Normals.ComputeNormals();
            topoMesh.UnifyNormals();

            return topoMesh;
        }
        /// <summary>
        /// 每层的闭合足迹：本层板边界与下一层板边界（抬升到本层高度）相交者做布尔并，
        /// 最底层直接取本层边界，最后再把最高一层边界抬升一个层高作为顶层足迹。
        /// </summary>
        public List<System.Collections.Generic.List<Curve>> GetClosedLevelFootprints()
        {
            // Returns null when exact loops cannot be built, which covers every central_core
            // building and any storey failing validation.
            var exactLoopsPerLevel = this.TryGetExactPlateLoopsPerLevel();
            if (exactLoopsPerLevel == null || exactLoopsPerLevel.Count == 0)
                return null;

            // Falls back to 0.001 when there is no active document.
            double tolerance = RhinoDoc.ActiveDoc != null ? RhinoDoc.ActiveDoc.ModelAbsoluteTolerance : 0.001;
            List<List<Curve>> result = new List<List<Curve>>();

            for (int level = 0; level < exactLoopsPerLevel.Count; level++)
            {
                // The ground storey has no storey below, so its loops are only copied and oriented
                // counterclockwise.
                if (level == 0)
                {
                    var groundFootprints = new List<Curve>();
                    foreach (var curve in exactLoopsPerLevel[0])
                        groundFootprints.Add(OrientCcw(curve.DuplicateCurve()));
                    result.Add(groundFootprints);
                    continue;
                }

                List<Curve> currentLoops = exactLoopsPerLevel[level];
                // Lower loops are duplicated and moved up by the height step between the two
                // storeys; with levels 3 and 6 they rise by 3.
                Transform liftLower = Transform.Translation(0.0, 0.0, levels[level] - levels[level - 1]);
                List<Curve> lowerLoops = new List<Curve>();
                foreach (var curve in exactLoopsPerLevel[level - 1])
                {
                    Curve liftedLower = curve.DuplicateCurve();
                    liftedLower.Transform(liftLower);
                    lowerLoops.Add(liftedLower);
                }

                List<Curve> levelFootprints = new List<Curve>();
                HashSet<int> usedLowerIndices = new HashSet<int>();

                foreach (var currentLoop in currentLoops)
                {
                    List<Curve> part = new List<Curve>();
                    part.Add(currentLoop);

                    // Every lifted lower loop that crosses or touches the current loop joins its
                    // union group; one lower loop can join several current loops' groups and then
                    // appears in each union.
                    for (int i = 0; i < lowerLoops.Count; i++)
                    {
                        var intersections = Rhino.Geometry.Intersect.Intersection.CurveCurve(currentLoop, lowerLoops[i], tolerance, tolerance);
                        if (intersections == null || intersections.Count == 0)
                            continue;

                        part.Add(lowerLoops[i]);
                        usedLowerIndices.Add(i);
                    }

                    if (part.Count == 1)
                    {
                        levelFootprints.Add(OrientCcw(currentLoop.DuplicateCurve()));
                        continue;
                    }

                    // If the union fails, the current loop is kept alone; the lower loops it
                    // crossed stay marked used and are not added separately.
                    Curve[] unionCurves = Curve.CreateBooleanUnion(part, tolerance);
                    if (unionCurves == null || unionCurves.Length == 0)
                    {
                        levelFootprints.Add(OrientCcw(currentLoop.DuplicateCurve()));
                        continue;
                    }

                    foreach (var unionCurve in unionCurves)
                    {
                        if (unionCurve == null || !unionCurve.IsValid)
                            continue;
                        levelFootprints.Add(OrientCcw(unionCurve));
                    }
                }

                // Lower loops that crossed no current loop are added as their own footprints, so
                // this storey's list also carries lower outlines that are disjoint from or nested
                // inside the current ones.
                for (int i = 0; i < lowerLoops.Count; i++)
                {
                    if (!usedLowerIndices.Contains(i))
                        levelFootprints.Add(OrientCcw(lowerLoops[i]));
                }

                result.Add(levelFootprints);
            }

            // At this point there is one list per plate storey; the top footprint is the last
            // storey's loops raised by the last height step, giving levels.Count lists in all
            // (levels [0,3,6] give two plate lists plus a top list raised by 3).
            var topLevelLoops = exactLoopsPerLevel[exactLoopsPerLevel.Count - 1];
            // levels has at least 2 entries here, because TryGetExactPlateLoopsPerLevel returns
            // null otherwise.
            double heightStep = levels[levels.Count - 1] - levels[levels.Count - 2];
            Transform moveUp = Transform.Translation(0.0, 0.0, heightStep);
            var topFootprints = new List<Curve>();

            foreach (var curve in topLevelLoops)
            {
                Curve liftedCurve = curve.DuplicateCurve();
                liftedCurve.Transform(moveUp);
                topFootprints.Add(OrientCcw(liftedCurve));
            }

            result.Add(topFootprints);
            return result;
        }
        private List<System.Collections.Generic.List<Curve>> TryGetExactPlateLoopsPerLevel()
        {
            if (buildingType == EBuildingType.central_core)
                return null;
            if (offsets == null || circulationGraph == null || levels == null || levels.Count < 2)
                return null;

            double tolerance = RhinoDoc.ActiveDoc != null ? RhinoDoc.ActiveDoc.ModelAbsoluteTolerance : 0.001;
            List<List<Curve>> result = new List<List<Curve>>();

            // Produces one loop list per storey, levels.Count-1 in all, all or nothing: a storey
            // that is missing, has no valid faced mesh, yields no loops, or fails LoopsBoundPlate
            // makes the whole result null.
            for (int level = 0; level < levels.Count - 1; level++)
            {
                if (level >= offsets.Count || level >= circulationGraph.Count)
                    return null;

                Mesh flatMesh = this.BuildFlatLevelMesh(level);
                if (flatMesh == null || !flatMesh.IsValid || flatMesh.Faces.Count == 0)
                    return null;

                List<Curve> loops = ExtractClosedBoundaryLoops(flatMesh, tolerance);
                if (loops == null || loops.Count == 0)
                    return null;
                if (!LoopsBoundPlate(loops, flatMesh, circulationGraph[level], tolerance))
                    return null;

                result.Add(loops);
            }

            return result.Count > 0 ? result : null;
        }

        private static Curve OrientCcw(Curve curve)
        {
            // Orientation is judged with the identity transform, that is, in world XY seen from
            // above; the curve is reversed in place and the same instance returned, so callers
            // pass duplicates when the source must stay unchanged. Null or open curves come back
            // untouched.
            if (curve != null && curve.IsClosed && curve.ClosedCurveOrientation(Transform.Identity) == CurveOrientation.Clockwise)
            {
                curve.Reverse();
            }
            return curve;
        }

        private static bool LoopsBoundPlate(
            System.Collections.Generic.List<Curve> loops,
            Mesh mesh,
            System.Collections.Generic.List<Rhino.Geometry.Line> spine,
            double tolerance)
        {
            // A single self-intersecting loop rejects the whole set.
            foreach (var loop in loops)
            {
                var ccs = Rhino.Geometry.Intersect.Intersection.CurveSelf(loop, tolerance);
                if (ccs != null && ccs.Count > 0)
                    return false;
            }

            // Both the plate area and the bounded area must exceed 1e-12, rejecting empty plates
            // and degenerate loops.
            AreaMassProperties plateMp = AreaMassProperties.Compute(mesh);
            double plateArea = plateMp != null ? Math.Abs(plateMp.Area) : 0.0;
            if (plateArea <= 1e-12)
                return false;

            double boundArea = AFnCurve.GetNetAreaFromCurves(loops, tolerance);
            if (boundArea <= 1e-12)
                return false;
            // 边界围合面积不应明显大于板面积
            if (boundArea > plateArea * 1.02)
                return false;

            // Loops are grouped into outer curves with their holes, the form IsInLoopRegion reads.
            var grouped = AFnCurve.GroupCurvesWithHoles(loops, tolerance);
            if (grouped == null || grouped.Count == 0)
                return false;

            // Containment is tested in a horizontal plane through the first mesh vertex, which
            // exists because the caller already required faces.
            var testPlane = new Plane(mesh.Vertices[0], Vector3d.ZAxis);
            // Each spine segment's start, midpoint and end must fall inside the bounded region;
            // one sample outside rejects the loops. The 2% margin above lets a plate of area 100
            // accept loops bounding up to 102.
            foreach (var seg in spine)
            {
                if (!IsInLoopRegion(seg.From, grouped, testPlane, tolerance))
                    return false;
                if (!IsInLoopRegion(seg.PointAt(0.5), grouped, testPlane, tolerance))
                    return false;
                if (!IsInLoopRegion(seg.To, grouped, testPlane, tolerance))
                    return false;
            }

            return true;
        }

        private static bool IsInLoopRegion(
            Point3d pt,
            System.Collections.Generic.List<(Curve outer, System.Collections.Generic.List<Curve> inner)> grouped,
            Plane plane,
            double tolerance)
        {
            foreach (var (outer, inners) in grouped)
            {
                // Any result other than Outside, including a point on the outer curve, counts as
                // within that outer loop.
                if (outer.Contains(pt, plane, tolerance) == PointContainment.Outside)
                    continue;

                bool inHole = false;
                foreach (var inner in inners)
                {
                    // Only a strict Inside marks a hole, so a point on a hole's edge still counts
                    // as in the region; the first group holding the point returns true.
                    if (inner.Contains(pt, plane, tolerance) == PointContainment.Inside)
                    {
                        inHole = true;
                        break;
                    }
                }
                if (!inHole)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Treats pts as a cyclic polygon without a repeated closing point and repeatedly removes
        /// zero-length edges and spur tips, vertices whose two neighbours coincide; it returns the
        /// input itself when that is null or has fewer than 3 points, otherwise a new list.
        /// </summary>
        private static List<Point3d> StripRetracedSpurs(List<Point3d> pts, double tolerance)
        {
            if (pts == null || pts.Count < 3)
                return pts;

            var currentPoints = new List<Point3d>(pts);
            // The guard caps the passes at the starting count plus one, and each pass removes at
            // most one spur tip.
            int guard = currentPoints.Count + 1;

            while (guard-- > 0 && currentPoints.Count >= 3)
            {
                // Iterating backward keeps RemoveAt from skipping points; the modulo also compares
                // the last point with the first.
                for (int i = currentPoints.Count - 1; i >= 0 && currentPoints.Count >= 3; i--)
                {
                    if (currentPoints[i].DistanceTo(currentPoints[(i + 1) % currentPoints.Count]) <= tolerance)
                        currentPoints.RemoveAt(i);
                }

                if (currentPoints.Count < 3)
                    break;

                int removeCandidate = -1;
                for (int i = 0; i < currentPoints.Count; i++)
                {
                    Point3d prev = currentPoints[(i - 1 + currentPoints.Count) % currentPoints.Count];
                    Point3d next = currentPoints[(i + 1) % currentPoints.Count];
                    // With [A,B,C,B], both neighbours of A are B, so A is removed, leaving
                    // [B,C,B]; the next pass drops the wrapped duplicate B, leaving [B,C], and the
                    // loop stops below 3 points.
                    if (prev.DistanceTo(next) <= tolerance)
                    {
                        removeCandidate = i;
                        break;
                    }
                }

                if (removeCandidate < 0)
                    break;

                currentPoints.RemoveAt(removeCandidate);
            }

            return currentPoints;
        }

        /// <summary>
        /// Turns a mesh's naked edges into closed counterclockwise polyline curves, all or nothing:
        /// null is returned if any joined boundary is not a closed polyline or collapses
        /// unexpectedly; only the zero-width pieces noted below are skipped.
        /// </summary>
        private static List<Curve> ExtractClosedBoundaryLoops(Mesh mesh, double tolerance)
        {
            Polyline[] nakedEdges = mesh.GetNakedEdges();
            if (nakedEdges == null || nakedEdges.Length == 0)
                return null;

            List<Curve> edgeCurves = new List<Curve>(nakedEdges.Length);
            foreach (Polyline edge in nakedEdges)
            {
                if (edge != null && edge.IsValid && edge.Count > 1)
                    edgeCurves.Add(edge.ToPolylineCurve());
            }
            if (edgeCurves.Count == 0)
                return null;

            // Joining merges naked-edge polylines that share endpoints within tolerance into whole
            // boundaries.
            Curve[] joinedCurves = Curve.JoinCurves(edgeCurves, tolerance);
            if (joinedCurves == null || joinedCurves.Length == 0)
                return null;

            List<Curve> loops = new List<Curve>();
            foreach (Curve joined in joinedCurves)
            {
                if (joined == null || !joined.TryGetPolyline(out Polyline polyline))
                    return null;

                // A closed polyline needs at least 4 points, a triangle plus the repeated start.
                if (polyline.Count < 4)
                {
                    if (polyline.Count == 3 && polyline[0].DistanceTo(polyline[2]) <= tolerance)
                        continue;  // 细长两段折线折回同一端点，视为零宽条带、不当作独立边界
                    return null;
                }

                var topologyPoints = new List<Point3d>();
                foreach (Point3d p in polyline)
                {
                    // Consecutive points within tolerance are collapsed, then the repeated closing
                    // point is dropped so StripRetracedSpurs sees a cyclic list; a chain whose
                    // ends stay apart is rejected as not closed.
                    if (topologyPoints.Count > 0 && topologyPoints[topologyPoints.Count - 1].DistanceTo(p) <= tolerance)
                        continue;
                    topologyPoints.Add(p);
                }
                if (topologyPoints.Count > 1 && topologyPoints[0].DistanceTo(topologyPoints[topologyPoints.Count - 1]) <= tolerance)
                    topologyPoints.RemoveAt(topologyPoints.Count - 1);
                else if (polyline[0].DistanceTo(polyline[polyline.Count - 1]) > tolerance)
                    return null;

                int originalCount = topologyPoints.Count;
                topologyPoints = StripRetracedSpurs(topologyPoints, tolerance);
                if (topologyPoints.Count < 3)
                {
                    // Fewer than 3 points left after stripping, from at least 3 before, means the
                    // loop was an out-and-back sliver and is skipped; fewer than 3 from the start
                    // fails the extraction.
                    if (originalCount >= 3)
                        continue;   // 剥除折回尖刺后只剩 ≤2 点：视为零宽部分，跳过
                    return null;
                }
                // The start point is appended again so the polyline is closed for simplification
                // and conversion.
                topologyPoints.Add(topologyPoints[0]);

                Polyline simplified = AFnPolyline.SimplifyPolyline(new Polyline(topologyPoints), 1e-9);
                // The simplified result must still hold at least 4 points, a closed triangle.
                if (simplified == null || simplified.Count < 4)
                    return null;

                Curve loop = simplified.ToPolylineCurve();
                if (loop == null || !loop.IsValid || !loop.IsClosed)
                    return null;
                if (loop.ClosedCurveOrientation(Transform.Identity) == CurveOrientation.Clockwise)
                    loop.Reverse();

                loops.Add(loop);
            }

            return loops;
        }

        /// <summary>
        /// 按层生成楼板面域网格；in3d 时按层高沿 Z 方向挤出
        /// </summary>
        /// <param name="in3d">是否挤出为体块</param>
        /// <returns>每层一个网格</returns>
        public override List<Mesh> GetLevelMeshes(bool in3d)
        {
            List<Mesh> meshes = new List<Mesh>();

            // Central-core branch: storeys that cannot be traced are skipped, so the list can be
            // shorter than the storey count and is not aligned by index; a null offsets gives an
            // empty list.
            if (buildingType == EBuildingType.central_core)
            {
                if (this.offsets == null)
                    return meshes;

                for (int level = 0; level < levels.Count - 1 && level < this.offsets.Count; level++)
                {
                    if (this.offsets[level] == null || this.offsets[level].Count == 0)
                        continue;

                    // 沿 HE 拓扑追踪外轮廓，取 offsets 中对应段的端点
                    var conIndices = GetConcaveHeIndices(level);
                    if (conIndices.Count == 0) continue;

                    int start = conIndices[0];
                    var he0 = hegraph.Halfedges[start].Twin;
                    var heCurr = he0;

                    if (he0.Index < 0 || he0.Index >= this.offsets[level].Count)
                        continue;

                    List<Point3d> outerPts = new List<Point3d>();
                    outerPts.Add(this.offsets[level][he0.Index].From);

                    bool flag = true;
                    // Starting from he0's offset From point, each step appends the current
                    // halfedge's offset To point and moves to Next; it stops on returning to he0,
                    // on reaching an end vertex of degree 1, or on an index outside
                    // offsets[level].
                    while (flag)
                    {
                        if (heCurr.Index < 0 || heCurr.Index >= this.offsets[level].Count)
                            break;
                        
                        outerPts.Add(this.offsets[level][heCurr.Index].To);
                        heCurr = heCurr.Next;
                        if (heCurr == he0 || heCurr.End.GetDegree() == 1)
                            flag = false;
                    }

                    // 由外轮廓点组成闭合折线并生成面
                    Polyline fullSection = new Polyline(outerPts);
                    // The storey is skipped when the traced polyline cannot be meshed.
                    Mesh faceMesh = Mesh.CreateFromClosedPolyline(fullSection);
                    if (faceMesh == null) continue;
                    if (!in3d)
                    {
                        faceMesh.Normals.ComputeNormals();
                        faceMesh.UnifyNormals();
                        meshes.Add(faceMesh);
                    }
                    else
                    {
                        // 按该层层高沿 Z 方向挤出
                        var afn = new AFnMesh(faceMesh);
                        // The extrusion height is the storey height levels[level+1]-levels[level];
                        // a null extrusion drops the storey in this branch.
                        Mesh mesh = afn.Extrude(new Vector3d(0, 0, levels[level + 1] - levels[level]), true);

                        if (mesh != null)
                        {
                            mesh.RebuildNormals();
                            mesh.UnifyNormals();
                            meshes.Add(mesh);
                        }
                    }
               
                }
            }
            else
            {
                // Other buildings: null is returned when inputs are missing or any storey's flat
                // mesh cannot be built, so one bad storey discards all meshes; otherwise there is
                // one mesh per storey.
                if (this.offsets == null || this.circulationGraph == null || levels == null || levels.Count < 2)
                    return null;

                for (int level = 0; level < this.offsets.Count && level < levels.Count - 1; level++)
                {
                    Mesh flatMesh = this.BuildFlatLevelMesh(level);
                    if (flatMesh == null)
                        return null;

                    if (in3d)
                    {
                        double height = levels[level + 1] - levels[level];
                        var afn = new AFnMesh(flatMesh);
                        Mesh mesh = afn.Extrude(new Vector3d(0, 0, height), true);
                        // If extrusion fails, the flat plate is kept, so the list stays aligned
                        // with storeys.
                        meshes.Add(mesh ?? flatMesh);
                    }
                    else
                    {
                        meshes.Add(flatMesh);
                    }
                }
            }

            return meshes;
        }

        /// <summary>
        /// 由各层交通网格的裸边连接成闭合边界；没有交通网格时每层返回空列表。
        /// </summary>
        public override List<List<Curve>> GetCirculationBoundaries()
        {
            List<List<Curve>> circulationBoundaries = new List<List<Curve>>();
            var circMeshes = this.GetCirculationLevelMeshes(false);
            if (circMeshes == null)
            {
                // Without circulation meshes there is still one empty list per storey,
                // levels.Count-1 in all, so callers can index by storey.
                for (int i = 0; i < this.levels.Count - 1; i++)
                    circulationBoundaries.Add(new List<Curve>());
                return circulationBoundaries;
            }

            double tolerance = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            foreach (Mesh cm in circMeshes)
            {
                var loopsOut = new List<Curve>();
                // Null, invalid or faceless meshes give an empty list instead of being skipped,
                // keeping one entry per mesh.
                if (cm != null && cm.IsValid && cm.Faces.Count > 0)
                {
                    Polyline[] nak = cm.GetNakedEdges();
                    if (nak != null && nak.Length > 0)
                    {
                        List<Curve> edgeCurves = new List<Curve>(nak.Length);
                        foreach (var e in nak)
                        {
                            if (e.IsValid && e.Count > 1)
                                edgeCurves.Add(e.ToPolylineCurve());
                        }
                        // Only joined curves that close are kept and open chains are dropped;
                        // unlike ExtractClosedBoundaryLoops, no spur removal or orientation is
                        // applied.
                        Curve[] joined = Curve.JoinCurves(edgeCurves, tolerance);
                        if (joined != null)
                        {
                            foreach (var c in joined)
                            {
                                if (c != null && c.IsClosed)
                                {
                                    loopsOut.Add(c);
                                }
                            }
                        }
                    }
                }
                circulationBoundaries.Add(loopsOut);
            }

            return circulationBoundaries;
        }

    }
}
