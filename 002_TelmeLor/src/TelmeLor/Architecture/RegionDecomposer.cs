using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace TelmeLor.Architecture
{
    public static class RegionDecomposer
    {
        const double AxisTol = 0.02;
        const double CollinearTol = 0.02;
        // Layout polish: wings that can't hold a room, and
        // convex-hull fills much bigger than the actual solid, collapse.
        const double AbsorbDim = 1.2;       // min width-or-height (m) to trade for a room
        const double AbsorbArea = 3.0;      // min gross m^2
        const double MinWingDim = 2.0;      // "good" width — below this is a wide hallway
        const double MaxVoidFrac = 0.6;     // merged-fill overshoot allowed to unify sharp L corners

        public static List<LayoutRegion> Decompose(Polyline closedFrameBoundary,
            List<Line> facadeFrame, List<Line> circFrame, bool sweepX)
            => Decompose(closedFrameBoundary, facadeFrame, circFrame, sweepX, out _);

        /// <summary>Splits a closed rectilinear boundary into one LayoutRegion per lobe
        /// (slab cover + containment-safe merge + thin-strip absorb; sweeps X or Y).
        /// Returns null when the shape is a single lobe after cleanup or too irregular —
        /// the caller then tries (L-shape) elbow split -> (everything else) flagged bad
        /// in the preview instead of being laid out as a broken union. <paramref name="reason"/>
        /// (optional out) explains every null and every single-lobe collapse.</summary>
        public static List<LayoutRegion> Decompose(Polyline closedFrameBoundary,
            List<Line> facadeFrame, List<Line> circFrame, bool sweepX, out string reason)
        {
            reason = null;
            var pts = SimplifyCorners(closedFrameBoundary);
            if (pts == null || pts.Count < 4) { reason = "degenerate boundary"; return null; }
            if (!IsOrthogonal(pts)) { reason = "non-orthogonal boundary"; return null; }
            int reflex = CountReflex(pts);

            var sweep = pts;
            if (sweepX)
            {
                sweep = new List<Point3d>();
                foreach (var p in pts) sweep.Add(new Point3d(p.Y, p.X, p.Z));
            }

            var rects = SlabRects(sweep);
            if (rects == null || rects.Count < 1) { reason = "no slabs"; return null; }

            // Polish: trim stray sliver caps back into their neighbours first.
            AbsorbSmallRects(rects, AbsorbDim, AbsorbArea);
            MergeAligned(rects, 0.05);

            // Usability gate: too many irregular slab cells means the tower is too
            // concave to serve as wings.
            // Never emit a degenerate polygon as the solution.
            if (!ReduceTo(rects, 2))
            {
                reason = string.Format("too concave (reflex={0}, rects={1})", reflex, rects.Count);
                return null;
            }

            // A wing thinner than the good width is internal structure, not a room.
            AbsorbSmallRects(rects, MinWingDim, 0);
            MergeAligned(rects, 0.05);

            var sh = new List<LayoutRegion>();
            foreach (var r in rects)
            {
                double x0 = r[0], y0 = r[1], x1 = r[2], y1 = r[3];
                if (sweepX) { x0 = r[1]; y0 = r[0]; x1 = r[3]; y1 = r[2]; }

                var reg = new LayoutRegion { X0 = x0, Y0 = y0, X1 = x1, Y1 = y1 };
                if (reg.W < 0.05 || reg.H < 0.05) continue;
                ClassifySides(reg, facadeFrame, circFrame);
                sh.Add(reg);
            }
            if (sh.Count < 1) { reason = "no usable wings"; return null; }
            if (sh.Count == 1 && reflex > 0) reason =
                string.Format("collapsed to 1 wing (reflex={0})", reflex);
            return sh;
        }

        // Fold tiny cap rects into the neighbour they share an edge with most (never
        // creates a new isolated piece, like the cap-merge cleanup).
        static void AbsorbSmallRects(List<double[]> rects, double minDim, double minArea)
        {
            for (int pass = 0; pass < 16 && rects.Count > 1; pass++)
            {
                int ti = -1;
                for (int i = 0; i < rects.Count; i++)
                {
                    double w = rects[i][2] - rects[i][0], h = rects[i][3] - rects[i][1];
                    if (Math.Min(w, h) < minDim || w * h < minArea) { ti = i; break; }
                }
                if (ti < 0) return;
                int best = -1; double bestC = 0;
                for (int j = 0; j < rects.Count; j++)
                {
                    if (j == ti) continue;
                    double c = RectContact(rects[ti], rects[j]);
                    if (c > bestC) { bestC = c; best = j; }
                }
                if (best < 0) return;
                rects[best] = UnionBBox(rects[best], rects[ti]);
                rects.RemoveAt(ti);
            }
        }

        // Greedy pairwise merge that picks the pair whose merged bounding box
        // wastes the smallest fraction (sum area inflation) — the sane shape
        // choice for L-shaped wings.
        static bool ReduceTo(List<double[]> rects, int maxCount)
        {
            for (int pass = 0; pass < 16 && rects.Count > maxCount; pass++)
            {
                int bi = -1, bj = -1;
                double bv = MaxVoidFrac;
                for (int i = 0; i < rects.Count; i++)
                    for (int j = i + 1; j < rects.Count; j++)
                    {
                        if (RectContact(rects[i], rects[j]) < 0.05) continue;
                        double ai = RectArea(rects[i]), aj = RectArea(rects[j]);
                        double void_ = (RectArea(UnionBBox(rects[i], rects[j])) - ai - aj)
                                       / Math.Max(0.01, ai + aj);
                        if (void_ < bv) { bv = void_; bi = i; bj = j; }
                    }
                if (bi < 0) return false;
                rects[bi] = UnionBBox(rects[bi], rects[bj]);
                rects.RemoveAt(bj);
            }
            return rects.Count <= maxCount;
        }

        static void MergeAligned(List<double[]> rects, double tol)
        {
            bool merged = true;
            while (merged)
            {
                merged = false;
                for (int i = 0; i < rects.Count && !merged; i++)
                    for (int j = i + 1; j < rects.Count && !merged; j++)
                    {
                        var a = rects[i]; var b = rects[j];
                        bool sameX = Math.Abs(a[0] - b[0]) < tol && Math.Abs(a[2] - b[2]) < tol;
                        bool sameY = Math.Abs(a[1] - b[1]) < tol && Math.Abs(a[3] - b[3]) < tol;
                        bool vStack = Math.Abs(a[3] - b[1]) < tol || Math.Abs(b[3] - a[1]) < tol;
                        bool hStack = Math.Abs(a[2] - b[0]) < tol || Math.Abs(b[2] - a[0]) < tol;
                        if ((sameX && vStack) || (sameY && hStack))
                        {
                            rects[i] = UnionBBox(a, b);
                            rects.RemoveAt(j);
                            merged = true;
                        }
                    }
            }
        }

        static double RectArea(double[] r) => Math.Max(0, r[2] - r[0]) * Math.Max(0, r[3] - r[1]);

        static double[] UnionBBox(double[] a, double[] b)
            => new[] { Math.Min(a[0], b[0]), Math.Min(a[1], b[1]), Math.Max(a[2], b[2]), Math.Max(a[3], b[3]) };

        static double RectContact(double[] a, double[] b)
        {
            double c = 0;
            if (Math.Abs(a[3] - b[1]) < 0.05 || Math.Abs(b[3] - a[1]) < 0.05)
                c = Math.Max(c, Math.Min(a[2], b[2]) - Math.Max(a[0], b[0]));
            if (Math.Abs(a[2] - b[0]) < 0.05 || Math.Abs(b[2] - a[0]) < 0.05)
                c = Math.Max(c, Math.Min(a[3], b[3]) - Math.Max(a[1], b[1]));
            return Math.Max(0, c);
        }

        /// <summary>(L-shape) Elbow split for boundaries too concave for the slab-cover
        /// reduction: one reflex vertex -> ray along one incident edge until the far
        /// wall, cut from the elbow to the hit point. Two wings always come back;
        /// <paramref name="altCut"/> uses the other incident edge (reach "adjust")
        /// and fails (null) when that edge aims outside the shape.</summary>
        public static bool TryObliqueSplit(Polyline closedFrameBoundary, bool altCut,
            out Polyline wingA, out Polyline wingB, out string reason)
        {
            wingA = null; wingB = null; reason = null;
            var pts = SimplifyCorners(closedFrameBoundary);
            if (pts == null || pts.Count < 4) { reason = "degenerate boundary"; return false; }

            // CCW polygon (shoelace) + which vertices are reflex
            double area = 0; for (int i = 0; i < pts.Count; i++)
            {
                var p = pts[i]; var q = pts[(i + 1) % pts.Count];
                area += p.X * q.Y - q.X * p.Y;
            }
            double orient = area >= 0 ? 1 : -1;
            var reflex = new List<int>();
            for (int i = 0; i < pts.Count; i++)
            {
                var prev = pts[(i + pts.Count - 1) % pts.Count];
                var cur = pts[i];
                var next = pts[(i + 1) % pts.Count];
                double l1 = prev.DistanceTo(cur), l2 = cur.DistanceTo(next);
                if (l1 < 1e-9 || l2 < 1e-9) continue;
                double crossZ = ((cur.X - prev.X) * (next.Y - cur.Y) -
                                 (cur.Y - prev.Y) * (next.X - cur.X)) / (l1 * l2);
                bool isReflex = crossZ * orient < -0.02;
                if (isReflex) reflex.Add(i);
            }
            if (reflex.Count != 1)
            { reason = string.Format("reflex={0} (oblique split handles exactly 1)", reflex.Count); return false; }

            int r = reflex[0];
            int n = pts.Count;
            var inDir = pts[r] - pts[(r + n - 1) % n];     // along the inward edge
            inDir.Unitize();
            var outDir = pts[r] - pts[(r + 1) % n];
            outDir.Unitize();

            Polyline a1, b1, a2, b2;
            bool okMain = TrySplitAlong(pts, r, inDir, out a1, out b1);
            bool okAlt = TrySplitAlong(pts, r, outDir, out a2, out b2);
            if (altCut)
            {
                if (!(okMain && okAlt))
                { reason = "no alternate elbow cut"; return false; }
                wingA = a2; wingB = b2; return true;
            }
            // prefer the classic elbow (into the long wing); alt only if it is viable
            if (okMain) { wingA = a1; wingB = b1; return true; }
            if (okAlt) { wingA = a2; wingB = b2; return true; }
            reason = "no viable elbow cut";
            return false;
        }

        /// <summary>Ray from pts[r] along dir, across the interior to the first wall hit
        /// (not the edge the ray started on), split the ring into two CCW polygons.</summary>
        static bool TrySplitAlong(List<Point3d> pts, int r, Vector3d dir,
            out Polyline wingA, out Polyline wingB)
        {
            wingA = null; wingB = null;
            int n = pts.Count;
            var org = pts[r];
            int bestE = -1; double bestT = double.MaxValue; Point3d bestHit = Point3d.Unset;
            for (int e = 0; e < n; e++)
            {
                if (e == r || (e + 1) % n == r) continue;            // skip edges meeting the elbow
                double t, s;
                if (!RaySegment(org, dir, pts[e], pts[(e + 1) % n], out t, out s)) continue;
                if (t < 0.05) continue;                            // ignore hits back at the elbow itself
                if (t < bestT) { bestT = t; bestE = e; bestHit = org + dir * t; }
            }
            if (bestE < 0) return false;

            // Wing A: pts[r] -> pts[r+1] (long way) ... pts[bestE] -> E -> back to pts[r].
            var A = new List<Point3d> { org };
            for (int i = (r + 1) % n; ; i = (i + 1) % n)
            {
                A.Add(pts[i]);
                if (i == bestE) break;
            }
            A.Add(bestHit); A.Add(org);

            // Wing B: E -> pts[bestE+1] ... pts[r] -> E.
            var B = new List<Point3d> { bestHit };
            for (int i = (bestE + 1) % n; ; i = (i + 1) % n)
            {
                B.Add(pts[i]);
                if (i == r) break;
            }
            B.Add(bestHit);

            var wA = new Polyline(A);
            var wB = new Polyline(B);
            double aA = Math.Abs(AreaOf(wA)), aB = Math.Abs(AreaOf(wB));
            double at = aA + aB;
            if (at < 1e-6) return false;
            // reject degenerate slivers (acute cut ratios the preview can't fill)
            if (Math.Min(aA, aB) < Math.Max(8.0, 0.12 * at)) return false;
            wingA = wA; wingB = wB;
            return true;
        }

        static bool RaySegment(Point3d o, Vector3d d, Point3d a, Point3d b, out double t, out double s)
        {
            t = s = 0;
            double ex = b.X - a.X, ey = b.Y - a.Y;
            double det = d.X * ey - d.Y * ex;
            if (Math.Abs(det) < 1e-12) return false;
            double dx = a.X - o.X, dy = a.Y - o.Y;
            t = (dx * ey - dy * ex) / det;
            s = (d.Y * dx - d.X * dy) / det;
            return t >= 0 && s >= -1e-6 && s <= 1.000001;
        }

        static double AreaOf(Polyline poly)
        {
            double a = 0;
            int n = poly.Count;
            if (n < 3) return 0;
            bool closed = poly[0].DistanceTo(poly[n - 1]) <= 1e-9;
            int m = closed ? n - 1 : n;
            for (int i = 0; i < m; i++)
            {
                var p = poly[i]; var q = poly[(i + 1) % m];
                a += p.X * q.Y - q.X * p.Y;
            }
            return a * 0.5;
        }

        /// <summary>Number of reflex (concave) corners on a rectilinear boundary — also the
        /// wing ideal-candidate count. (L) shapes have 1; take via this when the
        /// slab-cover count came back 1.</summary>
        public static int CountReflexVertices(Polyline boundary)
        {
            var pts = SimplifyCorners(boundary);
            if (pts == null || pts.Count < 4) return 0;
            return CountReflex(pts);
        }

        static int CountReflex(List<Point3d> pts)
        {
            double area = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                var p = pts[i]; var q = pts[(i + 1) % pts.Count];
                area += p.X * q.Y - q.X * p.Y;
            }
            double orient = area >= 0 ? 1 : -1;
            int c = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                var prev = pts[(i + pts.Count - 1) % pts.Count];
                var cur = pts[i];
                var next = pts[(i + 1) % pts.Count];
                double l1 = prev.DistanceTo(cur), l2 = cur.DistanceTo(next);
                if (l1 < 1e-9 || l2 < 1e-9) continue;
                double crossZ = ((cur.X - prev.X) * (next.Y - cur.Y) -
                                 (cur.Y - prev.Y) * (next.X - cur.X)) / (l1 * l2);
                if (crossZ * orient < -0.02) c++;
            }
            return c;
        }

        static List<Point3d> SimplifyCorners(Polyline poly)
        {
            if (poly == null || poly.Count < 4) return null;
            var pts = new List<Point3d>();
            int n = poly.Count;
            bool closed = poly[0].DistanceTo(poly[n - 1]) <= 1e-9;
            int max = closed ? n - 1 : n;
            for (int i = 0; i < max; i++) pts.Add(poly[i]);

            for (int i = pts.Count - 1; i >= 1; i--)
                if (pts[i].DistanceTo(pts[i - 1]) < 1e-6) pts.RemoveAt(i);
            if (pts.Count > 1 && pts[0].DistanceTo(pts[pts.Count - 1]) < 1e-6)
                pts.RemoveAt(pts.Count - 1);

            bool removed = true;
            while (removed && pts.Count > 3)
            {
                removed = false;
                for (int i = 0; i < pts.Count; i++)
                {
                    var prev = pts[(i + pts.Count - 1) % pts.Count];
                    var cur = pts[i];
                    var next = pts[(i + 1) % pts.Count];
                    double l1 = prev.DistanceTo(cur), l2 = cur.DistanceTo(next);
                    double cross = Math.Abs((cur.X - prev.X) * (next.Y - cur.Y) -
                                            (cur.Y - prev.Y) * (next.X - cur.X)) / Math.Max(1e-9, l1 * l2);
                    if (l1 < 1e-9 || l2 < 1e-9 || cross < CollinearTol) { pts.RemoveAt(i); removed = true; break; }
                }
            }
            return pts.Count >= 4 ? pts : null;
        }

        static bool IsOrthogonal(List<Point3d> pts)
        {
            for (int i = 0; i < pts.Count; i++)
            {
                var a = pts[i]; var b = pts[(i + 1) % pts.Count];
                double dx = Math.Abs(b.X - a.X);
                double dy = Math.Abs(b.Y - a.Y);
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len < 1e-9) continue;
                if (Math.Min(dx, dy) / len > AxisTol) return false;
            }
            return true;
        }

        static List<double[]> SlabRects(List<Point3d> pts)
        {
            var cuts = new List<double>();
            var ys = new List<double>();
            foreach (var p in pts) ys.Add(p.Y);
            ys.Sort();
            foreach (var y in ys) if (cuts.Count == 0 || y - cuts[cuts.Count - 1] > 1e-6) cuts.Add(y);
            if (cuts.Count < 2) return null;

            var list = new List<double[]>();
            for (int i = 0; i < cuts.Count - 1; i++)
            {
                double ya = cuts[i], yb = cuts[i + 1], ym = (ya + yb) * 0.5;
                var xs = new List<double>();
                for (int j = 0; j < pts.Count; j++)
                {
                    var a = pts[j]; var b = pts[(j + 1) % pts.Count];
                    if ((a.Y > ym) == (b.Y > ym)) continue;
                    xs.Add(a.X + (ym - a.Y) / (b.Y - a.Y) * (b.X - a.X));
                }
                xs.Sort();
                for (int k = 0; k + 1 < xs.Count; k += 2)
                    if (xs[k + 1] - xs[k] > 1e-6) list.Add(new[] { xs[k], ya, xs[k + 1], yb });
            }

            // Coalesce vertically-adjacent rects of the same X-span (collinear cuts)
            list.Sort(delegate (double[] a, double[] b)
            {
                int c = a[0].CompareTo(b[0]);
                if (c != 0) return c;
                c = a[2].CompareTo(b[2]);
                if (c != 0) return c;
                return a[1].CompareTo(b[1]);
            });
            var merged = new List<double[]>();
            foreach (var r in list)
            {
                if (merged.Count > 0)
                {
                    var last = merged[merged.Count - 1];
                    if (Math.Abs(last[0] - r[0]) < 1e-6 && Math.Abs(last[2] - r[2]) < 1e-6 && Math.Abs(last[3] - r[1]) < 1e-6)
                    { last[3] = r[3]; continue; }
                }
                merged.Add(r);
            }
            return merged;
        }

        static void ClassifySides(LayoutRegion reg, List<Line> facade, List<Line> circ)
        {
            double[] sx = { reg.X0, reg.X0, reg.X0, reg.X1 };
            double[] sy = { reg.Y1, reg.Y0, reg.Y0, reg.Y0 };
            double[] ex = { reg.X1, reg.X1, reg.X0, reg.X1 };
            double[] ey = { reg.Y1, reg.Y0, reg.Y1, reg.Y1 };
            for (int k = 0; k < 4; k++)
            {
                reg.Facade[k] = SideOverlap(sx[k], sy[k], ex[k], ey[k], facade);
                reg.Circ[k] = SideOverlap(sx[k], sy[k], ex[k], ey[k], circ);
            }
        }

        static double SideOverlap(double ax, double ay, double bx, double by, List<Line> segs)
        {
            if (segs == null || segs.Count == 0) return 0;
            double dx = bx - ax, dy = by - ay;
            double L = Math.Sqrt(dx * dx + dy * dy);
            if (L < 1e-9) return 0;
            double ux = dx / L, uy = dy / L;
            double total = 0;
            foreach (var s in segs)
            {
                double sdx = s.To.X - s.From.X, sdy = s.To.Y - s.From.Y;
                double sl = Math.Sqrt(sdx * sdx + sdy * sdy);
                if (sl < 1e-9) continue;
                if (Math.Abs(ux * (sdy / sl) - uy * (sdx / sl)) > 0.05) continue;
                double d0 = Math.Abs((s.From.X - ax) * uy - (s.From.Y - ay) * ux);
                double d1 = Math.Abs((s.To.X - ax) * uy - (s.To.Y - ay) * ux);
                if (d0 > 0.05 && d1 > 0.05) continue;
                double p0 = ((s.From.X - ax) * ux + (s.From.Y - ay) * uy) / L;
                double p1 = ((s.To.X - ax) * ux + (s.To.Y - ay) * uy) / L;
                double lo = Math.Max(0, Math.Min(p0, p1)), hi = Math.Min(1, Math.Max(p0, p1));
                if (hi > lo) total += (hi - lo) * L;
            }
            return total;
        }
    }
}
