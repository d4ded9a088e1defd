using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace TelmeLor.Architecture
{
    /// <summary>
    /// Make a candidate's <b>rooms</b> fit its exterior outline, and re-derive
    /// the wall lines and door points from the surviving rooms.
    /// 
    /// <br/><br/>
    /// Stages:
    /// <list type="number">
    /// <item><description>Outline clip: a cell entirely inside the outline is kept
    ///       where it stands; a convex cell that reaches outside is intersected
    ///       with the outline; a non-convex one that reaches outside is kept whole
    ///       and reported. A cell that loses too much of its area is reported;
    ///       one that loses all of it is dropped.</description></item>
    /// <item><description>Separation lines are clipped to the outline; pieces
    ///       shorter than <see cref="MinWallFragment"/> are dropped.</description></item>
    /// <item><description>Slivers (small or thin cells) are removed; the wall lines
    ///       between a sliver and the neighbour it shares most edge with go with it,
    ///       preferring a neighbour of the same room.</description></item>
    /// <item><description>Rooms that no longer have any cell are reported
    ///       (circulation excepted).</description></item>
    /// <item><description>Doors: a door already on a wall line or on the outline is
    ///       kept; otherwise it is snapped onto the nearest one, or dropped and
    ///       reported when that is farther than 1 m away.</description></item>
    /// <item><description>Coverage: the surviving rooms must cover at least 97% of
    ///       the outline's area.</description></item>
    /// </list>
    /// </summary>
    public static class CandidateClipper
    {
        private const double SliverArea = 1.0;   // m² — below this a cell is a sliver
        private const double SliverWidth = 0.5;   // m  — cells thinner than this are slivers
        private const double MinWallFragment = 0.3; // m  — drop wall pieces shorter than this after clipping
        private const double DoorOnTol = 0.005;  // m  — “already on a wall/boundary” guard
        private const double MaxDoorSnap = 1.0;  // m  — beyond this the door is dropped
        private const double MaxCellOutsideFrac = 0.15; // more of a cell outside than this is a violation
        private const double MinCoverage = 0.97;
        private const double OnEdge = 1e-3;      // m  — “same edge” tolerance
        private const double ParamTol = 1e-9;

        /// <summary>
        /// Clip and reseat a candidate in place against its exterior
        /// boundary. Does nothing when <paramref name="boundary"/> is unusable.
        /// </summary>
        public static void Clip(LayoutCandidate c, Polyline boundary, double tol)
        {
            if (c == null || c.Rooms == null || boundary == null
                || boundary.Count < 4) return;
            double outlineArea = Math.Abs(SignedAreaXY(boundary));
            if (outlineArea < 1e-6) return;

            if (c.Violations == null) c.Violations = new List<string>();

            // ---- 0. record an id and type per room -------------------------
            // Rooms without an id get temporary negative ones.
            var cellId = new Dictionary<ARoomCell, int>();
            var idType = new Dictionary<int, string>();
            int tmpId = -1;
            foreach (var rc in c.Rooms)
            {
                if (rc == null) continue;
                int id = rc.RoomId < 0 ? tmpId-- : rc.RoomId;
                cellId[rc] = id;
                idType[id] = rc.RoomType;
            }

            // ---- 1. clip / drop each cell against the outline --------------
            var survivors = new List<ARoomCell>();
            foreach (var cell in c.Rooms)
            {
                if (cell == null || cell.Boundary == null
                    || cell.Boundary.Count < 3) continue;
                var cb = Closed(cell.Boundary);
                double ca0 = Math.Abs(SignedAreaXY(cb));
                if (ca0 < 1e-6) continue;                // degenerate
                Polyline piece;
                double pieceArea;
                if (FullyInside(cb, boundary))
                {
                    piece = cell.Boundary;               // keep as is
                    pieceArea = ca0;
                }
                else if (IsConvexXY(cb))
                {
                    piece = IntersectWithConvex(boundary, cb);
                    pieceArea = piece != null ? Math.Abs(SignedAreaXY(piece)) : 0.0;
                }
                else
                {
                    // Non-convex cell reaching outside: kept whole and reported.
                    c.Violations.Add("cell " + cell.RoomType + " exceeds boundary (unclippable)");
                    piece = cell.Boundary; pieceArea = ca0;
                }
                if (piece == null || pieceArea < 0.01) continue;   // dropped entirely
                double outsideFrac = (ca0 - pieceArea) / ca0;
                if (outsideFrac > MaxCellOutsideFrac)
                    c.Violations.Add(string.Format("cell {0} {1}% outside boundary",
                        cell.RoomType, Math.Round(outsideFrac * 100.0)));
                cell.Boundary = piece;
                cell.Area = pieceArea;
                survivors.Add(cell);
            }

            // ---- 2. clip separation lines to the outline -------------------
            var segs = new List<Line>();
            if (c.RoomSeparationLines != null)
                foreach (var ln in c.RoomSeparationLines)
                    foreach (var f in ClipSegmentToPolygon(ln, boundary))
                        if (f.Length >= MinWallFragment) segs.Add(f);

            // ---- 3. remove slivers -----------------------------------------
            var slivers = new List<ARoomCell>();
            foreach (var rc in survivors)
            {
                double p0 = Perimeter(rc.Boundary);
                double thin = p0 > 1e-6 ? (4.0 * rc.Area / p0) : 0.0;
                if (rc.Area < SliverArea || thin < SliverWidth) slivers.Add(rc);
            }
            foreach (var s in slivers)
            {
                ARoomCell best = null;
                double bestContact = 0.05;
                // 1st choice: a surviving cell of the same room
                foreach (var o in survivors)
                {
                    if (o == s || slivers.Contains(o)) continue;
                    if (s.RoomId < 0 || o.RoomId != s.RoomId) continue;
                    double lc = ContactLength(s.Boundary, o.Boundary);
                    if (lc > bestContact) { best = o; bestContact = lc; }
                }
                // 2nd: any surviving neighbour
                if (best == null) foreach (var o in survivors)
                {
                    if (o == s || slivers.Contains(o)) continue;
                    double lc = ContactLength(s.Boundary, o.Boundary);
                    if (lc > bestContact) { best = o; bestContact = lc; }
                }
                if (best != null)
                    // wall lines that only separated the sliver from that
                    // neighbour disappear with it
                    segs.RemoveAll(w => MidOnPolyEdge(w, s.Boundary) && MidOnPolyEdge(w, best.Boundary));
                survivors.Remove(s);
            }

            // report rooms that no longer have any cell
            var liveIds = new HashSet<int>();
            foreach (var o in survivors)
                if (cellId.TryGetValue(o, out int oid)) liveIds.Add(oid);
            foreach (var kv in idType)
                if (!liveIds.Contains(kv.Key)
                    && !string.Equals(kv.Value, "circulation",
                        StringComparison.OrdinalIgnoreCase))
                    c.Violations.Add("room " + kv.Value + " lost to clipping");

            // ---- 4. doors: keep on a surviving edge, or snap / drop --------
            var doors = new List<Point3d>();
            if (c.DoorPoints != null)
                foreach (var pt in c.DoorPoints)
                {
                    double dSeg = DistToSegments(pt, segs);
                    double dEdge = DistToPolylineEdges(pt, boundary);
                    if (Math.Min(dSeg, dEdge) <= DoorOnTol)
                    {
                        doors.Add(pt);                   // still on a surviving edge
                        continue;
                    }
                    Point3d snapped;
                    double best2 = NearestOnSegmentsOrBoundary(
                        pt, segs, boundary, out snapped);
                    if (best2 <= MaxDoorSnap) doors.Add(snapped);
                    else c.Violations.Add("door dropped (no wall within 1 m)");
                }

            // ---- 5. coverage + write-back ----------------------------------
            double area = 0.0;
            foreach (var o in survivors) area += o.Area;
            double cov = area / outlineArea;
            if (cov < MinCoverage)
                c.Violations.Add(string.Format("coverage {0} < {1}",
                    Math.Round(cov, 2), MinCoverage));

            c.Rooms.Clear();
            c.Rooms.AddRange(survivors);
            if (c.RoomSeparationLines != null)
            {
                c.RoomSeparationLines.Clear();
                c.RoomSeparationLines.AddRange(segs);
            }
            if (c.DoorPoints != null)
            {
                c.DoorPoints.Clear();
                c.DoorPoints.AddRange(doors);
            }
        }

        // ------------------------------------------------------------------
        // outline clip
        // ------------------------------------------------------------------

        /// <summary>
        /// True when every vertex and edge midpoint of the cell lies inside or on
        /// the outline and no outline vertex lies strictly inside the cell.
        /// </summary>
        private static bool FullyInside(Polyline cell, Polyline boundary)
        {
            for (int i = 0; i < cell.Count - 1; i++)
            {
                if (PointInPolygonXY(cell[i], boundary) < 0) return false;
                var mid = cell[i] + (cell[i + 1] - cell[i]) * 0.5;
                if (PointInPolygonXY(mid, boundary) < 0) return false;
            }
            // an outline corner poking into the cell means the cell is not inside
            for (int i = 0; i < boundary.Count - 1; i++)
                if (PointInPolygonXY(boundary[i], cell) > 0) return false;
            return true;
        }

        /// <summary>Clip <paramref name="region"/> to the convex
        /// <paramref name="convexCell"/>. May return null when empty.</summary>
        public static Polyline IntersectRegionWithConvex(Polyline region, Polyline convexCell)
        {
            return IntersectWithConvex(region, convexCell);
        }

        /// <summary>+1 inside, −1 outside, 0 on the boundary (XY, crossing count).</summary>
        private static int PointInPolygonXY(Point3d p, Polyline poly)
        {
            for (int i = 0; i < poly.Count - 1; i++)
                if (DistPointSegXY(p, poly[i], poly[i + 1]) <= OnEdge) return 0;
            bool inside = false;
            for (int i = 0; i < poly.Count - 1; i++)
            {
                var a = poly[i]; var b = poly[i + 1];
                if ((a.Y > p.Y) == (b.Y > p.Y)) continue;
                double x = a.X + (p.Y - a.Y) / (b.Y - a.Y) * (b.X - a.X);
                if (x > p.X) inside = !inside;
            }
            return inside ? 1 : -1;
        }

        private static bool IsConvexXY(Polyline poly)
        {
            int n = poly.Count - 1;
            if (n < 3) return false;
            double sign = 0.0;
            for (int i = 0; i < n; i++)
            {
                var a = poly[i];
                var b = poly[(i + 1) % n];
                var c = poly[(i + 2) % n];
                double cross = (b.X - a.X) * (c.Y - b.Y)
                             - (b.Y - a.Y) * (c.X - b.X);
                if (Math.Abs(cross) < ParamTol) continue;
                if (sign == 0.0) sign = cross;
                else if (sign * cross < 0.0) return false;
            }
            return true;
        }

        /// <summary>
        /// Sutherland–Hodgman clip of <paramref name="subject"/> against each edge
        /// of the convex <paramref name="clip"/> polygon, whatever its winding.
        /// Returns the closed result, or null when fewer than three distinct
        /// points remain.
        /// </summary>
        private static Polyline IntersectWithConvex(Polyline subject, Polyline clip)
        {
            double ccw = SignedAreaXY(clip) >= 0 ? 1.0 : -1.0;
            // start from the subject's corner ring, walk one clip edge at a time
            var poly = new List<Point3d>();
            for (int i = 0; i < subject.Count - 1; i++) poly.Add(subject[i]);
            int nClip = clip.Count - 1;
            for (int e = 0; e < nClip && poly.Count > 0; e++)
            {
                var a = clip[e];
                var b = clip[e + 1];
                double dx = b.X - a.X, dy = b.Y - a.Y;
                double el = Math.Sqrt(dx * dx + dy * dy);
                if (el < ParamTol) continue;
                var cur = poly;
                poly = new List<Point3d>();
                for (int i = 0; i < cur.Count; i++)
                {
                    var prev = cur[(i + cur.Count - 1) % cur.Count];
                    var p = cur[i];
                    double dp = ccw * ((prev.X - a.X) * dy - (prev.Y - a.Y) * dx) / el * -1.0;
                    double dc = ccw * ((p.X - a.X) * dy - (p.Y - a.Y) * dx) / el * -1.0;
                    // inside = non-negative cross in clip ccw sense
                    bool pin = dp >= -1e-3, cin = dc >= -1e-3;
                    if (cin)
                    {
                        if (!pin) poly.Add(EdgeIntersect(prev, p, dp, dc));
                        poly.Add(p);
                    }
                    else if (pin)
                    {
                        poly.Add(EdgeIntersect(prev, p, dp, dc));
                    }
                }
            }
            // de-duplicate and close
            var cleaned = new List<Point3d>();
            foreach (var p in poly)
                if (cleaned.Count == 0 || cleaned[cleaned.Count - 1].DistanceTo(p) > 1e-6)
                    cleaned.Add(p);
            while (cleaned.Count > 1 && cleaned[0].DistanceTo(cleaned[cleaned.Count - 1]) <= 1e-6)
                cleaned.RemoveAt(cleaned.Count - 1);
            if (cleaned.Count < 3) return null;
            cleaned.Add(cleaned[0]);
            return new Polyline(cleaned);
        }

        /// <summary>Intersection of the segment <paramref name="prev"/>→<paramref name="cur"/>
        /// with the clip line (signed distances dPrev/dCur, ccw-positive).</summary>
        private static Point3d EdgeIntersect(Point3d prev, Point3d cur, double dPrev, double dCur)
        {
            double den = dPrev - dCur;
            double t = Math.Abs(den) < 1e-12 ? 0.5 : dPrev / den;
            if (t < 0.0) t = 0.0; else if (t > 1.0) t = 1.0;
            return prev + (cur - prev) * t;
        }

        /// <summary>Intersect a wall segment with the outline; zero or more fragments.</summary>
        private static List<Line> ClipSegmentToPolygon(Line seg, Polyline boundary)
        {
            var outp = new List<Line>();
            if (seg.Length < ParamTol) return outp;
            var ts = new List<double> { 0.0, 1.0 };
            for (int i = 0; i < boundary.Count - 1; i++)
            {
                double ta;
                if (SegSegParamXY(seg.From, seg.To, boundary[i], boundary[i + 1], out ta))
                    ts.Add(ta);
            }
            ts.Sort();
            double? run0 = null, run1 = null;
            for (int i = 0; i + 1 < ts.Count; i++)
            {
                double ta = ts[i], tb = ts[i + 1];
                if (tb - ta < ParamTol) continue;
                var mid = seg.PointAt((ta + tb) * 0.5);
                bool inside = PointInPolygonXY(mid, boundary) >= 0;
                if (inside)
                {
                    if (run0 == null) run0 = ta;
                    run1 = tb;
                }
                else if (run0 != null)
                {
                    outp.Add(new Line(seg.PointAt(run0.Value), seg.PointAt(run1.Value)));
                    run0 = null;
                }
            }
            if (run0 != null)
            {
                if (run0.Value == 0.0 && run1.Value == 1.0) outp.Add(seg);
                else outp.Add(new Line(seg.PointAt(run0.Value), seg.PointAt(run1.Value)));
            }
            return outp;
        }

        /// <summary>Segment–segment parameter along a0a1; false if parallel or no cross in range.</summary>
        private static bool SegSegParamXY(Point3d a0, Point3d a1, Point3d b0, Point3d b1, out double ta)
        {
            ta = 0.0;
            double d1x = a1.X - a0.X, d1y = a1.Y - a0.Y;
            double d2x = b1.X - b0.X, d2y = b1.Y - b0.Y;
            double den = d1x * d2y - d1y * d2x;
            if (Math.Abs(den) < 1e-12) return false;
            double fx = b0.X - a0.X, fy = b0.Y - a0.Y;
            double ta1 = (fx * d2y - fy * d2x) / den;
            double ub1 = (fx * d1y - fy * d1x) / den;
            if (ta1 < -1e-9 || ta1 > 1.0 + 1e-9 || ub1 < -1e-9 || ub1 > 1.0 + 1e-9) return false;
            ta = Math.Max(0.0, Math.Min(1.0, ta1));
            return true;
        }

        // ------------------------------------------------------------------
        // polygon / segment metrics (XY)
        // ------------------------------------------------------------------

        private static Polyline Closed(Polyline p)
        {
            if (p.IsClosed) return p;
            var q = new Polyline(p);
            if (q.Count > 0 && q[0].DistanceTo(q[q.Count - 1]) > ParamTol) q.Add(q[0]);
            return q;
        }

        /// <summary>Shoelace area of an open-or-closed polygon; + = ccw in XY.</summary>
        private static double SignedAreaXY(Polyline poly)
        {
            double s = 0.0;
            int n = poly.Count;
            if (n < 3) return 0.0;
            int m = poly[0].DistanceTo(poly[n - 1]) <= ParamTol ? n - 1 : n;
            for (int i = 0; i < m; i++)
            {
                var a = poly[i];
                var b = poly[(i + 1) % m];
                s += a.X * b.Y - b.X * a.Y;
            }
            return s * 0.5;
        }

        private static double Perimeter(Polyline poly)
        {
            double p = 0.0;
            for (int i = 0; i < poly.Count - 1; i++)
                p += poly[i].DistanceTo(poly[i + 1]);
            return p;
        }

        private static double DistPointSegXY(Point3d p, Point3d a, Point3d b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double len2 = dx * dx + dy * dy;
            double t = len2 < 1e-18 ? 0.0
                : ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2;
            if (t < 0.0) t = 0.0; else if (t > 1.0) t = 1.0;
            double ex = a.X + t * dx - p.X;
            double ey = a.Y + t * dy - p.Y;
            return Math.Sqrt(ex * ex + ey * ey);
        }

        /// <summary>Total length of the collinear (parallel, within 2 cm)
        /// overlap between two polylines — corner adjacency gives 0.</summary>
        private static double ContactLength(Polyline a, Polyline b)
        {
            double total = 0.0;
            for (int i = 0; i < a.Count - 1; i++)
            {
                var a0 = a[i]; var a1 = a[i + 1];
                double adx = a1.X - a0.X, ady = a1.Y - a0.Y;
                double alen = Math.Sqrt(adx * adx + ady * ady);
                if (alen < ParamTol) continue;
                double dux = adx / alen, duy = ady / alen;
                for (int j = 0; j < b.Count - 1; j++)
                {
                    var b0 = b[j]; var b1 = b[j + 1];
                    double bdx = b1.X - b0.X, bdy = b1.Y - b0.Y;
                    double blen = Math.Sqrt(bdx * bdx + bdy * bdy);
                    if (blen < ParamTol) continue;
                    // parallel?
                    if (Math.Abs(dux * (bdy / blen) - duy * (bdx / blen)) > 0.01) continue;
                    // collinear within 2 cm and overlapping in the a segment
                    if (DistPointSegXY(b0, a0, a1) > 0.02 && DistPointSegXY(b1, a0, a1) > 0.02) continue;
                    double ta = ((b0.X - a0.X) * dux + (b0.Y - a0.Y) * duy) / alen;
                    double tb = ((b1.X - a0.X) * dux + (b1.Y - a0.Y) * duy) / alen;
                    double lo = Math.Max(0.0, Math.Min(ta, tb));
                    double hi = Math.Min(1.0, Math.Max(ta, tb));
                    if (hi > lo) total += (hi - lo) * alen;
                }
            }
            return total;
        }

        private static bool MidOnPolyEdge(Line w, Polyline poly)
        {
            var m = w.PointAt(0.5);
            for (int i = 0; i < poly.Count - 1; i++)
                if (DistPointSegXY(m, poly[i], poly[i + 1]) <= 1e-2) return true;
            return false;
        }

        private static double DistToSegments(Point3d p, List<Line> segs)
        {
            double bestD = double.MaxValue;
            foreach (var ln in segs)
            {
                double d = DistPointSegXY(p, ln.From, ln.To);
                if (d < bestD) bestD = d;
            }
            return bestD;
        }

        private static double DistToPolylineEdges(Point3d p, Polyline poly)
        {
            double bestD = double.MaxValue;
            for (int i = 0; i < poly.Count - 1; i++)
            {
                double d = DistPointSegXY(p, poly[i], poly[i + 1]);
                if (d < bestD) bestD = d;
            }
            return bestD;
        }

        private static double NearestOnSegmentsOrBoundary(
            Point3d p, List<Line> walls, Polyline boundary, out Point3d snapped)
        {
            snapped = p;
            double bestD = double.MaxValue;
            foreach (var ln in walls)
            {
                var q = ClosestOnSegXY(p, ln.From, ln.To);
                double d = p.DistanceTo(q);
                if (d < bestD) { bestD = d; snapped = q; }
            }
            for (int i = 0; i < boundary.Count - 1; i++)
            {
                var q = ClosestOnSegXY(p, boundary[i], boundary[i + 1]);
                double d = p.DistanceTo(q);
                if (d < bestD) { bestD = d; snapped = q; }
            }
            return bestD;
        }

        private static Point3d ClosestOnSegXY(Point3d p, Point3d a, Point3d b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double len2 = dx * dx + dy * dy;
            double t = len2 < 1e-18 ? 0.0
                : ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2;
            if (t < 0.0) t = 0.0; else if (t > 1.0) t = 1.0;
            return a + (b - a) * t;
        }
    }
}
