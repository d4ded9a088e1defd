/*
 * Splits a closed land polyline into parcels and lays out streets on one shared vertex mesh.
 * CoGenerate builds a CoMesh and cuts it along any prescribed roads. It then runs levels of
 * splitting (the best-scored virtual cut per parcel), short-edge collapse and street generation
 * until a level splits nothing or MaxLevels is reached. Afterwards it joins street components,
 * optionally relaxes vertex positions, and emits polylines and statistics. Every stage edits the
 * same state: Pts indexed by parcel rings, and undirected edge keys in Streets, BoundaryEdges and
 * PrescribedEdges, so each vertex insertion or merge must update rings and edge sets together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace TelmeLor.Architecture
{
    /// <summary>
    /// 土地区画と街路の共同生成。土地は各段階で仮想切割の全候補を評価して
    /// 分割し, 短い共有辺を畳み, 到達できない区画群へアクセス路を生成して
    /// 既存の街路網へ接続する。必要に応じてレイアウトを最適化する。
    ///
    /// モデル: 単一の頂点共有メッシュ (Pts, Parcels, Streets)。区画リングと
    /// 街路辺は同じ頂点を参照する。
    /// </summary>
    public static class ACoGenParcels
    {
        /// <summary>分割・結合過程のログ出力を有効にする。</summary>
        public static bool Verbose = false;

        /// <summary>頂点を同一とみなす距離。</summary>
        private const double WeldTol = 0.05;

        /// <summary>切割や道の連結線を細分する最大間隔。</summary>
        private const double CutSubdivLen = 12.0;

        /// <summary>切割の端点を辺の端点へ吸着する距離。</summary>
        private const double EndpointSnapTol = 1.5;

        /// <summary>Split the land level by level, merging short shared edges and
        /// generating streets after each level; then finalize the streets,
        /// optionally optimize the layout, and emit the result.</summary>
        public static CoGenResult CoGenerate(
            Polyline land, List<Polyline> prescribedStreets,
            double minParcelArea, CoGenOptions options)
        {
            // A null options object is replaced by defaults, because every later stage reads
            // thresholds, weights and the street pattern from it.
            if (options == null) options = new CoGenOptions();
            var result = new CoGenResult();
            // The CoMesh constructor throws ArgumentException unless the land has at least four
            // points and ends within WeldTol of its start. That exception is not caught here;
            // SubdivideFace catches it.
            var mesh = new CoMesh(land, options);

            // prescribed streets cut the land first
            if (prescribedStreets != null && prescribedStreets.Count > 0)
                result.Stats.PrescribedNotes = SeedPrescribed(mesh, prescribedStreets);

            // level counts finished levels, and MaxLevels caps how many are attempted.
            int level = 0;
            while (level < options.MaxLevels)
            {
                level++;
                int split = SplitLevel(mesh, minParcelArea, options);
                // A level that splits nothing ends the loop and is not counted. If level 3
                // produces no split, level drops back to 2, so MaxLevel reports the last level
                // that split at least one parcel.
                if (split == 0) { level--; break; }
                // Merging runs after the splits of the same level, so streets are generated on the
                // merged topology rather than on slivers that are about to vanish.
                int merged = RemoveShortEdges(mesh, options);
                result.Stats.ShortEdgeMerges += merged;
                // Streets are generated after every level, not only at the end. ScoreCandidate
                // rewards cuts whose children front existing streets, so the next level's scoring
                // depends on the access paths added here.
                GenerateStreets(mesh, options, level, minParcelArea);
                if (options.RecordSnapshots)
                    result.LevelSnapshots.Add(mesh.Snapshot(level));
                if (Verbose)
                    Console.WriteLine($"  level {level}: {mesh.AliveCount()} parcels, {split} splits, {merged} merges");
            }
            // When the loop runs to completion, level equals MaxLevels here.
            result.Stats.MaxLevel = level;
            // Joining street components and closing loop-pattern dead ends happens once, after the
            // final level.
            FinalizeStreets(mesh, options);
            // Without optimization, the pre and post statistics get the same unoptimized values so
            // that both fields are filled either way.
            if (options.Optimize) OptimizeLayout(mesh, options, result.Stats);
            else
            {
                // record the unoptimized values under the same names
                result.Stats.PostOptIAvg = result.Stats.PreOptIAvg = mesh.AverageIrregularity(options);
                // Only the mean deviation is kept; the worst-case out value is discarded.
                double d = mesh.JunctionDeviation(options, out _);
                result.Stats.PostOptJuncDev = result.Stats.PreOptJuncDev = d;
            }
            // Emit reads the final mesh and fills the parcel, street and statistics fields of the
            // result.
            mesh.Emit(result, options, minParcelArea);
            return result;
        }

        // ================================================================
        //  Face subdivision
        // ================================================================

        /// <summary>Subdivide one face into lots of about targetLotArea. Returns the
        /// lot attributes with their street edges identified against frontageLines
        /// and the generated streets (within identificationTolerance), or null on
        /// failure. accessCandidates receives the generated streets.</summary>
        public static List<AParcelAttributes> SubdivideFace(
            Polyline facePoly, double targetLotArea, List<Line> frontageLines,
            double identificationTolerance,
            out List<Polyline> accessCandidates)
        {
            // The out list is assigned before any return, so callers always receive a list, empty
            // on every failure path.
            accessCandidates = new List<Polyline>();
            // Fewer than four points cannot form a closed ring with three distinct corners, and
            // target areas under 1 are rejected outright.
            if (facePoly == null || facePoly.Count < 4 || targetLotArea < 1.0)
                return null;
            try
            {
                var land = new Polyline(facePoly);
                // An explicit closing point is appended because CoMesh requires the first and last
                // points to lie within WeldTol.
                if (!land.IsClosed) land.Add(land[0]);
                // The split floor is derived from the target lot area. A target of 300 gives a
                // minimum of about 214.3, which SplitLevel then multiplies by SplitFloorMargin; a
                // parcel is split only while it is at least twice that floor.
                var minArea = targetLotArea / 1.4;
                // The face is generated with no prescribed streets and default options, whatever
                // options the caller uses elsewhere.
                var res = CoGenerate(land, null, minArea, new CoGenOptions());
                if (res == null || res.Parcels.Count == 0) return null;

                // frontage lines plus the generated street segments
                var lines = new List<Line>(frontageLines ?? new List<Line>());
                foreach (var s in res.Streets)
                {
                    // Each street polyline contributes one Line per consecutive vertex pair; a
                    // two-point street yields a single segment.
                    for (int i = 0; i + 1 < s.Count; i++)
                        lines.Add(new Line(s[i], s[i + 1]));
                    accessCandidates.Add(s);
                }
                var attrs = new List<AParcelAttributes>();
                foreach (var p in res.Parcels)
                {
                    // Street edge indices are found against the combined line list within the
                    // caller's tolerance and stored with the parcel outline.
                    var idx = AParcel.IdentifyStreetEdgeIndices(p, lines, identificationTolerance);
                    attrs.Add(new AParcelAttributes(p, idx));
                }
                return attrs;
            }
            catch (Exception e)
            {
                // Any exception, including the CoMesh closed-land check, is reduced to a null
                // result, with a log line only when Verbose is set.
                if (Verbose) Console.WriteLine($"  SubdivideFace failed: {e.Message}");
                // The out list is reset so that a partially filled candidate list is never
                // returned alongside a null result.
                accessCandidates = new List<Polyline>();
                return null;
            }
        }

        // ================================================================
        //  Geometry helpers
        // ================================================================

        internal static double SignedArea(List<int> ring, CoMesh m)
        {
            // Shoelace formula over the ring's xy coordinates, wrapping from the last vertex to
            // the first. The unit square (0,0),(1,0),(1,1),(0,1) sums to 2 and returns +1;
            // counter-clockwise rings are positive.
            double a = 0;
            int n = ring.Count;
            for (int i = 0; i < n; i++)
            {
                var p = m.Pts[ring[i]]; var q = m.Pts[ring[(i + 1) % n]];
                a += p.X * q.Y - q.X * p.Y;
            }
            return a * 0.5;
        }

        /// <summary>
        /// Same shoelace sum as SignedArea, but over explicit points. It is used for virtual
        /// children that do not exist in the mesh yet.
        /// </summary>
        internal static double SignedAreaPts(List<Point3d> pts)
        {
            double a = 0;
            int n = pts.Count;
            for (int i = 0; i < n; i++)
            {
                var p = pts[i]; var q = pts[(i + 1) % n];
                a += p.X * q.Y - q.X * p.Y;
            }
            return a * 0.5;
        }

        /// <summary>
        /// Even-odd ray casting toward +x. The division is only evaluated when the edge straddles
        /// p.Y, so horizontal edges never divide by zero. Points exactly on the boundary may come
        /// out either way.
        /// </summary>
        internal static bool PointInRing(Point3d p, List<int> ring, CoMesh m)
        {
            bool inside = false;
            int n = ring.Count;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                var pi = m.Pts[ring[i]]; var pj = m.Pts[ring[j]];
                if ((pi.Y > p.Y) != (pj.Y > p.Y) &&
                    p.X < (pj.X - pi.X) * (p.Y - pi.Y) / (pj.Y - pi.Y) + pi.X)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>線分 p1p2 と p3p4 の厳密な交差判定 (xy)。</summary>
        internal static bool SegmentsCross(Point3d p1, Point3d p2, Point3d p3, Point3d p4)
        {
            // The crossing is strict: each segment's endpoints must lie on opposite sides of the
            // other beyond 1e-9. Touching at an endpoint or collinear overlap is therefore not a
            // crossing, which lets RingSimple compare edges that share vertices.
            double d1 = Cross2(p3, p4, p1), d2 = Cross2(p3, p4, p2);
            double d3 = Cross2(p1, p2, p3), d4 = Cross2(p1, p2, p4);
            if (((d1 > 1e-9 && d2 < -1e-9) || (d1 < -1e-9 && d2 > 1e-9)) &&
                ((d3 > 1e-9 && d4 < -1e-9) || (d3 < -1e-9 && d4 > 1e-9)))
                return true;
            return false;
        }

        /// <summary>
        /// Twice the signed area of triangle abc; it is positive when c lies to the left of the
        /// directed line a→b.
        /// </summary>
        private static double Cross2(Point3d a, Point3d b, Point3d c) =>
            (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);

        /// <summary>
        /// The projection parameter is clamped to [0,1], so points beyond either end measure to
        /// that endpoint. A zero-length segment falls back to the distance to a.
        /// </summary>
        internal static double DistToSegment(Point3d p, Point3d a, Point3d b)
        {
            var v = new Vector3d(b.X - a.X, b.Y - a.Y, 0);
            double len2 = v.X * v.X + v.Y * v.Y;
            if (len2 < 1e-12) return p.DistanceTo(a);
            double t = ((p.X - a.X) * v.X + (p.Y - a.Y) * v.Y) / len2;
            t = Math.Max(0.0, Math.Min(1.0, t));
            var proj = new Point3d(a.X + t * v.X, a.Y + t * v.Y, 0);
            return p.DistanceTo(proj);
        }

        /// <summary>線分上の最近点 (端点そのものを避けるため t を 0.001–0.999 に制限)。</summary>
        internal static Point3d ProjectToSegment(Point3d p, Point3d a, Point3d b)
        {
            var v = new Vector3d(b.X - a.X, b.Y - a.Y, 0);
            double len2 = v.X * v.X + v.Y * v.Y;
            if (len2 < 1e-12) return a;
            double t = ((p.X - a.X) * v.X + (p.Y - a.Y) * v.Y) / len2;
            t = Math.Max(0.001, Math.Min(0.999, t));
            return new Point3d(a.X + t * v.X, a.Y + t * v.Y, 0);
        }


        /// <summary>線分AB(P + t*(Q-P))とCD(R + u*(S-R))の交点計算。</summary>
        internal static bool SegSegIntersect(Point3d a, Point3d b, Point3d c, Point3d d,
                                             out double t, out double u)
        {
            // Solves a + t(b−a) = c + u(d−c) as infinite lines. t and u are returned unbounded, so
            // callers check that both lie in their segments. Parallel or degenerate pairs (|denom|
            // < 1e-12) report no intersection.
            t = u = 0.0;
            double ex = b.X - a.X, ey = b.Y - a.Y;
            double fx = d.X - c.X, fy = d.Y - c.Y;
            double denom = ex * fy - ey * fx;
            if (Math.Abs(denom) < 1e-12) return false;
            double dx = c.X - a.X, dy = c.Y - a.Y;
            t = (dx * fy - dy * fx) / denom;
            u = (dx * ey - dy * ex) / denom;
            return true;
        }

        // ================================================================
        //  Splitting (level stage)
        // ================================================================

        internal static int SplitLevel(CoMesh mesh, double minArea, CoGenOptions opt)
        {
            // Each child of a split must reach floor, so only parcels of at least twice the floor
            // are tried. With minArea 200 and a margin of 1.2, floor is 240 and parcels under 480
            // are skipped.
            double floor = minArea * opt.SplitFloorMargin;
            // The alive ids are snapshotted and sorted before the loop. CommitSplit appends
            // children to mesh.Parcels, so children born in this level are not split again until
            // the next one, and the order is deterministic.
            var alive = mesh.Parcels.Where(p => p.Alive).Select(p => p.Id).OrderBy(i => i).ToList();
            int splits = 0;
            foreach (int pid in alive)
            {
                var p = mesh.Parcels[pid];
                // A parcel in the snapshot is re-checked for being alive before it is measured.
                if (!p.Alive) continue;
                double area = Math.Abs(SignedArea(p.Ring, mesh));
                if (area < 2 * floor) continue;
                // Of all candidate lines, the highest-scoring valid cut is returned, or null when
                // none passes the area and angle checks.
                var cand = BestCandidate(mesh, p, floor, opt);
                if (cand == null) continue;
                // The commit also inserts the cut endpoints into the neighbouring parcels' rings,
                // so the mesh stays conforming across the shared edge.
                CommitSplit(mesh, p, cand);
                splits++;
            }
            return splits;
        }

        /// <summary>
        /// A straight cut from PA on ring edge EdgeA to PB on ring edge EdgeB. Edge i runs from
        /// Ring[i] to Ring[i+1], and UA and UB are the parameters along those edges. Q is the score
        /// written by ScoreCandidate.
        /// </summary>
        private sealed class CutCandidate
        {
            public int EdgeA;
            public double UA;
            public Point3d PA;
            public int EdgeB;
            public double UB;
            public Point3d PB;
            public double Q;
        }

        /// <summary>
        /// Lines are clipped to the parcel, scored on virtual children, and the best Q kept.
        /// Because the comparison is strict, the first of several equally scored candidates in
        /// CandidateLines order wins.
        /// </summary>
        private static CutCandidate BestCandidate(CoMesh mesh, CoParcel p, double floor, CoGenOptions opt)
        {
            var ring = p.Ring;
            var lines = CandidateLines(mesh, p, opt);
            CutCandidate best = null;
            foreach (var l in lines)
            {
                var cand = ClipLineToParcel(mesh, ring, l[0], l[1]);
                if (cand == null) continue;
                if (!ScoreCandidate(mesh, ring, cand, floor, opt)) continue;
                if (best == null || cand.Q > best.Q) best = cand;
            }
            return best;
        }

        /// <summary>候補の切割線 (2点で表す直線): 隣接しない辺の対を結ぶ線,
        /// 各辺から内側への垂線, 主軸に直交する線。数が上限を超えれば
        /// 等間隔に間引く。</summary>
        private static List<Point3d[]> CandidateLines(CoMesh mesh, CoParcel p, CoGenOptions opt)
        {
            // Sides are runs of ring vertices between consecutive corner positions, so collinear
            // subdivision vertices do not create extra sides.
            var ringIds = p.Ring;
            int L = ringIds.Count;
            var corners = CoMesh.CornerPositionsOf(ringIds, mesh, opt);
            int K = corners.Count;
            var lines = new List<Point3d[]>();

            // lines joining points on two non-adjacent sides
            double[][] ratios = { new[] { 0.5, 0.5 }, new[] { 0.3, 0.7 }, new[] { 0.7, 0.3 } };
            for (int i = 0; i < K; i++)
            {
                // Starting j at i+2 skips neighbouring sides. For a four-cornered parcel only
                // (0,2) and (1,3) remain, giving six lines; a triangle gets none from this group.
                for (int j = i + 2; j < K; j++)
                {
                    // Side 0 and side K−1 meet at corner 0, so this pair is adjacent through the
                    // wrap-around and is skipped too.
                    if (i == 0 && j == K - 1) continue; // adjacent corners
                    foreach (var r in ratios)
                    {
                        var a = PointOnSide(mesh, ringIds, corners, i, r[0]);
                        var b = PointOnSide(mesh, ringIds, corners, j, r[1]);
                        // Point pairs closer than 1 m would give an unstable direction and are
                        // dropped.
                        if (a.DistanceTo(b) > 1.0) lines.Add(new[] { a, b });
                    }
                }
            }

            // inward perpendiculars from each side
            for (int i = 0; i < K; i++)
                foreach (double r in new[] { 0.35, 0.5, 0.65 })
                {
                    // local side direction around the foot point
                    var s0 = PointOnSide(mesh, ringIds, corners, i, Math.Max(0.02, r - 0.02));
                    // The foot point's local direction is taken from points 0.02 of the side
                    // length before and after it, clamped to [0.02, 0.98], so feet near a bend
                    // follow the local edge.
                    var s1 = PointOnSide(mesh, ringIds, corners, i, Math.Min(0.98, r + 0.02));
                    var dir = new Vector3d(s1.X - s0.X, s1.Y - s0.Y, 0);
                    // A zero direction (coincident sample points) yields no perpendicular for this
                    // foot.
                    if (!dir.Unitize()) continue;
                    var outward = new Vector3d(-dir.Y, dir.X, 0);
                    var o = PointOnSide(mesh, ringIds, corners, i, r);
                    var probe = new Point3d(o.X + outward.X, o.Y + outward.Y, 0);
                    // The left normal is tested with a probe 1 m away and flipped if the probe is
                    // outside, so the stored line points into the parcel. ClipLineToParcel extends
                    // it both ways anyway.
                    if (!PointInRing(probe, ringIds, mesh)) outward = -outward;
                    lines.Add(new[] { o, o + outward });
                }

            // lines perpendicular to the dominant axis
            Vector3d axis;
            Point3d cen;
            // Lines across the parcel are placed along its principal axis, perpendicular to it, to
            // cut elongated parcels across their length.
            DominantAxis(mesh, ringIds, out axis, out cen);
            var perpAxis = new Vector3d(-axis.Y, axis.X, 0);
            // lo and hi are the extent of the ring's vertices projected onto the axis, measured
            // from the centroid.
            double lo = double.MaxValue, hi = double.MinValue;
            foreach (int i in ringIds)
            {
                double t = (mesh.Pts[i].X - cen.X) * axis.X + (mesh.Pts[i].Y - cen.Y) * axis.Y;
                lo = Math.Min(lo, t); hi = Math.Max(hi, t);
            }
            // Five cuts at fractions of that extent. With lo = −20 and hi = 30, the 0.5 fraction
            // gives t = 5, a point 5 m along the axis from the centroid.
            foreach (double frac in new[] { 0.5, 0.35, 0.65, 0.42, 0.58 })
            {
                double t = lo + frac * (hi - lo);
                var pt = new Point3d(cen.X + t * axis.X, cen.Y + t * axis.Y, 0);
                lines.Add(new[] { pt, pt + perpAxis });
            }

            // cap the candidate count by even sampling
            if (lines.Count > opt.CandidateCap)
            {
                var cut = new List<Point3d[]>();
                double step = (double)lines.Count / opt.CandidateCap;
                for (int i = 0; i < opt.CandidateCap; i++) cut.Add(lines[(int)(i * step)]);
                lines = cut;
            }
            return lines;
        }

        /// <summary>角 side から次の角までの辺列上で, 長さ比 frac の位置の点。</summary>
        private static Point3d PointOnSide(CoMesh mesh, List<int> ring, List<int> corners,
                                           int side, double frac)
        {
            // The side runs from ring position corners[side] to the next corner, wrapping past the
            // end of the ring, and includes both corner points.
            int n = ring.Count;
            int a = corners[side], b = corners[(side + 1) % corners.Count];
            var pts = new List<Point3d>();
            int k = a;
            while (true)
            {
                pts.Add(mesh.Pts[ring[k]]);
                if (k == b) break;
                k = (k + 1) % n;
            }
            double len = 0;
            for (int i = 0; i + 1 < pts.Count; i++)
                len += pts[i].DistanceTo(pts[i + 1]);
            // frac is a fraction of the side's polyline length, not of its vertex count.
            double target = len * frac;
            double acc = 0;
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                double d = pts[i].DistanceTo(pts[i + 1]);
                // Zero-length segments are skipped. For segment lengths 3 and 5 with frac 0.5,
                // target is 4, so the point lies at u = (4−3)/5 = 0.2 along the second segment.
                if (acc + d >= target && d > 1e-9)
                {
                    double u = (target - acc) / d;
                    return new Point3d(pts[i].X + u * (pts[i + 1].X - pts[i].X),
                                       pts[i].Y + u * (pts[i + 1].Y - pts[i].Y), 0);
                }
                acc += d;
            }
            // When rounding leaves the target unreached, the side's end corner is returned.
            return pts[pts.Count - 1];
        }

        /// <summary>辺長で重み付けした重心と二次モーメントから求める主軸。</summary>
        private static void DominantAxis(CoMesh mesh, List<int> ring, out Vector3d axis, out Point3d centroid)
        {
            // Edges are weighted by their length, so the centroid and moments describe the
            // boundary's perimeter rather than the enclosed area.
            int n = ring.Count;
            double A = 0, cx = 0, cy = 0;
            for (int i = 0; i < n; i++)
            {
                var u = mesh.Pts[ring[i]]; var v = mesh.Pts[ring[(i + 1) % n]];
                double c = u.DistanceTo(v);
                cx += c * 0.5 * (u.X + v.X); cy += c * 0.5 * (u.Y + v.Y); A += c;
            }
            cx /= A; cy /= A;
            double Ixx = 0, Ixy = 0, Iyy = 0;
            for (int i = 0; i < n; i++)
            {
                var u = mesh.Pts[ring[i]]; var v = mesh.Pts[ring[(i + 1) % n]];
                double c = u.DistanceTo(v);
                double mx = 0.5 * (u.X + v.X) - cx, my = 0.5 * (u.Y + v.Y) - cy;
                Ixx += c * mx * mx; Ixy += c * mx * my; Iyy += c * my * my;
            }
            // l is the larger eigenvalue of the 2×2 moment matrix, and (l − Iyy, Ixy) is its
            // eigenvector. With no cross moment the larger diagonal term picks the axis: Ixx = 4,
            // Iyy = 1 gives the x axis.
            double tr = Ixx + Iyy, det = Ixx * Iyy - Ixy * Ixy;
            double l = 0.5 * tr + Math.Sqrt(Math.Max(0, 0.25 * tr * tr - det));
            axis = Math.Abs(Ixy) > 1e-9 ? new Vector3d(l - Iyy, Ixy, 0)
                 : (Ixx >= Iyy ? new Vector3d(1, 0, 0) : new Vector3d(0, 1, 0));
            // A zero vector that cannot be unitized falls back to the x axis.
            if (!axis.Unitize()) axis = new Vector3d(1, 0, 0);
            centroid = new Point3d(cx, cy, 0);
        }

        /// <summary>直線をリングで切り, 内部にある区間を切割候補とする
        /// (中点を含む区間を優先し, 次に長い区間)。</summary>
        private static CutCandidate ClipLineToParcel(CoMesh mesh, List<int> ring,
                                                     Point3d origin, Point3d target)
        {
            // The line is defined only by its direction, so origin and target may be any two
            // distinct points on it.
            int n = ring.Count;
            var dir = new Vector3d(target.X - origin.X, target.Y - origin.Y, 0);
            if (!dir.Unitize()) return null;
            // sample a long span through the origin
            double span = 0;
            foreach (int i in ring)
                span = Math.Max(span, mesh.Pts[i].DistanceTo(origin));
            var l0 = origin - dir * (span + 10);
            var l1 = origin + dir * (span + 10);
            double total = l0.DistanceTo(l1);
            // Each hit holds its parameter on l0→l1, the ring edge index, and the clamped
            // parameter along that edge.
            var hits = new List<double[]>(); // {t (param on l0l1), edge, u}
            for (int e = 0; e < n; e++)
            {
                var s0 = mesh.Pts[ring[e]];
                var s1 = mesh.Pts[ring[(e + 1) % n]];
                if (!SegSegIntersect(l0, l1, s0, s1, out double t, out double u)) continue;
                // The small tolerance on u admits hits exactly at a ring vertex. Such a vertex is
                // reported by both edges that meet there.
                if (u < -1e-9 || u > 1.000000001 || t < 0.0 || t > 1.0) continue;
                hits.Add(new[] { t, (double)e, Math.Max(0, Math.Min(1, u)) });
            }
            if (hits.Count < 2) return null;
            // Hits are sorted along the line, and any hit within WeldTol (in metres, converted
            // through total) of the last kept one is dropped. A line through a vertex therefore
            // counts it once.
            hits.Sort((a, b) => a[0].CompareTo(b[0]));
            var joined = new List<double[]> { hits[0] };
            for (int i = 1; i < hits.Count; i++)
                if ((hits[i][0] - joined[joined.Count - 1][0]) * total > WeldTol)
                    joined.Add(hits[i]);

            // targetOnLine is the midpoint between origin and target, expressed as a fraction of
            // l0→l1, so the preferred interval is the one around the point that generated the
            // line.
            double targetOnLine = (ProjParam(l0, dir, origin) +
                                   ProjParam(l0, dir, target)) * 0.5 / total;
            CutCandidate best = null;
            double bestLen = -1;
            bool bestNear = false;
            // Consecutive hits bound intervals that lie alternately inside and outside the ring.
            // Only intervals whose midpoint is inside are cut candidates, which also handles
            // non-convex parcels.
            for (int i = 0; i + 1 < joined.Count; i++)
            {
                double ta = joined[i][0], tb = joined[i + 1][0];
                var mid = new Point3d(l0.X + 0.5 * (ta + tb) * (l1.X - l0.X),
                                      l0.Y + 0.5 * (ta + tb) * (l1.Y - l0.Y), 0);
                if (!PointInRing(mid, ring, mesh)) continue;
                double len = (tb - ta) * total;
                // Interior intervals shorter than 2 m are ignored.
                if (len < 2) continue;
                // prefer the interval containing the target, then the longest
                bool near = targetOnLine >= ta && targetOnLine <= tb;
                // Once an interval containing the target is found, intervals without it can no
                // longer win. Among intervals with equal nearness the longest wins, and a near
                // interval always replaces a far one.
                if (best != null && bestNear && !near) continue;
                if (best == null || (near == bestNear && len > bestLen) || (near && !bestNear))
                {
                    int eA = (int)joined[i][1];
                    int eB = (int)joined[i + 1][1];
                    // An interval starting and ending on the same ring edge cannot divide the
                    // parcel, so it is passed over without changing the current best.
                    if (eA == eB) continue;
                    best = new CutCandidate
                    {
                        EdgeA = eA, UA = joined[i][2],
                        PA = new Point3d(l0.X + ta * (l1.X - l0.X), l0.Y + ta * (l1.Y - l0.Y), 0),
                        EdgeB = eB, UB = joined[i + 1][2],
                        PB = new Point3d(l0.X + tb * (l1.X - l0.X), l0.Y + tb * (l1.Y - l0.Y), 0)
                    };
                    bestLen = len; bestNear = near;
                }
            }
            if (best != null)
            {
                // snap endpoints lying close to an edge end onto that vertex
                SnapToEdgeEndpoint(mesh, ring, best.EdgeA, ref best.PA);
                SnapToEdgeEndpoint(mesh, ring, best.EdgeB, ref best.PB);
                // A cut shortened below 2 m by snapping is discarded.
                if (best.PA.DistanceTo(best.PB) < 2.0)
                    best = null;
            }
            return best;
        }

        /// <summary>
        /// The endpoint snaps to the nearer end of its edge only when that end is within
        /// EndpointSnapTol. da = 1.0 and db = 20 snaps to a; da = db = 1.2 also picks a.
        /// </summary>
        private static void SnapToEdgeEndpoint(CoMesh mesh, List<int> ring, int edge, ref Point3d p)
        {
            int n = ring.Count;
            var a = mesh.Pts[ring[edge]];
            var b = mesh.Pts[ring[(edge + 1) % n]];
            double da = p.DistanceTo(a), db = p.DistanceTo(b);
            if (da <= EndpointSnapTol && da <= db) p = a;
            else if (db <= EndpointSnapTol) p = b;
        }

        /// <summary>
        /// Signed distance of p from origin along the unit direction.
        /// </summary>
        private static double ProjParam(Point3d origin, Vector3d dir, Point3d p) =>
            (p.X - origin.X) * dir.X + (p.Y - origin.Y) * dir.Y;

        private static bool ScoreCandidate(CoMesh mesh, List<int> ring,
                                           CutCandidate c, double floor, CoGenOptions opt)
        {
            // The children are built as point lists only, so scoring never changes the mesh.
            if (!BuildVirtualChildren(mesh, ring, c, out var ptsA, out var ptsB,
                                      out double streetA, out double streetB))
                return false;
            double areaA = Math.Abs(SignedAreaPts(ptsA));
            double areaB = Math.Abs(SignedAreaPts(ptsB));
            // Both children must reach the floor; the balance score below cannot compensate for an
            // undersized child.
            if (areaA < floor || areaB < floor) return false;

            var apA = ApproxPolygonPts(ptsA, opt);
            var apB = ApproxPolygonPts(ptsB, opt);
            // Angles are measured on the corner polygons, so collinear subdivision points do not
            // mask a sharp corner. Any child corner under 15° rejects the cut.
            if (MinInteriorAngleDeg(apA) < 15.0 ||
                MinInteriorAngleDeg(apB) < 15.0) return false;

            double regA = CoMesh.Irregularity(apA, opt);
            double regB = CoMesh.Irregularity(apB, opt);
            // balance is the smaller area over the larger: children of 300 and 200 give 0.667.
            double balance = Math.Min(areaA, areaB) / Math.Max(areaA, areaB);
            // evenness is 1 when both children are perfectly regular and falls as their
            // irregularity grows.
            double evenness = 1.0 / (1.0 + regA + regB);
            double sideA = MeanSideLen(apA), sideB = MeanSideLen(apB);
            // Street frontage is expressed in mean corner-polygon sides. 30 m of street on a child
            // with 15 m mean side gives 2.0, which is compared with Tau.
            double useA = sideA > 1e-9 ? streetA / sideA : 0.0;
            double useB = sideB > 1e-9 ? streetB / sideB : 0.0;
            // A cut scores the larger usefulness value only when both children reach Tau; one
            // well-served child alone counts as 1.
            double useful = (useA >= opt.Tau && useB >= opt.Tau) ? 2.0 : 1.0;
            // With balance 0.667, evenness 0.5, usefulness 2 and all three lambdas set to 1, Q is
            // 3.167 before the shape penalties.
            c.Q = opt.Lambda1 * balance + opt.Lambda2 * evenness + opt.Lambda3 * useful;

            // penalize triangular and many-sided children
            if (apA.Count == 3) c.Q *= 0.6;
            if (apB.Count == 3) c.Q *= 0.6;
            if (apA.Count >= 6) c.Q *= 0.9;
            if (apB.Count >= 6) c.Q *= 0.9;
            return true;
        }

        /// <summary>
        /// Perimeter divided by the number of points, closing back to the first; an empty list
        /// gives 0.
        /// </summary>
        private static double MeanSideLen(List<Point3d> approx)
        {
            double s = 0;
            int n = approx.Count;
            for (int i = 0; i < n; i++) s += approx[i].DistanceTo(approx[(i + 1) % n]);
            return n == 0 ? 0 : s / n;
        }

        /// <summary>
        /// Vector3d.VectorAngle is unsigned and lies in [0, 180°], so a reflex corner of 270° reads
        /// as 90°. The result is the smallest of these unsigned angles, 180 for an empty list.
        /// </summary>
        private static double MinInteriorAngleDeg(List<Point3d> poly)
        {
            int n = poly.Count;
            double minA = 180;
            for (int i = 0; i < n; i++)
            {
                var prev = poly[(i + n - 1) % n]; var cur = poly[i]; var nxt = poly[(i + 1) % n];
                var a = prev - cur; var b = nxt - cur;
                double ang = Vector3d.VectorAngle(a, b) * 180.0 / Math.PI;
                if (ang < minA) minA = ang;
            }
            return minA;
        }

        /// <summary>Corner points of a point ring by turn angle (at least three,
        /// the sharpest turns if fewer corners pass the collinear tolerance).</summary>
        internal static List<Point3d> ApproxPolygonPts(List<Point3d> ring, CoGenOptions opt)
        {
            int n = ring.Count;
            // A CollinearAngleDeg of 170 gives a tolerance of 10° in radians; only vertices where
            // the direction turns by at least that much are corners.
            double collToleranceRad = Math.PI * (180.0 - opt.CollinearAngleDeg) / 180.0;
            var keep = new List<int>();
            double[] turns = new double[n];
            for (int i = 0; i < n; i++)
            {
                var prev = ring[(i + n - 1) % n]; var cur = ring[i]; var nxt = ring[(i + 1) % n];
                var a = cur - prev; var b = nxt - cur;
                double ang = Vector3d.VectorAngle(a, b);
                turns[i] = ang;
                if (ang >= collToleranceRad)
                    keep.Add(i);
            }
            // With fewer than three corners, the three sharpest turns are used instead, with ties
            // broken by lower index, and returned in ring order.
            if (keep.Count < 3)
            {
                keep = Enumerable.Range(0, n).OrderByDescending(i => turns[i]).ThenBy(i => i).Take(3).OrderBy(i => i).ToList();
            }
            return keep.Select(i => ring[i]).ToList();
        }

        // ================================================================
        //  Committing a split
        // ================================================================

        /// <summary>virtual children boundaries and their street frontage lengths
        /// (false if degenerate).</summary>
        private static bool BuildVirtualChildren(CoMesh mesh, List<int> ring, CutCandidate c,
            out List<Point3d> ptsA, out List<Point3d> ptsB, out double streetA, out double streetB)
        {
            // Street frontage is measured along the parent ring only; the cut itself is not a
            // street and adds nothing.
            ptsA = new List<Point3d>(); ptsB = new List<Point3d>();
            streetA = streetB = 0;
            int n = ring.Count;
            // A cut with both ends on one edge cannot divide the ring into two children.
            if (c.EdgeA == c.EdgeB) return false;
            // child A: PA -> vertices eA+1..eB -> PB -> PA
            ptsA.Add(c.PA);
            long keyEdgeA = CoMesh.EKey(ring[c.EdgeA], ring[(c.EdgeA + 1) % n]);
            // The partial edge from PA to the end of EdgeA counts as street only if the whole
            // parent edge is a street.
            if (mesh.Streets.Contains(keyEdgeA)) streetA += c.PA.DistanceTo(mesh.Pts[ring[(c.EdgeA + 1) % n]]);
            int k = (c.EdgeA + 1) % n;
            // Child A follows the ring forward from the vertex after EdgeA up to the start vertex
            // of EdgeB, summing the street edges it passes.
            while (true)
            {
                ptsA.Add(mesh.Pts[ring[k]]);
                if (k == c.EdgeB) break;
                long e = CoMesh.EKey(ring[k], ring[(k + 1) % n]);
                if (mesh.Streets.Contains(e)) streetA += mesh.Pts[ring[k]].DistanceTo(mesh.Pts[ring[(k + 1) % n]]);
                k = (k + 1) % n;
            }
            long keyEdgeB = CoMesh.EKey(ring[c.EdgeB], ring[(c.EdgeB + 1) % n]);
            if (mesh.Streets.Contains(keyEdgeB)) streetA += mesh.Pts[ring[c.EdgeB]].DistanceTo(c.PB);
            ptsA.Add(c.PB);
            // child B: PB -> vertices eB+1..eA -> PA -> PB
            ptsB.Add(c.PB);
            // Child B mirrors child A: it starts at PB, follows the ring from the vertex after
            // EdgeB around to the start of EdgeA, and ends at PA. Both children keep the parent's
            // winding.
            if (mesh.Streets.Contains(keyEdgeB)) streetB += c.PB.DistanceTo(mesh.Pts[ring[(c.EdgeB + 1) % n]]);
            k = (c.EdgeB + 1) % n;
            while (true)
            {
                ptsB.Add(mesh.Pts[ring[k]]);
                if (k == c.EdgeA) break;
                long e = CoMesh.EKey(ring[k], ring[(k + 1) % n]);
                if (mesh.Streets.Contains(e)) streetB += mesh.Pts[ring[k]].DistanceTo(mesh.Pts[ring[(k + 1) % n]]);
                k = (k + 1) % n;
            }
            if (mesh.Streets.Contains(keyEdgeA)) streetB += mesh.Pts[ring[c.EdgeA]].DistanceTo(c.PA);
            ptsB.Add(c.PA);
            // Deduplication removes cut points that coincide with ring vertices after snapping,
            // before the three-point minimum is checked.
            Dedupe(ptsA); Dedupe(ptsB);
            return ptsA.Count >= 3 && ptsB.Count >= 3;
        }

        /// <summary>drop consecutive and closing coincident points.</summary>
        private static void Dedupe(List<Point3d> pts)
        {
            // Walking backwards lets RemoveAt run without skipping elements; each point within
            // WeldTol of its predecessor is dropped.
            for (int i = pts.Count - 1; i > 0; i--)
                if (pts[i].DistanceTo(pts[i - 1]) < WeldTol) pts.RemoveAt(i);
            // A last point that repeats the first is removed, so the list stays an open ring.
            if (pts.Count > 1 && pts[0].DistanceTo(pts[pts.Count - 1]) < WeldTol)
                pts.RemoveAt(pts.Count - 1);
        }

        private static void CommitSplit(CoMesh mesh, CoParcel p, CutCandidate c)
        {
            var ring = p.Ring;
            int n = ring.Count;
            // The edge vertex ids are read before any insertion, because inserting PA shifts the
            // ring positions that EdgeB refers to.
            int a0 = ring[c.EdgeA], a1 = ring[(c.EdgeA + 1) % n];
            int b0 = ring[c.EdgeB], b1 = ring[(c.EdgeB + 1) % n];
            // InsertVertexOnEdge returns an existing endpoint when the point is within WeldTol.
            // Otherwise it inserts a new vertex into every alive ring using that edge, including
            // the neighbour across it.
            int iA = mesh.InsertVertexOnEdge(a0, a1, c.PA);
            int iB = mesh.InsertVertexOnEdge(b0, b1, c.PB);
            // When both ends resolve to the same vertex, the parcel stays alive and unsplit.
            if (iA == iB) return;
            // ring2 is the same list object as ring, now containing the inserted vertices, so
            // positions are looked up afresh with IndexOf.
            var ring2 = p.Ring;
            int posA = ring2.IndexOf(iA), posB = ring2.IndexOf(iB);
            if (posA < 0 || posB < 0) return;
            // split ring into two children at iA..iB and iB..iA
            var ringChild1 = new List<int>();
            // The first child runs forward from iA to iB inclusive and the second from iB to iA;
            // both contain iA and iB.
            for (int k = posA; ; k = (k + 1) % ring2.Count)
            {
                ringChild1.Add(ring2[k]);
                if (ring2[k] == iB) break;
            }
            var ringChild2 = new List<int>();
            for (int k = posB; ; k = (k + 1) % ring2.Count)
            {
                ringChild2.Add(ring2[k]);
                if (ring2[k] == iA) break;
            }
            // shared cut chain iA -> iB, subdivided at most CutSubdivLen apart
            var chain = new List<int> { iA };
            var jA = mesh.Pts[iA]; var jB = mesh.Pts[iB];
            double jLen = jA.DistanceTo(jB);
            // The cut is split into pieces of at most CutSubdivLen. A 30 m cut gives three steps
            // and two interior vertices at 10 and 20 m, each marked interior (−1).
            int steps = Math.Max(1, (int)Math.Ceiling(jLen / CutSubdivLen ));
            for (int s = 1; s < steps; s++)
            {
                double u = s / (double)steps;
                chain.Add(mesh.AddVertex(new Point3d(jA.X + u * (jB.X - jA.X),
                                                     jA.Y + u * (jB.Y - jA.Y), 0), -1));
            }
            chain.Add(iB);
            var child1 = new List<int>(ringChild1);
            // Child 1 returns from iB to iA through the interior chain vertices in reverse, and
            // child 2 goes from iA to iB forwards, so both children keep the parent's winding.
            for (int s = chain.Count - 2; s >= 1; s--) child1.Add(chain[s]);
            var child2 = new List<int>(ringChild2);
            for (int s = 1; s <= chain.Count - 2; s++) child2.Add(chain[s]);
            // The parent is only marked dead, never removed, so each parcel's Id keeps matching
            // its index in mesh.Parcels. The cut edges are not added to Streets.
            p.Alive = false;
            var pieA = new CoParcel { Id = mesh.Parcels.Count, Ring = child1 };
            mesh.Parcels.Add(pieA);
            var pieB = new CoParcel { Id = mesh.Parcels.Count, Ring = child2 };
            mesh.Parcels.Add(pieB);
        }

        // ================================================================
        //  Level merging: collapse short shared runs
        // ================================================================

        internal static int RemoveShortEdges(CoMesh mesh, CoGenOptions opt)
        {
            // Each round rebuilds the edge maps and collapses at most one run, then starts over,
            // because a collapse invalidates them. The loop stops after a round with no collapse
            // or after 200 rounds.
            int merges = 0;
            bool changed = true;
            int guard = 200;
            while (changed && guard-- > 0)
            {
                changed = false;
                var edgeToParcels = mesh.EdgeParcels();
                var parcelAreaCache = new Dictionary<int, double>();
                foreach (var pz in mesh.Parcels.Where(q => q.Alive))
                    parcelAreaCache[pz.Id] = MeanSideLen(CoMesh.ApproxPolygonOf(pz.Ring, mesh, opt));
                // shared edges grouped by the parcel pair sharing them
                var sharedEdges = new SortedDictionary<long, List<long>>();
                foreach (var kv in edgeToParcels)
                {
                    // Only edges used by exactly two alive parcels are shared runs; edges with a
                    // single parcel lie on the outer boundary.
                    if (kv.Value.Count != 2) continue;
                    int mn = Math.Min(kv.Value[0], kv.Value[1]), mx = Math.Max(kv.Value[0], kv.Value[1]);
                    long pk = ((long)mn << 32) | (uint)mx;
                    if (!sharedEdges.TryGetValue(pk, out var edges))
                    {
                        edges = new List<long>();
                        sharedEdges[pk] = edges;
                    }
                    edges.Add(kv.Key);
                }
                foreach (var kv in sharedEdges)
                {
                    int pa = (int)(kv.Key >> 32);
                    int pb = (int)(kv.Key & 0xffffffffL);
                    // Edges shared by a pair that do not form one simple path are left alone.
                    var verts = OrderedRunVertices(mesh, kv.Value);
                    if (verts == null) continue;
                    double len = 0;
                    for (int i = 0; i + 1 < verts.Count; i++)
                        len += mesh.Pts[verts[i]].DistanceTo(mesh.Pts[verts[i + 1]]);
                    // The threshold scales with the smaller neighbour. With ShortEdgeFactor 0.25
                    // and mean sides of 20 and 12, runs under 3 m collapse.
                    double thr = opt.ShortEdgeFactor * Math.Min(parcelAreaCache[pa], parcelAreaCache[pb]);
                    // Runs of zero length are skipped along with long ones.
                    if (len >= thr || len < 1e-9) continue;
                    // After the first successful collapse the scan restarts with fresh maps.
                    if (CollapseRun(mesh, verts)) { merges++; changed = true; break; }
                }
            }
            return merges;
        }

        /// <summary>Vertex列 of a run (path) of shared edges. Returns
        /// null if not a simple path.</summary>
        private static List<int> OrderedRunVertices(CoMesh mesh, List<long> edges)
        {
            // Edge keys decode to their two vertex ids, and the run is turned into an undirected
            // adjacency map.
            var adj = new Dictionary<int, List<int>>();
            foreach (long k in edges)
            {
                int a = (int)(k >> 32), b = (int)(k & 0xffffffffL);
                if (!adj.TryGetValue(a, out var la)) { la = new List<int>(); adj[a] = la; }
                la.Add(b);
                if (!adj.TryGetValue(b, out var lb)) { lb = new List<int>(); adj[b] = lb; }
                lb.Add(a);
            }
            var ends = adj.Where(kv => kv.Value.Count == 1).Select(kv => kv.Key).OrderBy(v => v).ToList();
            // A simple open path has exactly two vertices of degree 1 and none above 2. Closed
            // loops or branches return null.
            if (ends.Count != 2) return null;
            if (adj.Any(kv => kv.Value.Count > 2)) return null;
            // The walk starts at the smaller end id. Edges (3,7) and (7,9) give ends 3 and 9 and
            // the order 3, 7, 9.
            var order = new List<int> { ends[0] };
            int prev = -1, v = ends[0];
            while (v != ends[1])
            {
                int nxt = adj[v].First(x => x != prev);
                order.Add(nxt);
                prev = v; v = nxt;
                // A count of edges + 1 vertices confirms the walk used every edge. Extra pieces,
                // such as a separate cycle, leave the count short and return null.
                if (order.Count > edges.Count + 1) return null;
            }
            return order.Count == edges.Count + 1 ? order : null;
        }

        /// <summary>Collapse a run of edges shared by two parcels onto one vertex:
        /// the run's only boundary vertex if it has one, otherwise its first vertex
        /// moved to the run's length midpoint. Fails if the run holds more than one
        /// boundary vertex or a parcel ring would degenerate.</summary>
        private static bool CollapseRun(CoMesh mesh, List<int> runVerts)
        {
            // Vertices on the land outline, including the fixed corners marked −2, must not move.
            // At most one may appear in a run, and it becomes the kept vertex at its own position.
            var boundaryIn = runVerts.Where(v => mesh.BoundarySeg[v] != -1).ToList();
            if (boundaryIn.Count > 1) return false;
            int keep;
            Point3d target;
            if (boundaryIn.Count == 1)
            {
                keep = boundaryIn[0];
                target = mesh.Pts[keep];
            }
            else
            {
                // no boundary vertex: keep the first vertex at the run's midpoint
                keep = runVerts[0];
                double total = 0;
                for (int i = 0; i + 1 < runVerts.Count; i++)
                    total += mesh.Pts[runVerts[i]].DistanceTo(mesh.Pts[runVerts[i + 1]]);
                double half = total / 2.0, acc = 0;
                target = mesh.Pts[runVerts[0]];
                for (int i = 0; i + 1 < runVerts.Count; i++)
                {
                    double d = mesh.Pts[runVerts[i]].DistanceTo(mesh.Pts[runVerts[i + 1]]);
                    if (acc + d >= half && d > 1e-9)
                    {
                        double t = (half - acc) / d;
                        target = new Point3d(
                            mesh.Pts[runVerts[i]].X + t * (mesh.Pts[runVerts[i + 1]].X - mesh.Pts[runVerts[i]].X),
                            mesh.Pts[runVerts[i]].Y + t * (mesh.Pts[runVerts[i + 1]].Y - mesh.Pts[runVerts[i]].Y), 0);
                        break;
                    }
                    acc += d;
                }
            }
            // Every other vertex of the run is merged into the kept vertex.
            var dropList = runVerts.Where(v => v != keep).ToList();
            var dropSet = new HashSet<int>(dropList);
            // Every alive ring touching the run is simulated first, so a run that would shrink any
            // parcel below three distinct vertices is refused before anything changes.
            foreach (var pz in mesh.Parcels.Where(q => q.Alive))
            {
                if (!pz.Ring.Any(v => v == keep || dropSet.Contains(v))) continue;
                var nr = pz.Ring.Select(v => dropSet.Contains(v) ? keep : v).ToList();
                // Consecutive duplicates, including the pair across the wrap-around, collapse to
                // one vertex, as the real merge will do.
                for (int i = nr.Count - 1; i >= 0; i--)
                    if (nr.Count > 1 && nr[i] == nr[(i + 1) % nr.Count]) nr.RemoveAt(i);
                if (nr.Distinct().Count() < 3) return false;
            }
            // The merges go one vertex at a time. Each call re-validates, moves the kept vertex to
            // the same target and remaps the edge sets.
            foreach (int d in dropList) TryMergeVertices(mesh, keep, d, target);
            return true;
        }

        /// <summary>Merge drop into keep (moved to target) if every affected ring
        /// keeps at least three distinct vertices; the street, boundary and
        /// prescribed edge sets are remapped. Returns false if a ring would
        /// become invalid.</summary>
        private static bool TryMergeVertices(CoMesh mesh, int keep, int drop, Point3d target)
        {
            // The rings are checked before anything is modified, so a failing merge leaves the
            // mesh untouched.
            foreach (var pz in mesh.Parcels.Where(q => q.Alive))
            {
                if (!pz.Ring.Contains(drop) && !pz.Ring.Contains(keep)) continue;
                var rr = pz.Ring.Select(v => v == drop ? keep : v).ToList();
                for (int i = rr.Count - 1; i >= 0; i--)
                    if (rr[i] == rr[(i + 1) % rr.Count] && rr.Count > 1) rr.RemoveAt(i);
                if (rr.Distinct().Count() < 3) return false;
            }
            // The dropped vertex stays in Pts but no ring or edge key refers to it afterwards.
            mesh.Pts[keep] = target;
            foreach (var pz in mesh.Parcels.Where(q => q.Alive))
            {
                if (!pz.Ring.Contains(drop)) continue;
                // The dropped id is replaced in each ring, then adjacent repeats are removed,
                // which deletes the collapsed keep–drop edge.
                for (int i = 0; i < pz.Ring.Count; i++)
                    if (pz.Ring[i] == drop) pz.Ring[i] = keep;
                for (int i = pz.Ring.Count - 1; i >= 0; i--)
                    if (pz.Ring[i] == pz.Ring[(i + 1) % pz.Ring.Count]) pz.Ring.RemoveAt(i);
            }
            // All three edge sets are remapped so that street, boundary and prescribed status
            // follow the merged vertex.
            RemapEdgeSet(mesh.Streets, keep, drop);
            RemapEdgeSet(mesh.BoundaryEdges, keep, drop);
            RemapEdgeSet(mesh.PrescribedEdges, keep, drop);
            return true;
        }

        private static void RemapEdgeSet(HashSet<long> set, int keep, int drop)
        {
            // Keys touching the dropped vertex are rewritten to the kept one. With keep 4 and drop
            // 9, (9,12) becomes (4,12), and (4,9) disappears because it would join a vertex to
            // itself.
            var removed = set.Where(k => (int)(k >> 32) == drop || (int)(k & 0xffffffffL) == drop).ToList();
            foreach (var key in removed)
            {
                set.Remove(key);
                int a = (int)(key >> 32), b = (int)(key & 0xffffffffL);
                if (a == drop) a = keep;
                if (b == drop) b = keep;
                if (a != b) set.Add(CoMesh.EKey(a, b));
            }
        }

        // ================================================================
        //  Prescribed streets
        // ================================================================

        internal static string SeedPrescribed(CoMesh mesh, List<Polyline> roads)
        {
            // Roads are applied in order, each against the mesh already cut by earlier roads.
            var notes = new List<string>();
            for (int ri = 0; ri < roads.Count; ri++)
            {
                var road = roads[ri];
                // Roads with fewer than two points are skipped without a note.
                if (road == null || road.Count < 2) continue;
                int cuts = 0;
                bool changed = true;
                int budget = 200;
                // After each cut the alive parcels are scanned again from the lowest id, because
                // the cut replaced a parcel and changed rings. Each road gets at most 200 cuts.
                while (changed && budget-- > 0)
                {
                    changed = false;
                    foreach (var p in mesh.Parcels.Where(q => q.Alive).OrderBy(q => q.Id).ToList())
                        if (TrySplitByRoad(mesh, p, road))
                        {
                            cuts++;
                            changed = true;
                            break;
                        }
                }
                if (cuts == 0)
                    notes.Add($"road {ri + 1}: no crossing portion (ignored)");
                else
                    notes.Add($"road {ri + 1}: {cuts} cut(s)");
            }
            // The notes are joined into one string such as "road 1: 3 cut(s); road 2: no crossing
            // portion (ignored)".
            return string.Join("; ", notes);
        }

        /// <summary>split a parcel by a road polyline.</summary>
        private static bool TrySplitByRoad(CoMesh mesh, CoParcel p, Polyline road)
        {
            var ring = p.Ring;
            int n = ring.Count;
            // parameters along the road at crossings
            var crossings = new List<double[]>(); // {road param, edge, edgeParam, roadSeg}
            double acc = 0;
            for (int rs = 0; rs + 1 < road.Count; rs++)
            {
                double segLen = road[rs].DistanceTo(road[rs + 1]);
                for (int e = 0; e < n; e++)
                {
                    if (!SegSegIntersect(road[rs], road[rs + 1],
                            mesh.Pts[ring[e]], mesh.Pts[ring[(e + 1) % n]],
                            out double t, out double u)) continue;
                    // Slight tolerances on both parameters keep crossings that land exactly on a
                    // road vertex or a ring vertex.
                    if (u < -1e-9 || u > 1.000000001 || t < -1e-9 || t > 1.000000001) continue;
                    crossings.Add(new[] { acc + Math.Max(0, Math.Min(1, t)) * segLen,
                                          (double)e, Math.Max(0, Math.Min(1, u)), rs });
                }
                acc += segLen;
            }
            if (crossings.Count < 2) return false;
            crossings.Sort((a, b) => a[0].CompareTo(b[0]));
            // Crossings within WeldTol along the road merge into one, so a road passing through a
            // ring vertex does not yield a zero-length piece between the two edges that meet
            // there.
            var joined = new List<double[]> { crossings[0] };
            for (int i = 1; i < crossings.Count; i++)
                if (crossings[i][0] - joined[joined.Count - 1][0] > WeldTol)
                    joined.Add(crossings[i]);
            if (joined.Count < 2) return false;

            // Consecutive crossings bound road pieces that lie alternately inside and outside the
            // parcel; a piece counts as inside when its arc-length midpoint is inside.
            for (int i = 0; i + 1 < joined.Count; i++)
            {
                double tA = joined[i][0], tB = joined[i + 1][0];
                var mid = PointAtRoadParam(road, 0.5 * (tA + tB));
                if (!PointInRing(mid, ring, mesh)) continue;
                // Pieces shorter than 2 m of road length are skipped.
                if (tB - tA < 2.0) continue;
                int eA = (int)joined[i][1];
                int eB = (int)joined[i + 1][1];
                if (eA == eB) continue;
                var pA = PointAtRoadParam(road, tA);
                var pB = PointAtRoadParam(road, tB);
                // chain points strictly between the crossings
                var chainPts = new List<Point3d>();
                double bAcc = 0;
                // The road's own vertices lying more than WeldTol inside the piece become chain
                // points, so the cut follows the road's bends.
                for (int rs = 0; rs + 1 < road.Count; rs++)
                {
                    double segLen = road[rs].DistanceTo(road[rs + 1]);
                    double end = bAcc + segLen;
                    if (end > tA + WeldTol && end < tB - WeldTol)
                        chainPts.Add(road[rs + 1]);
                    bAcc = end;
                }
                bool inside = true;
                // A bend that leaves the parcel would cut outside it, so every chain point must
                // lie inside the ring.
                foreach (var cp in chainPts) if (!PointInRing(cp, ring, mesh)) { inside = false; break; }
                if (!inside) continue;
                // The first piece that commits ends this call with a split; SeedPrescribed then
                // rescans.
                if (CommitChainSplit(mesh, p, eA, pA, eB, pB, chainPts)) return true;
            }
            return false;
        }

        /// <summary>
        /// Arc-length parameter to point. A parameter past the road's length returns the last road
        /// point.
        /// </summary>
        private static Point3d PointAtRoadParam(Polyline road, double s)
        {
            double acc = 0;
            for (int i = 0; i + 1 < road.Count; i++)
            {
                double d = road[i].DistanceTo(road[i + 1]);
                if (acc + d >= s && d > 1e-9)
                {
                    double u = (s - acc) / d;
                    return new Point3d(road[i].X + u * (road[i + 1].X - road[i].X),
                                       road[i].Y + u * (road[i + 1].Y - road[i].Y), 0);
                }
                acc += d;
            }
            return road[road.Count - 1];
        }

        private static bool CommitChainSplit(CoMesh mesh, CoParcel p, int edgeA, Point3d pA,
                                             int edgeB, Point3d pB, List<Point3d> chainPts)
        {
            var ring = p.Ring;
            int n = ring.Count;
            // As in CommitSplit, the edge vertices are read before insertion because the inserted
            // vertices shift ring positions.
            int a0 = ring[edgeA], a1 = ring[(edgeA + 1) % n];
            int b0 = ring[edgeB], b1 = ring[(edgeB + 1) % n];
            int iA = mesh.InsertVertexOnEdge(a0, a1, pA);
            int iB = mesh.InsertVertexOnEdge(b0, b1, pB);
            if (iA == iB) return false;
            var r0 = p.Ring;
            int posA = r0.IndexOf(iA), posB = r0.IndexOf(iB);
            if (posA < 0 || posB < 0) return false;
            var r1 = new List<int>();
            // The two child rings run from iA to iB and from iB to iA, the same way as a straight
            // split.
            for (int k = posA; ; k = (k + 1) % r0.Count)
            {
                r1.Add(r0[k]);
                if (r0[k] == iB) break;
            }
            var r2 = new List<int>();
            for (int k = posB; ; k = (k + 1) % r0.Count)
            {
                r2.Add(r0[k]);
                if (r0[k] == iA) break;
            }
            // shared chain: iA -> chainPts -> iB, subdivided to the mesh spacing
            var chain = new List<int> { iA };
            var cur = mesh.Pts[iA];
            var allChain = new List<Point3d>(chainPts);
            allChain.Add(mesh.Pts[iB]);
            // Each leg from the current point to the next chain point is subdivided at
            // CutSubdivLen, then the chain point itself is added. A 25 m leg gives vertices at
            // about 8.33 and 16.67 m, then the chain point.
            foreach (var cp in allChain)
            {
                double segLen = cur.DistanceTo(cp);
                // A chain point within WeldTol of the current point is skipped, and the current
                // point stays where it was.
                if (segLen < WeldTol) continue;
                int steps = Math.Max(1, (int)Math.Ceiling(segLen / CutSubdivLen));
                for (int s = 1; s < steps; s++)
                {
                    double u = s / (double)steps;
                    chain.Add(mesh.AddVertex(new Point3d(cur.X + u * (cp.X - cur.X),
                                                         cur.Y + u * (cp.Y - cur.Y), 0), -1));
                }
                // The final entry is iB's own position, which is not added again here; iB itself
                // is appended after the loop.
                if (cp.DistanceTo(mesh.Pts[iB]) > WeldTol)
                    chain.Add(mesh.AddVertex(cp, -1));
                cur = cp;
            }
            chain.Add(iB);
            var child1 = new List<int>(r1);
            for (int s = chain.Count - 2; s >= 1; s--) child1.Add(chain[s]);
            var child2 = new List<int>(r2);
            for (int s = 1; s <= chain.Count - 2; s++) child2.Add(chain[s]);
            // Both children are validated before the parent is retired, so a rejected road piece
            // leaves all parcels alive and unchanged.
            if (child1.Distinct().Count() < 3 || child2.Distinct().Count() < 3) return false;
            double area1 = SignedArea(child1, mesh), area2 = SignedArea(child2, mesh);
            // both children need at least 1 m² of area
            if (Math.Abs(area1) < 1.0 || Math.Abs(area2) < 1.0) return false;
            p.Alive = false;
            mesh.Parcels.Add(new CoParcel { Id = mesh.Parcels.Count, Ring = child1 });
            mesh.Parcels.Add(new CoParcel { Id = mesh.Parcels.Count, Ring = child2 });
            // Every edge of the road chain becomes both a street and a prescribed edge. Emit later
            // reports these separately from generated streets.
            for (int s = 0; s + 1 < chain.Count; s++)
            {
                long key = CoMesh.EKey(chain[s], chain[s + 1]);
                mesh.Streets.Add(key);
                mesh.PrescribedEdges.Add(key);
            }
            return true;
        }

        // ================================================================
        //  Streets: access paths, dead ends, connectivity
        // ================================================================

        internal static void GenerateStreets(CoMesh mesh, CoGenOptions opt, int level, double minParcelArea)
        {
            // give each group of unreachable parcels access paths joined to the network
            var unreached = UnreachableGroups(mesh);
            // Each group of adjacent parcels without street frontage is served on its own.
            foreach (var grp in unreached)
            {
                var todo = new List<CoParcel>(grp);
                int guard = 50;
                // Each round adds one access path, links it to the network, and drops the group
                // members that now have a street edge. Rounds repeat until all are served, no path
                // is found, or 50 rounds pass.
                while (todo.Count > 0 && guard-- > 0)
                {
                    var access = BestAccess(mesh, todo, opt);
                    if (access == null || access.Count == 0) break;
                    // The access edges are added to Streets before connecting, which is why
                    // ConnectToNetwork excludes them from its targets.
                    foreach (long key in access) mesh.Streets.Add(key);
                    ConnectToNetwork(mesh, access, opt);
                    todo = todo.Where(p => !mesh.IsReachable(p)).ToList();
                }
            }

            // close dead ends: always for the loop pattern, for the cul-de-sac
            // pattern only while the parcels are still large
            bool doStreetEnds = opt.StreetPattern == ECoGenStreetPattern.Loop ||
                (opt.StreetPattern == ECoGenStreetPattern.CulDeSac &&
                 MedianParcelArea(mesh) >= 4.0 * minParcelArea);
            if (doStreetEnds)
                CloseStreetEnds(mesh, opt);
        }

        /// <summary>join the street components, then close dead ends for the
        /// loop pattern.</summary>
        internal static void FinalizeStreets(CoMesh mesh, CoGenOptions opt)
        {
            // Components are joined before dead ends are closed, so extensions can end on any part
            // of the single network.
            MergeStreetComponents(mesh, opt);
            if (opt.StreetPattern == ECoGenStreetPattern.Loop)
                CloseStreetEnds(mesh, opt);
        }

        /// <summary>median live-parcel area.</summary>
        private static double MedianParcelArea(CoMesh mesh)
        {
            var areas = mesh.Parcels.Where(p => p.Alive)
                .Select(p => Math.Abs(SignedArea(p.Ring, mesh))).OrderBy(a => a).ToList();
            // For an even count this takes the upper middle value, index 2 of 4; with no alive
            // parcels it is 0.
            return areas.Count == 0 ? 0 : areas[areas.Count / 2];
        }

        /// <summary>parcels not incident to the street network, grouped by
        /// connectivity through shared edges (sorted by id).</summary>
        private static List<List<CoParcel>> UnreachableGroups(CoMesh mesh)
        {
            // A parcel is unreachable when none of its ring edges is a street.
            var unreachable = mesh.Parcels.Where(p => p.Alive && !mesh.IsReachable(p))
                                          .OrderBy(p => p.Id).ToList();
            if (unreachable.Count == 0)
                return new List<List<CoParcel>>();
            var edgeToParcels = mesh.EdgeParcels();
            var unreachIds = new HashSet<int>(unreachable.Select(p => p.Id));
            // adjacency among unreachable parcels sharing an edge
            var adj = new Dictionary<int, List<int>>();
            // Unreachable parcels are adjacent when they share an edge used by exactly those two
            // parcels.
            foreach (var kv in edgeToParcels)
            {
                if (kv.Value.Count != 2) continue;
                int a = kv.Value[0], b = kv.Value[1];
                if (!unreachIds.Contains(a) || !unreachIds.Contains(b)) continue;
                if (!adj.TryGetValue(a, out var la)) { la = new List<int>(); adj[a] = la; }
                la.Add(b);
                if (!adj.TryGetValue(b, out var lb)) { lb = new List<int>(); adj[b] = lb; }
                lb.Add(a);
            }
            var groups = new List<List<CoParcel>>();
            var visited = new HashSet<int>();
            foreach (var p in unreachable)
            {
                if (visited.Contains(p.Id)) continue;
                var grp = new List<CoParcel>();
                var stack = new Stack<int>();
                stack.Push(p.Id);
                visited.Add(p.Id);
                while (stack.Count > 0)
                {
                    int id = stack.Pop();
                    // Groups are found by depth-first search. Parcels are fetched by id as an
                    // index, which relies on Id matching the position in mesh.Parcels.
                    grp.Add(mesh.Parcels[id]);
                    if (adj.TryGetValue(id, out var nb))
                        foreach (int o in nb.OrderBy(x => x))
                            if (visited.Add(o)) stack.Push(o);
                }
                // Each group is sorted by id so that later candidate generation is deterministic.
                grp.Sort((x, y) => x.Id.CompareTo(y.Id));
                groups.Add(grp);
            }
            return groups;
        }

        /// <summary>Access street edges for a group of unreachable parcels.
        /// Candidates are greedy straightest walks along the group's ring edges,
        /// started from every edge. Chosen is the shortest walk touching every
        /// parcel, else the shortest union of two walks sharing an end that touches
        /// every parcel, else the walk touching the most parcels (then shortest).</summary>
        private static List<long> BestAccess(CoMesh mesh, List<CoParcel> group, CoGenOptions opt)
        {
            // walkable edges: every ring edge of the group
            var graph = new HashSet<long>();
            // The walkable graph holds every ring edge of the group, including edges on the land
            // outline and edges shared with already reachable parcels.
            foreach (var p in group)
            {
                int n = p.Ring.Count;
                for (int i = 0; i < n; i++)
                    graph.Add(CoMesh.EKey(p.Ring[i], p.Ring[(i + 1) % n]));
            }
            var adj = new Dictionary<int, List<int>>();
            foreach (long k in graph.OrderBy(x => x))
            {
                int a = (int)(k >> 32), b = (int)(k & 0xffffffffL);
                if (!adj.TryGetValue(a, out var la)) { la = new List<int>(); adj[a] = la; }
                la.Add(b);
                if (!adj.TryGetValue(b, out var lb)) { lb = new List<int>(); adj[b] = lb; }
                lb.Add(a);
            }
            // Neighbour lists are sorted so that walks and tie-breaks do not depend on hash order.
            foreach (var l in adj.Values) l.Sort();
            // A CollinearAngleDeg of 170 gives cos 10° ≈ 0.985, so a walk continues only through
            // turns of 10° or less.
            double cosTol = Math.Cos(Math.PI * (180.0 - opt.CollinearAngleDeg) / 180.0);

            var candidates = new List<List<long>>();
            var seen = new HashSet<string>();
            // A walk starts from every directed edge of the graph. Every candidate is therefore a
            // nearly straight path that never revisits a vertex.
            foreach (int first in adj.Keys.OrderBy(x => x))
            {
                foreach (int second in adj[first])
                {
                    var path = new List<long> { CoMesh.EKey(first, second) };
                    var pathVerts = new HashSet<int> { first, second };
                    int prev = first, cur = second;
                    while (true)
                    {
                        int next = -1;
                        double bestCos = cosTol;
                        foreach (int cand in (adj.ContainsKey(cur) ? adj[cur] : new List<int>()))
                        {
                            if (cand == prev || pathVerts.Contains(cand)) continue;
                            var inv = mesh.Pts[cur] - mesh.Pts[prev];
                            var outv = mesh.Pts[cand] - mesh.Pts[cur];
                            inv.Unitize(); outv.Unitize();
                            double c = inv * outv;
                            // Among allowed continuations the straightest wins. On equal cosines
                            // the later, higher-id neighbour replaces the earlier one because the
                            // comparison is ≥.
                            if (c >= bestCos)
                            {
                                bestCos = c;
                                next = cand;
                            }
                        }
                        // The walk stops when no unvisited neighbour lies within the turn
                        // tolerance.
                        if (next < 0) break;
                        path.Add(CoMesh.EKey(cur, next));
                        pathVerts.Add(next);
                        prev = cur;
                        cur = next;
                    }
                    // Candidates are deduplicated by their sorted edge set, so the same line found
                    // from several start edges is kept once.
                    string ps = string.Join(",", path.OrderBy(x => x));
                    if (seen.Add(ps)) candidates.Add(path);
                }
            }

            var groupIds = group.Select(p => p.Id).ToList();
            // coverage counts the group's parcels with at least one ring edge in the set, which is
            // exactly what makes a parcel reachable once the set becomes street.
            Func<HashSet<long>, int> coverage = edges =>
            {
                int c = 0;
                foreach (var p in group)
                {
                    int n = p.Ring.Count;
                    for (int i = 0; i < n; i++)
                        if (edges.Contains(CoMesh.EKey(p.Ring[i], p.Ring[(i + 1) % n]))) { c++; break; }
                }
                return c;
            };
            Func<IEnumerable<long>, double> length = edges => edges.Sum(k => mesh.EdgeLength(k));

            // pass 1: the shortest single walk touching every parcel of the group
            List<long> selected = null;
            double selLen = double.MaxValue;
            // Pass 1 returns the shortest single walk that touches every parcel of the group.
            foreach (var path in candidates)
            {
                var edges = new HashSet<long>(path);
                if (coverage(edges) < groupIds.Count) continue;
                double len = length(edges);
                if (len < selLen) { selLen = len; selected = path; }
            }
            if (selected != null) return selected;

            // pass 2: the shortest union of two walks sharing an end that touches
            // every parcel
            Func<List<long>, int[]> endpoints = walk =>
            {
                var degree = new Dictionary<int, int>();
                foreach (long k in walk)
                {
                    int a = (int)(k >> 32), b = (int)(k & 0xffffffffL);
                    degree[a] = degree.ContainsKey(a) ? degree[a] + 1 : 1;
                    degree[b] = degree.ContainsKey(b) ? degree[b] + 1 : 1;
                }
                return degree.Where(kv => kv.Value == 1).Select(kv => kv.Key).OrderBy(x => x).ToArray();
            };
            var ends = candidates.Select(endpoints).ToList();
            for (int i = 0; i < candidates.Count; i++)
            {
                for (int j = i + 1; j < candidates.Count; j++)
                {
                    // Two walks sharing an end join into one connected path, for example an L
                    // around a corner; pairs without a common end are ignored.
                    if (!ends[i].Intersect(ends[j]).Any()) continue;
                    var union = new HashSet<long>(candidates[i]);
                    foreach (long e in candidates[j]) union.Add(e);
                    if (coverage(union) < groupIds.Count) continue;
                    double len = length(union);
                    if (len < selLen)
                    {
                        selLen = len;
                        // The union is returned as a sorted edge list, since its traversal order
                        // does not matter to the caller.
                        selected = union.OrderBy(x => x).ToList();
                    }
                }
            }
            if (selected != null) return selected;

            // pass 3: maximize coverage, then prefer the shorter walk
            int bestCov = -1;
            selLen = double.MaxValue;
            foreach (var path in candidates)
            {
                var edges = new HashSet<long>(path);
                int cov = coverage(edges);
                double len = length(edges);
                if (cov > bestCov || (cov == bestCov && len < selLen))
                {
                    bestCov = cov;
                    selLen = len;
                    selected = path;
                }
            }
            return selected;
        }

        /// <summary>all vertices incident to any street edge.</summary>
        private static HashSet<int> NetworkVertices(CoMesh mesh)
        {
            // Every vertex incident to at least one street edge.
            var s = new HashSet<int>();
            foreach (long k in mesh.Streets)
            {
                s.Add((int)(k >> 32));
                s.Add((int)(k & 0xffffffffL));
            }
            return s;
        }

        /// <summary>Connect an access path to the rest of the street network with a
        /// turn-penalised Dijkstra, unless it already touches it.</summary>
        private static void ConnectToNetwork(CoMesh mesh, List<long> access, CoGenOptions opt)
        {
            var accessVerts = new HashSet<int>();
            foreach (long k in access)
            {
                accessVerts.Add((int)(k >> 32));
                accessVerts.Add((int)(k & 0xffffffffL));
            }
            // The access path is already in Streets, so its own edges are excluded when collecting
            // target vertices.
            var sourceEdges = new HashSet<long>(access);
            var targets = new HashSet<int>();
            foreach (long k in mesh.Streets)
            {
                if (sourceEdges.Contains(k)) continue;
                targets.Add((int)(k >> 32));
                targets.Add((int)(k & 0xffffffffL));
            }
            // With no other street, the path stays on its own; MergeStreetComponents is not
            // involved until FinalizeStreets.
            if (targets.Count == 0) return;              // no other streets
            // An access path touching any other street vertex is already connected.
            if (accessVerts.Any(v => targets.Contains(v))) return;   // already connected
            // The path is searched over all alive parcel edges, not only streets, and its edges
            // become streets.
            var path = DirectedDijkstra(mesh, accessVerts, targets, sourceEdges, opt);
            if (path != null)
                foreach (long e in path) mesh.Streets.Add(e);
        }

        /// <summary>Dijkstra over directed edges from the sources to any target.
        /// Each turn away from straight costs JunctionPenalty; a first edge that
        /// continues one of the source edges straight is not penalised. Returns
        /// the path's edges, or null if no target is reached.</summary>
        private static List<long> DirectedDijkstra(CoMesh mesh, HashSet<int> sources,
            HashSet<int> targets, HashSet<long> sourceEdges, CoGenOptions opt)
        {
            // The search runs over directed edges: dk packs (from, to) in order, unlike EKey. This
            // lets the turn cost depend on the incoming direction.
            var adj = mesh.VertexGraph();
            // cosTol separates straight continuations from turns, using the same collinear angle
            // as the street chains.
            double cosTol = Math.Cos(Math.PI * (180.0 - opt.CollinearAngleDeg) / 180.0);
            Func<int, int, long> dk = (a, b) => ((long)a << 32) | (uint)b;

            var dist = new Dictionary<long, double>();
            var prev = new Dictionary<long, long>();
            var heap = new MinHeap();
            // Start states are the first edges leaving each source vertex, excluding the source
            // edges themselves.
            foreach (int s in sources.OrderBy(x => x))
            {
                if (!adj.TryGetValue(s, out var nbrs)) continue;
                foreach (int nb in nbrs)
                {
                    long e = CoMesh.EKey(s, nb);
                    if (sourceEdges != null && sourceEdges.Contains(e)) continue;
                    bool continues = false;
                    if (sourceEdges != null)
                        foreach (long se in sourceEdges)
                        {
                            int a = (int)(se >> 32), b = (int)(se & 0xffffffffL);
                            int other = a == s ? b : (b == s ? a : -1);
                            if (other < 0) continue;
                            var inv = mesh.Pts[s] - mesh.Pts[other];
                            var outv = mesh.Pts[nb] - mesh.Pts[s];
                            inv.Unitize(); outv.Unitize();
                            // A first edge that continues any source edge within the collinear
                            // tolerance carries no junction penalty. With JunctionPenalty 20 and a
                            // 10 m edge, it costs 10 straight and 30 otherwise.
                            if (inv * outv >= cosTol) { continues = true; break; }
                        }
                    double d0 = mesh.EdgeLength(e) +
                                (continues ? 0 : opt.JunctionPenalty);
                    long ds = dk(s, nb);
                    if (!dist.TryGetValue(ds, out var cur) || d0 < cur)
                    {
                        dist[ds] = d0;
                        // −1 marks a start state, which ends the backtracking below.
                        prev[ds] = -1;
                        heap.Push(d0, ds);
                    }
                }
            }
            long foundDS = -1;
            while (heap.Count > 0)
            {
                heap.Pop(out double d, out long ds);
                // Heap entries made stale by a cheaper later push are skipped.
                if (dist.TryGetValue(ds, out var best) && d > best + 1e-12) continue;
                // The low half is the head vertex a and the high half the tail s of the directed
                // edge just traversed.
                int a = (int)(ds & 0xffffffffL);
                int s = (int)(ds >> 32);
                // The first popped state whose head is a target is the cheapest way to reach any
                // target.
                if (targets.Contains(a)) { foundDS = ds; break; }
                if (!adj.TryGetValue(a, out var succ)) continue;
                foreach (int b in succ)
                {
                    // Turning straight back along the edge just used is not allowed.
                    if (b == s) continue;
                    var inv = mesh.Pts[a] - mesh.Pts[s];
                    var outv = mesh.Pts[b] - mesh.Pts[a];
                    inv.Unitize(); outv.Unitize();
                    // Each step adds the edge length plus the junction penalty whenever the
                    // direction changes beyond the tolerance, which favours straight
                    // through-routes over zigzags of the same length.
                    double nd = d + mesh.EdgeLength(CoMesh.EKey(a, b)) +
                                (inv * outv >= cosTol ? 0 : opt.JunctionPenalty);
                    long db = dk(a, b);
                    if (!dist.TryGetValue(db, out var c0) || nd < c0 - 1e-12)
                    {
                        dist[db] = nd;
                        prev[db] = ds;
                        heap.Push(nd, db);
                    }
                }
            }
            if (foundDS < 0) return null;
            var path = new List<long>();
            long step = foundDS;
            int guard = 100000;
            // The path is rebuilt from the target back to its start edge as undirected keys, ready
            // to add to Streets.
            while (step >= 0 && guard-- > 0)
            {
                int a = (int)(step >> 32), b = (int)(step & 0xffffffffL);
                path.Add(CoMesh.EKey(a, b));
                if (!prev.TryGetValue(step, out long p)) break;
                step = p;
            }
            return path;
        }

        // ------------------------------------------------------------------
        //  Dead ends: street ends of degree 1 are extended to the rest of
        //  the network.
        // ------------------------------------------------------------------

        /// <summary>extend every dead end to another street vertex until none
        /// can be extended.</summary>
        private static void CloseStreetEnds(CoMesh mesh, CoGenOptions opt)
        {
            // Each round collects the street vertices of degree 1 and tries to extend each of
            // them. Rounds repeat until none remain, none can be extended, or 200 rounds pass.
            int guard = 200;
            while (guard-- > 0)
            {
                var sg = mesh.StreetGraph();
                var ends = sg.Where(kv => kv.Value.Count == 1).Select(kv => kv.Key).OrderBy(x => x).ToList();
                if (ends.Count == 0) return;
                bool extended = false;
                foreach (int end in ends)
                {
                    // The street graph is rebuilt for every end, because an earlier extension may
                    // already have given this end a second edge.
                    var graph = mesh.StreetGraph();
                    if (!graph.TryGetValue(end, out var nbrs) || nbrs.Count != 1) continue;
                    int prev = nbrs[0];
                    var prevKey = CoMesh.EKey(end, prev);
                    // The end is the only source and every other street vertex is a target.
                    // Marking the end's single street edge as the source edge makes a straight
                    // continuation free of the junction penalty.
                    var targetVerts = new HashSet<int> { end };
                    var networkVerts = NetworkVertices(mesh);
                    networkVerts.Remove(end);
                    var sourceEdges = new HashSet<long> { prevKey };
                    var ext = DirectedDijkstra(mesh, targetVerts, networkVerts, sourceEdges, opt);
                    if (ext == null) continue;
                    foreach (long e in ext) mesh.Streets.Add(e);
                    extended = true;
                }
                if (!extended) return;
            }
        }

        /// <summary>street re-join: while the street network has ≥2 connected
        /// components, connect the smallest component to any vertex of another
        /// component.</summary>
        private static void MergeStreetComponents(CoMesh mesh, CoGenOptions opt)
        {
            int guard = 50;
            // Each round links the smallest component to the rest. The loop ends at one component,
            // after 50 rounds, or when no path exists.
            while (mesh.StreetComponentCount() > 1 && guard-- > 0)
            {
                var sg = mesh.StreetGraph();
                var comp = new Dictionary<int, int>();
                int nc = 0;
                // Components are labelled by depth-first search over street vertices in ascending
                // id order.
                foreach (int v in sg.Keys.OrderBy(x => x))
                {
                    if (comp.ContainsKey(v)) continue;
                    var st = new Stack<int>();
                    st.Push(v);
                    comp[v] = nc;
                    while (st.Count > 0)
                    {
                        int x = st.Pop();
                        foreach (int nb in sg[x])
                            if (!comp.ContainsKey(nb)) { comp[nb] = nc; st.Push(nb); }
                    }
                    nc++;
                }
                var size = new int[nc];
                foreach (var kv in comp) size[kv.Value]++;
                // The smallest component by vertex count is chosen, the lowest label on ties.
                int small = Array.IndexOf(size, size.Min());
                var sources = new HashSet<int>(comp.Where(kv => kv.Value == small).Select(kv => kv.Key));
                var targets = new HashSet<int>(comp.Where(kv => kv.Value != small).Select(kv => kv.Key));
                // All street edges touching the smallest component count as source edges, so a
                // route continuing one of them straight avoids the junction penalty.
                var sourceEdges = new HashSet<long>(mesh.Streets.Where(k =>
                    sources.Contains((int)(k >> 32)) || sources.Contains((int)(k & 0xffffffffL))));
                var path = DirectedDijkstra(mesh, sources, targets, sourceEdges, opt);
                if (path == null) return;
                foreach (long e in path) mesh.Streets.Add(e);
            }
        }

        // ================================================================
        //  Layout optimization
        // ================================================================

        /// <summary>Iteratively pull vertices toward the midpoints of their side
        /// and street neighbours, junction legs toward right angles, parcel corner
        /// angles toward their mean and back toward the initial positions, with
        /// area projection; boundary vertices stay on their land segment, land
        /// corners stay fixed. The junction weight is halved until the layout is
        /// valid and neither irregularity nor junction deviation worsens;
        /// otherwise the layout is blended back toward the initial one.</summary>
        internal static void OptimizeLayout(CoMesh mesh, CoGenOptions opt, CoGenStats stats)
        {
            // x0 keeps the starting positions. Every trial restarts from them, and blending falls
            // back toward them.
            int nv = mesh.Pts.Count;
            var x0 = new Point3d[nv];
            for (int i = 0; i < nv; i++) x0[i] = mesh.Pts[i];
            var alivePar = mesh.Parcels.Where(p => p.Alive).OrderBy(p => p.Id).ToList();
            // Each parcel's signed area before optimization is the reference for drift checks and
            // area projection.
            foreach (var pz in alivePar) pz.InitialArea = SignedArea(pz.Ring, mesh);
            // Corner positions are computed once and frozen, so the moves and the before/after
            // metrics all use the same corner sets.
            var corners = new Dictionary<int, List<int>>();
            var constrained = new HashSet<int>();
            foreach (var pz in alivePar)
            {
                var cp = mesh.CornerPositions(pz);
                corners[pz.Id] = cp;
                // Vertices at any parcel's corner are excluded from midpoint smoothing below,
                // though corner, junction and area terms may still move them.
                foreach (int pos in cp) constrained.Add(pz.Ring[pos]);
            }

            // side and street vertices as triples (prev, vertex, next)
            var sideTriples = new List<int[]>();
            foreach (var pz in alivePar)
            {
                var cp = corners[pz.Id];
                int m = pz.Ring.Count;
                for (int i = 0; i < cp.Count; i++)
                {
                    int a = cp[i], b = cp[(i + 1) % cp.Count];
                    var seg = new List<int>();
                    int k = a;
                    while (true)
                    {
                        seg.Add(pz.Ring[k]);
                        if (k == b) break;
                        k = (k + 1) % m;
                    }
                    for (int s = 1; s + 1 < seg.Count; s++)
                        if (!constrained.Contains(seg[s]))
                            sideTriples.Add(new[] { seg[s - 1], seg[s], seg[s + 1] });
                }
            }
            var streetTriples = new List<int[]>();
            // Interior vertices of street chains get the same midpoint pull, with the street
            // weight.
            foreach (var c in mesh.StreetChains(opt))
                for (int s = 1; s + 1 < c.Count; s++)
                    if (!constrained.Contains(c[s]))
                        streetTriples.Add(new[] { c[s - 1], c[s], c[s + 1] });
            var junctionD = new List<int[]>();
            // Junction leg pairs are collected at street vertices of degree 3 or more. With
            // CollinearAngleDeg 170, only pairs between 10° and 170° are steered toward right
            // angles.
            var sgOpt = mesh.StreetGraph();
            foreach (var kv in sgOpt.OrderBy(k => k.Key))
            {
                if (kv.Value.Count < 3) continue;
                var lst = kv.Value;
                for (int a = 0; a < lst.Count; a++)
                    for (int b = a + 1; b < lst.Count; b++)
                    {
                        double ang = Vector3d.VectorAngle(mesh.Pts[lst[a]] - mesh.Pts[kv.Key],
                                                          mesh.Pts[lst[b]] - mesh.Pts[kv.Key]) * 180.0 / Math.PI;
                        if (ang > opt.CollinearAngleDeg || ang < 180.0 - opt.CollinearAngleDeg) continue;
                        junctionD.Add(new[] { kv.Key, lst[a], lst[b] });
                    }
            }

            // These arrays accumulate weighted target positions per vertex; each iteration clears
            // them.
            var wSum = new double[nv];
            var tx = new double[nv];
            var ty = new double[nv];
            Action<double> run = wJunc =>
            {
                // Each trial starts again from the initial positions, so trials with different
                // junction weights do not build on each other.
                for (int v = 0; v < nv; v++) mesh.Pts[v] = x0[v];
                for (int it = 0; it < opt.OptIterations; it++)
                {
                    Array.Clear(wSum, 0, nv);
                    Array.Clear(tx, 0, nv);
                    Array.Clear(ty, 0, nv);
                    // add records one weighted vote for where vertex v should move.
                    Action<int, Point3d, double> add = (v, target, w) =>
                    {
                        wSum[v] += w; tx[v] += w * target.X; ty[v] += w * target.Y;
                    };
                    foreach (var t in sideTriples)
                        add(t[1], Mid(mesh.Pts[t[0]], mesh.Pts[t[2]]), opt.WSide);
                    foreach (var t in streetTriples)
                        add(t[1], Mid(mesh.Pts[t[0]], mesh.Pts[t[2]]), opt.WStreet);
                    if (wJunc > 0)
                    {
                        // rotate both junction legs toward a right angle
                        foreach (var t in junctionD)
                        {
                            var o = mesh.Pts[t[0]];
                            var a = mesh.Pts[t[1]] - o;
                            var b = mesh.Pts[t[2]] - o;
                            double cross = a.X * b.Y - a.Y * b.X;
                            double dot = a.X * b.X + a.Y * b.Y;
                            // ang is the signed angle from leg a to leg b. Both legs turn by half
                            // the gap to ±90°: at 70° each rotates 10° away from the other, ending
                            // 90° apart.
                            double ang = Math.Atan2(cross, dot);
                            double target = ang >= 0 ? Math.PI / 2 : -Math.PI / 2;
                            double delta = (target - ang) / 2.0;
                            add(t[1], o + Rot(a, -delta), wJunc);
                            add(t[2], o + Rot(b, delta), wJunc);
                        }
                    }
                    foreach (var pz in alivePar)
                    {
                        // angular regularization at parcel corners
                        var cp = corners[pz.Id];
                        // Corner angles are unsigned, and the mean is taken over the parcel's
                        // frozen corners.
                        int m = cp.Count;
                        if (opt.WRegu > 0 && m >= 3)
                        {
                            var res = new double[m];
                            double meanRes = 0;
                            for (int i = 0; i < m; i++)
                            {
                                var prev = mesh.Pts[pz.Ring[cp[(i + m - 1) % m]]];
                                var cur = mesh.Pts[pz.Ring[cp[i]]];
                                var nxt = mesh.Pts[pz.Ring[cp[(i + 1) % m]]];
                                res[i] = Vector3d.VectorAngle(prev - cur, nxt - cur);
                                meanRes += res[i];
                            }
                            meanRes /= m;
                            for (int i = 0; i < m; i++)
                            {
                                // e is how far this corner's angle is below the mean; each
                                // neighbouring corner is rotated by half of e about this corner to
                                // open or close the angle.
                                double e = meanRes - res[i];
                                if (Math.Abs(e) < 1e-6) continue;
                                var cur = mesh.Pts[pz.Ring[cp[i]]];
                                int pVtx = pz.Ring[cp[(i + m - 1) % m]], nVtx = pz.Ring[cp[(i + 1) % m]];
                                double cross = (mesh.Pts[pVtx].X - cur.X) * (mesh.Pts[nVtx].Y - cur.Y) -
                                               (mesh.Pts[pVtx].Y - cur.Y) * (mesh.Pts[nVtx].X - cur.X);
                                // The cross-product sign tells whether the next corner lies
                                // counter-clockwise from the previous one, so the rotations widen
                                // or narrow the angle whatever the winding.
                                double sign = cross >= 0 ? 1 : -1;
                                double delta = sign * e / 2.0;
                                add(pVtx, cur + Rot(mesh.Pts[pVtx] - cur, -delta), opt.WRegu);
                                add(nVtx, cur + Rot(mesh.Pts[nVtx] - cur, delta), opt.WRegu);
                            }
                        }
                    }
                    // The pull back to the initial position is added only for vertices that
                    // already received another vote, so untouched vertices stay where they are.
                    for (int v = 0; v < nv; v++)
                        if (wSum[v] > 0) add(v, x0[v], opt.WClose);
                    for (int v = 0; v < nv; v++)
                    {
                        if (wSum[v] <= 0) continue;
                        int seg = mesh.BoundarySeg[v];
                        if (seg == -2) continue; // land corner stays fixed
                        // The new position is the weighted average of all votes, approached by
                        // OptDamping. With damping 0.5, a vertex at (0,0) with average (2,0) moves
                        // to (1,0).
                        var arc = new Point3d(tx[v] / wSum[v], ty[v] / wSum[v], 0);
                        var newP = new Point3d(mesh.Pts[v].X + opt.OptDamping * (arc.X - mesh.Pts[v].X),
                                               mesh.Pts[v].Y + opt.OptDamping * (arc.Y - mesh.Pts[v].Y), 0);
                        // Vertices on a land segment are projected back onto it, so the land
                        // outline keeps its shape.
                        if (seg >= 0) newP = ProjectToSegment(newP, mesh.Land[seg], mesh.Land[seg + 1]);
                        mesh.Pts[v] = newP;
                    }
                    // area projection
                    if (opt.WArea > 0)
                        AreaProjection(mesh, alivePar, opt, opt.WArea);
                }
                // correct remaining area drift
                for (int pass = 0; pass < 80; pass++)
                {
                    double worst = 0;
                    foreach (var pz in alivePar)
                    {
                        double aN = Math.Abs(SignedArea(pz.Ring, mesh));
                        double a0 = Math.Abs(pz.InitialArea);
                        if (a0 > 1e-9) worst = Math.Max(worst, Math.Abs(aN - a0) / a0);
                    }
                    // After the iterations, up to 80 full-strength area passes run until the worst
                    // relative drift drops below 0.7 × AreaDriftCap. A cap of 0.05 stops them
                    // under 3.5%.
                    if (worst < 0.7 * opt.AreaDriftCap) break;
                    AreaProjection(mesh, alivePar, opt, 1.0);
                }
            };
            // mean irregularity and junction deviation on the frozen corner sets
            System.Func<double> frozenI = () => {
                double s = 0;
                foreach (var pz in alivePar)
                {
                    var apx = new List<Point3d>();
                    foreach (int pos in corners[pz.Id]) apx.Add(mesh.Pts[pz.Ring[pos]]);
                    s += CoMesh.Irregularity(apx, opt);
                }
                return alivePar.Count == 0 ? 0 : s / alivePar.Count;
            };
            // Mean |angle − 90°| over the frozen junction pairs; it is 0 when there are none.
            System.Func<double> frozenJdev = () => {
                if (junctionD.Count == 0) return 0;
                double s = 0;
                foreach (var t in junctionD)
                {
                    double ang = Vector3d.VectorAngle(mesh.Pts[t[1]] - mesh.Pts[t[0]],
                                                      mesh.Pts[t[2]] - mesh.Pts[t[0]]) * 180.0 / Math.PI;
                    s += Math.Abs(ang - 90.0);
                }
                return s / junctionD.Count;
            };
            double preIAvg = frozenI();
            double preJdev = frozenJdev();
            stats.PreOptIAvg = preIAvg;
            stats.PreOptJuncDev = preJdev;
            // A trial is accepted only if the layout is valid and neither mean irregularity nor
            // junction deviation worsens.
            Func<bool> valid = () =>
            {
                if (!LayoutValid(mesh, alivePar, opt)) return false;
                if (frozenI() > preIAvg + 1e-9) { Diag("I_avg worsened"); return false; }
                if (frozenJdev() > preJdev + 1e-9) { Diag("junction dev worsened"); return false; }
                return true;
            };
            bool feasible = false;
            int bis = 0;
            // Junction weights are tried at full, half, a quarter and zero, and the first valid
            // result is kept. With a zero or negative WJunc only one trial runs.
            foreach (double wJunc in new[] { opt.WJunc, opt.WJunc / 2, opt.WJunc / 4, 0.0 })
            {
                bis++;
                run(wJunc);
                if (valid()) { feasible = true; break; }
                if (wJunc <= 0) break;
            }
            // OptBisections counts the trials after the first.
            stats.OptBisections = bis - 1;
            if (!feasible)
            {
                // blend back toward the initial positions (0.5^k), finally exactly initial
                double scale = 1.0;
                var best = new Point3d[nv];
                for (int v = 0; v < nv; v++) best[v] = mesh.Pts[v];
                int k = 0;
                while (!valid() && k < 7)
                {
                    k++;
                    scale *= 0.5;
                    if (k == 7) scale = 0.0;
                    for (int v = 0; v < nv; v++)
                    {
                        var p = new Point3d(x0[v].X + scale * (best[v].X - x0[v].X),
                                            x0[v].Y + scale * (best[v].Y - x0[v].Y), 0);
                        int seg = mesh.BoundarySeg[v];
                        // Land corners are restored exactly, and land-segment vertices are
                        // projected back onto their segment after blending.
                        if (seg == -2) p = x0[v];
                        else if (seg >= 0) p = ProjectToSegment(p, mesh.Land[seg], mesh.Land[seg + 1]);
                        mesh.Pts[v] = p;
                    }
                }
                stats.OptBisections += k;
                // OptReverted is set only when blending reached scale 0.
                stats.OptReverted = scale == 0.0;
            }
            stats.PostOptIAvg = frozenI();
            stats.PostOptJuncDev = frozenJdev();
            if (Verbose)
            {
                // In verbose mode the five vertices that moved farthest are logged with their old
                // and new positions.
                var moved = Enumerable.Range(0, nv).Select(v => new { v, d = mesh.Pts[v].DistanceTo(x0[v]) })
                    .OrderByDescending(x => x.d).Take(5).ToList();
                foreach (var b0 in moved) Console.WriteLine($"    opt-mover v{b0.v} seg {mesh.BoundarySeg[b0.v]} moved {b0.d:0.00} m ({x0[b0.v].X:0.0},{x0[b0.v].Y:0.0}) -> ({mesh.Pts[b0.v].X:0.0},{mesh.Pts[b0.v].Y:0.0})");
            }
            double maxDrift = 0;
            foreach (var pz in alivePar)
            {
                double a1 = Math.Abs(SignedArea(pz.Ring, mesh));
                double a0 = Math.Abs(pz.InitialArea);
                // MaxAreaDriftPct is the largest relative area change of any parcel, in percent.
                if (a0 > 1e-9) maxDrift = Math.Max(maxDrift, Math.Abs(a1 - a0) / a0 * 100.0);
            }
            stats.MaxAreaDriftPct = maxDrift;
        }

        /// <summary>Scale each parcel about its vertex centroid toward its initial
        /// area (ratio clamped to ±5%), averaging the moves per vertex; boundary
        /// vertices stay on their land segment, land corners stay fixed.</summary>
        private static void AreaProjection(CoMesh mesh, List<CoParcel> alive, CoGenOptions opt, double strength)
        {
            int n = mesh.Pts.Count;
            var wSum = new double[n];
            var dx = new double[n];
            var dy = new double[n];
            foreach (var pz in alive)
            {
                double aN = SignedArea(pz.Ring, mesh);
                double a0 = pz.InitialArea;
                if (Math.Abs(aN) < 1e-6 || Math.Abs(a0) < 1e-6) continue;
                // Scaling by r about the centroid multiplies area by r², so r = √(a0/aN) restores
                // the area. The clamp limits each step to ±5%.
                var r = Math.Sqrt(Math.Abs(a0 / aN));
                r = Math.Max(0.95, Math.Min(1.05, r));
                // Parcels further from their target area get larger weights, so they dominate the
                // moves of vertices they share with neighbours.
                var weight = Math.Abs(r - 1.0);
                if (weight < 1e-7) continue;
                // The centroid is the plain average of the ring's vertices, not the area centroid.
                double cx = 0, cy = 0;
                foreach (int v in pz.Ring) { cx += mesh.Pts[v].X; cy += mesh.Pts[v].Y; }
                cx /= pz.Ring.Count; cy /= pz.Ring.Count;
                foreach (int v in pz.Ring)
                {
                    // With a0 = 100 and aN = 90, r clamps to 1.05 and weight 0.05. Averaged over
                    // that one parcel, each vertex moves 5% away from the centroid, giving about
                    // 99.2.
                    dx[v] += weight * (r - 1.0) * (mesh.Pts[v].X - cx);
                    dy[v] += weight * (r - 1.0) * (mesh.Pts[v].Y - cy);
                    wSum[v] += weight;
                }
            }
            // Each vertex moves by its weighted mean displacement times strength. Land corners
            // stay put, and land-segment vertices are projected back onto their segment.
            for (int v = 0; v < n; v++)
            {
                if (wSum[v] < 1e-12) continue;
                int seg = mesh.BoundarySeg[v];
                if (seg == -2) continue; // land corner stays fixed
                var moved = new Point3d(mesh.Pts[v].X + strength * dx[v] / wSum[v],
                                        mesh.Pts[v].Y + strength * dy[v] / wSum[v], 0);
                if (seg >= 0) moved = ProjectToSegment(moved, mesh.Land[seg], mesh.Land[seg + 1]);
                mesh.Pts[v] = moved;
            }
        }

        private static bool LayoutValid(CoMesh mesh, List<CoParcel> alive, CoGenOptions opt)
        {
            double sum = 0;
            foreach (var pz in alive)
            {
                double aN = SignedArea(pz.Ring, mesh);
                // Rings keep the land ring's counter-clockwise winding through every split and
                // merge, so a non-positive area means the ring has flipped.
                if (aN <= 0) { Diag("flipped ring parcel " + pz.Id); return false; }
                double a0 = Math.Abs(pz.InitialArea);
                double drift = a0 > 1e-9 ? Math.Abs(Math.Abs(aN) - a0) / a0 : 0;
                if (drift > opt.AreaDriftCap) { Diag("drift " + drift.ToString("0.0000") + " parcel " + pz.Id + " a0 " + a0.ToString("0")); return false; }
                // the ring must stay simple
                if (!mesh.RingSimple(pz.Ring)) { Diag("self-intersecting parcel " + pz.Id); return false; }
                sum += Math.Abs(aN);
            }
            // The parcels must still tile the land: their total area may differ from the land area
            // by at most 0.5%.
            if (Math.Abs(sum - mesh.LandArea) / mesh.LandArea > 0.005)
            {
                Diag("watertight fail");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reasons for rejecting a layout are printed only in verbose mode.
        /// </summary>
        private static void Diag(string msg)
        {
            if (Verbose) Console.WriteLine("    opt-invalid: " + msg);
        }

        private static Point3d Mid(Point3d a, Point3d b) =>
            new Point3d(0.5 * (a.X + b.X), 0.5 * (a.Y + b.Y), 0);
        /// <summary>
        /// Counter-clockwise rotation by angle radians in the xy plane.
        /// </summary>
        private static Vector3d Rot(Vector3d v, double angle)
        {
            double cs = Math.Cos(angle), sn = Math.Sin(angle);
            return new Vector3d(cs * v.X - sn * v.Y, sn * v.X + cs * v.Y, 0);
        }

        /// <summary>
        /// Id equals the parcel's index in CoMesh.Parcels. Ring lists vertex ids without repeating
        /// the first, and Alive becomes false once the parcel is split. InitialArea is set at the
        /// start of optimization.
        /// </summary>
        internal sealed class CoParcel
        {
            public int Id;
            public List<int> Ring = new List<int>();
            public bool Alive = true;
            public double InitialArea;
        }

        /// <summary>Shared vertex mesh. Parcel rings and street edges both
        /// index into Pts, so touching vertices/edges are welded by reuse.</summary>
        internal sealed class CoMesh
        {
            /// <summary>
            /// Pts is indexed by ring entries and edge keys. Merged-away vertices stay in the list,
            /// so indices never shift.
            /// </summary>
            public readonly List<Point3d> Pts = new List<Point3d>();
            public readonly List<CoParcel> Parcels = new List<CoParcel>();
            /// <summary>
            /// The edge sets hold undirected EKey values; an edge can be in several sets at once.
            /// </summary>
            public readonly HashSet<long> Streets = new HashSet<long>();
            public readonly HashSet<long> BoundaryEdges = new HashSet<long>();
            public readonly HashSet<long> PrescribedEdges = new HashSet<long>();
            /// <summary>
            /// BoundarySeg runs in step with Pts and must be extended whenever a vertex is added;
            /// AddVertex does both.
            /// </summary>
            public readonly List<int> BoundarySeg = new List<int>(); // -1 interior, -2 land corner, >=0 land segment
            public readonly Polyline Land;
            public readonly double LandArea;

            public CoMesh(Polyline land, CoGenOptions opt)
            {
                _opt = opt;
                Land = new Polyline(land);
                // The land must be closed, with first and last points within WeldTol, and have at
                // least four points.
                if (Land.Count < 4 || Land[0].DistanceTo(Land[Land.Count - 1]) > WeldTol)
                    throw new ArgumentException("land must be a closed polyline");
                var ring = new List<int>();
                // The closing duplicate is skipped and z is flattened; every original land vertex
                // is marked −2, a corner that never moves.
                for (int i = 0; i < Land.Count - 1; i++)
                    ring.Add(AddVertex(new Point3d(Land[i].X, Land[i].Y, 0), -2));
                double a = SignedArea(ring, this);
                // The ring is made counter-clockwise, so all later rings inherit positive signed
                // area.
                if (a < 0) ring.Reverse();
                LandArea = Math.Abs(a);
                var parent = new CoParcel { Id = 0, Ring = ring };
                Parcels.Add(parent);
                for (int i = 0; i < ring.Count; i++)
                {
                    long k = EKey(ring[i], ring[(i + 1) % ring.Count]);
                    BoundaryEdges.Add(k);
                    // Land edges become streets only when BoundaryIsStreet is set; otherwise the
                    // first access paths start a separate network.
                    if (opt.BoundaryIsStreet) Streets.Add(k);
                }
            }

            /// <summary>
            /// Returns the new vertex's index, which equals its position in Pts.
            /// </summary>
            public int AddVertex(Point3d p, int boundarySeg)
            {
                Pts.Add(p);
                BoundarySeg.Add(boundarySeg);
                return Pts.Count - 1;
            }

            public int AliveCount() => Parcels.Count(p => p.Alive);

            /// <summary>
            /// The smaller id goes in the high 32 bits, so both directions give the same key.
            /// EKey(7,3) equals EKey(3,7), and decoding yields (3,7).
            /// </summary>
            public static long EKey(int a, int b) =>
                a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;

            /// <summary>edge → parcels(alive) sharing it.</summary>
            public Dictionary<long, List<int>> EdgeParcels()
            {
                // For each alive edge, the ids of the alive parcels using it. One id means an
                // outer edge, and two mean a shared edge.
                var d = new Dictionary<long, List<int>>();
                foreach (var pz in Parcels)
                {
                    if (!pz.Alive) continue;
                    int n = pz.Ring.Count;
                    for (int i = 0; i < n; i++)
                    {
                        long k = EKey(pz.Ring[i], pz.Ring[(i + 1) % n]);
                        if (!d.TryGetValue(k, out var list))
                        {
                            list = new List<int>(2);
                            d[k] = list;
                        }
                        list.Add(pz.Id);
                    }
                }
                return d;
            }

            /// <summary>vertex adjacency over all alive parcel edges.</summary>
            public Dictionary<int, List<int>> VertexGraph()
            {
                var adj = new Dictionary<int, List<int>>();
                foreach (long k in AllEdges())
                {
                    int a = (int)(k >> 32), b = (int)(k & 0xffffffffL);
                    if (!adj.TryGetValue(a, out var la)) { la = new List<int>(); adj[a] = la; }
                    // The same edge can be produced by two rings, so neighbours are added only
                    // once; the lists are sorted for determinism.
                    if (!la.Contains(b)) la.Add(b);
                    if (!adj.TryGetValue(b, out var lb)) { lb = new List<int>(); adj[b] = lb; }
                    if (!lb.Contains(a)) lb.Add(a);
                }
                foreach (var l in adj.Values) l.Sort();
                return adj;
            }

            /// <summary>
            /// Each undirected edge of an alive ring is yielded once, even when two parcels share
            /// it.
            /// </summary>
            public IEnumerable<long> AllEdges()
            {
                var seen = new HashSet<long>();
                foreach (var p in Parcels)
                {
                    if (!p.Alive) continue;
                    int n = p.Ring.Count;
                    for (int i = 0; i < n; i++)
                    {
                        long k = EKey(p.Ring[i], p.Ring[(i + 1) % n]);
                        if (seen.Add(k)) yield return k;
                    }
                }
            }

            public double EdgeLength(long k)
            {
                int a = (int)(k >> 32), b = (int)(k & 0xffffffffL);
                return Pts[a].DistanceTo(Pts[b]);
            }

            /// <summary>Split the edge a-b at point p; every parcel containing the
            /// edge in either direction gets p inserted between them.
            /// Street/boundary/prescribed edge status is copied.</summary>
            public int InsertVertexOnEdge(int a, int b, Point3d p)
            {
                // A point within WeldTol of an endpoint reuses that endpoint, and nothing is
                // inserted.
                if (Pts[a].DistanceTo(p) <= WeldTol) return a;
                if (Pts[b].DistanceTo(p) <= WeldTol) return b;
                int seg = -1;
                // The new vertex is tied to a land segment only when it splits a boundary edge
                // between two non-interior vertices, and only if it lies within 0.5 of a segment.
                if (BoundarySeg[a] != -1 && BoundarySeg[b] != -1 &&
                    BoundaryEdges.Contains(EKey(a, b)))
                    seg = LandSegmentOf(p);
                int m = AddVertex(p, seg);
                // The vertex is inserted into every alive ring that has the edge in either
                // direction, at most once per ring. This keeps neighbouring parcels welded along
                // the split edge.
                foreach (var pz in Parcels)
                {
                    if (!pz.Alive) continue;
                    int n = pz.Ring.Count;
                    for (int i = 0; i < n; i++)
                    {
                        int u = pz.Ring[i], v = pz.Ring[(i + 1) % n];
                        if ((u == a && v == b) || (u == b && v == a))
                        {
                            pz.Ring.Insert(i + 1, m);
                            break;
                        }
                    }
                }
                // The old edge key is replaced by its two halves in every set that contained it,
                // so street, boundary and prescribed status carry over.
                long old = EKey(a, b), ka = EKey(a, m), kb = EKey(m, b);
                if (Streets.Remove(old)) { Streets.Add(ka); Streets.Add(kb); }
                if (BoundaryEdges.Remove(old)) { BoundaryEdges.Add(ka); BoundaryEdges.Add(kb); }
                if (PrescribedEdges.Remove(old)) { PrescribedEdges.Add(ka); PrescribedEdges.Add(kb); }
                return m;
            }

            public int LandSegmentOf(Point3d p)
            {
                int best = -1;
                double bestD = double.MaxValue;
                for (int i = 0; i < Land.Count - 1; i++)
                {
                    double dd = DistToSegment(p, Land[i], Land[i + 1]);
                    if (dd < bestD) { bestD = dd; best = i; }
                }
                // Returns the nearest land segment index when it is within 0.5, otherwise −1 for
                // an interior vertex.
                return bestD <= 0.5 ? best : -1;
            }

            /// <summary>corner vertex positions (indices into pz.Ring) by turn angle.</summary>
            public List<int> CornerPositions(CoParcel p) => CornerPositionsOf(p.Ring, this, _opt);

            private readonly CoGenOptions _opt;

            public static List<int> CornerPositionsOf(List<int> ring, CoMesh m, CoGenOptions opt)
            {
                int n = ring.Count;
                // A CollinearAngleDeg of 170 gives a 10° tolerance. On a square with midpoints on
                // each side, only the four 90° turns are corners.
                double tol = Math.PI * (180.0 - opt.CollinearAngleDeg) / 180.0;
                var onCorner = new List<int>();
                var turns = new double[n];
                for (int i = 0; i < n; i++)
                {
                    var prev = m.Pts[ring[(i + n - 1) % n]];
                    var cur = m.Pts[ring[i]];
                    var nxt = m.Pts[ring[(i + 1) % n]];
                    var a = new Vector3d(cur.X - prev.X, cur.Y - prev.Y, 0);
                    var b = new Vector3d(nxt.X - cur.X, nxt.Y - cur.Y, 0);
                    double turn = Vector3d.VectorAngle(a, b);
                    turns[i] = turn;
                    if (turn >= tol) onCorner.Add(i);
                }
                // With fewer than three qualifying turns, the three sharpest are used, ties broken
                // by lower position, and returned in ring order.
                if (onCorner.Count < 3)
                {
                    var byTurn = Enumerable.Range(0, n).OrderByDescending(i => turns[i]).ThenBy(i => i).ToList();
                    onCorner = byTurn.Take(3).OrderBy(i => i).ToList();
                }
                return onCorner;
            }

            /// <summary>corner points of a ring.</summary>
            public static List<Point3d> ApproxPolygonOf(List<int> ring, CoMesh m, CoGenOptions opt)
            {
                var corners = CornerPositionsOf(ring, m, opt);
                var pts = new List<Point3d>(corners.Count);
                foreach (int pos in corners) pts.Add(m.Pts[ring[pos]]);
                return pts;
            }

            /// <summary>I = Gamma1 * variance of the exterior turns + Gamma2 *
            /// normalized variance of the side lengths (10 if degenerate).</summary>
            public static double Irregularity(List<Point3d> poly, CoGenOptions opt)
            {
                int n = poly.Count;
                // Fewer than three points, or a mean side of zero, scores 10 as a fixed penalty.
                if (n < 3) return 10.0;
                var turn = new double[n];
                var len = new double[n];
                for (int i = 0; i < n; i++)
                {
                    var prev = poly[(i + n - 1) % n];
                    var cur = poly[i];
                    var nxt = poly[(i + 1) % n];
                    var a = new Vector3d(cur.X - prev.X, cur.Y - prev.Y, 0);
                    var b = new Vector3d(nxt.X - cur.X, nxt.Y - cur.Y, 0);
                    double ang = Vector3d.VectorAngle(a, b);
                    double cross = a.X * b.Y - a.Y * b.X;
                    // On a counter-clockwise ring this stores the interior angle: π − turn at a
                    // left turn and π + turn at a right (reflex) turn.
                    turn[i] = cross >= 0 ? Math.PI - ang : Math.PI + ang;
                    len[i] = cur.DistanceTo(nxt);
                }
                double aBar = turn.Average();
                double lBar = len.Average();
                if (lBar <= 1e-9) return 10.0;
                // e1 is the variance of those angles and e2 the variance of side lengths over the
                // squared mean. A square scores 0, while a 2×1 rectangle gives e2 = 0.25/2.25 ≈
                // 0.111.
                double e1 = turn.Sum(x => (x - aBar) * (x - aBar)) / n;
                double e2 = len.Sum(l => (l - lBar) * (l - lBar)) / (n * lBar * lBar);
                return opt.Gamma1 * e1 + opt.Gamma2 * e2;
            }

            public double ParcelIrregularity(CoParcel p, CoGenOptions opt) =>
                Irregularity(ApproxPolygonOf(p.Ring, this, opt), opt);

            /// <summary>
            /// Mean corner-polygon irregularity over alive parcels; 0 when none are alive.
            /// </summary>
            public double AverageIrregularity(CoGenOptions opt)
            {
                var alive = Parcels.Where(p => p.Alive).ToList();
                if (alive.Count == 0) return 0;
                return alive.Average(p => ParcelIrregularity(p, opt));
            }

            // ------------------------------------------------------------------
            //  Street graph utilities
            // ------------------------------------------------------------------

            /// <summary>vertex adjacency over the street edges.</summary>
            public Dictionary<int, List<int>> StreetGraph()
            {
                // Undirected adjacency built from Streets only. A vertex's degree is the number of
                // street edges meeting there.
                var adj = new Dictionary<int, List<int>>();
                foreach (long k in Streets)
                {
                    int a = (int)(k >> 32), b = (int)(k & 0xffffffffL);
                    if (!adj.TryGetValue(a, out var la)) { la = new List<int>(); adj[a] = la; }
                    la.Add(b);
                    if (!adj.TryGetValue(b, out var lb)) { lb = new List<int>(); adj[b] = lb; }
                    lb.Add(a);
                }
                foreach (var l in adj.Values) l.Sort();
                return adj;
            }

            /// <summary>street polylines (vertex sequences). Chains break at
            /// vertices of degree ≠ 2 and at turns sharper than the collinear
            /// tolerance. `restrictTo` limits to a subset of street edges.</summary>
            public List<List<int>> StreetChains(CoGenOptions opt,
                HashSet<long> restrictTo = null)
            {
                // With restrictTo given, chains are built from that edge subset instead of all
                // streets.
                var edges = restrictTo ?? Streets;
                var adj = new Dictionary<int, List<int>>();
                foreach (long k in edges)
                {
                    int a = (int)(k >> 32), b = (int)(k & 0xffffffffL);
                    if (!adj.TryGetValue(a, out var la)) { la = new List<int>(); adj[a] = la; }
                    la.Add(b);
                    if (!adj.TryGetValue(b, out var lb)) { lb = new List<int>(); adj[b] = lb; }
                    lb.Add(a);
                }
                foreach (var l in adj.Values) l.Sort();
                double cosTol = Math.Cos(Math.PI * (180.0 - opt.CollinearAngleDeg) / 180.0);
                var used = new HashSet<long>();
                var chains = new List<List<int>>();
                // chain starts: vertices of degree ≠ 2 first
                var starts = adj.Keys.Where(v => adj[v].Count != 2).OrderBy(x => x)
                    .Concat(adj.Keys.OrderBy(x => x));
                foreach (int s in starts)
                {
                    foreach (int nb in adj[s])
                    {
                        if (used.Contains(EKey(s, nb))) continue;
                        var chain = new List<int> { s, nb };
                        used.Add(EKey(s, nb));
                        int prev = s, cur = nb;
                        while (true)
                        {
                            // A chain continues only through degree-2 vertices, along an unused
                            // edge, and while the turn stays within the collinear tolerance. A
                            // sharp bend therefore splits one street into two chains.
                            if (adj[cur].Count != 2) break;
                            int nxt = adj[cur][0] == prev ? adj[cur][1] : adj[cur][0];
                            if (used.Contains(EKey(cur, nxt))) break;
                            var inv = Pts[cur] - Pts[prev];
                            var outv = Pts[nxt] - Pts[cur];
                            inv.Unitize(); outv.Unitize();
                            if (inv * outv < cosTol) break;
                            used.Add(EKey(cur, nxt));
                            chain.Add(nxt);
                            prev = cur;
                            cur = nxt;
                        }
                        // Each street edge ends up in exactly one chain, because edges are marked
                        // used as they are taken.
                        chains.Add(chain);
                    }
                }
                return chains;
            }

            /// <summary>mean and worst |angle - 90| over leg pairs at street
            /// junctions (degree ≥ 3), ignoring pairs wider than the collinear
            /// angle.</summary>
            public double JunctionDeviation(CoGenOptions opt, out double worst)
            {
                worst = 0;
                var sg = StreetGraph();
                var devsAll = new List<double>();
                foreach (var kv in sg.OrderBy(k => k.Key))
                {
                    if (kv.Value.Count < 3) continue;
                    var nbrs = kv.Value;
                    for (int a = 0; a < nbrs.Count; a++)
                        for (int b = a + 1; b < nbrs.Count; b++)
                        {
                            var v0 = Pts[kv.Key];
                            var v1 = Pts[nbrs[a]] - v0;
                            var v2 = Pts[nbrs[b]] - v0;
                            double ang = Vector3d.VectorAngle(v1, v2) * 180.0 / Math.PI;
                            // Only near-straight pairs wider than CollinearAngleDeg are ignored.
                            // At a T junction with legs at 0°, 90° and 180°, the 180° pair is
                            // skipped and the two 90° pairs give mean 0.
                            if (ang > opt.CollinearAngleDeg) continue;
                            double dev = Math.Abs(ang - 90.0);
                            devsAll.Add(dev);
                            if (dev > worst) worst = dev;
                        }
                }
                double mean = devsAll.Count == 0 ? 0 : devsAll.Average();
                return mean;
            }

            // ------------------------------------------------------------------
            //  Level snapshot & emission
            // ------------------------------------------------------------------

            /// <summary>Live parcel outlines and street chains at this level.</summary>
            public CoGenLevelSnapshot Snapshot(int level)
            {
                // Each snapshot records the alive parcels as closed outlines and the street chains
                // as open polylines.
                var snap = new CoGenLevelSnapshot { Level = level };
                foreach (var p in Parcels.Where(q => q.Alive))
                    snap.Parcels.Add(RingPolyline(p.Ring, true));
                foreach (var chain in StreetChains(_opt))
                    snap.Streets.Add(RingPolyline(chain, false));
                return snap;
            }

            public Polyline RingPolyline(List<int> ids, bool closed)
            {
                var pl = new Polyline();
                foreach (int id in ids) pl.Add(Pts[id]);
                // A closed polyline repeats its first point at the end.
                if (closed && ids.Count > 0) pl.Add(Pts[ids[0]]);
                return pl;
            }

            public void Emit(CoGenResult result, CoGenOptions opt, double minParcelArea)
            {
                var stats = result.Stats;
                var areas = new List<double>();
                double iMin = double.MaxValue, iMax = double.MinValue, iSum = 0;
                foreach (var p in Parcels.Where(q => q.Alive).OrderBy(q => q.Id))
                {
                    var pl = RingPolyline(p.Ring, true);
                    // Parcel outlines are emitted in reverse ring order.
                    pl.Reverse();
                    result.Parcels.Add(pl);
                    double a = Math.Abs(SignedArea(p.Ring, this));
                    areas.Add(a);
                    double I = ParcelIrregularity(p, opt);
                    iMin = Math.Min(iMin, I); iMax = Math.Max(iMax, I); iSum += I;
                    // Parcels are bucketed by corner count; fewer than four corners counts as a
                    // triangle.
                    int corners = CornerPositions(p).Count;
                    if (corners <= 3) stats.Tri++;
                    else if (corners == 4) stats.Quad++;
                    else if (corners == 5) stats.Pent++;
                    else if (corners == 6) stats.Hex++;
                    else stats.Other++;
                    // Parcels smaller than the requested minimum area are counted but still
                    // emitted.
                    if (a < minParcelArea) stats.BelowFloor++;
                }
                stats.ParcelCount = areas.Count;
                if (areas.Count > 0)
                {
                    stats.IMin = iMin; stats.IMax = iMax; stats.IAvg = iSum / areas.Count;
                    var sorted = areas.OrderBy(x => x).ToList();
                    // Area fractions are relative to minParcelArea: a smallest parcel of 180 with
                    // a minimum of 200 gives 0.9. The median is the upper middle value.
                    stats.MinAreaFrac = sorted[0] / minParcelArea;
                    stats.MedAreaFrac = sorted[sorted.Count / 2] / minParcelArea;
                    stats.MaxAreaFrac = sorted[sorted.Count - 1] / minParcelArea;
                    // Watertight error is the gap between the parcels' total area and the land
                    // area, in percent.
                    stats.WatertightErrPct = Math.Abs(areas.Sum() - LandArea) / LandArea * 100.0;
                }
                // public streets: neither land boundary nor prescribed
                var publicStreets = new HashSet<long>(Streets.Where(k =>
                    !BoundaryEdges.Contains(k) && !PrescribedEdges.Contains(k)));
                foreach (var chain in StreetChains(opt, publicStreets))
                    result.Streets.Add(RingPolyline(chain, false));
                var prescStreets = new HashSet<long>(Streets.Where(k => PrescribedEdges.Contains(k)));
                foreach (var chain in StreetChains(opt, prescStreets))
                    result.PrescribedStreets.Add(RingPolyline(chain, false));
                var chains = StreetChains(opt);
                stats.StreetCount = chains.Count;
                stats.TotalStreetLength = Streets.Sum(k => EdgeLength(k));
                stats.AvgStreetLength = chains.Count == 0 ? 0 :
                    chains.Sum(c => ChainLength(c)) / chains.Count;
                var sg = StreetGraph();
                // A junction is a street vertex of degree 3 or more; a street end has degree 1.
                stats.JunctionCount = sg.Count(kv => kv.Value.Count >= 3);
                stats.StreetEndCount = sg.Count(kv => kv.Value.Count == 1);
                stats.JunctionDevAvg = JunctionDeviation(opt, out double worst);
                stats.JunctionDevMax = worst;
                stats.StreetComponents = StreetComponentCount();
                stats.UnreachableParcels = Parcels.Count(p => p.Alive && !IsReachable(p));
            }

            public double ChainLength(List<int> c)
            {
                double s = 0;
                for (int i = 0; i + 1 < c.Count; i++) s += Pts[c[i]].DistanceTo(Pts[c[i + 1]]);
                return s;
            }

            /// <summary>
            /// A parcel is reachable when at least one of its ring edges is a street.
            /// </summary>
            public bool IsReachable(CoParcel p)
            {
                int n = p.Ring.Count;
                for (int i = 0; i < n; i++)
                    if (Streets.Contains(EKey(p.Ring[i], p.Ring[(i + 1) % n]))) return true;
                return false;
            }

            public int StreetComponentCount()
            {
                // With no streets there are 0 components, not 1.
                if (Streets.Count == 0) return 0;
                var sg = StreetGraph();
                var seen = new HashSet<int>();
                int comps = 0;
                foreach (int v in sg.Keys.OrderBy(x => x))
                {
                    if (seen.Contains(v)) continue;
                    comps++;
                    var stack = new Stack<int>();
                    stack.Push(v);
                    seen.Add(v);
                    while (stack.Count > 0)
                    {
                        int x = stack.Pop();
                        foreach (int nb in sg[x])
                            if (seen.Add(nb)) stack.Push(nb);
                    }
                }
                return comps;
            }

            public bool RingSimple(List<int> ring)
            {
                int n = ring.Count;
                // Fewer than three vertices, or any zero-length edge, makes a ring not simple.
                if (n < 3) return false;
                for (int i = 0; i < n; i++)
                {
                    var p1 = Pts[ring[i]];
                    var p2 = Pts[ring[(i + 1) % n]];
                    if (p1.DistanceTo(p2) < 1e-9) return false;
                    for (int j = i + 1; j < n; j++)
                    {
                        // Neighbouring edges, including the last and first, are skipped because
                        // they share a vertex. Other pairs only fail on a strict crossing.
                        if (j == i || (j + 1) % n == i || (i + 1) % n == j) continue;
                        var q1 = Pts[ring[j]];
                        var q2 = Pts[ring[(j + 1) % n]];
                        if (SegmentsCross(p1, p2, q1, q2)) return false;
                    }
                }
                return true;
            }
        }

        /// <summary>Binary min-heap ordered by (distance, node key), so equal
        /// distances pop in a deterministic order.</summary>
        private sealed class MinHeap
        {
            /// <summary>
            /// Distances and node keys are kept in parallel lists, so every swap moves both
            /// together.
            /// </summary>
            private readonly List<double> _d = new List<double>();
            private readonly List<long> _n = new List<long>();
            public int Count => _d.Count;
            /// <summary>
            /// The new entry sifts up while it is smaller than its parent.
            /// </summary>
            public void Push(double d, long n)
            {
                _d.Add(d); _n.Add(n);
                int i = _d.Count - 1;
                while (i > 0)
                {
                    int p = (i - 1) / 2;
                    if (Less(i, p)) { Swap(i, p); i = p; } else return;
                }
            }
            /// <summary>
            /// The root is returned. The last entry replaces it and sifts down to the smaller
            /// child, so Count must be checked before calling.
            /// </summary>
            public void Pop(out double d, out long n)
            {
                d = _d[0]; n = _n[0];
                int last = _d.Count - 1;
                _d[0] = _d[last]; _n[0] = _n[last];
                _d.RemoveAt(last); _n.RemoveAt(last);
                int i = 0;
                while (true)
                {
                    int l = 2 * i + 1, r = 2 * i + 2, s = i;
                    if (l < _d.Count && Less(l, s)) s = l;
                    if (r < _d.Count && Less(r, s)) s = r;
                    if (s == i) break;
                    Swap(i, s); i = s;
                }
            }
            /// <summary>
            /// Equal distances are ordered by node key, so the Dijkstra searches pop ties in the
            /// same order on every run.
            /// </summary>
            private bool Less(int a, int b) =>
                _d[a] != _d[b] ? _d[a] < _d[b] : _n[a] < _n[b];
            private void Swap(int a, int b)
            {
                double td = _d[a]; _d[a] = _d[b]; _d[b] = td;
                long tn = _n[a]; _n[a] = _n[b]; _n[b] = tn;
            }
        }
    }
}
