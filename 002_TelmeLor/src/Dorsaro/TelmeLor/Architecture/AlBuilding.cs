/*
 * Builds storey-by-storey geometry for a building whose units sit on a halfedge graph: outline
 * curves, facade polycurves, circulation slab meshes, circulation polylines and gross floor area.
 * GetLevelOutlineByLevel does the core work and most other methods call it once per storey. Storey
 * n lies between elevations levels[n] and levels[n + 1], so every per-storey loop stops at
 * levels.Count - 2. The methods share the units, hegraph, circulationGraph, offsets and levels
 * fields, and take their tolerance from RhinoDoc.ActiveDoc, so an active Rhino document must
 * exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SpatialSlur.Meshes;
using Rhino.Geometry;

using Rhino.Geometry.Intersect;
using Rhino;

namespace TelmeLor.Architecture
{
    /// <summary>
    /// Building generated from graph based on halfedge structure.
    /// </summary>
    public partial class ABuildingGraph : ABuildingBase
    {
        /// <summary>
        /// Returns counterclockwise outline loops per storey, where each storey above the ground is
        /// merged with the storey below, lifted to its own elevation. The last storey also gets an
        /// extra list holding its outlines moved to the roof elevation.
        /// </summary>
        public override List<List<Curve>> GetLevelOutlines()
        {
            List<List<Curve>> curveLists = new List<List<Curve>>();

            double tolerance = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            // With levels = {0, 3, 6} this visits storeys 0 and 1, and storey 1 also counts as the
            // last story.
            for (int levelNum = 0; levelNum < levels.Count - 1; levelNum++)
            {
                var curves = GetLevelOutlineByLevel(levelNum, true);
                if (curves == null || curves.Count == 0) continue;

                // 统一朝向（避免法向相反导致组合异常）
                var oriented = new List<Curve>();
                foreach (var crv in curves)
                {
                    if (crv == null || !crv.IsValid) continue;
                    // Orientation is read in the world XY plane, and Reverse changes the curve
                    // returned by GetLevelOutlineByLevel before it is copied.
                    var orient = crv.ClosedCurveOrientation(Transform.Identity);
                    if (orient == CurveOrientation.Clockwise) crv.Reverse();
                    oriented.Add(crv.DuplicateCurve());
                }
                if (!oriented.Any()) continue;

                bool isFirstStory = levelNum == 0;
                bool isLastStory = levelNum == levels.Count - 2;

                // The ground storey has nothing below it, so its loops are added unchanged.
                if (isFirstStory)
                {
                    curveLists.Add(oriented);

                    // 最后一层还要额外添加顶部轮廓
                    if (isLastStory)
                    {
                        double zUp = levels[levelNum + 1];
                        var topXform = Transform.Translation(0, 0, zUp - levels[levelNum]);
                        var topCurves = new List<Curve>();
                        foreach (var crv in oriented)
                        {
                            if (crv == null) continue;
                            var top = crv.DuplicateCurve();
                            top.Transform(topXform);
                            var o = top.ClosedCurveOrientation(Transform.Identity);
                            if (o == CurveOrientation.Clockwise) top.Reverse();
                            topCurves.Add(top);
                        }
                        if (topCurves.Any()) curveLists.Add(topCurves);
                    }

                    continue; // 跳过交集计算
                }

                // 下层轮廓
                var prevOutlines = GetLevelOutlineByLevel(levelNum - 1, true);
                double prevZ = levels[levelNum - 1];
                double currentZ = levels[levelNum];
                // With prevZ = 0 and currentZ = 3.5 the lower loops move up by 3.5, so both sets
                // lie in one plane for the intersection and union tests.
                var xform = Transform.Translation(0, 0, currentZ - prevZ);

                // 把下层轮廓上移
                var prevMoved = new List<Curve>();
                foreach (var crv in prevOutlines)
                {
                    if (crv == null) continue;
                    var moved = crv.DuplicateCurve();
                    moved.Transform(xform);
                    prevMoved.Add(moved);
                }

                var finalCurves = new List<Curve>();
                var usedIndices = new HashSet<int>();

                for (int i = 0; i < oriented.Count; i++)
                {
                    var curveCur = oriented[i];
                    var group = new List<Curve> { curveCur };

                    // A lower loop that crosses several current loops is added to each of their
                    // groups.
                    for (int j = 0; j < prevMoved.Count; j++)
                    {
                        var curvePrev = prevMoved[j];
                        var ccX = Intersection.CurveCurve(curveCur, curvePrev, tolerance, tolerance);
                        if (ccX != null && ccX.Count > 0)
                        {
                            group.Add(curvePrev);
                            usedIndices.Add(j);
                        }
                    }

                    if (group.Count > 1)
                    {
                        // If the union returns nothing, only the current loop is kept, and the
                        // lower loops in its group are already marked as used, so they are not
                        // re-added below.
                        var unionCurves = Curve.CreateBooleanUnion(group, tolerance);
                        if (unionCurves != null && unionCurves.Length > 0)
                        {
                            foreach (var crvU in unionCurves)
                            {
                                if (crvU == null || !crvU.IsValid) continue;
                                if (crvU.ClosedCurveOrientation(Transform.Identity) == CurveOrientation.Clockwise)
                                    crvU.Reverse();
                                finalCurves.Add(crvU);
                            }
                        }
                        else
                        {
                            finalCurves.Add(curveCur);
                        }
                    }
                    else
                    {
                        finalCurves.Add(curveCur);
                    }
                }

                // 补充未参与交集的下层
                for (int j = 0; j < prevMoved.Count; j++)
                {
                    if (!usedIndices.Contains(j))
                    {
                        var crv = prevMoved[j];
                        if (crv.ClosedCurveOrientation(Transform.Identity) == CurveOrientation.Clockwise)
                            crv.Reverse();
                        finalCurves.Add(crv);
                    }
                }

                if (finalCurves.Any())
                    curveLists.Add(finalCurves);

                // 如果是倒数第二层，再加一层最顶部轮廓
                if (levelNum == levels.Count - 2)
                {
                    double zDown = levels[levelNum];
                    double zUp = levels[levelNum + 1];
                    var topXform = Transform.Translation(0, 0, zUp - zDown);

                    var topCurves = new List<Curve>();
                    foreach (var crv in oriented)
                    {
                        if (crv == null) continue;
                        var moved = crv.DuplicateCurve();
                        moved.Transform(topXform);
                        var o = moved.ClosedCurveOrientation(Transform.Identity);
                        if (o == CurveOrientation.Clockwise) moved.Reverse();
                        topCurves.Add(moved);
                    }

                    if (topCurves.Any())
                        curveLists.Add(topCurves);
                }
            }

            // Skipped storeys add no list and the roof adds one more, so list positions do not
            // always match level numbers.
            return curveLists;
        }


        /// <summary>
        /// 返回某一层的交通区楼板网格
        /// </summary>
        public Mesh GetCirculationSlabByLevel(int levelNum)
        {
            // Returns null when the circulation graph or the entry for this level is missing or
            // empty.
            if (!(circulationGraph != null && circulationGraph[levelNum] != null) || circulationGraph[levelNum].Count == 0) return null;
            HeGraph3d hegraph = new HeGraph3d(4, 4);
            AFnGraph afnGraph = new AFnGraph(hegraph);
            // Rebuilds a graph from the level's circulation lines, then wraps that new graph so
            // the offset works on it and not on the empty graph made above.
            hegraph = afnGraph.GraphFromLines(circulationGraph[levelNum]);
            afnGraph = new AFnGraph(hegraph);
            return afnGraph.OffsetGraph(circulationWidth);
        }
        
        /// <summary>
        /// 获取汇流区网格
        /// </summary>
        public override List<Mesh> GetCirculationLevelMeshes(bool in3d = false)
        {
            List<Mesh> meshes = new List<Mesh>();
            double tolerance = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            // Exact plate loops are used when available; for any level they do not cover, the
            // unsimplified level outline is used.
            var loopsPerLevel = TryGetExactPlateLoopsPerLevel();

            for (int levelNum = 0; levelNum < levels.Count - 1; levelNum++)
            {
                var curves = (loopsPerLevel != null && levelNum < loopsPerLevel.Count)
                    ? loopsPerLevel[levelNum]
                    : GetLevelOutlineByLevel(levelNum);
                if (curves == null || curves.Count == 0) continue;

                // All loops are taken to lie on the elevation of the first curve's start point.
                double zElevation = curves[0].PointAtStart.Z;
                var levelPlane = new Plane(new Point3d(0, 0, zElevation), Vector3d.ZAxis);

                // 区分候选 outer 封闭环与候选 inner 封闭环
                var outerCandidates = new List<Curve>();
                // A curve whose start point lies inside another curve that it does not intersect
                // goes into outerCandidates. Example: a floor ring with a courtyard loop puts the
                // courtyard there and leaves the outer ring as the single inner curve.
                foreach (var curve in curves)
                {
                    bool containsOtherCurves = false;
                    foreach (var curve2 in curves)
                    {
                        if (curve == curve2) continue;
                        var ccx = Intersection.CurveCurve(curve, curve2, tolerance, tolerance);
                        if (ccx == null || ccx.Count == 0)
                        {
                            // 使用曲线起点作为代表点,而非面积质心
                            var testPoint = curve.PointAtStart;
                            var containment = curve2.Contains(testPoint, levelPlane, tolerance);
                            if (containment == PointContainment.Inside)
                            {
                                containsOtherCurves = true;
                                break;
                            }
                        }
                    }
                    if (containsOtherCurves) outerCandidates.Add(curve);
                }

                var innerCurves = new List<Curve>();
                foreach (var curve in curves)
                {
                    if (!outerCandidates.Contains(curve)) innerCurves.Add(curve);
                }
                // If every loop lies inside another one, the level has no slab region.
                if (innerCurves.Count == 0) continue;

                // 把 Unit 的边界也加入为曲线
                foreach (var unit in units[levelNum])
                {
                    // Non-circulation unit boundaries are added to the areas to cut out, so what
                    // remains is the circulation area.
                    if (unit == null || unit.type == EUnitType.circulation) continue;
                    var nc = unit.GetBoundary().ToNurbsCurve();
                    outerCandidates.Add(nc);
                }

                // 从每个内曲线中减去所有outer曲线
                var actualPlateCurves = new List<Curve>();
                foreach (var innerCurve in innerCurves)
                {
                    // 查找再该inner里面的所有曲线（包括outer和unit曲线）
                    var curvesInInner = outerCandidates
                        .Where(s =>
                        {
                            // 使用面积质心而非起点，更稳健
                            var amp = AreaMassProperties.Compute(s);
                            // The area centroid is used when AreaMassProperties succeeds;
                            // otherwise the start point is used.
                            var testPointInInner = amp != null ? amp.Centroid : s.PointAtStart;
                            var c = innerCurve.Contains(testPointInInner, levelPlane, tolerance);
                            return c == PointContainment.Inside || c == PointContainment.Coincident;
                        })
                        .ToList();

                    if (curvesInInner.Count > 0)
                    {
                        // boolean difference innerCurve - 所有区域内曲线
                        var difference = Curve.CreateBooleanDifference(
                            innerCurve,
                            curvesInInner,
                            tolerance
                        );

                        // If the difference returns nothing, this inner curve adds no plate at
                        // all.
                        if (difference != null && difference.Length > 0)
                        {
                            actualPlateCurves.AddRange(difference);
                        }
                    }
                    else
                    {
                        // inner 内无任何 outer 代表，保留整块
                        actualPlateCurves.Add(innerCurve);
                    }
                }

                if (actualPlateCurves.Count == 0) continue;

                // 创建实际平板Brep
                var brepsFromCurves = Brep.CreatePlanarBreps(actualPlateCurves, tolerance);
                if (brepsFromCurves == null || brepsFromCurves.Length == 0) continue;

                var meshParams = MeshingParameters.Default;

                foreach (var brep in brepsFromCurves)
                {
                    var meshFaces = Mesh.CreateFromBrep(brep, meshParams);
                    if (meshFaces == null || meshFaces.Length == 0) continue;

                    // Joins the face meshes of one brep into a single mesh and makes its normals
                    // consistent.
                    var map = new Mesh();
                    foreach (var subMesh in meshFaces) map.Append(subMesh);
                    map.RebuildNormals();
                    map.UnifyNormals();

                    if (in3d)
                    {
                        // The slab is extruded by the storey height, e.g. levels 3 and 6.5 give a
                        // height of 3.5.
                        double floorHeight = levels[levelNum + 1] - levels[levelNum];
                        var aFnMesh = new AFnMesh(map);
                        var extrudedMesh = aFnMesh.Extrude(new Vector3d(0, 0, floorHeight), true);
                        if (extrudedMesh != null) map = extrudedMesh;
                    }

                    meshes.Add(map);
                }
            }
            return meshes;
        }

        /// <summary>
        /// Gets the overall outline of the building by level
        /// </summary>
        /// <returns>A list of PolyCurves for each level, outline of each level</returns>
        public override List<List<PolyCurve>> GetFacadeOutlines()
        {
            // Wraps each valid outline of each storey, turned counterclockwise, in its own
            // single-segment PolyCurve; storeys with no outline are skipped, so indices can shift.
            List<List<PolyCurve>> curveLists = new List<List<PolyCurve>>();
            for (int levelNum = 0; levelNum < levels.Count - 1; levelNum++)
            {
                List<Curve> curves = GetLevelOutlineByLevel(levelNum);
                if (curves == null || curves.Count == 0) continue;
                List<PolyCurve> crvs = new List<PolyCurve>();
                foreach (var curve in curves)
                {
                    if (curve == null || !curve.IsValid) continue;
                    var pC = new PolyCurve();
                    var orient = curve.ClosedCurveOrientation(Transform.Identity);
                    if (orient == CurveOrientation.Clockwise) curve.Reverse();
                    pC.AppendSegment(curve);
                    crvs.Add(pC);
                }
                if (crvs.Any()) curveLists.Add(crvs);
            }

            return curveLists;
        }

        /// <summary>
        /// 建立同一根简单折线的两端 line 的连通性
        /// </summary>
        private List<Polyline> GetCirculationGraphConnectedPolylineByLevel(int levelNum)
        {
            // Chains circulation lines into polylines, using the index of each halfedge as the
            // index of its line in circulationGraph[levelNum]. Returns null when the graph is
            // missing or the level is out of range.
            if (!(hegraph != null && circulationGraph != null) || !(circulationGraph.Count > levelNum)) return null;
            List<Polyline> polylines = new List<Polyline>();
            HashSet<int> usedNode = new HashSet<int>();
            foreach (var he in hegraph.Vertices)
            {
                // First pass starts only at degree-1 vertices, so open chains are walked from a
                // dead end.
                if (he.GetDegree() != 1) continue;
                foreach (HeGraph3d.Halfedge heIn in he.OutgoingHalfedges)
                {
                    if (usedNode.Contains(heIn.Index)) continue;
                    List<Point3d> pts = new List<Point3d>();
                    var ln = circulationGraph[levelNum][heIn.Index];
                    // The start of a dead-end line is cut back by minWidthUnit minus
                    // circulationWidth; for example 6 and 2 give a cut of 4.
                    ln.Extend(-(minWidthUnit[levelNum] - circulationWidth[levelNum]), 0);

                    pts.Add(ln.From);
                    HeGraph3d.Halfedge heNext = heIn;
                    bool b = true;
                    while (b)
                    {
                        if (heNext.End.GetDegree() == 1)
                        {
                            var lnn = circulationGraph[levelNum][heNext.Index];
                            lnn.Extend(0, -(minWidthUnit[levelNum] - circulationWidth[levelNum]));
                            pts.Add(lnn.To);
                        }
                        else pts.Add(circulationGraph[levelNum][heNext.Index].To);
                        usedNode.Add(heNext.Index);
                        // The walk ends at another dead end or when the next halfedge was already
                        // taken; usedNode holds halfedge indices, not vertex indices.
                        if (heNext.End.GetDegree() == 1 || usedNode.Contains(heNext.Next.Index))
                        {
                            b = false;
                        }
                        heNext = heNext.Next;
                    }
                    if (pts.Count < 2) continue;
                    Polyline pl = new Polyline(pts);
                    polylines.Add(pl);
                }
            }
            // Second pass picks up halfedges still unused, such as closed loops, and walks them
            // without any cutback.
            foreach (var he in hegraph.Halfedges)
            {
                if (usedNode.Contains(he.Index)) continue;
                List<Point3d> pts = new List<Point3d>();
                pts.Add(circulationGraph[levelNum][he.Index].From);
                HeGraph3d.Halfedge heNext = he;
                bool b = true;
                while (b)
                {

                    pts.Add(circulationGraph[levelNum][heNext.Index].To);

                    usedNode.Add(heNext.Index);

                    if (heNext.End.GetDegree() == 1 || usedNode.Contains(heNext.Next.Index))
                    {
                        b = false;
                    }
                    heNext = heNext.Next;
                }
                if (pts.Count < 2) continue;
                Polyline pl = new Polyline(pts);
                polylines.Add(pl);
            }

            return polylines;
        }

        /// <summary>
        /// Chains the facade polylines of a level's units into outline curves, starting a new curve
        /// wherever a unit does not follow on from the previous unit's halfedge. Returns an empty
        /// list when units is null or the level is out of range.
        /// </summary>
        public override List<Curve> GetLevelOutlineByLevel(int levelNum, bool simplify = false)
        {

            List<Curve> outlines = new List<Curve>();
            if (units == null || levelNum >= units.Count) return outlines;
            var depthT = depth[levelNum];

            List<Point3d> pts = new List<Point3d>();

            {
                double tolerance = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
                foreach (AUnit unit in units[levelNum])
                {
                    if (unit == null) continue;
                    Polyline pl = unit.GetFacadePolyline();
                    if (simplify)
                    {
                        // The simplify tolerance is 1e-12 both here and on the finished chains.
                        pl = AFnPolyline.SimplifyPolyline(pl, 1e-12);
                    }
                    // A unit with no usable polyline adds no points, but it can still close off
                    // the current chain.
                    if (pl == null || !pl.IsValid || unit.heIndices == null || unit.heIndices.Length == 0)
                    {
                        if (pts.Count > 0)
                        {
                            int heIndex0 = unit.heIndices[0];

                            // The previous unit is found by id minus one, wrapping around, so unit
                            // ids are used as indices into the level's unit list.
                            var unitPrev = units[levelNum][(unit.id - 1 + units[levelNum].Count) % units[levelNum].Count];
                            int preIndex0 = unitPrev.heIndices[0];
                            // Two units are treated as adjacent when their first halfedges are the
                            // same or one is the Previous of the other; otherwise the points
                            // gathered so far become an open curve.
                            if (hegraph.Halfedges[heIndex0].Previous != hegraph.Halfedges[preIndex0] && hegraph.Halfedges[heIndex0] != hegraph.Halfedges[preIndex0])
                            {
                                Polyline polyline = new Polyline(pts.ToArray());
                                outlines.Add(polyline.ToPolylineCurve());
                                pts = new List<Point3d>();
                            }
                        }
                        continue;
                    }

                    // Reverses the unit's polyline when IsClockwise returns false, so all
                    // polylines are appended in one winding.
                    if (!unit.IsClockwise()) pl.Reverse();
                    if (pts.Count > 0)
                    {
                        int heIndex0 = unit.heIndices[0];

                        var unitPrev = units[levelNum][(unit.id - 1 + units[levelNum].Count) % units[levelNum].Count];
                        int preIndex0 = unitPrev.heIndices[0];
                        if (hegraph.Halfedges[heIndex0].Previous != hegraph.Halfedges[preIndex0] && hegraph.Halfedges[heIndex0] != hegraph.Halfedges[preIndex0])
                        {
                            Polyline polyline = new Polyline(pts.ToArray());
                            outlines.Add(polyline.ToPolylineCurve());
                            pts = new List<Point3d>();
                        }
                    }

                    foreach (var pt in pl) {
                        // Skips a point within tolerance of the last one, so shared corners of
                        // neighbouring units appear once.
                        if (pts.Count > 0 && pts[pts.Count - 1].DistanceTo(pt) < tolerance) continue;
                        else pts.Add(pt);
                    }

                }

                if (pts.Count > 1)
                {
                    // Only the last chain is closed back to its first point; chains cut off
                    // earlier stay open.
                    if (pts.Count > 2 && pts[0].DistanceTo(pts[pts.Count - 1]) > tolerance)
                    {
                        pts.Add(pts[0]);
                    }
                    Polyline pl = new Polyline(pts.ToArray());
                    if (simplify)
                    {
                        pl = AFnPolyline.SimplifyPolyline(pl, 1e-12);
                    }
                    outlines.Add(pl.ToPolylineCurve());
                }


            }


            // Single-loaded buildings also trace the offset lines of every halfedge not in the
            // selected set, and then join all outlines.
            if (buildingType == EBuildingType.single_loaded)
            {
                pts = new List<Point3d>();

                HashSet<int> usedNodes = new HashSet<int>();

                int[] elementList = null;
                // The selection is computed from the level-0 offsets, while the points below come
                // from this level's offsets.
                GetSelectedHeIndicesbyBuildingType(out elementList, offsets[0]);
                HashSet<int> elementListSet = new HashSet<int>(elementList ?? new int[0]);

                foreach (HeGraph3d.Halfedge he in hegraph.Halfedges)
                {
                    if (elementListSet.Contains(he.Index)) continue;
                    if (usedNodes.Contains(he.Index)) continue;
                    var currentEdge = he;
                    HeGraph3d.Halfedge next = he;
                    bool b = true;
                    // Each chain starts at the From point of its first offset line and then adds
                    // the To point of each line along the Next links.
                    pts.Add(offsets[levelNum][next.Index].From);
                    {
                        while (b)
                        {
                            pts.Add(offsets[levelNum][next.Index].To);
                            usedNodes.Add(next.Index);
                            // The chain ends when the next halfedge is selected or already used;
                            // if that halfedge is where the chain started, the polyline is closed.
                            if (elementListSet.Contains(next.Next.Index) || usedNodes.Contains(next.Next.Index))
                            {
                                b = false;
                                {
                                    if (currentEdge == next.Next)
                                    {
                                        var tolerance = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
                                        if (pts.Count > 2 && pts[0].DistanceTo(pts[pts.Count - 1]) > tolerance)
                                        {
                                            pts.Add(pts[0]);
                                        }
                                    }
                                    Polyline pl = new Polyline(pts.ToArray());
                                    if (simplify)
                                    {
                                        pl = AFnPolyline.SimplifyPolyline(pl, 1e-12);
                                    }
                                    outlines.Add(pl.ToPolylineCurve());
                                    pts = new List<Point3d>();
                                }
                            }
                            next = next.Next;
                        }
                    }
                }

                // Joins the unit chains and the offset chains wherever their ends meet within the
                // document's tolerance.
                outlines = Curve.JoinCurves(outlines).ToList();
            }

            return outlines;
        }

        /// <summary>
        /// Adds up, for each storey, the area of every planar brep built from its outer edges and
        /// inner holes. Returns 0 when levels is null or empty, and levels = {0, 3, 6, 9} sums
        /// storeys 0 to 2.
        /// </summary>
        public override double GetBuildingGFA()
        {
            double totalArea = 0;
            if (levels == null || levels.Count == 0) return 0;
            double tolerance = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            for (int levelNum = 0; levelNum < levels.Count - 1; levelNum++)
            {
                // Storeys without outer edges add nothing.
                GetOutlineEdgesAndHolesByLevel(levelNum, out var outerEdges, out var innerHoles);
                if (outerEdges == null || outerEdges.Count == 0) continue;
                var allCurves = new List<Curve>(outerEdges.Count + innerHoles.Count);
                allCurves.AddRange(outerEdges);
                allCurves.AddRange(innerHoles);

                var brepsWithHoles = AFnCurve.CreatePlanarBrepsWithHoles(allCurves, tolerance);
                if (brepsWithHoles == null) continue;
                foreach (var brep in brepsWithHoles)
                {
                    if (brep == null) continue;
                    totalArea += brep.GetArea();
                    // Each brep is disposed right after its area is read, because it is used only
                    // here.
                    brep.Dispose();
                }
            }
            return totalArea;
        }
    }
}
