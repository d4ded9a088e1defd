/*
 * Builds, for each building level, the corner pieces of the internal circulation network and
 * measures corridor lengths with dead ends trimmed across levels. GetNodePolyGraph walks the
 * shared half-edge graph hegraph. At each vertex where two or more edges meet, it joins every
 * incoming half-edge to its Next with a three-point polyline, offsets that polyline by half the
 * circulation width, and files it as convex or concave according to CheckConcave. The per-level
 * lists offsets and circulationGraph are read by half-edge index, so their entries must line up
 * with hegraph.Halfedges. GetGoverningCorridorLength calls GetGoverningDangleEndPoint for each
 * degree-one end, which pulls that end back to the shortest reach of the same half-edge on any
 * other level.
 */
using Rhino.Geometry;
using SpatialSlur.Meshes;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelmeLor.Architecture {
    /// <summary>
    /// 내부 동선 생성을 위한 그래프 구조 클래스입니다. (☞ﾟヮﾟ)☞
    /// </summary>
    public partial class ABuildingGraph : ABuildingBase {
        /// <summary>
        /// 주어진 레벨의 노드에 대한 다각형(Polyline) 그래프를 계산합니다. (☞ﾟヮﾟ)☞
        /// </summary>
        /// <param name="levelNum">레벨 인덱스</param>
        /// <param name="convex">볼록한 다각형들을 저장할 딕셔너리</param>
        /// <param name="concave">오목한 다각형들을 저장할 딕셔너리</param>
        /// <param name="selectedIndices">계산할 노드 인덱스 필터 (null이면 전체)</param>
        private void GetNodePolyGraph(int levelNum, out Dictionary<int[], Polyline> convex, out Dictionary<int[], Polyline> concave, int[] selectedIndices = null) {
            // Both outputs are created before any early return, so callers always get empty
            // dictionaries instead of unassigned ones. Keys are the half-edge pair [incoming,
            // next], compared through ArrayEqualityComparer.
            convex = new Dictionary<int[], Polyline>(new ArrayEqualityComparer());
            concave = new Dictionary<int[], Polyline>(new ArrayEqualityComparer());

            if (hegraph == null) return;

            // 데이터 유효성 체크 (≧◠‿◠)☞
            if (offsets.Count <= levelNum || circulationGraph.Count <= levelNum) {
                // A level beyond either per-level list yields empty results.
                return;
            }

            foreach (var vertex in hegraph.Vertices) {
                // Degree-one vertices are dead ends with no corner to join, so they are skipped.
                if (vertex.GetDegree() > 1) {
                    foreach (var he in vertex.IncomingHalfedges) {
                        // 인덱스 필터링 검사 ( ͡° ͜ʖ ͡°)
                        if (selectedIndices != null) {
                            // The filter checks only the incoming half-edge index, not the Next
                            // index of the pair.
                            if (!selectedIndices.Contains(he.Index)) continue;
                        }
                        // 볼록한 경우 (Convex)
                        if (this.CheckConcave(levelNum, he, he.Next) == false) {
                            // This branch reads offsets and circulation lines by twin and Next
                            // indices, so it runs only when both lists for this level hold exactly
                            // one entry per half-edge; otherwise no convex piece is made for this
                            // pair.
                            if (offsets[levelNum].Count == hegraph.Halfedges.Count &&
                                circulationGraph[levelNum].Count == hegraph.Halfedges.Count) {
                                Point3d curttoNextOfs = offsets[levelNum][he.Twin.Index].From;
                                // The projection of the twin's offset start onto this half-edge's
                                // circulation line is the first candidate. Its distance to the
                                // twin's circulation end decides whether it is kept, moved or
                                // snapped.
                                Point3d curttoCirc = AFnLine.ClosestPoint(circulationGraph[levelNum][he.Index], curttoNextOfs, true);
                                double curttoCirc2cur = Math.Abs((circulationGraph[levelNum][he.Twin.Index].To - curttoCirc).Length);

                                // With minWidthUnit 1.5, a distance of 2.0 lies between 1.5 and
                                // 3.0, so the point moves. At 3.0 or more it stays as projected.
                                if (curttoCirc2cur < minWidthUnit[levelNum] * 2 && curttoCirc2cur > minWidthUnit[levelNum]) {
                                    if (he.Start.GetDegree() > 1) {
                                        // When the start vertex is also a junction, the point goes
                                        // to the midpoint of the twin circulation line.
                                        curttoCirc = (circulationGraph[levelNum][he.Twin.Index].To + circulationGraph[levelNum][he.Twin.Index].From) * 0.5;
                                    }
                                    else {
                                        // At a dead-end start the point is placed past the twin's
                                        // end, stepping back along that line by depth plus
                                        // circulation width.
                                        Vector3d dir = -circulationGraph[levelNum][he.Twin.Index].Direction;
                                        dir.Unitize();
                                        dir *= (depth[levelNum] + circulationWidth[levelNum]);
                                        curttoCirc = circulationGraph[levelNum][he.Twin.Index].To + dir;
                                    }
                                }
                                else if (curttoCirc2cur < minWidthUnit[levelNum]) {
                                    // Below minWidthUnit the point snaps to the twin's end, or to
                                    // the twin's midpoint if the start vertex is a junction.
                                    curttoCirc = circulationGraph[levelNum][he.Twin.Index].To;
                                    if (he.Start.GetDegree() > 1) {
                                        curttoCirc = (circulationGraph[levelNum][he.Twin.Index].To + circulationGraph[levelNum][he.Twin.Index].From) * 0.5;
                                    }
                                }

                                // The same three-way rule applies on the outgoing side, using the
                                // Next half-edge's twin and its From end. The degree test here
                                // also reads he.Start.
                                Point3d nextOfs = offsets[levelNum][he.Next.Twin.Index].To;
                                Point3d nextCirc = AFnLine.ClosestPoint(circulationGraph[levelNum][he.Next.Index], nextOfs, true);
                                double nextCirc2next = Math.Abs((circulationGraph[levelNum][he.Next.Twin.Index].From - nextCirc).Length);

                                if (nextCirc2next < minWidthUnit[levelNum] * 2 && nextCirc2next > minWidthUnit[levelNum]) {
                                    if (he.Start.GetDegree() > 1) {
                                        nextCirc = (circulationGraph[levelNum][he.Next.Twin.Index].From + circulationGraph[levelNum][he.Next.Twin.Index].To) * 0.5;
                                    }
                                    else {
                                        Vector3d nextDir = circulationGraph[levelNum][he.Next.Twin.Index].Direction;
                                        nextDir.Unitize();
                                        nextDir *= (depth[levelNum] + circulationWidth[levelNum]);
                                        nextCirc = circulationGraph[levelNum][he.Next.Twin.Index].From + nextDir;
                                    }
                                }
                                else if (nextCirc2next < minWidthUnit[levelNum]) {
                                    nextCirc = circulationGraph[levelNum][he.Next.Twin.Index].From;
                                    if (he.Start.GetDegree() > 1) {
                                        nextCirc = (circulationGraph[levelNum][he.Next.Twin.Index].From + circulationGraph[levelNum][he.Next.Twin.Index].To) * 0.5;
                                    }
                                }

                                // The middle vertex of the polyline is the twin's circulation
                                // start, between the two side points.
                                Point3d curFrom = circulationGraph[levelNum][he.Twin.Index].From;

                                var polyline = new Polyline {
                                    curttoCirc, curFrom, nextCirc
                                };

                                // The centre polyline is offset by half the circulation width,
                                // with -Z as the reference axis.
                                Polyline offsetPoly1 = AFnPolyline.Offset(polyline, -Vector3d.ZAxis, circulationWidth[levelNum] * 0.5, false, true);
                                // Dictionary.Add throws if an equal pair key is already present.
                                convex.Add(new int[] { he.Index, he.Next.Index }, offsetPoly1);
                            }
                        }
                        // 오목한 경우 (Concave)
                        if (this.CheckConcave(levelNum, he, he.Next)) {
                            // This branch guards only he.Index against the offsets count.
                            if (he.Index < offsets[levelNum].Count) {
                                Point3d toOffsetPoint = offsets[levelNum][he.Index].To;

                                // Both side points are projections of the incoming offset end,
                                // onto the incoming line and onto the outgoing line. The incoming
                                // line's end is the corner.
                                Point3d tocirc = AFnLine.ClosestPoint(circulationGraph[levelNum][he.Index], toOffsetPoint, true);
                                Point3d tonext = AFnLine.ClosestPoint(circulationGraph[levelNum][he.Next.Index], toOffsetPoint, true);
                                Point3d toNextPoint = circulationGraph[levelNum][he.Index].To;

                                var polyline = new Polyline {
                                    tocirc, toNextPoint, tonext
                                };

                                Polyline offsetPoly2 = AFnPolyline.Offset(polyline, -Vector3d.ZAxis, circulationWidth[levelNum] * 0.5, false, true);
                                concave.Add(new int[] { he.Index, he.Next.Index }, offsetPoly2);

                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 지정된 레벨에서 하프엣지의 복도 길이를 계산합니다. 막다른 끝은 결정된 끝점까지로 줄입니다. (☞ﾟヮﾟ)☞
        /// </summary>
        private double GetGoverningCorridorLength(int levelNum, int heIndex) {
            // heIndex must be valid both in hegraph and in this level's circulation list.
            HeGraph3d.Halfedge he = hegraph.Halfedges[heIndex];
            Line edgeLine = circulationGraph[levelNum][heIndex];

            Point3d start = edgeLine.From;
            Point3d end = edgeLine.To;

            // Only dead-end sides are trimmed, and junction sides keep their full extent. For
            // example, a 12-long line whose To end dangles and is trimmed by 3 gives 9.
            if (he.Start.GetDegree() == 1) start = GetGoverningDangleEndPoint(levelNum, heIndex, true, out _);
            if (he.End.GetDegree() == 1) end = GetGoverningDangleEndPoint(levelNum, heIndex, false, out _);

            return start.DistanceTo(end);
        }

        /// <summary>
        /// 막다른 복도 끝점을 다른 층의 같은 엣지 중 가장 짧은 범위에 맞춰 결정합니다. (☞ﾟヮﾟ)☞
        /// surplus는 줄어든 길이를 의미합니다.
        /// </summary>
        private Point3d GetGoverningDangleEndPoint(int levelNum, int heIndex, bool atFrom, out double surplus) {
            surplus = 0.0;
            Line edge = circulationGraph[levelNum][heIndex];
            Point3d anchor = atFrom ? edge.From : edge.To;
            Point3d otherEnd = atFrom ? edge.To : edge.From;
            // The direction points from the fixed end toward the end being trimmed. A zero-length
            // edge cannot be normalised, so the anchor is returned unchanged with surplus 0.
            Vector3d direction = anchor - otherEnd;
            if (!direction.Unitize()) return anchor;

            // Because direction is a unit vector, this equals the edge length.
            double currentAlong = (anchor - otherEnd) * direction;
            double governingAlong = currentAlong;

            // Each other level's line with the same index is projected onto this axis, measured
            // from otherEnd. The farther of its two ends is that level's reach, and the smallest
            // reach wins. Null lists, short lists and near-zero lines are skipped.
            for (int i = 0; i < circulationGraph.Count; i++) {
                if (i == levelNum) continue;
                var graph = circulationGraph[i];
                if (graph == null || heIndex >= graph.Count) continue;
                var line = graph[heIndex];
                if (line.Length <= 1e-9) continue;
                double otherMax = Math.Max((line.From - otherEnd) * direction, (line.To - otherEnd) * direction);
                if (otherMax < governingAlong) governingAlong = otherMax;
            }

            // The clamp stops the trimmed end from passing behind otherEnd.
            if (governingAlong < 0.0) governingAlong = 0.0;
            surplus = currentAlong - governingAlong;
            // For example, with length 10 and another level whose ends project to 4 and 7,
            // governingAlong is 7 and surplus is 3. The result is then otherEnd + 7·direction. If
            // no level is shorter, the anchor is kept.
            if (surplus <= 1e-9) {
                surplus = 0.0;
                return anchor;
            }

            return otherEnd + direction * governingAlong;
        }
    }
}
