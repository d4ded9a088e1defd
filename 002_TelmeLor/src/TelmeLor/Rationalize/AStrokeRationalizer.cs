/*
 * Converts a raw freehand point stroke into a rationalized centerline, either as a Polyline
 * (Rationalize), as a joined curve plus a verification polyline (RationalizeToCurve), or as a
 * simplified closed boundary (RationalizeRing). The stroke and curve entry points share
 * BuildRunPipeline: flatten to XY with one remembered Z, resample at a quarter chord, smooth while
 * protecting corners, simplify with Douglas-Peucker, cut into runs at corners, classify runs as
 * straight or curved, and optionally snap straight-run directions and reconnect the runs. The
 * polyline path then emits each run at chord spacing. The curve path fits lines, arcs, biarcs or
 * interpolants, and in its tangent-continuous mode first resolves junction tangents on a
 * SampleTrack built from the smoothed samples. Work happens at Z = 0, and the stored Z is put back
 * only at the end.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Rhino;
using Rhino.Geometry;

namespace TelmeLor
{
    /// <summary>
    /// All members are static and the only fields are constants, so each call builds its own
    /// PipelineState and calls never share mutable data.
    /// </summary>
    public static class AStrokeRationalizer
    {
        /// <summary>
        /// Distance below which consecutive points count as duplicates and vectors count as zero
        /// length. It is also the floor for tolerances, windows and spacings throughout.
        /// </summary>
        private const double PointEpsilon = 0.0001;
        /// <summary>
        /// Upper bound on division counts in BuildRunPipeline, Run.Emit and SampleCurveAtChord, so
        /// a very long stroke with a tiny chord cannot produce an unbounded point list.
        /// </summary>
        private const int MaxResampleCount = 5000;
        /// <summary>Smoothing passes at strength 1.</summary>
        private const double SmoothPassesAtFullStrength = 8.0;

        // Corner-aware smoothing thresholds (degrees) and turn window.
        private const double CornerSoftDeg = 25.0;
        /// <summary>
        /// Used in two places: by SmoothCornerAware, where turns at or above it get no smoothing,
        /// and by CollapseShortRingSegments, where only corners turning less than it may be
        /// removed.
        /// </summary>
        private const double CornerHardDeg = 65.0;
        /// <summary>
        /// Number of vertices looked back and ahead by WindowedTurnDeg, so a corner is measured
        /// across a few resampled points and not from single-sample noise.
        /// </summary>
        private const int CornerWindow = 2;

        // RDP tolerance, chord-fraction / bbox-diagonal-fraction endpoints (strength 0 → 1).
        private const double RdpChordFactorMin = 0.02;
        /// <summary>
        /// Worked at strength 0.5 with chord 8 and a bbox diagonal of 100: chord term 8 × 0.16 =
        /// 1.28, diagonal term 100 × 0.0275 = 2.75, and the smaller value 1.28 becomes the RDP
        /// tolerance.
        /// </summary>
        private const double RdpChordFactorMax = 0.30;
        /// <summary>
        /// The diagonal fraction stops a short stroke drawn with a large chord from being
        /// simplified away; the smaller of the two terms always wins.
        /// </summary>
        private const double RdpDiagFactorMin = 0.005;
        private const double RdpDiagFactorMax = 0.05;

        // Adaptive corner / run-break threshold in degrees (strength 0 → 1, linear).
        private const double CornerDegMin = 15.0;
        /// <summary>
        /// At strength 0.5 this gives 27.5 degrees. Vertices of the simplified path turning at
        /// least that much start a new run, and in the G1 path a run boundary whose track turn is
        /// below it counts as smooth.
        /// </summary>
        private const double CornerDegMax = 40.0;

        // Straight test: max perpendicular deviation from the chord, in RDP tolerances.
        private const double StraightTolFactor = 2.0;

        // Beautification snap thresholds (degrees).
        private const double SnapDegMin = 4.0;
        /// <summary>
        /// At strength 0.5 a straight run within 12 degrees of an axis or an earlier direction gets
        /// snapped; the comparison is strict, so exactly 12 degrees does not snap.
        /// </summary>
        private const double SnapDegMax = 20.0;

        // Beautification activates only at or above this strength.
        private const double BeautifyMinStrength = 0.1;

        // Adaptive arc fit tolerance: tol = RdpTol * Lerp(min, max, strength).
        private const double ArcFitTolFactorMin = 1.5;
        /// <summary>
        /// At strength 0.5 the factor is 2.5, so an RDP tolerance of 1.28 gives an arc fit
        /// tolerance of 3.2.
        /// </summary>
        private const double ArcFitTolFactorMax = 3.5;
        /// <summary>
        /// ArcDeviation rejects a path when its net signed turn is less than this fraction of its
        /// total absolute turn, meaning it bends both ways too much to be one arc.
        /// </summary>
        private const double ArcTurnDominanceRatio = 0.5;
        /// <summary>
        /// Arcs and circles with a larger radius are rejected, which in practice hands nearly
        /// straight spans to lines or interpolants.
        /// </summary>
        private const double ArcMaxRadius = 5000.0;
        /// <summary>
        /// Two degrees in radians; three-point arcs with a smaller sweep are rejected in
        /// ArcDeviation.
        /// </summary>
        private const double ArcMinSweepRad = 2.0 * Math.PI / 180.0;
        private const int MinClosedSegmentChords = 8;
        /// <summary>At most this many pieces per decomposed run.</summary>
        private const int MaxRunPieces = 5;

        // G1 (tangent-continuous) pipeline.
        // Turns below this (degrees) are ignored when summing a path's turn direction.
        private const double TurnSignificantDeg = 3.0;
        // Tangent agreement tolerance (degrees).
        private const double TangentAgreeDeg = 0.5;
        // A rigid line deviating more than this from a smooth junction tangent is
        // no longer kept rigid.
        private const double StraightKeepDeg = 5.0;

        // Two adjacent rigid lines differing by more than this form a corner.
        private const double RigidCollinearDeg = 1.0;
        // Tangent window as a multiple of the chord length.
        private const double TangentWindowChordFactor = 1.0;

        // Tangent window cap: a fraction of the adjacent piece length.
        private const double TangentWindowPieceFraction = 0.4;

        // Tangent-constrained fit tolerance, relative to the arc fit tolerance.
        private const double ConstrainedFitTolFactor = 1.5;

        /// <summary>
        /// Floor on the biarc quadratic's leading coefficient. RationalizeRingOnce also uses it as
        /// the tolerance below which it skips simplification.
        /// </summary>
        private const double BiarcParallelEps = 1e-6;
        /// <summary>
        /// Minimum distance from a biarc joint to either endpoint. BuildRunPipeline also uses it as
        /// the floor on the resampling spacing.
        /// </summary>
        private const double BiarcMinLegLength = 1e-3;
        /// <summary>
        /// Divisions per non-line curve when MaxDeviationToCurve samples it, giving 13 points
        /// including both ends.
        /// </summary>
        private const int DeviationSampleCount = 12;

        // Max track points per piece span.
        private const int TrackSpanMaxPoints = 48;

        // Interpolation point budget: about one point per two chords, clamped to [Min,Max].
        private const double NurbsFitSpacingChordFactor = 2.0;
        /// <summary>
        /// Worked for an open piece: chord 8, length 100 → spacing 16 → ceil(6.25) + 1 = 8 points,
        /// which lies within [4, 12].
        /// </summary>
        private const int NurbsFitMinPoints = 4;
        private const int NurbsFitMaxPoints = 12;
        /// <summary>
        /// A closed ring never gets fewer than 8 fit points, even when the open rule would allow 4.
        /// </summary>
        private const int NurbsFitMinClosedPoints = 8;

        // Closed-ring beautify caps.
        private const double RingRdpTolMaxMeters = 6.0;
        /// <summary>
        /// RationalizeRingOnce caps the ring RDP tolerance at 6 × s², so halving the strength cuts
        /// this cap by a factor of four.
        /// </summary>
        private const double RingRdpDiagFraction = 0.05;
        /// <summary>
        /// Ring edges shorter than 12 × s are candidates for collapse.
        /// </summary>
        private const double RingMinSegMaxMeters = 12.0;
        /// <summary>
        /// A ring candidate is rejected when its absolute area differs from the source by more than
        /// 18%.
        /// </summary>
        private const double RingMaxAreaDrift = 0.18;

        /// <summary>
        /// Thins a point list to the interpolation budget described above. When the list is already
        /// at or under the target, the same list instance is returned, not a copy. Otherwise
        /// Resample spreads the points evenly by arc length: an open list gets want - 1 divisions
        /// and so want points including both ends, and a closed list gets want divisions and so
        /// want points without the repeated start.
        /// </summary>
        private static List<Point3d> BudgetFitPoints(List<Point3d> pts, double chord, bool closed)
        {
            // Null or fewer than three points pass through unchanged; CreateInterpolatedCurve then
            // decides what to do with them.
            if (pts == null || pts.Count < 3) return pts;
            double len = PathLength(pts, closed);
            double perPiece = Math.Max(PointEpsilon, chord * NurbsFitSpacingChordFactor);
            int want = (int)Math.Ceiling(len / perPiece) + 1;
            if (want < NurbsFitMinPoints) want = NurbsFitMinPoints;
            if (want > NurbsFitMaxPoints) want = NurbsFitMaxPoints;
            if (closed && want < NurbsFitMinClosedPoints) want = NurbsFitMinClosedPoints;
            // No upsampling: a list shorter than the budget keeps its own vertices.
            if (pts.Count <= want) return pts;
            int divisions = closed ? want : want - 1;
            return Resample(pts, closed, divisions);
        }

        /// <summary>
        /// Rationalizes a raw freehand stroke into a single Polyline centerline.
        /// Returns null on null/&lt;2 input; closed=true yields an exactly closed
        /// result (final == first point).
        /// </summary>
        public static Polyline Rationalize(IList<Point3d> rawStroke, AStrokeOptions options, bool closed)
        {
            // A null state means the input was degenerate: fewer than two finite points, zero
            // length, or too few vertices after simplification.
            PipelineState state = BuildRunPipeline(rawStroke, options, closed);
            if (state == null) return null;

            List<Point3d> outPts = new List<Point3d>();
            for (int r = 0; r < state.Runs.Count; r++)
            {
                // Each run resamples itself at the chord. Straight runs are divided along their
                // line and curved runs by arc length, so every run ends exactly on its endpoints.
                List<Point3d> part = state.Runs[r].Emit(state.Chord);
                if (part.Count == 0) continue;
                // Consecutive runs share a boundary point, so each later run skips its first point
                // to avoid a zero-length duplicate.
                int start = outPts.Count == 0 ? 0 : 1;
                for (int i = start; i < part.Count; i++) outPts.Add(part[i]);
            }

            // FinishPolyline closes the ring, absorbs segments shorter than MinSeg and puts back
            // the original Z. It can still return null, so callers must check.
            return FinishPolyline(outPts, closed, state.MinSeg, state.Z0);
        }

        /// <summary>
        /// Beautify a CLOSED boundary ring: RDP with a tolerance capped at a small metric
        /// value (or footprint-diagonal fraction), then short-edge collapse. Up to three
        /// attempts at halving strength; a candidate is accepted only with bounded area
        /// drift and no self-intersections. Non-closed or invalid rings are returned unchanged.
        /// </summary>
        public static Polyline RationalizeRing(Polyline ring, double strength)
        {
            // A closed polyline stores its first point again at the end, so five points means at
            // least four distinct corners.
            if (ring == null || !ring.IsValid || !ring.IsClosed || ring.Count < 5) return ring;

            double s = Clamp(strength, 0.0, 1.0);
            // Strength at or near zero means no beautification, and the ring comes back as given.
            if (s <= 1e-9) return ring;

            double srcArea = Math.Abs(AFnPolyline.SignedAreaXY(ring));
            // Footprints under one square unit are left alone; the relative area check below would
            // not mean much at that size.
            if (srcArea < 1.0) return ring;

            // Sanitize flattens to XY and removes the repeated end point, so pts is an open list
            // of distinct ring corners and z0 is the ring's first Z.
            List<Point3d> pts = Sanitize(ring, true, out double z0);
            if (pts.Count < 4) return ring;

            // Up to three tries, each at half the previous strength. The first candidate that
            // passes the area-drift and self-intersection checks is returned; if none passes, the
            // original ring is returned.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                // For s = 0.8 the tries use 0.8, 0.4 and 0.2. Lower strength shrinks both the RDP
                // tolerance and the collapse length, so later tries stay closer to the input.
                double strep = s / (1 << attempt);
                Polyline cand = RationalizeRingOnce(pts, strep, z0);
                if (cand == null || cand.Count < 4) continue;
                double candArea = Math.Abs(AFnPolyline.SignedAreaXY(cand));
                // Worked: source area 1000 allows candidates between 820 and 1180; a candidate at
                // 1200 is skipped.
                if (Math.Abs(candArea - srcArea) > srcArea * RingMaxAreaDrift) continue;
                // Self-intersections are found by the polyline helper. Any hit rejects this try
                // even when its area is acceptable.
                if (AFnPolyline.FindSelfIntersections(cand).Count > 0) continue;
                return cand;
            }
            return ring;
        }

        private static Polyline RationalizeRingOnce(List<Point3d> pts, double s, double z0)
        {
            // Capped RDP: tol = min(6 m * s², 5% of the footprint diagonal * s).
            var bbox = new BoundingBox(pts);
            double diag = bbox.Diagonal.Length;
            // Worked: diagonal 200 at s = 1 gives min(6, 10) = 6; at s = 0.5 it gives min(1.5, 5)
            // = 1.5, so the metric cap usually controls small strengths.
            double tol = Math.Min(RingRdpTolMaxMeters * s * s, diag * RingRdpDiagFraction * s);
            // SimplifyClosedRing starts at the sharpest corner and returns the ring without a
            // repeated end. A near-zero tolerance skips simplification and uses a copy.
            List<Point3d> simp = tol > BiarcParallelEps ? SimplifyClosedRing(pts, tol) : new List<Point3d>(pts);
            if (simp.Count < 3) return null;
            // The collapse length also scales with s, so later, weaker tries remove fewer short
            // edges.
            simp = CollapseShortRingSegments(simp, RingMinSegMaxMeters * s);
            if (simp == null || simp.Count < 3) return null;

            // Rebuilds the polyline at the stored Z and appends the first corner again, so the
            // result closes exactly.
            var pl = new Polyline(simp.Count + 1);
            for (int i = 0; i < simp.Count; i++) pl.Add(simp[i].X, simp[i].Y, z0);
            pl.Add(simp[0].X, simp[0].Y, z0);
            return pl;
        }

        /// <summary>
        /// Iteratively drop a corner of the shortest ring edge, provided that edge is
        /// short (&lt; minSeg) AND at least one of its corners turns less than
        /// CornerHardDeg. Never removes a long edge.
        /// </summary>
        private static List<Point3d> CollapseShortRingSegments(List<Point3d> verts, double minSeg)
        {
            // A ring needs more than three corners before anything can be removed; a zero or
            // negative length disables collapsing.
            if (minSeg <= 1e-9 || verts.Count < 4) return verts;
            var res = new List<Point3d>(verts);
            // Each pass removes at most one vertex, then measures again. Turn angles of the
            // neighbours change after each removal, so they cannot be cached.
            while (res.Count > 3)
            {
                int n = res.Count;
                int bestI = -1;
                // Starting at minSeg and lowering on each hit means only edges shorter than minSeg
                // qualify, and among those the shortest one with a qualifying corner wins.
                double bestLen = minSeg;
                for (int i = 0; i < n; i++)
                {
                    int j = (i + 1) % n;
                    double d = res[i].DistanceTo(res[j]);
                    if (d >= bestLen) continue;
                    double devI = RingTurnDeg(res, i);
                    double devJ = RingTurnDeg(res, j);
                    // A corner qualifies for removal when it turns less than CornerHardDeg, so
                    // strong corners such as right angles are kept when the other end of the short
                    // edge can go instead.
                    bool iSharp = devI < CornerHardDeg;
                    bool jSharp = devJ < CornerHardDeg;
                    if (!iSharp && !jSharp) continue;
                    bestLen = d;
                    // When both ends qualify, the one with the smaller turn is removed. Example:
                    // turns of 10 and 40 degrees remove the 10-degree vertex, which changes the
                    // outline least.
                    bestI = (iSharp && jSharp) ? (devI <= devJ ? i : j) : (iSharp ? i : j);
                }
                // The loop stops when no short edge has a removable corner, or when only three
                // vertices remain.
                if (bestI < 0) break;
                res.RemoveAt(bestI);
            }
            return res;
        }

        /// <summary>Turn angle at ring index i (degrees). Higher = sharper corner.</summary>
        private static double RingTurnDeg(List<Point3d> pts, int i)
        {
            // The incoming and outgoing edges wrap around the ring. The result is 0 for a straight
            // pass-through and 180 for a full reversal.
            int n = pts.Count;
            var a = pts[i] - pts[(i - 1 + n) % n];
            var b = pts[(i + 1) % n] - pts[i];
            return AngleBetweenDeg(a, b);
        }

        /// <summary>
        /// Curve-native rationalization: same deterministic pipeline up to RDP, but
        /// straight runs stay LineCurve and curved runs become lines, arcs, biarcs or
        /// interpolated curves, tangent-continuous at smooth junctions when
        /// TangentContinuous is set. Returns null for invalid input or failure so the
        /// caller can fall back to the polyline.
        /// </summary>
        public static AStrokeCurveResult RationalizeToCurve(IList<Point3d> rawStroke, AStrokeOptions options, bool closed)
        {
            // The curve path reuses the same runs as Rationalize, so both outputs come from the
            // same simplification and snapping.
            PipelineState st = BuildRunPipeline(rawStroke, options, closed);
            if (st == null) return null;

            // Tangent continuity is on when no options are given; only explicit options can switch
            // it off.
            bool g1 = options == null || options.TangentContinuous;
            // Worked: RdpTol 1.28 at strength 0.5 gives 1.28 × 2.5 = 3.2.
            double arcTol = st.RdpTol * Lerp(ArcFitTolFactorMin, ArcFitTolFactorMax, st.Strength);
            // Twice the RDP tolerance, the same value ClassifyAndCollapse used for straightness.
            // It is passed on as the line-acceptance tolerance.
            double constrainedTol = st.RdpTol * 2.0;

            // A closed stroke with no corner after vertex 0 becomes one run that goes all the way
            // around and ends on its own start. It is fitted as a whole closed curve rather than
            // decomposed.
            if (closed && st.Runs.Count == 1)
            {
                List<Curve> closedSegs = new List<Curve>();
                Run only = st.Runs[0];
                if (only.Straight || only.Points.Count == 2)
                    closedSegs.Add(new LineCurve(only.Start, only.End));
                else
                {
                    // FitClosedRun tries a least-squares circle, then a periodic interpolant, then
                    // a closed polyline. It returns null only for fewer than three distinct
                    // points, in which case BuildResult gets an empty list and returns null.
                    Curve fitted = FitClosedRun(only.Points, arcTol, st.Chord);
                    if (fitted != null) closedSegs.Add(fitted);
                }
                return BuildResult(closedSegs, null, st, closed);
            }

            // Without G1, junctions between runs keep whatever tangents each fit produces; no
            // tangent information is passed between pieces.
            if (!g1)
            {
                // Per-piece fit: every run decomposed independently, no inter-piece
                // tangent constraint.
                List<Curve> segs = new List<Curve>();
                for (int r = 0; r < st.Runs.Count; r++)
                {
                    Run run = st.Runs[r];
                    if (run.Straight || run.Points.Count == 2)
                        segs.Add(new LineCurve(run.Start, run.End));
                    else
                        AppendOpenRunFits(segs, run.Points, constrainedTol, arcTol, st.Chord);
                }
                return BuildResult(segs, null, st, closed);
            }

            // The G1 path receives constrainedTol as its straight-line tolerance and works out its
            // own constrained fit tolerance from arcTol.
            return RationalizeToCurveG1(st, closed, constrainedTol, arcTol);
        }

        /// <summary>
        /// Final curve/polyline assembly shared by the G1 and per-piece paths: samples the
        /// segments into a verification polyline, joins them into a PolyCurve and records
        /// the tangent breaks at the junctions.
        /// </summary>
        private static AStrokeCurveResult BuildResult(
            List<Curve> segments, List<bool> smoothAfterSeg, PipelineState st, bool closed)
        {
            // An empty segment list means no fit succeeded, which the caller sees as null, its
            // signal to fall back.
            if (segments == null || segments.Count == 0) return null;

            var outPts = new List<Point3d>();
            for (int s = 0; s < segments.Count; s++)
            {
                // Every segment is sampled at the chord and joined, skipping the first point of
                // each later segment because it repeats the previous end.
                List<Point3d> part = SampleCurveAtChord(segments[s], st.Chord);
                if (part.Count == 0) continue;
                int start = outPts.Count == 0 ? 0 : 1;
                for (int i = start; i < part.Count; i++) outPts.Add(part[i]);
            }

            // The verification polyline goes through the same FinishPolyline as Rationalize. If
            // that fails, the whole curve result is discarded.
            Polyline verify = FinishPolyline(outPts, closed, st.MinSeg, st.Z0);
            if (verify == null) return null;

            var curve = new PolyCurve();
            for (int s = 0; s < segments.Count; s++)
            {
                // PolyCurve.Append fails when a segment does not connect, and that rejects the
                // result rather than returning a gappy curve.
                if (!curve.Append(segments[s])) return null;
            }
            if (closed && !curve.IsClosed) return null;

            var result = new AStrokeCurveResult();
            // An open result with k segments has k - 1 interior junctions. A closed one also
            // checks the wrap from the last segment back to the first, giving k.
            int junctionCount = closed ? segments.Count : segments.Count - 1;
            for (int s = 0; s < junctionCount; s++)
            {
                Curve a = segments[s];
                Curve b = segments[(s + 1) % segments.Count];
                // The break is the angle between one segment's end tangent and the next one's
                // start tangent. It is 0 for a perfectly smooth joint.
                double breakDeg = AngleBetweenDeg(a.TangentAtEnd, b.TangentAtStart);
                if (breakDeg > result.MaxTangentBreakDeg) result.MaxTangentBreakDeg = breakDeg;
                // Only junctions the G1 pipeline marked smooth feed this maximum, so intended
                // corners do not inflate it. The per-piece path passes null and leaves it
                // untouched.
                if (smoothAfterSeg != null && s < smoothAfterSeg.Count && smoothAfterSeg[s]
                    && breakDeg > result.MaxSmoothTangentBreakDeg)
                    result.MaxSmoothTangentBreakDeg = breakDeg;
            }

            // Segments are built at Z = 0. The curve is lifted only when z0 is not near zero; the
            // verification polyline already had Z put back by FinishPolyline.
            if (Math.Abs(st.Z0) > PointEpsilon)
                curve.Translate(new Vector3d(0.0, 0.0, st.Z0));

            result.Curve = curve;
            result.Polyline = verify;
            return result;
        }

        // ------------------------------------------------------------------
        // G1 (tangent-continuous) pipeline

        private static AStrokeCurveResult RationalizeToCurveG1(
            PipelineState st, bool closed, double straightTol, double arcTol)
        {
            // Pieces are lines, arcs or unfitted spans from each run. Order matters below: spans
            // need the pieces, and rigid marking needs the resolved junction tangents.
            List<StrokePiece> pieces = BuildPieces(st, straightTol, arcTol);
            if (pieces.Count == 0) return null;

            // The track uses the smoothed samples from before simplification, so tangents are
            // measured on the dense data and not on the coarse RDP vertices.
            var track = new SampleTrack(st.Samples, closed);
            AttachTrackSpans(pieces, track, st);
            int reclassified;
            Junction[] junctions = ResolveJunctions(pieces, track, st, closed, out reclassified);
            // With arcTol 3.2 this gives 4.8, the tolerance for tangent arcs, biarcs and
            // interpolants that must meet fixed end tangents.
            double constrainedTol = arcTol * ConstrainedFitTolFactor;

            var segments = new List<Curve>();
            var smoothAfter = new List<bool>();
            int n = pieces.Count;
            for (int i = 0; i < n; i++)
            {
                StrokePiece piece = pieces[i];
                int j0 = i;
                // Piece i runs from junction i to junction i + 1. An open stroke has an extra
                // final junction n; a closed one wraps back to junction 0.
                int j1 = closed ? (i + 1) % n : i + 1;
                int before = segments.Count;
                if (piece.Rigid)
                    segments.Add(new LineCurve(piece.Start, piece.End));
                else
                    AppendTangentConstrainedFit(segments, piece, junctions[j0].TOut, junctions[j1].TIn,
                        junctions[j0].Free, junctions[j1].Free, straightTol, constrainedTol, st.Chord);
                // A piece that adds no segment aborts the whole G1 result, so a junction tangent
                // can never be left without a segment behind it.
                if (segments.Count == before) return null;
                // A piece that produced two segments, such as a biarc, has its internal joint
                // marked smooth. Its last segment takes the Smooth flag of the piece's end
                // junction.
                for (int k = before; k < segments.Count - 1; k++) smoothAfter.Add(true);
                smoothAfter.Add(junctions[j1].Smooth);
            }

            AStrokeCurveResult result = BuildResult(segments, smoothAfter, st, closed);
            if (result == null) return null;

            // For an open stroke, junction 0 and junction n are free ends, so only junctions
            // 1..n-1 are counted. A closed stroke counts all n.
            int first = closed ? 0 : 1;
            for (int j = first; j <= n - 1; j++)
            {
                if (junctions[j].Smooth) result.SmoothJunctionCount++;
                else result.CornerJunctionCount++;
            }
            // Run boundaries that ended up smooth after rigid-line handling, as counted by
            // ResolveJunctions.
            result.SmoothedRunBoundaryCount = reclassified;
            for (int i = 0; i < n; i++)
            {
                if (pieces[i].StraightDisagreeDeg > result.MaxStraightTangentDisagreeDeg)
                    result.MaxStraightTangentDisagreeDeg = pieces[i].StraightDisagreeDeg;
            }
            return result;
        }

        private static List<StrokePiece> BuildPieces(PipelineState st, double straightTol, double arcTol)
        {
            var pieces = new List<StrokePiece>();
            for (int r = 0; r < st.Runs.Count; r++)
            {
                Run run = st.Runs[r];
                // A straight run becomes one rigid line piece. It is always the first piece of its
                // run, so the junction before it is treated as a run boundary.
                if (run.Straight || run.Points.Count == 2)
                {
                    var line = new StrokePiece();
                    line.Pts = new List<Point3d> { run.Start, run.End };
                    line.BaseFit = new LineCurve(run.Start, run.End);
                    line.RunIndex = r;
                    line.FirstOfRun = true;
                    line.Rigid = true;
                    line.Length = run.Start.DistanceTo(run.End);
                    pieces.Add(line);
                    continue;
                }

                // A curved run either splits into line and arc pieces or, when that fails, comes
                // back as one piece with a null fit, which later gets interpolated.
                List<FitPiece> fits = DecomposeOpenRun(run.Points, straightTol, arcTol);
                for (int i = 0; i < fits.Count; i++)
                {
                    var piece = new StrokePiece();
                    piece.Pts = fits[i].Pts;
                    piece.BaseFit = fits[i].Fit;
                    piece.RunIndex = r;
                    piece.FirstOfRun = i == 0;
                    // Only line fits start out rigid. MarkRigidPieces may still release a line
                    // whose direction disagrees with a smooth neighbour.
                    piece.Rigid = fits[i].Fit is LineCurve;
                    // The length along the piece's own points caps the tangent window in
                    // ResolveJunctions.
                    piece.Length = PathLength(piece.Pts, false);
                    pieces.Add(piece);
                }
            }
            return pieces;
        }

        /// <summary>
        /// Give each piece its span of the sample track (mapped through its run's
        /// retarget transform); spans with fewer than 3 points are left null.
        /// </summary>
        private static void AttachTrackSpans(List<StrokePiece> pieces, SampleTrack track, PipelineState st)
        {
            for (int i = 0; i < pieces.Count; i++)
            {
                StrokePiece piece = pieces[i];
                Run run = st.Runs[piece.RunIndex];
                // Piece endpoints may have been moved by snapping. Unmap takes them back to the
                // frame of the original samples before projecting them onto the track.
                double s0 = track.ClosestArcLength(run.Unmap(piece.Start));
                double s1 = track.ClosestArcLength(run.Unmap(piece.End));
                // Up to 48 subdivisions of the track between the two projections; SpanPoints
                // returns an empty list for a zero or near-zero span.
                List<Point3d> span = track.SpanPoints(s0, s1, TrackSpanMaxPoints);
                if (span.Count < 3)
                {
                    piece.TrackPts = null;
                    continue;
                }
                // The span is mapped forward with the run's transform so it lies on the moved
                // piece and can serve as deviation check points.
                for (int k = 0; k < span.Count; k++) span[k] = run.Map(span[k]);
                piece.TrackPts = span;
            }
        }

        /// <summary>
        /// Decide smooth/corner and the in/out tangents at every junction between pieces
        /// (open ends are free), then apply rigid-line directions.
        /// </summary>
        private static Junction[] ResolveJunctions(List<StrokePiece> pieces, SampleTrack track,
            PipelineState st, bool closed, out int reclassified)
        {
            int n = pieces.Count;
            // An open stroke with n pieces has n + 1 junctions including both free ends. A closed
            // stroke has n, where junction 0 sits between the last and first pieces.
            int jn = closed ? n : n + 1;
            var junctions = new Junction[jn];
            for (int j = 0; j < jn; j++)
            {
                var jc = new Junction();
                junctions[j] = jc;
                StrokePiece prev = closed ? pieces[(j - 1 + n) % n] : (j > 0 ? pieces[j - 1] : null);
                StrokePiece next = closed ? pieces[j] : (j < n ? pieces[j] : null);
                // The junction point is the next piece's start, or the previous piece's end at the
                // open tail.
                Point3d at = next != null ? next.Start : prev.End;

                // Worked: chord 8, previous piece length 10, next 30 → min(8, 4, 12) = 4. The
                // window never drops below the track's mean point spacing.
                double w = st.Chord * TangentWindowChordFactor;
                if (prev != null) w = Math.Min(w, prev.Length * TangentWindowPieceFraction);
                if (next != null) w = Math.Min(w, next.Length * TangentWindowPieceFraction);
                if (w < track.Spacing) w = track.Spacing;

                // The position is unmapped through the run that owns the junction point, because
                // the track is in pre-snap coordinates.
                Run owner = st.Runs[(next != null ? next : prev).RunIndex];
                double s = track.ClosestArcLength(owner.Unmap(at));
                // Each run's accumulated rotation turns tangents measured on the unsnapped track
                // into the snapped frame of that run.
                double rotPrev = prev != null ? st.Runs[prev.RunIndex].RotationRad : 0.0;
                double rotNext = next != null ? st.Runs[next.RunIndex].RotationRad : 0.0;

                // A free end has nothing on one side, so it takes a one-sided track tangent and
                // uses it for both in and out.
                if (prev == null)
                {
                    jc.Free = true;
                    jc.TOut = RotateXY(track.TangentAt(s, w, 1), rotNext);
                    jc.TIn = jc.TOut;
                }
                else if (next == null)
                {
                    jc.Free = true;
                    jc.TIn = RotateXY(track.TangentAt(s, w, -1), rotPrev);
                    jc.TOut = jc.TIn;
                }
                else
                {
                    // Two pieces cut from the same run always meet smoothly, because the split was
                    // made to fit the data and not at a corner.
                    bool sameRun = prev.RunIndex == next.RunIndex && !next.FirstOfRun;
                    jc.RunBoundary = !sameRun;
                    if (sameRun) jc.Smooth = true;
                    else jc.Smooth = track.TurnDeg(s, w) < st.CornerDeg;

                    if (jc.Smooth)
                    {
                        Vector3d t = track.TangentAt(s, w, 0);
                        // A smooth junction uses one averaged tangent, rotated by the mean of both
                        // runs' rotations so it sits between the two snapped frames.
                        jc.TIn = RotateXY(t, 0.5 * (rotPrev + rotNext));
                        jc.TOut = jc.TIn;
                    }
                    else
                    {
                        // At a corner, each side keeps its own one-sided tangent in its own run's
                        // frame.
                        jc.TIn = RotateXY(track.TangentAt(s, w, -1), rotPrev);
                        jc.TOut = RotateXY(track.TangentAt(s, w, 1), rotNext);
                    }
                }
            }

            // Rigidity depends on the tangents just computed, and ApplyRigidDirections then
            // depends on rigidity, so these steps must stay in this order.
            MarkRigidPieces(pieces, junctions, closed);

            reclassified = 0;
            for (int j = 0; j < jn; j++)
            {
                StrokePiece prev = closed ? pieces[(j - 1 + n) % n] : (j > 0 ? pieces[j - 1] : null);
                StrokePiece next = closed ? pieces[j] : (j < n ? pieces[j] : null);
                // Rigid line directions override the track tangents on their side, and may demote
                // a junction to a corner.
                ApplyRigidDirections(junctions[j], prev, next);
                // Counts run boundaries that are still smooth after rigid directions have been
                // applied.
                if (junctions[j].RunBoundary && junctions[j].Smooth) reclassified++;
            }
            return junctions;
        }

        /// <summary>
        /// A line piece stays rigid only while its direction agrees with the tangents
        /// of its smooth, non-free junctions within StraightKeepDeg.
        /// </summary>
        private static void MarkRigidPieces(List<StrokePiece> pieces, Junction[] junctions, bool closed)
        {
            int n = pieces.Count;
            for (int i = 0; i < n; i++)
            {
                StrokePiece piece = pieces[i];
                if (!piece.Rigid) continue;

                Vector3d dir;
                // A line with no usable XY length cannot give a direction, so it is fitted as a
                // curve instead.
                if (!TryUnitizeXY(piece.End - piece.Start, out dir))
                {
                    piece.Rigid = false;
                    continue;
                }

                Junction startJ = junctions[i];
                Junction endJ = junctions[closed ? (i + 1) % n : i + 1];
                double disagree = 0.0;
                // Free ends and corners impose no tangent, so only smooth interior junctions
                // count. The larger of the two disagreements is kept.
                if (!startJ.Free && startJ.Smooth) disagree = Math.Max(disagree, AngleBetweenDeg(dir, startJ.TOut));
                if (!endJ.Free && endJ.Smooth) disagree = Math.Max(disagree, AngleBetweenDeg(dir, endJ.TIn));
                piece.StraightDisagreeDeg = disagree;
                if (disagree > StraightKeepDeg) piece.Rigid = false;
            }
        }

        private static void ApplyRigidDirections(Junction jn, StrokePiece prev, StrokePiece next)
        {
            Vector3d dPrev = new Vector3d(0.0, 0.0, 0.0);
            Vector3d dNext = new Vector3d(0.0, 0.0, 0.0);
            bool prevRigid = prev != null && prev.Rigid && TryUnitizeXY(prev.End - prev.Start, out dPrev);
            bool nextRigid = next != null && next.Rigid && TryUnitizeXY(next.End - next.Start, out dNext);

            // Two rigid lines more than 1 degree apart force a corner even if the track looked
            // smooth. Nearly collinear smooth lines share the incoming direction.
            if (prevRigid && nextRigid)
            {
                if (AngleBetweenDeg(dPrev, dNext) > RigidCollinearDeg) jn.Smooth = false;
                jn.TIn = dPrev;
                // For collinear lines at a corner, each side keeps its own exact direction.
                jn.TOut = jn.Smooth ? dPrev : dNext;
            }
            else if (prevRigid)
            {
                // Only the previous piece is rigid: its direction fixes the incoming tangent, and
                // on a smooth junction the outgoing one as well, so the curve after it starts
                // along the line.
                jn.TIn = dPrev;
                if (jn.Smooth) jn.TOut = dPrev;
            }
            else if (nextRigid)
            {
                // The mirror case: the next line's direction fixes the outgoing tangent, and on a
                // smooth junction the incoming one too.
                jn.TOut = dNext;
                if (jn.Smooth) jn.TIn = dNext;
            }
        }

        /// <summary>
        /// Fit a non-rigid piece honoring the junction tangents: base fit when both ends
        /// are free, else line, tangent arc, biarc, and finally a tangent-constrained
        /// interpolant.
        /// </summary>
        private static void AppendTangentConstrainedFit(List<Curve> segments, StrokePiece piece,
            Vector3d t0, Vector3d t1, bool freeStart, bool freeEnd,
            double straightTol, double constrainedTol, double chord)
        {
            List<Point3d> pts = piece.Pts;
            Point3d p0 = piece.Start;
            Point3d p1 = piece.End;
            bool hasBase = piece.BaseFit != null;
            Vector3d chordDir;
            bool chordOk = TryUnitizeXY(p1 - p0, out chordDir);
            // Candidates are checked against the dense track span when one exists. The sparse
            // piece points are only the fallback.
            List<Point3d> checkPts = piece.TrackPts != null ? piece.TrackPts : pts;
            // Two-point pieces have nothing to deviate, so the tolerance is unlimited and any arc
            // or biarc that can be built is accepted.
            double tol = pts.Count >= 3 ? constrainedTol : double.MaxValue;

            // Pieces without a base fit, or with coincident ends, go straight to interpolation.
            if (hasBase && chordOk)
            {
                // With no tangent constraint on either end, the unconstrained base fit is already
                // correct.
                if (freeStart && freeEnd)
                {
                    segments.Add(piece.BaseFit);
                    return;
                }

                // A line replaces the piece only if its points stay within straightTol of the
                // chord and each constrained tangent is within 0.5 degrees of the chord direction.
                bool lineOk = pts.Count > 2 && LineDeviation(pts) <= straightTol
                    && (freeStart || AngleBetweenDeg(t0, chordDir) <= TangentAgreeDeg)
                    && (freeEnd || AngleBetweenDeg(t1, chordDir) <= TangentAgreeDeg);
                if (lineOk)
                {
                    segments.Add(new LineCurve(p0, p1));
                    return;
                }

                // A single tangent arc is tried next; it must meet both constrained tangents and
                // stay within tol of the check points.
                Curve arc = TryTangentArc(p0, t0, p1, t1, freeStart, freeEnd, checkPts, tol);
                if (arc != null)
                {
                    segments.Add(arc);
                    return;
                }

                Curve leg0, leg1;
                // A biarc can meet two arbitrary tangents with two segments. Its internal joint is
                // marked smooth by the caller.
                if (TryBiarc(p0, t0, p1, t1, checkPts, tol, out leg0, out leg1))
                {
                    segments.Add(leg0);
                    segments.Add(leg1);
                    return;
                }
            }

            // Last resort: the interpolant with the fewest points that fits. If even the
            // tangent-constrained budget interpolation fails, an unconstrained one is used, then
            // the raw polyline.
            Curve fit = MinimalInterpolant(pts, checkPts, t0, t1, chord, constrainedTol);
            if (fit == null)
                fit = Curve.CreateInterpolatedCurve(BudgetFitPoints(pts, chord, false), 3, CurveKnotStyle.Chord);
            if (fit != null) segments.Add(fit);
            else segments.Add(new PolylineCurve(pts));
        }

        /// <summary>
        /// Tangent-constrained cubic interpolant with the fewest points (from 4, step 2)
        /// that stays within tol of the check points; else the full point budget.
        /// </summary>
        private static Curve MinimalInterpolant(List<Point3d> pts, List<Point3d> checkPts,
            Vector3d t0, Vector3d t1, double chord, double tol)
        {
            // Fewer than two points cannot be interpolated, and null sends the caller to its own
            // fallbacks.
            if (pts == null || pts.Count < 2) return null;

            List<Point3d> budget = BudgetFitPoints(pts, chord, false);
            int maxCount = budget.Count;
            List<Point3d> check = (checkPts == null || checkPts.Count < 3) ? pts : checkPts;

            // Tries 4, 6, 8, … points while staying below the budget size. Worked: budget 9 tries
            // 4, 6 and 8, then falls back to all 9.
            for (int count = NurbsFitMinPoints; count < maxCount; count += 2)
            {
                // Count - 1 open divisions give exactly count evenly spaced points, with both
                // endpoints kept.
                List<Point3d> fitPts = Resample(pts, false, count - 1);
                if (fitPts.Count < 3) break;
                Curve candidate = Curve.CreateInterpolatedCurve(fitPts, 3, CurveKnotStyle.Chord, t0, t1);
                // A failed construction at one count does not end the search; the next count is
                // tried.
                if (candidate == null) continue;
                if (MaxDeviationToCurve(check, candidate) <= tol) return candidate;
            }
            // May return null, in which case the caller interpolates again without tangents.
            return Curve.CreateInterpolatedCurve(budget, 3, CurveKnotStyle.Chord, t0, t1);
        }

        private static Curve TryTangentArc(Point3d p0, Vector3d t0, Point3d p1, Vector3d t1,
            bool freeStart, bool freeEnd, List<Point3d> pts, double tol)
        {
            Arc arc;
            if (!freeStart)
            {
                // This Arc constructor takes a start point, a start tangent and an end point, so a
                // constrained start fully determines the arc.
                arc = new Arc(p0, t0, p1);
            }
            else
            {
                // Free start: build the arc backwards from the constrained end tangent.
                var back = new Arc(p1, new Vector3d(-t1.X, -t1.Y, 0.0), p0);
                if (!back.IsValid || back.Radius > ArcMaxRadius) return null;
                Vector3d backEnd = new ArcCurve(back).TangentAtEnd;
                Vector3d startDir;
                if (!TryUnitizeXY(new Vector3d(-backEnd.X, -backEnd.Y, 0.0), out startDir)) return null;
                // Rebuilding the arc forward from the derived start direction traces the same
                // circle in the direction of travel.
                arc = new Arc(p0, startDir, p1);
            }
            if (!arc.IsValid || arc.Radius > ArcMaxRadius) return null;

            var curve = new ArcCurve(arc);
            // With both ends constrained the arc was fixed by t0 alone, so it is kept only if its
            // end tangent also matches t1 within 0.5 degrees.
            if (!freeStart && !freeEnd && AngleBetweenDeg(curve.TangentAtEnd, t1) > TangentAgreeDeg) return null;
            // The final gate is the deviation from the check points.
            if (MaxDeviationToCurve(pts, curve) > tol) return null;
            return curve;
        }

        /// <summary>
        /// Equal-leg biarc from (p0, t0) to (p1, t1); both legs must stay within tol
        /// of the check points.
        /// </summary>
        private static bool TryBiarc(Point3d p0, Vector3d t0, Point3d p1, Vector3d t1,
            List<Point3d> pts, double tol, out Curve leg0, out Curve leg1)
        {
            leg0 = null;
            leg1 = null;
            // Solves for one leg length d with |(p1 - d·t1) - (p0 + d·t0)| = 2d, which with unit
            // tangents reduces to tt·d² + 2·vt·d - dd = 0. That gives two control points at equal
            // distance whose midpoint is the joint.
            double dx = p1.X - p0.X;
            double dy = p1.Y - p0.Y;
            double dd = dx * dx + dy * dy;
            // Coincident endpoints have no chord to bridge.
            if (dd <= 1e-8) return false;

            double tx = t0.X + t1.X;
            double ty = t0.Y + t1.Y;
            double vt = dx * tx + dy * ty;
            // tt = 2(1 - t0·t1) is 0 for equal tangents and 4 for opposite ones. It is clamped at
            // 0 against rounding.
            double tt = 2.0 * (1.0 - (t0.X * t1.X + t0.Y * t1.Y));
            if (tt < 0.0) tt = 0.0;
            double disc = vt * vt + tt * dd;
            if (disc < 0.0) return false;
            double root = Math.Sqrt(disc);

            double legLen;
            // For positive vt the form dd / (vt + root) avoids cancellation. Worked: p0 = (0,0),
            // p1 = (10,0), both tangents +X → tt = 0, vt = 20, root = 20, d = 100 / 40 = 2.5,
            // joint (5,0).
            if (vt > 0.0) legLen = dd / (vt + root);
            else if (tt > BiarcParallelEps) legLen = (root - vt) / tt;
            else return false;
            if (!IsFinite(legLen) || legLen <= PointEpsilon) return false;

            double ax = p0.X + legLen * t0.X;
            double ay = p0.Y + legLen * t0.Y;
            double bx = p1.X - legLen * t1.X;
            double by = p1.Y - legLen * t1.Y;
            // The joint is the midpoint of the two control points; the tangent at the joint runs
            // from the first control point to the second.
            var joint = new Point3d(0.5 * (ax + bx), 0.5 * (ay + by), 0.0);
            // A joint almost on an endpoint would give a degenerate leg.
            if (joint.DistanceTo(p0) < BiarcMinLegLength || joint.DistanceTo(p1) < BiarcMinLegLength) return false;

            Vector3d jointDir;
            if (!TryUnitizeXY(new Vector3d(bx - ax, by - ay, 0.0), out jointDir)) return false;

            // Each leg is a tangent arc, or a line when the arc is invalid or too flat. The second
            // leg starts along the joint direction, so the two legs meet tangentially.
            leg0 = TangentArcOrLine(p0, t0, joint);
            leg1 = TangentArcOrLine(joint, jointDir, p1);
            if (leg0 == null || leg1 == null)
            {
                leg0 = null;
                leg1 = null;
                return false;
            }
            // Both legs together must stay within tol; on failure both outputs are reset to null
            // so callers never see a half-built biarc.
            if (MaxDeviationToCurve(pts, leg0, leg1) > tol)
            {
                leg0 = null;
                leg1 = null;
                return false;
            }
            return true;
        }

        private static Curve TangentArcOrLine(Point3d p0, Vector3d t0, Point3d p1)
        {
            // Coincident points give no leg, and null makes TryBiarc fail.
            if (p0.DistanceTo(p1) <= PointEpsilon) return null;
            var arc = new Arc(p0, t0, p1);
            // A flat or over-large arc falls back to the chord line.
            if (arc.IsValid && arc.Radius <= ArcMaxRadius) return new ArcCurve(arc);
            return new LineCurve(p0, p1);
        }

        private static double MaxDeviationToCurve(List<Point3d> pts, Curve a)
        {
            return MaxDeviationToCurve(pts, a, null);
        }

        /// <summary>Max XY distance from pts to the densely sampled curve(s).</summary>
        private static double MaxDeviationToCurve(List<Point3d> pts, Curve a, Curve b)
        {
            var samples = new List<Point3d>();
            AppendDenseSamples(samples, a);
            if (b != null) AppendDenseSamples(samples, b);
            // Fewer than two samples cannot form a segment, so the candidate is treated as failing
            // any tolerance.
            if (samples.Count < 2) return double.MaxValue;

            double maxDev = 0.0;
            for (int i = 0; i < pts.Count; i++)
            {
                double best = double.MaxValue;
                for (int k = 0; k + 1 < samples.Count; k++)
                {
                    double d = DistanceToSegmentXY(pts[i], samples[k], samples[k + 1]);
                    if (d < best) best = d;
                }
                if (best > maxDev) maxDev = best;
            }
            return maxDev;
        }

        private static void AppendDenseSamples(List<Point3d> dst, Curve c)
        {
            if (c == null) return;

            // A line curve adds only its endpoints, which describe it exactly.
            var line = c as LineCurve;
            if (line != null)
            {
                // The start is skipped when it repeats the previous curve's end, so a biarc's two
                // legs share one joint sample.
                if (dst.Count == 0 || dst[dst.Count - 1].DistanceTo(line.Line.From) > PointEpsilon)
                    dst.Add(line.Line.From);
                dst.Add(line.Line.To);
                return;
            }

            // Twelve divisions with ends included give 13 points.
            double[] t = c.DivideByCount(DeviationSampleCount, true);
            if (t == null || t.Length == 0)
            {
                if (dst.Count == 0 || dst[dst.Count - 1].DistanceTo(c.PointAtStart) > PointEpsilon)
                    dst.Add(c.PointAtStart);
                dst.Add(c.PointAtEnd);
                return;
            }
            for (int i = 0; i < t.Length; i++)
            {
                Point3d p = c.PointAt(t[i]);
                // Near-duplicate points are skipped so no zero-length segment enters the distance
                // loop.
                if (dst.Count > 0 && dst[dst.Count - 1].DistanceTo(p) <= PointEpsilon) continue;
                dst.Add(p);
            }
        }

        /// <summary>
        /// Results of BuildRunPipeline shared by every output path. Runs hold the simplified,
        /// possibly snapped geometry, Samples hold the dense smoothed points before simplification,
        /// and the tolerances are already scaled by Strength.
        /// </summary>
        private sealed class PipelineState
        {
            public List<Run> Runs;
            public double Z0;
            /// <summary>
            /// Douglas-Peucker tolerance; the straight, arc and constrained tolerances are
            /// multiples of it.
            /// </summary>
            public double RdpTol;
            public double Chord;
            /// <summary>
            /// Minimum segment length for FinishPolyline; 0 disables absorption.
            /// </summary>
            public double MinSeg;
            public double Strength;
            /// <summary>
            /// Dense smoothed samples before simplification; the G1 path builds its SampleTrack
            /// from them.
            /// </summary>
            public List<Point3d> Samples;
            public bool Closed;
            /// <summary>
            /// Run-break angle from strength, reused by the G1 path to judge turns at run
            /// boundaries.
            /// </summary>
            public double CornerDeg;
        }

        /// <summary>One decomposed piece of a run, as used by the G1 pipeline.</summary>
        private sealed class StrokePiece
        {
            public List<Point3d> Pts;      // decomposed piece geometry (2 pts = a LINE)
            public Curve BaseFit;          // fit of the piece alone, pre-constraint (may be null)
            public int RunIndex;           // source run
            public bool FirstOfRun;        // first piece decomposed from its run
            public bool Rigid;             // emitted as a straight line
            public double Length;
            public double StraightDisagreeDeg; // diagnostics
            /// <summary>
            /// The piece's span of the sample track, mapped onto its run.
            /// Null when the span has fewer than 3 points.
            /// </summary>
            public List<Point3d> TrackPts;
            /// <summary>
            /// Pts always holds at least two points, as built by BuildPieces, so both accessors are
            /// defined.
            /// </summary>
            public Point3d Start { get { return Pts[0]; } }
            public Point3d End { get { return Pts[Pts.Count - 1]; } }
        }

        /// <summary>Tangents at one junction between pieces.</summary>
        private sealed class Junction
        {
            public bool Smooth;            // shared G1 tangent vs corner
            public bool RunBoundary;       // junction between two runs
            public bool Free;              // open end: tangent taken from the track
            public Vector3d TIn;           // unit tangent entering this point along travel
            public Vector3d TOut;          // unit tangent leaving this point along travel
        }

        /// <summary>
        /// Ordered track of the resampled samples (closed rings: with the start point
        /// appended), with arc-length projection and tangent queries on it.
        /// </summary>
        private sealed class SampleTrack
        {
            private readonly List<Point3d> m_pts;
            /// <summary>
            /// Cumulative arc length at each point; m_cum[0] is 0 and the last entry is the total
            /// length.
            /// </summary>
            private readonly double[] m_cum;
            private readonly bool m_closed;

            public double Total { get { return m_cum[m_cum.Length - 1]; } }

            /// <summary>Mean point spacing = track Total / segment count.</summary>
            public double Spacing { get; private set; }

            public SampleTrack(List<Point3d> samples, bool closed)
            {
                // A closed track gets its start appended so the closing segment takes part in
                // length, projection and PointAt.
                m_closed = closed;
                m_pts = new List<Point3d>(samples);
                if (closed && m_pts.Count > 1
                    && m_pts[m_pts.Count - 1].DistanceTo(m_pts[0]) > PointEpsilon)
                    m_pts.Add(m_pts[0]);
                m_cum = new double[m_pts.Count];
                for (int i = 1; i < m_pts.Count; i++)
                    m_cum[i] = m_cum[i - 1] + m_pts[i - 1].DistanceTo(m_pts[i]);
                // With 11 points over length 50 the spacing is 5. A single point or a near-zero
                // total falls back to PointEpsilon.
                Spacing = m_pts.Count > 1 ? Total / (m_pts.Count - 1) : PointEpsilon;
                if (Spacing < PointEpsilon) Spacing = PointEpsilon;
            }

            /// <summary>Arc length of the closest point on the track (XY projection).</summary>
            public double ClosestArcLength(Point3d p)
            {
                // Checks every segment and keeps the nearest projection in XY. With equal
                // distances the earlier segment wins, so on a closed track the start point maps to
                // 0 and not to Total.
                double best = double.MaxValue;
                double bestS = 0.0;
                for (int i = 0; i + 1 < m_pts.Count; i++)
                {
                    Point3d a = m_pts[i];
                    Point3d b = m_pts[i + 1];
                    double dx = b.X - a.X;
                    double dy = b.Y - a.Y;
                    double segLenSq = dx * dx + dy * dy;
                    // A near-zero segment projects onto its start.
                    double t = segLenSq > 1e-8
                        ? ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / segLenSq : 0.0;
                    if (t < 0.0) t = 0.0; else if (t > 1.0) t = 1.0;
                    double px = a.X + t * dx, py = a.Y + t * dy;
                    double dsq = (p.X - px) * (p.X - px) + (p.Y - py) * (p.Y - py);
                    if (dsq < best) { best = dsq; bestS = m_cum[i] + t * Math.Sqrt(segLenSq); }
                }
                return bestS;
            }

            /// <summary>Point at arc-length s (clamped open / wrapped closed).</summary>
            public Point3d PointAt(double s)
            {
                double total = Total;
                // A track of near-zero length answers every query with its first point.
                if (total <= PointEpsilon) return m_pts[0];
                if (m_closed)
                {
                    // On a closed track arc length wraps, so s = Total + 3 and s = 3 give the same
                    // point.
                    s %= total;
                    if (s < 0.0) s += total;
                }
                else
                {
                    if (s < 0.0) s = 0.0; else if (s > total) s = total;
                }
                // locate segment by cumulative array (binary search)
                int lo = 0, hi = m_cum.Length - 1;
                while (lo + 1 < hi)
                {
                    int mid = (lo + hi) >> 1;
                    if (m_cum[mid] <= s) lo = mid; else hi = mid;
                }
                double segLen = m_cum[lo + 1] - m_cum[lo];
                double t = segLen > PointEpsilon ? (s - m_cum[lo]) / segLen : 0.0;
                if (t < 0.0) t = 0.0; else if (t > 1.0) t = 1.0;
                return Lerp(m_pts[lo], m_pts[lo + 1], t);
            }

            /// <summary>Unit tangent along travel at arc-length s with local window w; side &lt; 0/0/&gt; 0 incoming/average/outgoing.</summary>
            public Vector3d TangentAt(double s, double w, int side)
            {
                // The window is at least one mean spacing so the chords always span real samples.
                if (w < Spacing) w = Spacing;
                if (!m_closed)
                {
                    // On an open track the window shrinks so it cannot run past an end. A centered
                    // window uses the nearer end; a one-sided window uses the end on its side.
                    if (side == 0) w = Math.Min(w, Math.Min(s, Total - s));
                    else if (side > 0) w = Math.Min(w, Total - s);
                    else w = Math.Min(w, s);
                    // At an exact end the window would be zero, so one spacing, or the whole track
                    // if shorter, is used instead.
                    if (w < PointEpsilon) w = Math.Min(Spacing, Total);
                }
                if (side == 0)
                {
                    // Average the directions of a wide (w) and a narrow (0.5w)
                    // center-difference chord.
                    Point3d p0w = PointAt(s + w);
                    Point3d p1w = PointAt(s - w);
                    Point3d p0n = PointAt(s + 0.5 * w);
                    Point3d p1n = PointAt(s - 0.5 * w);

                    // Normalize wide chord
                    Vector3d vw, vDir;
                    bool wOk = TryUnitizeXY(p0w - p1w, out vw);
                    // Normalize narrow chord
                    Vector3d vn;
                    bool nOk = TryUnitizeXY(p0n - p1n, out vn);

                    // The averaged direction weighs the wide chord's stability against the narrow
                    // chord's locality. Each chord alone is a fallback if the other or their sum
                    // collapses.
                    if (wOk && nOk && TryUnitizeXY(vw + vn, out vDir))
                        return vDir;
                    if (wOk)
                        return vw;
                    if (nOk)
                        return vn;
                    return FallbackTangent(s);
                }
                else
                {
                    // One-sided: extrapolate from the far (w) chord through the
                    // near (0.5w) chord toward the tangent at s.
                    double sign = side > 0 ? 1.0 : -1.0;
                    Vector3d farDir, nearDir;
                    bool farOk = TryUnitizeXY(Sub(PointAt(s + sign * w), PointAt(s), sign), out farDir);
                    bool nearOk = TryUnitizeXY(Sub(PointAt(s + sign * 0.5 * w), PointAt(s), sign), out nearDir);
                    if (!nearOk) return farOk ? farDir : FallbackTangent(s);
                    if (!farOk) return nearDir;
                    // Rotating the near chord by the far-to-near turn extrapolates toward s.
                    // Worked: far chord at 10 degrees, near at 14 → returns 18 degrees.
                    double turn = SignedAngleXY(farDir, nearDir);
                    return RotateXY(nearDir, turn);
                }
            }

            private static Vector3d Sub(Point3d far, Point3d near, double sign)
            {
                return new Vector3d((far.X - near.X) * sign, (far.Y - near.Y) * sign, 0.0);
            }

            /// <summary>
            /// Uses the track's start-to-end direction. On a closed track those points coincide, so
            /// this yields +X.
            /// </summary>
            private Vector3d FallbackTangent(double s)
            {
                var chord = m_pts[m_pts.Count - 1] - m_pts[0];
                Vector3d unit;
                if (TryUnitizeXY(chord, out unit)) return unit;
                return new Vector3d(1.0, 0.0, 0.0);
            }

            /// <summary>
            /// Ordered points from arc-length s0 to s1 along the track (forward in s,
            /// wrapping a closed ring), at most the track spacing apart and capped at
            /// maxPoints subdivisions.
            /// </summary>
            public List<Point3d> SpanPoints(double s0, double s1, int maxPoints)
            {
                var pts = new List<Point3d>();
                double total = Total;
                if (total <= PointEpsilon) return pts;
                // On a closed track a backward or zero span wraps forward, so s0 = 90, s1 = 10 on
                // a track of 100 gives span 20 across the seam, and equal values give the whole
                // loop.
                double span = s1 - s0;
                if (m_closed)
                {
                    while (span <= 0.0) span += total;
                }
                else if (span < 0.0)
                {
                    // On an open track a reversed pair is swapped, so points always come out in
                    // increasing arc length.
                    double tmp = s0; s0 = s1; s1 = tmp; span = -span;
                }
                if (span <= PointEpsilon) return pts;
                // Worked: span 10 with spacing 2 gives 5 subdivisions and 6 points. At least 2
                // subdivisions are used, and at most maxPoints.
                int sub = (int)Math.Ceiling(span / Spacing);
                if (sub < 2) sub = 2;
                if (sub > maxPoints) sub = maxPoints;
                for (int i = 0; i <= sub; i++)
                    pts.Add(PointAt(s0 + span * i / sub));
                return pts;
            }

            /// <summary>
            /// Turn (degrees) of the track at arc-length s: angle between the incoming
            /// and outgoing window tangents.
            /// </summary>
            public double TurnDeg(double s, double w)
            {
                // Uses one-sided tangents on each side, so a sharp corner in the window reads as a
                // large turn.
                return AngleBetweenDeg(TangentAt(s, w, -1), TangentAt(s, w, 1));
            }
        }

        /// <summary>One decomposed piece of an open run with its fit.</summary>
        private sealed class FitPiece
        {
            public List<Point3d> Pts;
            public Curve Fit; // null: no line/arc fit, interpolate the piece
        }

        /// <summary>
        /// A stretch of simplified vertices between two run boundaries. It carries its
        /// straight/curved class, its chord direction and midpoint, and a record of every retarget
        /// so track data can be moved between the original and the moved frames.
        /// </summary>
        private sealed class Run
        {
            public List<Point3d> Points;
            public bool Straight;
            /// <summary>
            /// Set when SnapDirections changed Dir.
            /// </summary>
            public bool Snapped;
            /// <summary>
            /// Unit XY chord direction, which snapping may replace. RebuildJunctions builds the
            /// run's support line from it.
            /// </summary>
            public Vector3d Dir;
            /// <summary>
            /// Midpoint of the chord between the run's ends, used as the point on the run's support
            /// line.
            /// </summary>
            public Point3d Anchor;
            public double Length;

            // Accumulated similarity transform of all retargets, so points of the
            // original sample track can be mapped onto the moved run (and back).
            // Layout: [Ax -Ay Ox; Ay Ax Oy; 0 0 1]. Ax*Ax+Ay*Ay = scale^2.
            public double MapAx = 1.0;
            public double MapAy = 0.0;
            public double MapOx = 0.0;
            public double MapOy = 0.0;

            /// <summary>
            /// Total rotation of all retargets, read from the matrix's first column.
            /// </summary>
            public double RotationRad { get { return Math.Atan2(MapAy, MapAx); } }
            /// <summary>
            /// Applies the rotation and scale [Ax -Ay; Ay Ax], then the offset, in XY only.
            /// </summary>
            public Point3d Map(Point3d p)
            {
                return new Point3d(
                    MapOx + MapAx * p.X - MapAy * p.Y,
                    MapOy + MapAy * p.X + MapAx * p.Y, 0.0);
            }
            public Point3d Unmap(Point3d p)
            {
                // m2 is the square of the scale. The inverse multiplies by the conjugate rotation
                // and divides by m2; a zero scale leaves the point unchanged.
                double m2 = MapAx * MapAx + MapAy * MapAy;
                if (m2 <= 1e-8) return p;
                double bx = p.X - MapOx, by = p.Y - MapOy;
                return new Point3d((bx * MapAx + by * MapAy) / m2, (by * MapAx - bx * MapAy) / m2, 0.0);
            }
            /// <summary>
            /// Places a new step S after the existing map: the new matrix is S times the old one,
            /// and the old offset is transformed by S before the new offset is added.
            /// </summary>
            private void ComposeMap(double sx, double sy, double ox, double oy)
            {
                double nAx = sx * MapAx - sy * MapAy;
                double nAy = sy * MapAx + sx * MapAy;
                double nOx = ox + sx * MapOx - sy * MapOy;
                double nOy = oy + sy * MapOx + sx * MapOy;
                MapAx = nAx; MapAy = nAy; MapOx = nOx; MapOy = nOy;
            }

            public Point3d Start { get { return Points[0]; } }
            public Point3d End { get { return Points[Points.Count - 1]; } }

            public Run(List<Point3d> pts)
            {
                Points = pts;
                // A two-point run is straight from the start; longer runs wait for
                // ClassifyAndCollapse.
                Straight = pts.Count == 2;
                Snapped = false;
                Recompute();
            }

            private void Recompute()
            {
                var a = Points[0];
                var b = Points[Points.Count - 1];
                // Anchor is the chord midpoint, Length is the chord for straight runs and the
                // polyline length otherwise, and Dir falls back to +X when the ends coincide.
                Anchor = new Point3d(0.5 * (a.X + b.X), 0.5 * (a.Y + b.Y), 0.0);
                double dx = b.X - a.X, dy = b.Y - a.Y;
                double chord = Math.Sqrt(dx * dx + dy * dy);
                Length = Straight ? chord : PathLength(Points, false);
                Vector3d unit;
                Dir = TryUnitizeXY(new Vector3d(dx, dy, 0.0), out unit) ? unit : new Vector3d(1.0, 0.0, 0.0);
            }

            /// <summary>
            /// Classify straight vs curved and collapse a straight polyline run
            /// to its 2-point chord.
            /// </summary>
            public void ClassifyAndCollapse(double straightTol)
            {
                // Two or fewer points are a line by definition.
                if (Points.Count <= 2)
                {
                    Straight = true;
                    Recompute();
                    return;
                }

                Point3d a = Points[0];
                Point3d b = Points[Points.Count - 1];
                // A run that ends where it starts has no chord to compare against, so it counts as
                // curved.
                if (a.DistanceTo(b) <= PointEpsilon)
                {
                    Straight = false;
                    Recompute();
                    return;
                }

                double maxDev = 0.0;
                for (int i = 1; i < Points.Count - 1; i++)
                {
                    double dev = DistanceToSegmentXY(Points[i], a, b);
                    if (dev > maxDev) maxDev = dev;
                }

                // Straightness uses the largest distance of any interior vertex from the chord. A
                // straight run loses its interior vertices.
                if (maxDev <= straightTol)
                {
                    Straight = true;
                    Points = new List<Point3d> { a, b };
                }
                else
                {
                    Straight = false;
                }
                Recompute();
            }

            /// <summary>
            /// Move the run by a similarity transform so its endpoints land exactly on the
            /// given (snap-adjusted) positions. All vertices move with the run.
            /// </summary>
            public void Retarget(Point3d newStart, Point3d newEnd)
            {
                // The map must be recorded first, because it reads the old endpoints that the code
                // below overwrites.
                RecordRetargetMap(newStart, newEnd);

                // Straight runs need only their new endpoints.
                if (Straight || Points.Count <= 2)
                {
                    Points = new List<Point3d> { newStart, newEnd };
                    Straight = true;
                    Recompute();
                    return;
                }

                Point3d oldStart = Points[0];
                Point3d oldEnd = Points[Points.Count - 1];
                var oldVec = new Vector3d(oldEnd.X - oldStart.X, oldEnd.Y - oldStart.Y, 0.0);
                var newVec = new Vector3d(newEnd.X - newStart.X, newEnd.Y - newStart.Y, 0.0);
                double oldLen = Math.Sqrt(oldVec.X * oldVec.X + oldVec.Y * oldVec.Y);
                // A degenerate chord has no direction to rotate, so all points are translated by
                // the start's displacement.
                if (oldLen <= PointEpsilon)
                {
                    double dxT = newStart.X - oldStart.X, dyT = newStart.Y - oldStart.Y;
                    for (int i = 0; i < Points.Count; i++)
                        Points[i] = new Point3d(Points[i].X + dxT, Points[i].Y + dyT, 0.0);
                }
                else
                {
                    // These cos and sin values include the scale, so old chord (10,0) to new chord
                    // (0,20) gives cos 0, sin 2: a 90-degree turn with scale 2 about the old
                    // start.
                    double cos = (newVec.X * oldVec.X + newVec.Y * oldVec.Y) / (oldLen * oldLen);
                    double sin = (newVec.Y * oldVec.X - newVec.X * oldVec.Y) / (oldLen * oldLen);
                    for (int i = 0; i < Points.Count; i++)
                    {
                        double px = Points[i].X - oldStart.X;
                        double py = Points[i].Y - oldStart.Y;
                        Points[i] = new Point3d(
                            newStart.X + cos * px - sin * py,
                            newStart.Y + sin * px + cos * py, 0.0);
                    }
                }
                // The endpoints are written exactly so rounding in the transform cannot leave the
                // ends off their targets.
                Points[0] = newStart;
                Points[Points.Count - 1] = newEnd;
                Recompute();
            }

            /// <summary>
            /// Record the retarget as a composed affine map (before mutating Points).
            /// </summary>
            private void RecordRetargetMap(Point3d newStart, Point3d newEnd)
            {
                Point3d oldStart = Points[0];
                Point3d oldEnd   = Points[Points.Count - 1];
                double ox = oldEnd.X - oldStart.X, oy = oldEnd.Y - oldStart.Y;
                double oldLenSq = ox * ox + oy * oy;
                double sx, sy;
                // Matches the translate-only branch of Retarget.
                if (oldLenSq <= 1e-8)
                {
                    sx = 1.0; sy = 0.0;
                }
                else
                {
                    double nx = newEnd.X - newStart.X, ny = newEnd.Y - newStart.Y;
                    sx = (nx * ox + ny * oy) / oldLenSq;
                    sy = (ny * ox - nx * oy) / oldLenSq;
                }
                // The offset is chosen so the old start maps exactly onto the new start.
                double tx = newStart.X - (sx * oldStart.X - sy * oldStart.Y);
                double ty = newStart.Y - (sy * oldStart.X + sx * oldStart.Y);
                ComposeMap(sx, sy, tx, ty);
            }

            /// <summary>Emit this run at uniform chord spacing (endpoints exact).</summary>
            public List<Point3d> Emit(double chord)
            {
                double pathLen, divisionsDouble;
                int divisions;
                if (Straight || Points.Count == 2)
                {
                    var outLine = new List<Point3d>();
                    // The line division helper gives a chain of segments; its first From and every
                    // To become the points.
                    var segs = AFnLine.DivideLineByMaxLength(new Line(Start, End), chord);
                    // An empty division falls back to the bare endpoints.
                    if (segs.Count == 0)
                    {
                        outLine.Add(Start);
                        outLine.Add(End);
                        return outLine;
                    }
                    outLine.Add(segs[0].From);
                    for (int i = 0; i < segs.Count; i++) outLine.Add(segs[i].To);
                    return outLine;
                }

                pathLen = PathLength(Points, false);
                // Worked: length 50 with chord 8 → ceil(6.25) = 7 divisions → 8 points, first and
                // last exactly on the run's ends.
                divisionsDouble = chord > PointEpsilon ? pathLen / chord : 1.0;
                divisions = (int)Math.Ceiling(divisionsDouble);
                if (divisions < 1) divisions = 1;
                if (divisions > MaxResampleCount) divisions = MaxResampleCount;
                return Resample(Points, false, divisions);
            }
        }

        private static PipelineState BuildRunPipeline(IList<Point3d> rawStroke, AStrokeOptions options, bool closed)
        {
            if (rawStroke == null || rawStroke.Count < 2) return null;
            // Missing options fall back to a default AStrokeOptions.
            if (options == null) options = new AStrokeOptions();

            double strength = Clamp(options.Strength, 0.0, 1.0);
            // A chord at or below epsilon is replaced by 8.
            double chord = options.ChordLength > PointEpsilon ? options.ChordLength : 8.0;
            double minSeg = options.MinSegment > 0.0 ? options.MinSegment : 0.0;

            double z0;
            // Sanitize drops non-finite and duplicate points, flattens to XY and keeps the first Z
            // as z0.
            List<Point3d> pts = Sanitize(rawStroke, closed, out z0);
            if (pts.Count < 2) return null;
            // A closed stroke needs at least a triangle.
            if (closed && pts.Count < 3) return null;

            double pathLen = PathLength(pts, closed);
            if (pathLen <= PointEpsilon) return null;

            // Sampling at a quarter chord; worked: chord 8 gives spacing 2, so a 100-long path
            // gets 50 divisions. The spacing never drops below BiarcMinLegLength, and the count
            // stays within [2, MaxResampleCount] (at least 3 when closed).
            double minChord = Math.Max(chord * 0.25, BiarcMinLegLength);
            int divisions = (int)Math.Ceiling(pathLen / minChord);
            if (divisions < 2) divisions = 2;
            if (closed && divisions < 3) divisions = 3;
            if (divisions > MaxResampleCount) divisions = MaxResampleCount;

            List<Point3d> samples = Resample(pts, closed, divisions);
            if (samples.Count < 2) return null;

            // Strength 0.5 gives 4 passes and strength 1 gives 8; Math.Round's default
            // even-rounding means 0.3125 gives 2.
            int smoothPasses = (int)Math.Round(strength * 8.0);
            SmoothCornerAware(samples, closed, smoothPasses);

            double bboxDiag = BBoxDiagonalXY(samples);
            // Both tolerance terms grow with strength, and the smaller one wins, as in the worked
            // example at the constants.
            double rdpTol = Math.Min(chord * Lerp(RdpChordFactorMin, RdpChordFactorMax, strength),
                bboxDiag * Lerp(RdpDiagFactorMin, RdpDiagFactorMax, strength));
            if (rdpTol < PointEpsilon) rdpTol = PointEpsilon;
            // A closed ring is simplified from its sharpest vertex, so the first simplified vertex
            // is that corner, and FindRunBoundaries always makes vertex 0 a boundary.
            List<Point3d> rdp = closed ? SimplifyClosedRing(samples, rdpTol) : SimplifyOpen(samples, rdpTol);
            if (rdp == null) return null;
            if (rdp.Count < 2) return null;
            if (closed && rdp.Count < 3) return null;

            // One angle serves both for cutting runs here and for judging run boundaries in
            // ResolveJunctions.
            double cornerDeg = Lerp(CornerDegMin, CornerDegMax, strength);
            List<int> bounds = FindRunBoundaries(rdp, closed, cornerDeg);
            List<Run> runs = BuildRuns(rdp, bounds, closed);
            if (runs.Count == 0) return null;

            // Runs whose interior vertices all lie within twice the RDP tolerance of their chord
            // collapse to two-point lines.
            double straightTol = rdpTol * StraightTolFactor;
            for (int i = 0; i < runs.Count; i++)
                runs[i].ClassifyAndCollapse(straightTol);

            // Snapping needs strength of at least 0.1 and at least one snap option; below that the
            // geometry stays as simplified.
            if (strength >= BeautifyMinStrength && (options.SnapAxis || options.SnapParallel))
            {
                double snapDeg = Lerp(SnapDegMin, SnapDegMax, strength);
                bool moved = SnapDirections(runs, options.SnapAxis, options.SnapParallel, snapDeg);
                // Snapping changes only directions, so the junctions must be rebuilt and every run
                // retargeted to keep the runs connected.
                if (moved) RebuildJunctions(runs, closed, rdpTol);
            }

            var state = new PipelineState();
            state.Runs = runs;
            state.Z0 = z0;
            state.RdpTol = rdpTol;
            state.Chord = chord;
            state.MinSeg = minSeg;
            state.Strength = strength;
            state.Samples = samples;
            state.Closed = closed;
            state.CornerDeg = cornerDeg;
            return state;
        }

        /// <summary>
        /// Closure, short-segment guards and Z reattach, given final XY vertices.
        /// </summary>
        private static Polyline FinishPolyline(List<Point3d> outPts, bool closed, double minSeg, double z0)
        {
            if (outPts.Count < 2) return null;

            if (closed)
            {
                // The last point is set to exactly the first, either by appending it or by
                // overwriting a near copy.
                if (outPts[outPts.Count - 1].DistanceTo(outPts[0]) > PointEpsilon)
                    outPts.Add(outPts[0]);
                else
                    outPts[outPts.Count - 1] = outPts[0];

                // Closure must not create a short closing segment.
                if (minSeg > 0.0 && outPts.Count >= 5)
                {
                    // If the closing segment is shorter than minSeg, the second-to-last vertex is
                    // removed so the closing segment reaches back to the previous vertex. This
                    // needs at least five points so a ring remains.
                    double last = outPts[outPts.Count - 2].DistanceTo(outPts[outPts.Count - 1]);
                    if (last < minSeg)
                    {
                        outPts.RemoveAt(outPts.Count - 2);
                        outPts[outPts.Count - 1] = outPts[0];
                    }
                }
            }
            // AbsorbShortSegments returns the list unchanged when minSeg is 0 or there are fewer
            // than three points.
            outPts = AbsorbShortSegments(outPts, minSeg, closed);
            if (outPts.Count < 2) return null;
            // A closed result needs three distinct corners plus the closing point.
            if (closed && outPts.Count < 4) return null;

            // Every output point gets the original first Z; the input's Z variation is not kept.
            for (int i = 0; i < outPts.Count; i++)
                outPts[i] = new Point3d(outPts[i].X, outPts[i].Y, z0);

            var result = new Polyline(outPts);
            // A zero-length result, such as all points collapsed together, is rejected.
            if (result.Length <= PointEpsilon) return null;
            return result;
        }

        // ------------------------------------------------------------------
        // Sanitize / resample / smooth

        private static List<Point3d> Sanitize(IList<Point3d> raw, bool closed, out double z0)
        {
            // z0 stays 0 when every point is non-finite; the caller then sees too few points.
            z0 = 0.0;
            var pts = new List<Point3d>(raw.Count);
            bool haveZ = false;
            for (int i = 0; i < raw.Count; i++)
            {
                Point3d p = raw[i];
                if (!IsFinite(p.X) || !IsFinite(p.Y) || !IsFinite(p.Z)) continue; // drop non-finite points

                if (!haveZ)
                {
                    z0 = p.Z;
                    haveZ = true;
                }

                var q = new Point3d(p.X, p.Y, 0.0);
                // Only consecutive duplicates are removed; a stroke that revisits an earlier spot
                // keeps both visits.
                if (pts.Count > 0 && pts[pts.Count - 1].DistanceTo(q) < PointEpsilon) continue; // dedup
                pts.Add(q);
            }

            // A closed stroke's repeated end point must not act as a real point.
            while (closed && pts.Count > 1 && pts[pts.Count - 1].DistanceTo(pts[0]) < PointEpsilon)
                pts.RemoveAt(pts.Count - 1);

            return pts;
        }

        /// <summary>
        /// Resamples by arc length into n equal divisions. An open path returns n + 1 points
        /// including both ends; a closed path returns n points that do not repeat the start.
        /// </summary>
        private static List<Point3d> Resample(List<Point3d> pts, bool closed, int n)
        {
            var poly = new List<Point3d>(pts);
            // For a closed path the start is appended so the closing segment is sampled too.
            if (closed) poly.Add(pts[0]);

            int last = poly.Count - 1;
            double[] cum = new double[poly.Count];
            cum[0] = 0.0;
            for (int i = 0; i < last; i++)
                cum[i + 1] = cum[i] + poly[i].DistanceTo(poly[i + 1]);
            double total = cum[last];

            var outPts = new List<Point3d>(n + 1);
            // A zero-length path gives its first and last points and ignores n.
            if (total <= PointEpsilon)
            {
                outPts.Add(poly[0]);
                outPts.Add(poly[poly.Count - 1]);
                return outPts;
            }

            int divisions = closed ? n : n + 1;
            int seg = 0;
            for (int k = 0; k < divisions; k++)
            {
                // Worked: total 10, n = 4, open → targets 0, 2.5, 5, 7.5 and 10. The last target
                // lands exactly on the final point through the target ≥ total branch.
                double target = total * k / n;
                if (target >= total)
                {
                    outPts.Add(poly[poly.Count - 1]);
                    continue;
                }
                while (seg < last - 1 && cum[seg + 1] < target) seg++;
                double segLen = cum[seg + 1] - cum[seg];
                double t = segLen > PointEpsilon ? (target - cum[seg]) / segLen : 0.0;
                outPts.Add(Lerp(poly[seg], poly[seg + 1], t));
            }
            return outPts;
        }

        private static void SmoothCornerAware(List<Point3d> pts, bool closed, int passes)
        {
            int n = pts.Count;
            if (passes <= 0 || n < 3) return;

            // Weights are computed once from the unsmoothed points and kept for every pass, so a
            // corner stays protected even as its neighbours move.
            double[] protect = new double[n];
            for (int i = 0; i < n; i++)
            {
                double turn = WindowedTurnDeg(pts, i, CornerWindow, closed);
                // Worked: a 45-degree turn gives ramp 0.5 and weight 0.25; at 25 degrees or less
                // the weight is 0.5; at 65 or more it is 0 and the point never moves.
                double ramp = Clamp((turn - CornerSoftDeg) / (CornerHardDeg - CornerSoftDeg), 0.0, 1.0);
                // Smoothing weight: 0.5 on gentle turns, fading to 0 at hard corners.
                protect[i] = 0.5 * (1.0 - ramp);
            }
            // Open endpoints are pinned so smoothing cannot shorten the stroke.
            if (!closed)
            {
                protect[0] = 0.0;
                protect[n - 1] = 0.0;
            }

            // Positions for a pass go into a separate buffer, so every point in a pass sees only
            // the previous pass's positions, whatever the loop order.
            var next = new Point3d[n];
            for (int pass = 0; pass < passes; pass++)
            {
                for (int i = 0; i < n; i++)
                {
                    if (protect[i] <= 0.0)
                    {
                        next[i] = pts[i];
                        continue;
                    }
                    int prev, nxt;
                    if (closed)
                    {
                        prev = ((i - 1) % n + n) % n;
                        nxt = (i + 1) % n;
                    }
                    else
                    {
                        prev = i - 1;
                        nxt = i + 1;
                    }
                    if (prev < 0 || nxt >= n)
                    {
                        next[i] = pts[i];
                        continue;
                    }
                    // Moves the point toward the midpoint of its neighbours by its weight; weight
                    // 0.5 covers half the gap in one pass.
                    double x = pts[i].X + protect[i] * (0.5 * (pts[prev].X + pts[nxt].X) - pts[i].X);
                    double y = pts[i].Y + protect[i] * (0.5 * (pts[prev].Y + pts[nxt].Y) - pts[i].Y);
                    next[i] = new Point3d(x, y, 0.0);
                }
                for (int i = 0; i < n; i++) pts[i] = next[i];
            }
        }

        /// <summary>
        /// Turn angle at pts[i] using ±window segments, in 0..180 degrees.
        /// </summary>
        private static double WindowedTurnDeg(List<Point3d> pts, int i, int window, bool closed)
        {
            int n = pts.Count;
            if (n < 3) return 0.0;
            if (window < 1) window = 1;

            int iBack, iForward;
            if (closed)
            {
                // On a closed ring the window wraps across the seam.
                iBack = ((i - window) % n + n) % n;
                iForward = (i + window) % n;
            }
            else
            {
                // On an open path the window is clamped at the ends; a point with nothing on one
                // side has turn 0.
                iBack = i - window;
                if (iBack < 0) iBack = 0;
                iForward = i + window;
                if (iForward > n - 1) iForward = n - 1;
                // At an endpoint there is no turn.
                if (iBack == i || iForward == i) return 0.0;
            }

            Vector3d a = pts[i] - pts[iBack];
            Vector3d b = pts[iForward] - pts[i];
            // Measured from the window points, so the value covers a short stretch and not one
            // noisy sample.
            return AngleBetweenDeg(a, b);
        }

        // ------------------------------------------------------------------
        // Douglas-Peucker

        private static List<Point3d> SimplifyOpen(List<Point3d> pts, double tol)
        {
            int n = pts.Count;
            // Fewer than three points cannot be simplified, and a copy is returned.
            if (n < 3) return new List<Point3d>(pts);

            bool[] keep = new bool[n];
            keep[0] = true;
            keep[n - 1] = true;
            // An explicit stack of (lo, hi) index pairs replaces recursion; each pair is pushed as
            // lo then hi and popped as hi then lo.
            var stack = new Stack<int>();
            stack.Push(0);
            stack.Push(n - 1);

            while (stack.Count >= 2)
            {
                int hi = stack.Pop();
                int lo = stack.Pop();
                // Adjacent indices have no interior point to test.
                if (hi <= lo + 1) continue;

                double maxDev = -1.0;
                int idx = -1;
                for (int i = lo + 1; i < hi; i++)
                {
                    double dev = DistanceToSegmentXY(pts[i], pts[lo], pts[hi]);
                    if (dev > maxDev)
                    {
                        maxDev = dev;
                        idx = i;
                    }
                }
                // Keeps the farthest interior point only if it lies beyond tol, then processes
                // both halves. Endpoints are always kept, so the result has at least two points.
                if (idx > lo && maxDev > tol)
                {
                    keep[idx] = true;
                    stack.Push(lo);
                    stack.Push(idx);
                    stack.Push(idx);
                    stack.Push(hi);
                }
            }

            var outPts = new List<Point3d>();
            for (int i = 0; i < n; i++) if (keep[i]) outPts.Add(pts[i]);
            return outPts;
        }

        private static List<Point3d> SimplifyClosedRing(List<Point3d> ring, double tol)
        {
            int n = ring.Count;
            if (n < 3) return new List<Point3d>(ring);

            // split at the sharpest vertex so the rotation start cannot bridge a corner
            int startIdx = 0;
            double best = -1.0;
            for (int i = 0; i < n; i++)
            {
                double s = WindowedTurnDeg(ring, i, CornerWindow, true);
                if (s > best) { best = s; startIdx = i; }
            }

            var poly = new List<Point3d>(n + 1);
            for (int i = 0; i < n; i++) poly.Add(ring[(startIdx + i) % n]);
            // The start vertex is repeated so the closing edge is simplified like any other edge.
            poly.Add(ring[startIdx]);

            var simp = SimplifyOpen(poly, tol);
            // The repeat is removed again, so the result has distinct vertices starting at the
            // sharpest one.
            if (simp.Count > 1) simp.RemoveAt(simp.Count - 1); // drop duplicated endpoint
            return simp;
        }

        // ------------------------------------------------------------------
        // Run boundaries + direction snap

        private static List<int> FindRunBoundaries(List<Point3d> verts, bool closed, double cornerDeg)
        {
            int vn = verts.Count;
            var bds = new List<int>();
            if (closed)
            {
                // Vertex 0 of a closed ring is always a boundary, so at least one run exists.
                // Further boundaries are vertices turning at least cornerDeg.
                bds.Add(0);
                for (int i = 1; i < vn; i++)
                {
                    var a = verts[i] - verts[(i - 1 + vn) % vn];
                    var b = verts[(i + 1) % vn] - verts[i];
                    if (AngleBetweenDeg(a, b) >= cornerDeg) bds.Add(i);
                }
            }
            else
            {
                // An open path always starts and ends a run at its endpoints. Interior vertices
                // turning at least cornerDeg add more.
                bds.Add(0);
                for (int i = 1; i < vn - 1; i++)
                {
                    var a = verts[i] - verts[i - 1];
                    var b = verts[i + 1] - verts[i];
                    if (AngleBetweenDeg(a, b) >= cornerDeg) bds.Add(i);
                }
                bds.Add(vn - 1);
            }
            return bds;
        }

        private static List<Run> BuildRuns(List<Point3d> verts, List<int> boundaries, bool closed)
        {
            var runs = new List<Run>();
            int vn = verts.Count;
            if (closed)
            {
                // Each closed run walks from its boundary to the next one and wraps past the end.
                // With a single boundary it goes all the way around and back to vertex 0, so that
                // run ends on its own start.
                for (int b = 0; b < boundaries.Count; b++)
                {
                    int from = boundaries[b];
                    int to = boundaries[(b + 1) % boundaries.Count];
                    var pts = new List<Point3d>();
                    int idx = from;
                    pts.Add(verts[idx]);
                    do
                    {
                        idx = (idx + 1) % vn;
                        pts.Add(verts[idx]);
                    } while (idx != to);
                    if (pts.Count >= 2) runs.Add(new Run(pts));
                }
            }
            else
            {
                // Consecutive open runs share the boundary vertex, one as end and the next as
                // start.
                for (int b = 0; b + 1 < boundaries.Count; b++)
                {
                    int from = boundaries[b];
                    int to = boundaries[b + 1];
                    var pts = new List<Point3d>();
                    for (int i = from; i <= to; i++) pts.Add(verts[i]);
                    if (pts.Count >= 2) runs.Add(new Run(pts));
                }
            }
            return runs;
        }

        /// <summary>
        /// Greedy pass over STRAIGHT runs only: snap to the world axes and/or to
        /// directions (or their perpendiculars) of earlier straight runs.
        /// </summary>
        private static bool SnapDirections(List<Run> runs, bool snapAxis, bool snapParallel, double snapDeg)
        {
            bool changed = false;
            // Directions of earlier straight runs, snapped or not. Runs are handled in stroke
            // order, so a run can snap only to runs before it.
            var dirs = new List<Vector3d>();
            for (int r = 0; r < runs.Count; r++)
            {
                Run run = runs[r];
                if (!run.Straight) continue;

                Vector3d d = run.Dir;
                if (!IsFinite(d.X) || !IsFinite(d.Y)) continue;
                if (Math.Abs(d.X) + Math.Abs(d.Y) <= PointEpsilon) continue;

                // Only candidates strictly under snapDeg win, and the closest one wins. Worked:
                // with snapDeg 12, a run 8 degrees off +X snaps to +X unless an earlier direction
                // is closer.
                double bestDev = snapDeg;
                Vector3d bestDir = d;
                bool moved = false;

                if (snapAxis)
                {
                    ConsiderCandidate(d, new Vector3d(1.0, 0.0, 0.0), ref bestDev, ref bestDir, ref moved);
                    ConsiderCandidate(d, new Vector3d(0.0, 1.0, 0.0), ref bestDev, ref bestDir, ref moved);
                }
                if (snapParallel)
                {
                    for (int i = 0; i < dirs.Count; i++)
                    {
                        Vector3d e = dirs[i];
                        ConsiderCandidate(d, e, ref bestDev, ref bestDir, ref moved);
                        Vector3d perp = new Vector3d(-e.Y, e.X, 0.0);
                        ConsiderCandidate(d, perp, ref bestDev, ref bestDir, ref moved);
                    }
                }

                if (moved)
                {
                    // Keep chosen candidate pointed the same way the run already travels.
                    if (bestDir.X * d.X + bestDir.Y * d.Y < 0.0) bestDir = -bestDir;
                    run.Dir = bestDir;
                    run.Snapped = true;
                    changed = true;
                }

                // Each straight run's final direction becomes a candidate for later runs unless it
                // is within 0.5 degrees of one already stored.
                AddDistinctDirection(dirs, run.Dir);
            }
            return changed;
        }

        private static void ConsiderCandidate(Vector3d dir, Vector3d cand, ref double bestDev, ref Vector3d bestDir, ref bool changed)
        {
            Vector3d unit;
            if (!TryUnitizeXY(cand, out unit)) return;
            // Uses the 0..90 line angle, so a candidate and its opposite count the same.
            double dev = LineAngleDeg(dir, unit);
            if (dev < bestDev)
            {
                bestDev = dev;
                bestDir = unit;
                changed = true;
            }
        }

        private static void AddDistinctDirection(List<Vector3d> dirs, Vector3d d)
        {
            if (!IsFinite(d.X) || !IsFinite(d.Y)) return;
            if (Math.Abs(d.X) + Math.Abs(d.Y) <= PointEpsilon) return;
            for (int i = 0; i < dirs.Count; i++)
            {
                // Directions within 0.5 degrees as lines, for example 0 and 179.8 degrees, count
                // as one.
                if (LineAngleDeg(dirs[i], d) < TangentAgreeDeg) return;
            }
            dirs.Add(d);
        }

        /// <summary>
        /// Reconcile run endpoints after direction snapping so corners stay connected.
        /// </summary>
        private static void RebuildJunctions(List<Run> runs, bool closed, double rdpTol)
        {
            // Computes one junction point per run boundary, then retargets every run onto its pair
            // of junctions so adjacent runs share endpoints again.
            int n = runs.Count;
            int jn = closed ? n : n + 1;
            Point3d[] junction = new Point3d[jn];
            for (int j = 0; j < jn; j++)
            {
                Run prev = null, next = null;
                Point3d anchor;
                if (closed)
                {
                    prev = runs[(j - 1 + n) % n];
                    next = runs[j];
                    anchor = next.Start;
                }
                else
                {
                    if (j > 0) prev = runs[j - 1];
                    if (j < n) next = runs[j];
                    // An open stroke's first and last junctions have only one run; their anchor is
                    // that run's outer endpoint.
                    anchor = next != null ? next.Start : prev.End;
                }

                bool pStraight = prev != null && prev.Straight;
                bool nStraight = next != null && next.Straight;
                if (pStraight && nStraight)
                {
                    Point3d ip;
                    // Worked: rdpTol 1 with run lengths 10 and 40 → max(2, 5) = 5. An intersection
                    // farther than that from the old corner is not trusted.
                    double joinTol = Math.Max(rdpTol * 2.0, 0.5 * Math.Min(prev.Length, next.Length));
                    // Two straight runs meet where their snapped support lines cross, so a snapped
                    // corner becomes exact.
                    if (IntersectLinesXY(prev.Anchor, prev.Dir, next.Anchor, next.Dir, out ip)
                        && ip.DistanceTo(anchor) <= joinTol)
                        junction[j] = ip;
                    else
                    {
                        // Parallel lines, or a far-off crossing, use the midpoint of the corner's
                        // projections onto both lines.
                        Point3d pa = ProjectOnLineXY(prev.Anchor, prev.Dir, anchor);
                        Point3d na = ProjectOnLineXY(next.Anchor, next.Dir, anchor);
                        junction[j] = new Point3d(0.5 * (pa.X + na.X), 0.5 * (pa.Y + na.Y), 0.0);
                    }
                }
                else if (pStraight) junction[j] = ProjectOnLineXY(prev.Anchor, prev.Dir, anchor);
                else if (nStraight) junction[j] = ProjectOnLineXY(next.Anchor, next.Dir, anchor);
                else junction[j] = anchor;
            }

            for (int r = 0; r < n; r++)
            {
                Point3d start = junction[r];
                Point3d end = junction[closed ? (r + 1) % n : r + 1];
                // Retarget moves each curved run by a similarity transform and records it, so the
                // G1 path can still relate it to the original samples.
                runs[r].Retarget(start, end);
            }
        }

        /// <summary>
        /// Drop interior points closer than minSeg to the last kept point; a short final
        /// segment instead replaces the previous kept point (keeping enough points).
        /// Closed rings end exactly on their first point.
        /// </summary>
        private static List<Point3d> AbsorbShortSegments(List<Point3d> pts, double minSeg, bool closed)
        {
            // Absorption is skipped when minSeg is 0 or there are fewer than three points.
            if (minSeg <= 0.0 || pts.Count < 3) return pts;

            var outPts = new List<Point3d>(pts.Count);
            outPts.Add(pts[0]);
            int required = closed ? 3 : 2;
            for (int i = 1; i < pts.Count; i++)
            {
                bool isEnd = (i == pts.Count - 1);
                // An interior point too close to the last kept point is dropped.
                if (outPts[outPts.Count - 1].DistanceTo(pts[i]) < minSeg)
                {
                    if (!isEnd)
                    {
                        continue;
                    }
                    // A short final segment removes the previous kept point, as long as more than
                    // the minimum count (3 closed, 2 open) is kept. Worked with minSeg 2 on 0, 3,
                    // 6, 6.5 along a line: 6 is removed, giving 0, 3, 6.5.
                    if (outPts.Count > required) outPts.RemoveAt(outPts.Count - 1);
                }
                outPts.Add(pts[i]);
            }

            // A closed ring ends exactly on its first point again.
            if (closed && outPts.Count >= 3) outPts[outPts.Count - 1] = outPts[0];
            return outPts;
        }

        // ------------------------------------------------------------------
        // Curve fitting (open run -> pieces -> one segment each)

        /// <summary>
        /// Decompose an open run into line/arc pieces, or interpolate it whole.
        /// </summary>
        private static void AppendOpenRunFits(List<Curve> segments,
            List<Point3d> pts, double straightTol, double arcTol, double chord)
        {
            List<FitPiece> allPieces = DecomposeOpenRun(pts, straightTol, arcTol);
            // A single unfitted piece means decomposition failed, so the whole run becomes one
            // interpolant over the budgeted points, or the raw polyline if interpolation fails.
            if (allPieces.Count == 1 && allPieces[0].Fit == null)
            {
                Curve whole = Curve.CreateInterpolatedCurve(
                    BudgetFitPoints(pts, chord, false), 3, CurveKnotStyle.Chord);
                if (whole != null) segments.Add(whole);
                else segments.Add(new PolylineCurve(pts));
            }
            else for (int i = 0; i < allPieces.Count; i++) segments.Add(allPieces[i].Fit);
        }

        /// <summary>
        /// Recursively split an open run into line/arc pieces. If that yields more than
        /// MaxRunPieces pieces or any piece without a line/arc fit, the whole run is
        /// returned as a single unfitted piece.
        /// </summary>
        private static List<FitPiece> DecomposeOpenRun(List<Point3d> pts, double straightTol, double arcTol)
        {
            var pieces = new List<FitPiece>();
            FitOpenRecursive(pieces, pts, straightTol, arcTol, 0);

            // The decomposition is accepted only with 1..MaxRunPieces pieces that are all lines or
            // arcs.
            bool ok = pieces.Count > 0 && pieces.Count <= MaxRunPieces;
            if (ok)
            {
                for (int i = 0; i < pieces.Count; i++)
                {
                    Curve c = pieces[i].Fit;
                    // A null fit, from step 4 of FitOpenRecursive, rejects the whole
                    // decomposition, so a run never mixes fitted and unfitted pieces.
                    if (c == null || (!(c is LineCurve) && !(c is ArcCurve)))
                    {
                        ok = false;
                        break;
                    }
                }
            }
            if (ok) return pieces;

            var whole = new FitPiece();
            whole.Pts = pts;
            whole.Fit = null;
            var degen = new List<FitPiece>();
            degen.Add(whole);
            return degen;
        }

        private static void AddPiece(List<FitPiece> pieces, List<Point3d> pts, Curve fit)
        {
            var p = new FitPiece();
            p.Pts = pts;
            p.Fit = fit;
            pieces.Add(p);
        }

        private static void FitOpenRecursive(List<FitPiece> pieces, List<Point3d> pts,
            double straightTol, double arcTol, int depth)
        {
            // Tries, in order, a chord line, a three-point arc, and a split into two sub-runs.
            // Splits happen only at depth 0 and 1, so there are at most two levels of splitting.
            int n = pts.Count;
            if (n < 2) return;

            if (n == 2)
            {
                AddPiece(pieces, pts, new LineCurve(pts[0], pts[1]));
                return;
            }

            // 1) line (chord between the endpoints)
            if (LineDeviation(pts) <= straightTol)
            {
                AddPiece(pieces, pts, new LineCurve(pts[0], pts[n - 1]));
                return;
            }

            // 2) arc, gated against self-contradiction
            Arc arc;
            // ArcDeviation returns double.MaxValue for paths it rejects, so those always fail this
            // test.
            double arcDev = ArcDeviation(pts, out arc);
            if (arcDev <= arcTol)
            {
                AddPiece(pieces, pts, new ArcCurve(arc));
                return;
            }

            // 3) split where the worse of the two subpieces deviates least, fit both
            if (depth < 2 && n >= 4)
            {
                int bestSplit = -1;
                double bestScore = double.MaxValue;
                // Every interior vertex is tried as the shared split point, and the split whose
                // worse side fits best is kept.
                for (int s = 1; s <= n - 2; s++)
                {
                    double ds = PieceDeviation(pts.GetRange(0, s + 1), straightTol, arcTol);
                    double de = PieceDeviation(pts.GetRange(s, n - s), straightTol, arcTol);
                    // Score by the WORST subpiece, not the sum.
                    double score = Math.Max(ds, de);
                    if (score < bestScore)
                    {
                        bestScore = score;
                        bestSplit = s;
                    }
                }
                if (bestSplit > 0)
                {
                    List<Point3d> left, right;
                    // RefineSplit may move the split point onto a neighbouring segment, which can
                    // beat splitting exactly at a vertex.
                    RefineSplit(pts, bestSplit, straightTol, arcTol, out left, out right);
                    FitOpenRecursive(pieces, left, straightTol, arcTol, depth + 1);
                    FitOpenRecursive(pieces, right, straightTol, arcTol, depth + 1);
                    return;
                }
            }

            // 4) no line/arc fit
            AddPiece(pieces, pts, null);
        }

        /// <summary>
        /// Deviation a candidate piece would end up with: the line deviation when within
        /// straightTol, else the arc deviation plus a quarter of arcTol as penalty.
        /// </summary>
        private static double PieceDeviation(List<Point3d> pts, double straightTol, double arcTol)
        {
            // Two points are a perfect line.
            if (pts.Count == 2) return 0.0;
            double devLine = LineDeviation(pts);
            if (devLine <= straightTol) return devLine;
            Arc arc;
            double devArc = ArcDeviation(pts, out arc);
            // An arc rejected as MaxValue makes this return the line deviation, since it is the
            // smaller value.
            if (devArc >= double.MaxValue) return Math.Min(devLine, devArc);
            // The penalty favours lines over arcs with similar deviation; worked: arcTol 4 adds 1.
            return devArc + arcTol * 0.25;
        }

        /// <summary>
        /// Refine split index s by trying split points on the segments either side of it
        /// (in eighths), keeping the split whose worse piece deviates least.
        /// </summary>
        private static void RefineSplit(List<Point3d> pts, int s, double straightTol, double arcTol,
            out List<Point3d> left, out List<Point3d> right)
        {
            int n = pts.Count;
            left = pts.GetRange(0, s + 1);
            right = pts.GetRange(s, n - s);
            // Splitting exactly at vertex s is the starting score that any trial must beat.
            double bestQ = Math.Max(PieceDeviation(left, straightTol, arcTol),
                PieceDeviation(right, straightTol, arcTol));

            for (int mark = 0; mark < 2; mark++)
            {
                // Pass 0 tries the segment before vertex s and pass 1 the one after; a segment off
                // the ends is skipped.
                int i0 = mark == 0 ? s - 1 : s;
                int i1 = i0 + 1;
                if (i0 < 0 || i1 > n - 1) continue;
                const int kappa = 8;
                for (int k = 1; k < kappa; k++)
                {
                    // Trial points sit at 1/8 … 7/8 of the segment, and each becomes the shared
                    // endpoint of both sides.
                    double t = (double)k / kappa;
                    Point3d piv = Lerp(pts[i0], pts[i1], t);

                    // The left side ends at the trial point and the right side starts at it, so
                    // the vertex on the far side of the segment belongs to only one side.
                    var l = new List<Point3d>(pts.GetRange(0, i0 + 1));
                    l.Add(piv);
                    var r = new List<Point3d>();
                    r.Add(piv);
                    r.AddRange(pts.GetRange(i1, n - i1));

                    if (l.Count < 2 || r.Count < 2) continue;
                    double q = Math.Max(PieceDeviation(l, straightTol, arcTol),
                        PieceDeviation(r, straightTol, arcTol));
                    if (q < bestQ)
                    {
                        bestQ = q;
                        left = l;
                        right = r;
                    }
                }
            }
        }

        private static double LineDeviation(List<Point3d> pts)
        {
            Point3d a = pts[0];
            Point3d b = pts[pts.Count - 1];
            // Coincident ends give no chord, so the piece can never be accepted as a line.
            if (a.DistanceTo(b) <= PointEpsilon) return double.MaxValue;
            double maxDev = 0.0;
            for (int i = 1; i < pts.Count - 1; i++)
            {
                double dev = DistanceToSegmentXY(pts[i], a, b);
                if (dev > maxDev) maxDev = dev;
            }
            return maxDev;
        }

        /// <summary>
        /// Closed run: least-squares circle when within tolerance, else a periodic
        /// cubic interpolant, else a closed polyline.
        /// </summary>
        private static Curve FitClosedRun(List<Point3d> ptsWithRepeat, double arcTol, double chord)
        {
            var ring = new List<Point3d>(ptsWithRepeat);
            // Trailing copies of the start are removed, because a closed single run ends on its
            // own first point.
            while (ring.Count > 1 && ring[ring.Count - 1].DistanceTo(ring[0]) < PointEpsilon)
                ring.RemoveAt(ring.Count - 1);
            if (ring.Count < 3) return null;

            // A least-squares circle is used when every point lies within arcTol of it radially.
            Curve circle = TryFitCircle(ring, arcTol);
            if (circle != null) return circle;

            // The periodic interpolation gets at least eight budget points.
            Curve interp = Curve.CreateInterpolatedCurve(
                BudgetFitPoints(ring, chord, true), 3, CurveKnotStyle.ChordPeriodic);
            if (interp != null) return interp;

            // The polyline fallback appends the start so the curve is closed.
            var closedPts = new List<Point3d>(ring);
            closedPts.Add(ring[0]);
            return new PolylineCurve(closedPts);
        }

        /// <summary>
        /// Max radial deviation of pts from the arc through the first, arc-length-middle
        /// and last points. Paths that clearly turn both ways, and arcs that are too
        /// large or too shallow, are rejected (double.MaxValue).
        /// </summary>
        private static double ArcDeviation(List<Point3d> pts, out Arc arc)
        {
            arc = Arc.Unset;
            int n = pts.Count;
            if (n < 3) return double.MaxValue;

            // SELF-CONTRADICTION GUARD: sum signed turn; if the path clearly turns
            // BOTH ways, reject as arc.
            double signedSum = 0.0;
            double absSum = 0.0;
            for (int i = 1; i < n - 1; i++)
            {
                Vector3d a = pts[i] - pts[i - 1];
                Vector3d b = pts[i + 1] - pts[i];
                double t = AngleBetweenDeg(a, b);
                if (t < TurnSignificantDeg) continue;
                double cross = a.X * b.Y - a.Y * b.X;
                signedSum += cross >= 0.0 ? t : -t;
                absSum += t;
            }
            // Worked: turns of +10, +10 and -10 give a net of 10 against a total of 30; 10 < 15,
            // so the path is rejected as S-shaped.
            if (absSum > TurnSignificantDeg
                && Math.Abs(signedSum) < absSum * ArcTurnDominanceRatio)
                return double.MaxValue;

            double half = 0.5 * PathLength(pts, false);
            double acc = 0.0;
            int mid = -1;
            double midDiff = double.MaxValue;
            // The middle point is the interior vertex whose running length is closest to half the
            // path length, which spreads the three defining points evenly by distance.
            for (int i = 1; i < n - 1; i++)
            {
                acc += pts[i - 1].DistanceTo(pts[i]);
                double diff = Math.Abs(acc - half);
                if (diff < midDiff) { midDiff = diff; mid = i; }
            }
            if (mid < 1) return double.MaxValue;

            var a2 = new Arc(pts[0], pts[mid], pts[n - 1]);
            if (!a2.IsValid) return double.MaxValue;
            if (a2.Radius > ArcMaxRadius) return double.MaxValue;
            // Sweeps under two degrees are rejected, so nearly straight paths go to lines.
            if (a2.Angle < ArcMinSweepRad) return double.MaxValue; // sub-2-degree sweep: line wins
            Point3d center = a2.Center;
            double r = a2.Radius;
            double dev = 0.0;
            // Deviation is the largest radial distance from the circle over all points; it is zero
            // at the three defining points.
            for (int i = 0; i < n; i++)
            {
                double dx = pts[i].X - center.X, dy = pts[i].Y - center.Y;
                double e = Math.Abs(Math.Sqrt(dx * dx + dy * dy) - r);
                if (e > dev) dev = e;
            }
            arc = a2;
            return dev;
        }

        private static Curve TryFitCircle(List<Point3d> ring, double tol)
        {
            int n = ring.Count;
            // At least four points, so the circle fit has more data than unknowns.
            if (n < 4) return null;

            double sx = 0.0, sy = 0.0, sxx = 0.0, syy = 0.0, sxy = 0.0;
            double sxz = 0.0, syz = 0.0, sz = 0.0;
            // Fits x² + y² + D·x + E·y + F = 0 by least squares. These sums are the entries of its
            // 3×3 normal equations.
            for (int i = 0; i < n; i++)
            {
                double x = ring[i].X, y = ring[i].Y;
                double z = x * x + y * y;
                sx += x; sy += y; sz += z;
                sxx += x * x; syy += y * y; sxy += x * y;
                sxz += x * z; syz += y * z;
            }
            double[] sol = Solve3x3(sxx, sxy, sx, sxy, syy, sy, sx, sy, n, -sxz, -syz, -sz);
            if (sol == null) return null;

            // The center is (-D/2, -E/2) and r² = cx² + cy² - F. A near-zero or negative r² means
            // the points do not describe a circle.
            double ax = -0.5 * sol[0], ay = -0.5 * sol[1];
            double c = ax * ax + ay * ay - sol[2];
            if (c <= PointEpsilon) return null;
            double radius = Math.Sqrt(c);
            if (radius > ArcMaxRadius) return null;

            // The circle is accepted only if every ring point lies within tol of it radially; a
            // single outlier rejects it.
            for (int i = 0; i < n; i++)
            {
                double dx = ring[i].X - ax, dy = ring[i].Y - ay;
                double e = Math.Abs(Math.Sqrt(dx * dx + dy * dy) - radius);
                if (e > tol) return null;
            }

            // The circle is built at Z = 0 in the world XY plane; BuildResult lifts it to z0
            // later.
            var circle = new Circle(new Plane(new Point3d(ax, ay, 0.0), Vector3d.ZAxis), radius);
            return new ArcCurve(circle);
        }

        private static double[] Solve3x3(
            double a11, double a12, double a13, double a21, double a22, double a23,
            double a31, double a32, double a33, double b1, double b2, double b3)
        {
            // Solves the system by Cramer's rule: each unknown is the determinant with one column
            // replaced by the right-hand side, divided by the main determinant.
            double det = a11 * (a22 * a33 - a23 * a32)
                       - a12 * (a21 * a33 - a23 * a31)
                       + a13 * (a21 * a32 - a22 * a31);
            // A near-singular matrix, for example collinear points, returns null and the circle
            // fit is abandoned.
            if (Math.Abs(det) < 1e-12) return null;
            double detX = b1 * (a22 * a33 - a23 * a32)
                        - a12 * (b2 * a33 - a23 * b3)
                        + a13 * (b2 * a32 - a22 * b3);
            double detY = a11 * (b2 * a33 - a23 * b3)
                        - b1 * (a21 * a33 - a23 * a31)
                        + a13 * (a21 * b3 - b2 * a31);
            double detZ = a11 * (a22 * b3 - b2 * a32)
                        - a12 * (a21 * b3 - b2 * a31)
                        + b1 * (a21 * a32 - a22 * a31);
            return new[] { detX / det, detY / det, detZ / det };
        }

        // ------------------------------------------------------------------
        // Re-interpolation to uniform chord

        private static List<Point3d> SampleCurveAtChord(Curve seg, double chord)
        {
            // Lines are divided by the same helper as Run.Emit, so straight runs sample the same
            // way in both outputs.
            var pts = new List<Point3d>();
            var line = seg as LineCurve;
            if (line != null)
            {
                var segs = AFnLine.DivideLineByMaxLength(line.Line, chord);
                if (segs.Count == 0)
                {
                    pts.Add(line.Line.From);
                    pts.Add(line.Line.To);
                    return pts;
                }
                pts.Add(segs[0].From);
                for (int i = 0; i < segs.Count; i++) pts.Add(segs[i].To);
                return pts;
            }

            double segLen = seg.GetLength();
            // Worked: a 30-long arc with chord 8 gets ceil(3.75) = 4 divisions, 5 points with both
            // ends included.
            int divisions = chord > PointEpsilon ? (int)Math.Ceiling(segLen / chord) : 1;
            if (divisions < 1) divisions = 1;
            if (divisions > MaxResampleCount) divisions = MaxResampleCount;

            bool segClosed = seg.IsClosed;
            // Closed curves get at least eight divisions so a full circle samples as more than a
            // few chords.
            if (segClosed && divisions < 8) divisions = 8;

            double[] t = seg.DivideByCount(divisions, true);
            // If division fails, only the endpoints are used.
            if (t == null || t.Length == 0)
            {
                pts.Add(seg.PointAtStart);
                pts.Add(seg.PointAtEnd);
                return pts;
            }
            for (int i = 0; i < t.Length; i++) pts.Add(seg.PointAt(t[i]));

            // A closed curve whose last sample is not its start gets the start appended.
            if (segClosed && pts.Count > 1 && pts[pts.Count - 1].DistanceTo(pts[0]) > PointEpsilon)
                pts.Add(pts[0]);

            return pts;
        }

        // ------------------------------------------------------------------
        // Shared geometry helpers

        private static bool IsFinite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }

        private static double Clamp(double v, double lo, double hi)
        {
            if (v < lo) return lo;
            if (v > hi) return hi;
            return v;
        }

        private static double Lerp(double a, double b, double t) { return a + (b - a) * t; }

        /// <summary>XY-only unit: both doubles finite and sqrt(x*x+y*y) &gt; epsilon.</summary>
        private static bool TryUnitizeXY(Vector3d v, out Vector3d unit)
        {
            // Defaults to +X so callers that ignore failure still get a unit vector. Z is dropped,
            // and the result is a unit vector in XY only.
            unit = new Vector3d(1.0, 0.0, 0.0);
            if (!IsFinite(v.X) || !IsFinite(v.Y)) return false;
            double len = Math.Sqrt(v.X * v.X + v.Y * v.Y);
            // Vectors at or under PointEpsilon count as no direction.
            if (len <= PointEpsilon) return false;
            unit = new Vector3d(v.X / len, v.Y / len, 0.0);
            return true;
        }

        private static Point3d Lerp(Point3d a, Point3d b, double t)
        {
            // Returns a point with Z = 0, like every point produced in this class.
            return new Point3d(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, 0.0);
        }

        /// <summary>Path length, optionally including closure segment (pts are the UN-repeated ring).</summary>
        private static double PathLength(List<Point3d> pts, bool closed)
        {
            double len = 0.0;
            for (int i = 0; i + 1 < pts.Count; i++) len += pts[i].DistanceTo(pts[i + 1]);
            // The closing segment is added only for closed lists, which must not already repeat
            // their start.
            if (closed && pts.Count > 1) len += pts[pts.Count - 1].DistanceTo(pts[0]);
            return len;
        }

        private static double BBoxDiagonalXY(List<Point3d> pts)
        {
            // Worked: points spanning 30 in X and 40 in Y give a diagonal of 50. An empty or null
            // list gives 0.
            if (pts == null || pts.Count == 0) return 0.0;
            double minX = pts[0].X, maxX = pts[0].X, minY = pts[0].Y, maxY = pts[0].Y;
            for (int i = 1; i < pts.Count; i++)
            {
                if (pts[i].X < minX) minX = pts[i].X;
                if (pts[i].X > maxX) maxX = pts[i].X;
                if (pts[i].Y < minY) minY = pts[i].Y;
                if (pts[i].Y > maxY) maxY = pts[i].Y;
            }
            double dx = maxX - minX, dy = maxY - minY;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private static double DistanceToSegmentXY(Point3d p, Point3d a, Point3d b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double lenSq = dx * dx + dy * dy;
            // A near-zero segment measures the distance to its start point.
            if (lenSq <= 1e-8)
                return Math.Sqrt((p.X - a.X) * (p.X - a.X) + (p.Y - a.Y) * (p.Y - a.Y));
            double t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lenSq;
            // Clamping t to [0,1] measures to the segment rather than to the infinite line.
            if (t < 0.0) t = 0.0; else if (t > 1.0) t = 1.0;
            double px = a.X + t * dx, py = a.Y + t * dy;
            return Math.Sqrt((p.X - px) * (p.X - px) + (p.Y - py) * (p.Y - py));
        }

        private static double AngleBetweenDeg(Vector3d a, Vector3d b)
        {
            double la = Math.Sqrt(a.X * a.X + a.Y * a.Y);
            double lb = Math.Sqrt(b.X * b.X + b.Y * b.Y);
            // A zero-length vector gives angle 0, so degenerate steps never count as a turn.
            if (la <= PointEpsilon || lb <= PointEpsilon) return 0.0;
            double c = (a.X * b.X + a.Y * b.Y) / (la * lb);
            // Clamping the cosine keeps Acos from returning NaN when rounding pushes the value
            // slightly past ±1.
            if (c > 1.0) c = 1.0; else if (c < -1.0) c = -1.0;
            return Math.Acos(c) * 180.0 / Math.PI;
        }

        /// <summary>Signed angle from `from` to `to` (CCW positive), XY plane.</summary>
        private static double SignedAngleXY(Vector3d from, Vector3d to)
        {
            double cross = from.X * to.Y - from.Y * to.X;
            double dot = from.X * to.X + from.Y * to.Y;
            // Zero vectors give 0; otherwise Atan2 returns a value in (-π, π].
            if (Math.Abs(cross) <= 1e-8 && Math.Abs(dot) <= 1e-8) return 0.0;
            return Math.Atan2(cross, dot);
        }

        /// <summary>Rotate a vector about the Z axis by rad radians (CCW positive).</summary>
        private static Vector3d RotateXY(Vector3d v, double rad)
        {
            // A zero rotation returns the input, including its Z; other rotations drop Z.
            if (rad == 0.0) return v;
            double c = Math.Cos(rad), s = Math.Sin(rad);
            return new Vector3d(v.X * c - v.Y * s, v.X * s + v.Y * c, 0.0);
        }

        /// <summary>
        /// Angle between two axis-line directions in 0..90 degrees (no travel flip),
        /// so parallel lines match regardless of orientation.
        /// </summary>
        private static double LineAngleDeg(Vector3d a, Vector3d b)
        {
            double dev = AngleBetweenDeg(a, b);
            // Worked: 170 degrees between directions reads as 10, so opposite travel directions
            // still count as parallel lines.
            return dev > 90.0 ? 180.0 - dev : dev;
        }

        /// <summary>Foot of the perpendicular from p onto the infinite line (origin, dir).</summary>
        private static Point3d ProjectOnLineXY(Point3d origin, Vector3d dir, Point3d p)
        {
            double lenSq = dir.X * dir.X + dir.Y * dir.Y;
            if (lenSq <= 1e-8) return new Point3d(p.X, p.Y, 0.0);
            // The direction need not be unit length; dividing by its squared length gives the foot
            // of the perpendicular anyway.
            double t = ((p.X - origin.X) * dir.X + (p.Y - origin.Y) * dir.Y) / lenSq;
            return new Point3d(origin.X + t * dir.X, origin.Y + t * dir.Y, 0.0);
        }

        /// <summary>
        /// Infinite-line intersection in XY. False when lines are parallel/collinear
        /// (|cross(d0,d1)| &lt; 1e-9); callers fall back to projection midpoint.
        /// </summary>
        private static bool IntersectLinesXY(Point3d o0, Vector3d d0, Point3d o1, Vector3d d1, out Point3d hit)
        {
            hit = Point3d.Origin;
            double cross = d0.X * d1.Y - d0.Y * d1.X;
            // Parallel or collinear lines have no single intersection, and false sends the caller
            // to its projection-midpoint fallback.
            if (Math.Abs(cross) < 1e-9) return false;
            // t so that o0 + d0*t = o1 + d1*u  =>  t = cross(o1-o0, d1) / cross(d0,d1)
            double t = ((o1.X - o0.X) * d1.Y - (o1.Y - o0.Y) * d1.X) / cross;
            hit = new Point3d(o0.X + t * d0.X, o0.Y + t * d0.Y, 0.0);
            return true;
        }
    }
}
