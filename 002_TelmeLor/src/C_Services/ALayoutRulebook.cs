/*
 * Judges layouts in two ways. PassesHardConstraints and SoftScore test a template against a
 * measured unit width and depth. Evaluate groups a candidate's cells into rooms by RoomId, records
 * facade violations, and sets Score from five sub-scores multiplied by an area-fit factor. Every
 * geometric test works on axis-aligned bounding boxes, and touching and adjacency compare only X
 * and Y. Room types are matched ignoring case, and "circulation" gets special treatment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace TelmeLor.Architecture
{
    /// <summary>
    /// Generic rule-based architectural layout.
    /// Hard constraints MUST hold (type match + geometry fit + minimum area).
    /// Soft weights rank candidates (0 = worst, 1 = ideal).
    /// </summary>
    public class ALayoutRulebook
    {
        /// <summary>
        /// The five weights sum to 1.0, so the weighted sum stays within 0–1 when each sub-score
        /// does.
        /// </summary>
        private const double W_Aspect = 0.20;
        private const double W_Daylight = 0.20;
        private const double W_Circulation = 0.20;  // connectivity
        private const double W_Adjacency = 0.20;
        private const double W_Economy = 0.20;      // circulation ratio

        // ── Hard constraints ───────────────────────────────────────────────

        public bool PassesHardConstraints(
            ALayout layout,
            AUnit unit,
            AUnitBrief brief,
            double width,
            double depth,
            out List<string> violations)
        {
            // All three checks always run, with no early exit, so the caller receives every
            // failure in one list.
            violations = new List<string>();

            var cfg = layout.LayoutConfigPublic;

            // 1. Type match (only if both concrete)
            if (cfg.unitType != EUnitType.none && brief != null && brief.UnitType != EUnitType.none)
            {
                // Skipped when the brief is null or either side is none.
                if (cfg.unitType != brief.UnitType)
                    violations.Add($"type mismatch: template={cfg.unitType} unit={brief.UnitType}");
            }

            // 2. Geometry fits the template (circulation boundary + measured width/depth)
            if (!layout.AcceptsBoundary(unit.GetCirculationPolyline(true), width, depth))
                violations.Add($"geometry out of bounds w={Math.Round(width,2)} d={Math.Round(depth,2)}");

            // 3. Minimum area from the architectural brief (if provided)
            if (brief != null && unit.GetArea() + 0.01 < brief.TotalMinArea)
                violations.Add($"unit area {Math.Round(unit.GetArea(),1)} < brief minArea {Math.Round(brief.TotalMinArea,1)}");

            // The area test allows 0.01 of slack before flagging a shortfall against the brief's
            // summed minimums.
            return violations.Count == 0;
        }

        // ── Soft scoring ───────────────────────────────────────────────────

        /// <summary>How close width/depth are to the middle of the template's ranges (1 = exact).</summary>
        public double SoftScore(ALayout layout, AUnit unit, AUnitBrief brief, double width, double depth)
        {
            var cfg = layout.LayoutConfigPublic;
            // How close is width/depth to the template's natural ranges
            double wMid = (cfg.minWidth + cfg.maxWidth) * 0.5;
            // Each error is the distance from the range midpoint, relative to that midpoint. A
            // midpoint of zero or less counts as full error 1.
            double dMid = (cfg.minDepth + cfg.maxDepth) * 0.5;
            double wErr = wMid > 0 ? Math.Abs(width - wMid) / wMid : 1.0;
            double dErr = dMid > 0 ? Math.Abs(depth - dMid) / dMid : 1.0;
            // Worked example: width range 4–8 (mid 6) with width 7.5 gives error 0.25. Depth range
            // 8–12 (mid 10) with depth 9 gives 0.1. The mean is 0.175, so the score is 0.825. The
            // mean error is capped at 1, so the result lies in 0–1.
            return Math.Max(0.0, 1.0 - Math.Min(1.0, (wErr + dErr) * 0.5));
        }

        /// <summary>
        /// Derives room groups from tagged cells, enforces brief facade requirements, and
        /// scores rule-based quality: aspect ratio, daylight, circulation connectivity,
        /// adjacency satisfaction, and circulation economy, scaled by room area fit.
        /// </summary>
        public void Evaluate(LayoutCandidate c, AUnit unit, AUnitBrief brief)
        {
            // A null candidate is left untouched and gets no score.
            if (c == null) return;
            if (c.Violations == null) c.Violations = new List<string>();

            // An empty candidate gets score 0 and a "no rooms" violation before any grouping.
            if (c.Rooms == null || c.Rooms.Count == 0)
            {
                c.Violations.Add("no rooms");
                c.Score = 0;
                return;
            }

            List<RoomGroup> groups = c.GroupRooms();

            // Violations added here do not lower Score. IsValid and Score are separate outcomes.
            EnforceFacadeForHabitable(c, groups, unit, brief);

            double aspectS = RoomAspectScore(groups);
            double daylightS = DaylightScore(groups, unit, brief);
            double circS = CirculationScore(groups);
            double adjS = AdjacencyScore(groups, brief);
            double econS = CirculationEconomyScore(groups);
            double areaS = AreaScore(groups, brief);

            // If every sub-score is 1 and one of five non-circulation groups is undersized, the
            // area factor is 0.92 and the score is 0.92.
            double score = (W_Aspect * aspectS
                + W_Daylight * daylightS
                + W_Circulation * circS
                + W_Adjacency * adjS
                + W_Economy * econS)
                * areaS;

            c.Score = score;
        }

        /// <summary>
        /// Adds one violation per group whose type needs a facade and whose cells all miss the
        /// facade. The whole check is skipped when the brief or the unit's facade segments are
        /// absent, so no violation is added in that case.
        /// </summary>
        private void EnforceFacadeForHabitable(LayoutCandidate c, List<RoomGroup> groups, AUnit unit, AUnitBrief brief)
        {
            if (brief == null) return;
            var facadeReq = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in brief.Rooms)
                if (r.RequiresFacade) facadeReq.Add(r.RoomType);
            if (facadeReq.Count == 0) return;

            var facade = unit != null ? unit.GetFacadeSegments() : null;
            if (facade == null || facade.Count == 0) return;

            foreach (var g in groups)
            {
                if (!facadeReq.Contains(g.RoomType)) continue;
                bool faces = g.Cells.Any(cc => cc.Boundary != null && TouchesFacade(cc.Boundary, facade));
                if (!faces)
                    c.Violations.Add($"{g.RoomType} has no facade/window");
            }
        }

        /// <summary>
        /// Mean short-to-long side ratio of each non-circulation group's combined box. A 3×4 box
        /// scores 0.75. Flat or empty boxes are skipped, and 0 is returned when none remain.
        /// </summary>
        private double RoomAspectScore(List<RoomGroup> groups)
        {
            double sum = 0;
            int n = 0;
            foreach (var g in groups)
            {
                if (IsCirc(g.RoomType)) continue;
                var bb = GroupBBox(g);
                if (!bb.IsValid) continue;
                double w = bb.Max.X - bb.Min.X;
                double d = bb.Max.Y - bb.Min.Y;
                if (w <= 1e-6 || d <= 1e-6) continue;
                sum += Math.Min(w, d) / Math.Max(w, d);
                n++;
            }
            return n > 0 ? sum / n : 0;
        }

        private double DaylightScore(List<RoomGroup> groups, AUnit unit, AUnitBrief brief)
        {
            var need = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (brief != null)
                foreach (var r in brief.Rooms)
                    if (r.RequiresDaylight) need.Add(r.RoomType);
            // No daylight demand gives a full 1.0. An unknown facade gives a neutral 0.5.
            if (need.Count == 0) return 1.0;

            var facade = unit != null ? unit.GetFacadeSegments() : null;
            if (facade == null || facade.Count == 0) return 0.5;

            int total = 0, lit = 0;
            foreach (var g in groups)
            {
                if (!need.Contains(g.RoomType)) continue;
                total++;
                if (g.Cells.Any(cc => cc.Boundary != null && TouchesFacade(cc.Boundary, facade)))
                    lit++;
            }
            // Fraction of groups of a daylight-needing type that touch the facade. If no such
            // group exists, the score is 1.0.
            return total > 0 ? (double)lit / total : 1.0;
        }

        /// <summary>
        /// Builds a graph over all groups, circulation included, with edges for box adjacency
        /// within 0.2. A breadth-first search runs from group 0. Four groups with one unreachable
        /// give 0.75.
        /// </summary>
        private double CirculationScore(List<RoomGroup> groups)
        {
            int n = groups.Count;
            if (n <= 1) return 1.0;

            var adj = new List<int>[n];
            for (int i = 0; i < n; i++) adj[i] = new List<int>();
            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++)
                    if (GroupsAdjacent(groups[i], groups[j], 0.2))
                    {
                        adj[i].Add(j);
                        adj[j].Add(i);
                    }

            var seen = new bool[n];
            var q = new Queue<int>();
            q.Enqueue(0);
            seen[0] = true;
            int count = 1;
            while (q.Count > 0)
            {
                int cur = q.Dequeue();
                foreach (int nb in adj[cur])
                    if (!seen[nb]) { seen[nb] = true; count++; q.Enqueue(nb); }
            }
            return (double)count / n;
        }

        private double AdjacencyScore(List<RoomGroup> groups, AUnitBrief brief)
        {
            if (brief == null || brief.Adjacencies == null || brief.Adjacencies.Count == 0)
                return 1.0;

            int satisfied = 0;
            int total = 0;
            foreach (var req in brief.Adjacencies)
            {
                // Every request counts toward the total, even when one side has no group, so
                // missing rooms pull the score down.
                total++;
                var aGroups = groups.Where(g => string.Equals(g.RoomType, req.RoomA, StringComparison.OrdinalIgnoreCase)).ToList();
                var bGroups = groups.Where(g => string.Equals(g.RoomType, req.RoomB, StringComparison.OrdinalIgnoreCase)).ToList();
                if (aGroups.Count == 0 || bGroups.Count == 0) continue;

                bool touch = false;
                double minDist = double.MaxValue;
                foreach (var a in aGroups)
                    foreach (var b in bGroups)
                    {
                        if (GroupsAdjacent(a, b, 0.2)) touch = true;
                        // Keeps the smallest centroid distance over all pairs of matching groups.
                        double d = GroupCentroid(a).DistanceTo(GroupCentroid(b));
                        if (d < minDist) minDist = d;
                    }

                switch (req.Kind)
                {
                    case EAdjacencyKind.MustTouch:
                        if (touch) satisfied++;
                        break;
                    case EAdjacencyKind.MustBeNear:
                        // Near means touching or centroids closer than 6.0 model units.
                        if (touch || minDist < 6.0) satisfied++;
                        break;
                    case EAdjacencyKind.MustNotTouch:
                        if (!touch) satisfied++;
                        break;
                }
            }
            // A kind other than the three cases counts toward the total but is never satisfied.
            return total > 0 ? (double)satisfied / total : 1.0;
        }

        private double CirculationEconomyScore(List<RoomGroup> groups)
        {
            double total = 0;
            double circ = 0;
            foreach (var g in groups)
            {
                total += g.Area;
                if (IsCirc(g.RoomType)) circ += g.Area;
            }
            if (total <= 1e-6) return 1.0;
            double frac = circ / total;

            // A circulation share up to 5% scores 1, and each point above that costs 0.03. A 20%
            // share scores 0.55, and about 38.3% or more scores 0.
            double score = 1.0 - Math.Max(0.0, frac - 0.05) * 3.0;
            return Math.Max(0.0, Math.Min(1.0, score));
        }

        private double AreaScore(List<RoomGroup> groups, AUnitBrief brief)
        {
            if (brief == null) return 1.0;
            // Only the first brief entry with a positive MinArea sets a type's minimum.
            var need = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in brief.Rooms)
                if (r.MinArea > 0)
                    if (!need.ContainsKey(r.RoomType)) need[r.RoomType] = r.MinArea;

            int checkedN = 0, fail = 0;
            foreach (var g in groups)
            {
                if (IsCirc(g.RoomType)) continue;
                checkedN++;
                // A group fails below 85% of its minimum. Types without a minimum count as checked
                // but never fail.
                if (need.TryGetValue(g.RoomType, out double min) && g.Area < min * 0.85)
                    fail++;
            }
            // The factor ranges from 0.6 when all groups fail to 1. One failure in five gives
            // 0.92.
            return checkedN == 0 ? 1.0 : 1.0 - 0.4 * ((double)fail / checkedN);
        }

        /// <summary>
        /// Only the exact word "circulation", ignoring case, is treated as circulation.
        /// </summary>
        private static bool IsCirc(string t) =>
            string.Equals(t, "circulation", StringComparison.OrdinalIgnoreCase);

        private static BoundingBox GroupBBox(RoomGroup g)
        {
            // Remains Unset when no cell has a boundary, which callers detect through IsValid.
            var bb = BoundingBox.Unset;
            foreach (var c in g.Cells)
            {
                if (c.Boundary == null) continue;
                var cb = BBox(c.Boundary);
                if (!bb.IsValid) bb = cb; else bb.Union(cb);
            }
            return bb;
        }

        /// <summary>
        /// Two groups are adjacent when any one pair of their cells is.
        /// </summary>
        private static bool GroupsAdjacent(RoomGroup a, RoomGroup b, double tol)
        {
            foreach (var ca in a.Cells)
                foreach (var cb in b.Cells)
                    if (Adjacent(ca.Boundary, cb.Boundary, tol)) return true;
            return false;
        }

        private static Point3d GroupCentroid(RoomGroup g)
        {
            double sx = 0, sy = 0, sz = 0; double w = 0;
            foreach (var c in g.Cells)
            {
                if (c.Boundary == null) continue;
                var p = Centroid(c.Boundary);
                // Cell areas are floored at 0.01 so zero-area cells still count. With no
                // boundaries the result falls back to the origin.
                double a = Math.Max(0.01, c.Area);
                sx += p.X * a; sy += p.Y * a; sz += p.Z * a; w += a;
            }
            return w > 0 ? new Point3d(sx / w, sy / w, sz / w) : Point3d.Origin;
        }

        private static BoundingBox BBox(Polyline p) => new BoundingBox(p.ToArray());

        /// <summary>
        /// Only the first box is grown by tol before the XY overlap test, and Z is ignored. Because
        /// boxes are used, L-shaped or diagonal cells can pass without sharing an edge.
        /// </summary>
        private static bool Adjacent(Polyline a, Polyline b, double tol)
        {
            if (a == null || b == null) return false;
            var ba = BBox(a);
            ba.Inflate(tol);
            var bb = BBox(b);
            return ba.Min.X <= bb.Max.X && ba.Max.X >= bb.Min.X &&
                   ba.Min.Y <= bb.Max.Y && ba.Max.Y >= bb.Min.Y;
        }

        private static bool TouchesFacade(Polyline cell, List<Line> facade)
        {
            if (cell == null) return false;
            var bb = BBox(cell);
            // The box grows 0.25 on every axis, including Z. A facade line counts when its start,
            // end or midpoint lies inside.
            bb.Inflate(0.25);
            foreach (var ln in facade)
                if (bb.Contains(ln.From) || bb.Contains(ln.To) || bb.Contains(ln.PointAt(0.5)))
                    return true;
            return false;
        }

        private static Point3d Centroid(Polyline p)
        {
            var amp = AreaMassProperties.Compute(p.ToNurbsCurve());
            // Falls back to the polyline's CenterPoint when the area computation returns null.
            return amp != null ? amp.Centroid : p.CenterPoint();
        }

        private static double R2(double v) => Math.Round(v, 2);
    }
}
