/*
 * Builds per-level floor-plate pieces around a halfedge circulation graph, and keeps the per-level
 * parameter lists in step with the storey count. Each Create method takes section lines keyed to a
 * halfedge index and lays out a polygon in a local frame along that line. It snaps the polygon's
 * far side to the matching line in offsets and appends the result to units[levelNum], mostly
 * through EmitUnitWithExplicitChains. offsets, circulationGraph, circulationWidth, depth and
 * minWidthUnit are indexed first by level and then, where nested, by halfedge index, so they must
 * agree with hegraph. SetStoreyCount and UpdateBuildingAttributes edit these lists and then call
 * UpdateOffsetsByBuildingType so that offsets follow the new values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.Collections;
using SkeletonNet;
using SkeletonNet.Primitives;
using Vector2d = SkeletonNet.Primitives.Vector2d;

using SpatialSlur.Meshes;

namespace TelmeLor.Architecture
{
    /// <summary>
    /// Core ABuilding subclass that is strictly associated with a closed HeGraph3d circulation graph
    /// used to provide advanced circulation-aware floor plate shaping functionalities, including
    /// automated skeleton corridor generation and loop detection
    /// </summary>
    public partial class ABuildingGraph : ABuildingBase
    {
        /// <summary>
        /// Create mid-corridor core units for each corridor edge.
        /// </summary>
        /// <param name="levelNum">level number</param>
        /// <param name="midCoreSections"></param>
        private void CreateMidCorridorCoreUnits<T>(int levelNum, Dictionary<Line, int> midCoreSections) where T : AUnit, new()
        {
            // Each key is a corridor section line, and its value is the halfedge index whose
            // circulation line and offset line bound the core. Entries whose index falls outside
            // offsets or circulationGraph for this level are skipped rather than failing. The core
            // is the quadrilateral from the section line out to the offset line, and
            // units[levelNum] gains one AUnitCore per entry that passes every check.
            if (midCoreSections == null)
                return;
            foreach (Line line in midCoreSections.Keys)
            {
                if (line == Line.Unset)
                    continue;
                int index = midCoreSections[line];
                if (offsets == null || levelNum >= offsets.Count)
                    continue;
                if (!(offsets[levelNum] != null && index >= 0 && index < offsets[levelNum].Count))
                    continue;
                if (circulationGraph == null || levelNum >= circulationGraph.Count)
                    continue;
                if (index >= circulationGraph[levelNum].Count)
                    continue;

                // The depth direction comes from the circulation line at this index, not from the
                // key line, so the two are expected to run parallel. Crossing with -Z turns the
                // direction to its left in plan: a direction of +X gives +Y.
                Vector3d dir = circulationGraph[levelNum][index].Direction;
                Vector3d normalDir = Vector3d.CrossProduct(dir, -Vector3d.ZAxis);
                if (!normalDir.Unitize())
                    continue;
                // The probe runs depth plus the full corridor width along the normal, e.g. 6 + 2 =
                // 8. When AFnLine.Intersection reports no point, the section is dropped.
                double len = depth[levelNum] + circulationWidth[levelNum];
                // rectangle from line along normal
                Line arc1 = new Line(line.From, normalDir * len);
                if (!AFnLine.Intersection(offsets[levelNum][index], arc1, out Point3d? intersectionArc1) || intersectionArc1 == null)
                    continue;
                Point3d p1 = (Point3d)intersectionArc1;
                Line arc2 = new Line(line.To, normalDir * len);
                if (!AFnLine.Intersection(offsets[levelNum][index], arc2, out Point3d? intersectionArc2) || intersectionArc2 == null)
                    continue;
                Point3d p2 = (Point3d)intersectionArc2;
                // Vertex order runs along the section line and back along the offset line.
                // corePolyline[0..1] is therefore the corridor side and [2..3] the far side, and
                // these become the circulation and division chains below.
                Point3d[] coreVertices = new Point3d[]
                {
                    line.From,
                    line.To,
                    p2,
                    p1,
                    line.From,  // IsClosed true, assume that the last vertex is identical to the first vertex
                };
                Polyline corePolyline = new Polyline(coreVertices);
                if (!corePolyline.IsClosed || !corePolyline.IsValid)
                    continue;
                PolylineCurve corePolylineCurve = new PolylineCurve(corePolyline);
                var amp = AreaMassProperties.Compute(corePolylineCurve);
                double area = amp?.Area ?? 0.0;
                // Cores under one square unit of area are discarded, which also removes degenerate
                // ones where both hits fall on the section line.
                if (area < 1.0)
                    continue;

                int[] heIndices = { index };
                // Height is the gap to the next level, so levels needs an entry at levelNum + 1.
                // The unit id is its position in units[levelNum] before the add.
                AUnitCore retVal = new AUnitCore(
                    corePolyline,
                    new Polyline(new Point3d[] { corePolyline[0], corePolyline[1] }),
                    new Polyline(new Point3d[] { corePolyline[2], corePolyline[3] }),
                    levels[levelNum + 1] - levels[levelNum],
                    levelNum,
                    units[levelNum].Count,
                    heIndices,
                    buildingId
                    );
                units[levelNum].Add(retVal);
            }
        }

        /// <summary>
        /// Create wrap-around units for each eligible boundary edge
        /// </summary>
        /// <param name="levelNum">level number</param>
        /// <param name="wrapUnitSections"></param>
        private void CreateWrapUnits<T>(int levelNum, Dictionary<Line, int> wrapUnitSections) where T : AUnit, new()
        {
            // Each entry yields one or two units whose outline reaches offset lines on both sides
            // of the section line: this halfedge's own offset on one side and its twin's offset on
            // the other. A coreWidth notch is left on the circulation side at mid-length.
            if (wrapUnitSections == null)
                return;
            foreach (Line line in wrapUnitSections.Keys)
            {
                if (line == Line.Unset)
                    continue;
                int heIndex = wrapUnitSections[line];
                if (circulationGraph == null || levelNum >= circulationGraph.Count)
                    continue;
                if (heIndex < 0 || heIndex >= circulationGraph[levelNum].Count)
                    continue;
                Vector3d dir = line.Direction;
                if (!dir.Unitize())
                    continue;
                Vector3d moveTwin = Vector3d.CrossProduct(dir, -Vector3d.ZAxis);
                if (!moveTwin.Unitize())
                    continue;
                Vector3d moveChosen = -moveTwin;
                double t = circulationWidth[levelNum] * 0.5;
                double d = depth[levelNum];
                double coreHalf = coreWidth * 0.5;
                double L = line.Length;
                double half = L * 0.5;
                // moveTwin is the left normal of the section line and moveChosen its right.
                // centerOrigin sits t to the right of line.From, so P(u, t) lies a full corridor
                // width 2t right of the line, at distance u along it.
                Point3d centerOrigin = line.From - moveTwin * t;
                Func<double,double,Point3d> P = (u, v) => centerOrigin + dir * u + moveChosen * v;
                // The chosen side is bounded by the twin halfedge's offset line, while IntTwin
                // uses this halfedge's own offset line. hegraph must therefore be set and must
                // share indices with this level's offsets.
                int chosenHeIndex = hegraph.Halfedges[heIndex].Twin.Index;
                // Rays are far longer than the unit depth, e.g. d = 6 and t = 1 give 71, so the
                // offset line can be reached. When no hit is found, the point t + d from the ray
                // start is used instead.
                double rayLen = d * 10.0 + t * 10.0 + 1.0;
                Func<double,Point3d> IntChosen = (u) =>
                {
                    Point3d pOffset = centerOrigin + dir * u;
                    Line ln = new Line(pOffset, moveChosen * rayLen);
                    // Only this lambda checks its index against the offset list; when
                    // chosenHeIndex is out of range, it returns the fallback point.
                    if (chosenHeIndex >= 0 && chosenHeIndex < offsets[levelNum].Count &&
                        AFnLine.Intersection(offsets[levelNum][chosenHeIndex], ln, out Point3d? ip) && ip != null)
                        return ip.Value;
                    else return pOffset + moveChosen * (t + d);
                };
                Func<double,Point3d> IntTwin = (u) =>
                {
                    Point3d pOffset = centerOrigin + dir * u;
                    Line ln = new Line(pOffset, moveTwin * rayLen);
                    if (AFnLine.Intersection(offsets[levelNum][heIndex], ln, out Point3d? ip) && ip != null)
                        return ip.Value;
                    else return pOffset + moveTwin * (t + d);
                };
                // A section shorter than two minimum unit widths holds one unit; otherwise it
                // holds two, split at its midpoint. With minWidthUnit 4, L = 7 gives one unit and
                // L = 10 gives two.
                int divisibility = L < 2.0 * minWidthUnit[levelNum] ? 1 : 2;
                if (divisibility == 1)
                {
                    // The single unit is an octagon. Its first two vertices, on either side of the
                    // coreWidth gap at mid-length, form the circulation chain; the rest trace out
                    // to the chosen offset, round both ends via the twin offset, and back.
                    Point3d[] v1 = new Point3d[]
                    {
                        P(half + coreHalf, t),
                        P(half - coreHalf, t),
                        IntChosen(half - coreHalf),
                        IntChosen(0.0),
                        IntTwin(0.0),
                        IntTwin(L),
                        IntChosen(L),
                        IntChosen(half + coreHalf)
                    };
                    EmitUnitWithExplicitChains<T>(levelNum, v1, circVertexCount: 2, heIndex: heIndex);
                }  
                else
                {
                    // Each half is a hexagon, and the two meet along u = half on the twin side.
                    // Their two-vertex circulation chains together span the coreWidth strip
                    // centred on mid-length.
                    Point3d[] v1 = new Point3d[]
                    {
                        P(half, t),
                        P(half - coreHalf, t),
                        IntChosen(half - coreHalf),
                        IntChosen(0.0),
                        IntTwin(0.0),
                        IntTwin(half)
                    };
                    EmitUnitWithExplicitChains<T>(levelNum, v1, circVertexCount: 2, heIndex: heIndex);
                    Point3d[] v2 = new Point3d[]
                    {
                        P(half + coreHalf, t),
                        P(half, t),
                        IntTwin(half),
                        IntTwin(L),
                        IntChosen(L),
                        IntChosen(half + coreHalf)
                    };
                    EmitUnitWithExplicitChains<T>(levelNum, v2, circVertexCount: 2, heIndex: heIndex);
                }
            }
        }

        /// <summary>
        /// Emit a unit polygon by explicitly providing boundary vertices and the number of leading
        /// vertices that form circBoulary; the remaining vertices form divBoundary.
        /// Example: for a hexagon with divisibility == 1, supply 8 vertices and circVertexCount == 2.
        /// </summary>
        private void EmitUnitWithExplicitChains<T>(int levelNum, Point3d[] vertices, int circVertexCount, int heIndex) where T : AUnit, new()
        {
            // Needs at least four vertices and a circulation chain of at least two, leaving at
            // least two for the division chain. With 6 vertices, circVertexCount may be 2 to 4;
            // anything else adds no unit.
            if (vertices == null || vertices.Length < 4)
                return;
            int totalVerts = vertices.Length;
            if (circVertexCount < 2 || circVertexCount > totalVerts - 2)
                return;

            // Build closed boundary by repeating first vertex at the end
            Point3d[] bndVerts = new Point3d[totalVerts + 1];
            for (int i = 0; i < totalVerts; i++)
                bndVerts[i] = vertices[i];
            bndVerts[totalVerts] = vertices[0];
            Polyline boundary = new Polyline(bndVerts);
            if (!boundary.IsClosed || !boundary.IsValid)
                return;
            PolylineCurve pc = new PolylineCurve(boundary);
            var amp = AreaMassProperties.Compute(pc);
            double area = amp?.Area ?? 0.0;
            // Polygons under one square unit of area are dropped without adding a unit.
            if (area < 1.0)
                return;

            // circBoulary: points [0..circVertexCount-1]
            Point3d[] circPts = new Point3d[circVertexCount];
            for (int i = 0; i < circVertexCount; i++)
                circPts[i] = vertices[i];
            Polyline circBoulary = new Polyline(circPts);

            // divBoundary: remaining points circVertexCount..totalVerts-1 (we don't repeat first point)
            int divCount = totalVerts - circVertexCount;
            // With 8 vertices and circVertexCount 2, circ holds vertices 0-1 and div holds 2-7.
            // The chains share no point, and the closing edge from vertex 7 back to 0 belongs to
            // neither.
            Point3d[] divPts = new Point3d[divCount];
            for (int i = 0; i < divCount; i++)
                divPts[i] = vertices[circVertexCount + i];
            Polyline divBoundary = new Polyline(divPts);

            int[] heIndices = { heIndex };
            // T is built by reflection with nine arguments, so it needs a public constructor
            // taking them in this order. The new() constraint alone does not supply one, and
            // Activator throws MissingMethodException when none matches.
            AUnit unit = (T)Activator.CreateInstance(
                typeof(T),
                boundary,
                circBoulary,
                divBoundary,
                levels[levelNum + 1] - levels[levelNum],
                levelNum,
                units[levelNum].Count,
                heIndices,
                buildingId,
                null
            );
            units[levelNum].Add(unit);
        }

        /// <summary>
        /// Splits each section into two end units whose circulation chains are L-shaped, one from
        /// each end toward the middle. Only this halfedge's own offset line bounds them.
        /// </summary>
        private void CreateCornerLUnits<T>(int levelNum, Dictionary<Line, int> cornerLUnitSections) where T : AUnit, new()
        {
            if (cornerLUnitSections == null)
                return;
            foreach (Line line in cornerLUnitSections.Keys)
            {
                if (line == Line.Unset)
                    continue;
                int heIndex = cornerLUnitSections[line];
                if (circulationGraph == null || levelNum >= circulationGraph.Count)
                    continue;
                if (heIndex < 0 || heIndex >= circulationGraph[levelNum].Count)
                    continue;
                if (hegraph == null || heIndex >= hegraph.Halfedges.Count)
                    continue;
                Vector3d dir = line.Direction;
                if (!dir.Unitize())
                    continue;
                Vector3d moveThis = Vector3d.CrossProduct(dir, -Vector3d.ZAxis);
                if (!moveThis.Unitize())
                    continue;
                double t = circulationWidth[levelNum] * 0.5;
                double d = depth[levelNum];
                double coreHalf = coreWidth * 0.5;
                double L = line.Length;
                double half = L * 0.5;
                double tangent = d;   // length of tangent alone shorter sections
                // The tangent defaults to depth but is cut to 45% of L when two tangents would not
                // fit in the section: d = 6 and L = 10 give 4.5.
                if (tangent * 2.0 >= L)
                    tangent = L * 0.5 * (0.9);
                // moveThis is the left normal, and centerOrigin sits t to the right of line.From.
                // So P(u, t) lies on the section line itself, P(u, 0) half a width to its right,
                // and P(u, -t) a full width to its right.
                Point3d centerOrigin = line.From - moveThis * t;
                Func<double, double, Point3d> P = (u, v) => centerOrigin + dir * u + moveThis * v;
                double rayLen = d * 10.0 + t * 10.0 + 1.0;
                Func<double, Point3d> IntLocal = (u) =>
                {
                    Point3d pOffset = centerOrigin + dir * u;
                    Line ln = new Line(pOffset, moveThis * rayLen);
                    if (AFnLine.Intersection(offsets[levelNum][heIndex], ln, out Point3d? ip) && ip != null)
                        return ip.Value;
                    else return pOffset + moveThis * (t + d);
                };
                var halfedge = hegraph.Halfedges[heIndex];
                // In double-loaded buildings, only the lower index of a twin pair takes the
                // core-gap branch; all other types always take it. Single-loaded buildings start
                // the chain at v = -t, a full width from the line.
                bool isUpward = (buildingType == EBuildingType.double_loaded) ? (halfedge.Index < halfedge.Twin.Index) : true;
                double offsetX = (buildingType == EBuildingType.single_loaded) ? -t : 0.0;
                if (isUpward)
                {
                    // Two hexagons run from each end to half minus or plus coreHalf, leaving a
                    // coreWidth gap at mid-length. Each chain rises from offsetX to the line at
                    // the tangent and runs along the line to the gap.
                    Point3d[] v0 = new Point3d[]
                    {
                        P(tangent, offsetX),
                        P(tangent, t),
                        P(half - coreHalf, t),
                        IntLocal(half - coreHalf),
                        IntLocal(0.0),
                        P(0.0, offsetX)
                    };
                    EmitUnitWithExplicitChains<T>(levelNum, v0, circVertexCount: 3, heIndex: heIndex);
                    Point3d[] v1 = new Point3d[]
                    {
                        P(L - tangent, offsetX),
                        P(L - tangent, t),
                        P(half + coreHalf, t),
                        IntLocal(half + coreHalf),
                        IntLocal(L),
                        P(L, offsetX)
                    };
                    EmitUnitWithExplicitChains<T>(levelNum, v1, circVertexCount: 3, heIndex: heIndex);
                }
                else
                {
                    // Here the two units meet at mid-length with no gap, and the chain starts at v
                    // = 0, so offsetX plays no part.
                    Point3d[] v0 = new Point3d[]
                    {
                        P(tangent, 0.0),
                        P(tangent, t),
                        P(half, t),
                        IntLocal(half),
                        IntLocal(0.0),
                        P(0.0, 0.0)
                    };
                    EmitUnitWithExplicitChains<T>(levelNum, v0, circVertexCount: 3, heIndex: heIndex);
                    Point3d[] v1 = new Point3d[]
                    {
                        P(L - tangent, 0.0),
                        P(L - tangent, t),
                        P(half, t),
                        IntLocal(half),
                        IntLocal(L),
                        P(L, 0.0)
                    };
                    EmitUnitWithExplicitChains<T>(levelNum, v1, circVertexCount: 3, heIndex: heIndex);
                }
            }           
        }

        /// <summary>
        /// Follows the same local frame as the corner L units, but each end unit's chain turns at u
        /// = d and runs to a longer tangent. The stretch between u = tangent and L - tangent gets
        /// no unit here.
        /// </summary>
        private void CreateCenteredCoreCornerUnits<T>(int levelNum, Dictionary<Line, int> sections) where T : AUnit, new()
        {
            if (sections == null)
                return;
            foreach (Line line in sections.Keys)
            {
                if (line == Line.Unset)
                    continue;
                int heIndex = sections[line];
                if (circulationGraph == null || levelNum >= circulationGraph.Count)
                    continue;
                if (heIndex < 0 || heIndex >= circulationGraph[levelNum].Count)
                    continue;
                if (hegraph == null || heIndex >= hegraph.Halfedges.Count)
                    continue;
                Vector3d dir = line.Direction; if (!dir.Unitize()) continue;
                Vector3d moveThis = Vector3d.CrossProduct(dir, -Vector3d.ZAxis); if (!moveThis.Unitize()) continue;
                double t = circulationWidth[levelNum] * 0.5;
                double d = depth[levelNum];
                double coreHalf = coreWidth * 0.5;
                double minU = minWidthUnit[levelNum];
                double L = line.Length;
                double half = L * 0.5;
                double sumOf2T1Aw = d + circulationWidth[levelNum];
                var halfedge = hegraph.Halfedges[heIndex];
                bool isUpward = (buildingType == EBuildingType.double_loaded) ? (halfedge.Index < halfedge.Twin.Index) : true;
                double offsetX = (buildingType == EBuildingType.single_loaded) ? -t : 0.0;
                // For upward edges, the tangent stays at d plus the corridor width when a minimum
                // unit still fits between it and the core; otherwise it runs to the core edge.
                // E.g. d = 6, width 2, coreWidth 4, minU 4: L = 30 gives 15 - 2 - 8 = 5 ≥ 4, so
                // the tangent is 8, while L = 24 gives 2 < 4, so it is 10.
                double tangent = ( isUpward ) ?
                    ( ( half - coreHalf - sumOf2T1Aw >= minU ) ? sumOf2T1Aw : ( half - coreHalf ) ) 
                    : ( sumOf2T1Aw );
                // A tangent no longer than depth reverts to d plus the corridor width, so
                // P(tangent, t) stays beyond the chain's turn at u = d.
                if (tangent <= d)
                    tangent = sumOf2T1Aw;
                // build local coordinate helpers for this boundary line
                Point3d centerOrigin = line.From - moveThis * t;
                Func<double, double, Point3d> P = (u, v) => centerOrigin + dir * u + moveThis * v;
                // long ray to reach offsets line
                double rayLen = d * 10.0 + t * 10.0 + 1.0;
                Func<double, Point3d> Int = (u) =>
                {
                    Point3d pOffset = centerOrigin + dir * u;
                    Line ln = new Line(pOffset, moveThis * rayLen);
                    if (AFnLine.Intersection(offsets[levelNum][heIndex], ln, out Point3d? ip) && ip != null)
                        return ip.Value;
                    else return pOffset + moveThis * (t + d);
                };
                // The start unit's chain rises at u = d and runs along the line to the tangent,
                // while the unit reaches back to u = 0 on both sides. v1 mirrors it about
                // mid-length and lists its chain from the tangent toward the end.
                Point3d[] v0 = new Point3d[]
                {
                    P(d, offsetX),
                    P(d, t),
                    P(tangent, t),
                    Int(tangent),
                    Int(0.0),
                    P(0.0, offsetX)
                };
                EmitUnitWithExplicitChains<T>(levelNum, v0, circVertexCount: 3, heIndex: heIndex);
                Point3d[] v1 = new Point3d[]
                {
                    P(L - tangent, t), P(L - d, t), P(L - d, offsetX), P(L, offsetX), Int(L), Int(L - tangent)
                };
                EmitUnitWithExplicitChains<T>(levelNum, v1, circVertexCount: 3, heIndex: heIndex);
            }
        }

        /// <summary>
        /// Create central core units at this level from closed clockwise circulation loops
        /// if BuildingType == CENTRAL_CORE
        /// </summary>
        /// <param name="levelNum"></param>
        private void CreateCentralCore(int levelNum)
        {
            // Traces faces of hegraph by following Next from each unvisited halfedge. visited is
            // shared across starts, so a walk is abandoned, with its edges staying marked, if it
            // meets an edge already used or a halfedge whose end has degree below two. Only
            // closed, clockwise loops of three or more points become cores, offset by half the
            // corridor width through AFnPolyline.Offset.
            if (hegraph == null || buildingType != EBuildingType.central_core)
                return;
            // build loop of base edges
            var visited = new HashSet<int>();
            List<Polyline> corePolylines = new List<Polyline>();
            for (int idx = 0; idx < hegraph.Halfedges.Count; idx++)
            {
                if (visited.Contains(idx))
                    continue;
                var startEdge = hegraph.Halfedges[idx];
                var cur = startEdge;
                List<Point3d> polyPts = new List<Point3d>();
                List<int> heIndices = new List<int>();
                bool closedLoop = true;
                do
                {
                    if (visited.Contains(cur.Index))
                    {
                        closedLoop = false; // avoid interfering any visited loops
                        break;
                    }
                    // Loop points come from this level's circulation line at the halfedge's index,
                    // not from hegraph vertices, so the core follows the level's geometry.
                    polyPts.Add(circulationGraph[levelNum][cur.Index].From);
                    heIndices.Add(cur.Index);
                    visited.Add(cur.Index);
                    cur = cur.Next;
                    if (cur.End.GetDegree() < 2) // central-core-unreachable loop
                    {
                        closedLoop = false;
                        break;
                    }
                }
                while (cur != startEdge);
                if (!closedLoop)
                    continue;
                if (polyPts.Count < 3)
                    continue;
                // close polygon by repeating first point
                polyPts.Add(circulationGraph[levelNum][startEdge.Index].From);
                Polyline poly = new Polyline(polyPts);
                if (!poly.IsValid || !poly.IsClosed)
                    continue;
                if (poly.ToNurbsCurve().ClosedCurveOrientation() != CurveOrientation.Clockwise)
                    continue;
                Polyline offsetPolyline = AFnPolyline.Offset(
                    poly,
                    Vector3d.ZAxis,
                    circulationWidth[levelNum] * 0.5,
                    false,
                    true
                    );
                corePolylines.Add(offsetPolyline);
            }
            foreach (Polyline polyInner in corePolylines)
            {
                // Offsets that are empty, invalid, open, or of one square unit of area or less add
                // no core.
                if (polyInner == null || polyInner.Count == 0 || !polyInner.IsValid || !polyInner.IsClosed)
                    continue;
                PolylineCurve pcInner = new PolylineCurve(polyInner);
                var ampInner = AreaMassProperties.Compute(pcInner);
                double areaInner = ampInner?.Area ?? 0.0;
                if (areaInner > 1)
                {
                    // The core polyline serves as both boundary and circulation chain, with an
                    // empty division chain. heIndices is the whole visited set after the
                    // traversal, so every core on the level carries the same indices, including
                    // edges from abandoned walks.
                    AUnitCore retVal = new AUnitCore(
                    polyInner,
                    polyInner,
                    new Polyline(),
                    levels[levelNum + 1] - levels[levelNum],
                    levelNum,
                    units[levelNum].Count,
                    visited.ToArray(),
                    buildingId
                    );
                    units[levelNum].Add(retVal);
                }
            }
        }

        /// <summary>
        /// Create a skeleton corridor network (medial skeleton)
        /// from the building boundary
        /// </summary>
        /// <param name="boundary">Boundary polyline</param>
        /// <param name="holes"></param>
        public List<Polyline> CreateSkeletonCirculationGraph(Polyline boundary, List<Polyline> holes = null)
        {
            // Projects the boundary onto XY by dropping Z and builds its straight skeleton. It
            // returns one Z = 0 polyline per skeleton edge, taken from that edge's polygon.
            List<Polyline> retVal = new List<Polyline>();

            List<Vector2d> vec2DList = new List<Vector2d>();
            foreach (Point3d ptRhino in boundary as IList<Point3d>)
            {
                Vector2d curVec = new Vector2d(ptRhino.X, ptRhino.Y);
                vec2DList.Add(curVec);
            }
            // Points are passed in boundary order. Because only X and Y are passed, any elevation
            // of the boundary is lost and results sit at Z = 0.
            Skeleton skeleton = SkeletonBuilder.Build(vec2DList);

            foreach (EdgeResult edge in skeleton.Edges)
            {
                List<Point3d> pts = new List<Point3d>();
                foreach (Vector2d vec2D in edge.Polygon)
                {
                    Point3d pt = new Point3d(vec2D.X, vec2D.Y, 0.0);
                    pts.Add(pt);
                }
                Polyline pl = new Polyline(pts);
                retVal.Add(pl);
            }

            return retVal;
        }

        /// <summary>
        /// Update offset and graph information after potential changes
        /// Typically called after LoadFromFile
        /// </summary>
        /// <param name="offsets_"></param>
        /// <param name="circulation_"></param>
        public void UpdateOffsetAndCirculationGraph(
            List<List<Line>> offsets_, List<List<Line>> circulation_)
        {
            // Both checks only write a warning to the Rhino command line. The assignments still
            // run, so null or empty lists replace the current ones, stored as given rather than
            // copied.
            if (offsets_ == null || offsets_.Count == 0)
            {
                RhinoApp.WriteLine("TelmeLor: Updating Graph Failed: Offsets");
            }
            if (circulation_ == null || circulation_.Count == 0)
            {
                RhinoApp.WriteLine("TelmeLor: Updating Graph Failed: circulation_");
            }
            offsets = offsets_;
            circulationGraph = circulation_;
        }

        /// <summary>
        /// Change storey count without rebuilding the whole ABuildingGraph
        /// (preserves slider/semantic state).
        /// Updates levels + level-dependent lists (circulationGraph, params)
        /// and rebuilds offsets.
        /// </summary>
        public override bool SetStoreyCount(int storeys)
        {
            // Returns false without changes when there is no graph, fewer than two levels, or no
            // circulation lines. The request is clamped to 1-100 storeys, and a count that already
            // matches returns true at once.
            if (hegraph == null || levels == null || levels.Count < 2)
                return false;
            if (circulationGraph == null || circulationGraph.Count == 0)
                return false;
            storeys = (int)AMath.Clamp(storeys, 1.0, 100.0);
            int currentStoreys = levels.Count - 1;
            if (storeys == currentStoreys)
                return true;
            // The first storey's height is the spacing used for every added level.
            double storeyHeight = levels[1] - levels[0];
            if (storeyHeight <= 0.0) // it must have been uninitialised
                return false;
            // E.g. six levels (five storeys) cut to three storeys: RemoveRange(4, 2) leaves four
            // levels, and each per-level list keeps its first three entries. Lists already shorter
            // are left alone, and offsets is not trimmed here.
            if (storeys < currentStoreys) // REDUCE
            {
                // levels: keep first storeys+1
                levels.RemoveRange(storeys + 1, currentStoreys - storeys);
                // per-level: keep first storeys
                TrimToCount(circulationGraph, storeys);
                TrimToCount(circulationWidth, storeys);
                TrimToCount(depth, storeys);
                TrimToCount(minWidthUnit, storeys);
                TrimToCount(units, storeys);
            }
            else // INCREASE
            {
                // append upper levels by shifting the top level upward
                for (int level = currentStoreys; level < storeys; level++)
                {
                    // the top storey's lines rise by its own height onto the new storey's floor
                    Transform up = Transform.Translation(0.0, 0.0, levels[levels.Count - 1] - levels[levels.Count - 2]);
                    // E.g. levels [0, 3, 6] raised to four storeys gain 9, then 12. The
                    // translation is read before the add, so each copy rises by the height of the
                    // storey it copies, which differs from storeyHeight when storeys are uneven.
                    levels.Add(levels[levels.Count - 1] + storeyHeight);
                    // Line is a struct, so Transform changes only tmp and the source storey's
                    // lines stay where they are.
                    List<Line> src = circulationGraph[circulationGraph.Count - 1];
                    List<Line> lineList = new List<Line>(src.Count);
                    foreach (Line l in src)
                    {
                        Line tmp = l;
                        tmp.Transform(up);
                        lineList.Add(tmp);
                    }
                    circulationGraph.Add(lineList);
                    // Width, depth and minimum unit width carry over from the current top entry,
                    // and units gets an empty list for the new storey when units exists.
                    circulationWidth.Add(circulationWidth[circulationWidth.Count - 1]);
                    depth.Add(depth[depth.Count - 1]);
                    minWidthUnit.Add(minWidthUnit[minWidthUnit.Count - 1]);
                    if (units != null)
                        units.Add(new List<AUnit>());
                }
            }
            // Offsets and level boundaries are rebuilt only after every per-level list has its
            // final count.
            UpdateOffsetsByBuildingType();
            UpdateLevelBoundaries();
            return true;
        }

        /// <summary>
        /// Removes entries past count; null lists and lists of count or fewer entries are left
        /// unchanged. E.g. five entries trimmed to three lose indices 3 and 4.
        /// </summary>
        private static void TrimToCount<T>(List<T> list, int count)
        {
            if (list != null && list.Count > count)
                list.RemoveRange(count, list.Count - count);
        }

        /// <summary>
        /// Applies one set of clamped values to each selected storey, then rebuilds offsets once. A
        /// null selectedLevels means every storey, 0 to levels.Count - 2.
        /// </summary>
        public void UpdateBuildingAttributes(
            double circulationWidth_, double depth_, double minWidthUnit_,
            int[] selectedLevels)
        {
            if (hegraph == null)
                return;
            if (selectedLevels == null)
            {
                List<int> s_default = new List<int>();
                for (int levelNum = 0; levelNum < levels.Count - 1; levelNum++)
                {
                    s_default.Add(levelNum);
                }
                selectedLevels = s_default.ToArray();
            }
            foreach (int levelNum in selectedLevels)
            {
                // Levels beyond the end of any of the three parameter lists are skipped.
                if (!(levelNum < circulationWidth.Count && levelNum < depth.Count) ||
                    !(levelNum < minWidthUnit.Count))
                {
                    continue;
                }
                // Ranges are corridor width 0.6-10, depth 0-20, and minimum unit width 0.6-20;
                // e.g. a requested width of 12 is stored as 10.
                circulationWidth[levelNum] = AMath.Clamp(circulationWidth_, 0.6, 10.0);
                depth[levelNum] = AMath.Clamp(depth_, 0.0, 20.0);
                minWidthUnit[levelNum] = AMath.Clamp(minWidthUnit_, 0.6, 20.0);
            }
            UpdateOffsetsByBuildingType();
        }
    }
}
