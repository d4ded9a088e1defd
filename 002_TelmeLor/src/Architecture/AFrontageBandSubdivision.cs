/*
 * Cuts a closed block outline into lots along its street edges and labels what is left as core.
 * Both entry points orient the ring clockwise and group street edges into runs broken at sharp
 * turns. They cast inward rays to give each frontage vertex a depth, then place side cutters at
 * lot stations plus a rear cutter behind them and split the face with Brep.Split. The pieces are
 * sorted into lots or cores and small ones are merged. SubdivideRecursive also lets longer
 * frontages claim shared ground and recurses into street-touching leftovers; it then re-cuts
 * oversized lots, merges slivers and smooths shared vertices. The static switches, the debug sink
 * and the lock-guarded relax counters are shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace TelmeLor.Architecture
{
    /// <summary>
    /// Everything is static. A call keeps its working data in locals and in the private helper
    /// classes at the end, and it reads only the constants and the static switches below.
    /// </summary>
    public static class AFrontageBandSubdivision
    {
        private const double MitreClamp = 3.0;
        /// <summary>
        /// Two consecutive street edges whose directions differ by more than this angle (dot below
        /// cos 35°, about 0.82) end one sub-run and start the next. AddClampedCornerCutter uses the
        /// same threshold.
        /// </summary>
        private const double CornerSplitAngleDeg = 35.0;
        private const double ThroughSliverTol = 2.0;
        /// <summary>
        /// Deepest tier SubdivideTier may reach. Tier 1 is the whole face, and a leftover piece
        /// recurses only while tier &lt; 3, so at most three nested passes run.
        /// </summary>
        private const int MaxTiers = 3;
        /// <summary>
        /// Lot cap as a multiple of the target area. With a 400 m2 target, lots above 1200 m2 are
        /// re-cut or classed as core.
        /// </summary>
        private const double MaxLotAreaFactor = 3;
        /// <summary>
        /// Sliver floor for MergeFaceSlivers as a fraction of the target area: a 400 m2 target
        /// gives a 160 m2 floor.
        /// </summary>
        private const double MinLotAreaFactor = 0.4;
        /// <summary>
        /// Final rings below this area in m2 are emitted as core rather than as lots.
        /// </summary>
        private const double DebrisArea = 1.0;
        /// <summary>
        /// In the first merge pass a union is accepted only if its rectangularity is at least 85%
        /// of the partner lot's own, so a sliver cannot deform a tidy lot.
        /// </summary>
        private const double MergeTidinessVeto = 0.85;
        /// <summary>
        /// Half-width of the tangent-smoothing window in frontage steps. A 14 m step gives 10.5 m
        /// either side of a station, and the window is never below 1 m.
        /// </summary>
        private const double TangentWindowSteps = 0.75;
        /// <summary>
        /// A turn sharper than this between consecutive chain segments stops the smoothing window,
        /// so a cutter near a corner follows only its own side.
        /// </summary>
        private const double SmoothingCornerDeg = 12.0;
        private const double CutterConvergenceMargin = 0.45;
        /// <summary>
        /// The rear-line fit budget is min(step × 0.25, 6 m): a 14 m step gives 3.5 m, and a 30 m
        /// step is capped at 6 m.
        /// </summary>
        private const double RearFitToleranceSteps = 0.25;
        private const double RearFitToleranceMax = 6.0;
        private const double JunctionAbsorbSteps = 0.5;
        /// <summary>
        /// Largest distance in metres a vertex may sit off the chord between its neighbours and
        /// still be dropped by RemoveCollinear.
        /// </summary>
        private const double CollinearSagitta = 0.05;
        /// <summary>
        /// Points closer than this on both X and Y weld into one relax-mesh vertex. It is also the
        /// cell size of the weld lookup grid.
        /// </summary>
        private const double RelaxWeldTol = 0.001;
        /// <summary>
        /// Largest distance from an edge at which another piece's vertex counts as lying on it and
        /// is stitched into that edge as a T-vertex.
        /// </summary>
        private const double RelaxConformTol = 0.05;
        /// <summary>
        /// Vertices within this distance of the face outline are pinned, and RelaxInsideFace
        /// accepts points this close to the outline.
        /// </summary>
        private const double RelaxPinTol = 0.05;
        /// <summary>
        /// A free vertex with two neighbours whose arms meet at less than this angle is a corner.
        /// Straighter vertices are smoothed toward their neighbours' midpoint.
        /// </summary>
        private const double RelaxCornerAngleDeg = 135.0;
        /// <summary>
        /// Two arms of a three-way vertex count as one through line when the dot of their unit
        /// directions is below -0.85, an angle wider than about 148°.
        /// </summary>
        private const double RelaxThroughDot = -0.85;
        /// <summary>
        /// A chain of non-corner vertices between two corners whose summed signed turning exceeds
        /// 30° is treated as a curve and frozen.
        /// </summary>
        private const double RelaxSideTurnDeg = 30.0;
        /// <summary>
        /// Each of the 50 sweeps is followed by 4 area-restoring passes, and 30 more area passes
        /// close the run, so areas are pulled back after the last smoothing move.
        /// </summary>
        private const int RelaxSweeps = 50;
        private const int RelaxAreaPasses = 4;
        private const int RelaxAreaTailPasses = 30;
        /// <summary>
        /// Weights of the three pulls in RelaxSweep: toward the neighbours' midpoint on straight
        /// runs, toward a squared T-junction position, and back toward the start point.
        /// </summary>
        private const double RelaxWeightStraight = 1.0;
        private const double RelaxWeightSquare = 0.3;
        private const double RelaxWeightClose = 0.1;
        /// <summary>
        /// A squaring target is used only if it lies within this fraction of the vertex's shortest
        /// arm from its start. Arms of 10 m allow a 2 m shift before the per-vertex cap applies.
        /// </summary>
        private const double RelaxSquareReach = 0.2;
        /// <summary>
        /// Fraction of the gap to the weighted target a vertex moves in one sweep. RelaxAreaStep is
        /// the fraction of the area deficit removed per area pass.
        /// </summary>
        private const double RelaxStep = 0.5;
        private const double RelaxAreaStep = 0.8;
        /// <summary>
        /// If the corners carry less than 5% of a loop's squared area gradient, every free vertex
        /// of that loop shares the area correction instead of only its corners.
        /// </summary>
        private const double RelaxAreaCornerFallback = 0.05;
        /// <summary>
        /// Largest relative area change a relaxed ring may show (1%) before the whole face is
        /// reverted.
        /// </summary>
        private const double RelaxAreaTol = 0.01;
        /// <summary>
        /// With RelaxAngleSlackDeg this sets the smallest interior angle a relaxed lot may reach:
        /// the start angle minus the larger of 10% of it and 5°. So 80° may fall to 72°, and 30° to
        /// 25°.
        /// </summary>
        private const double RelaxAngleKeep = 0.9;
        private const double RelaxAngleArmFloor = 0.5;
        /// <summary>
        /// Per-vertex movement cap from its start: the smaller of 1 m and 5% of its shortest
        /// incident edge. An 8 m shortest edge allows 0.4 m.
        /// </summary>
        private const double RelaxMoveCap = 1.0;
        private const double RelaxMoveCapFraction = 0.05;
        private const double RelaxAngleSlackDeg = 5.0;

        // relax diagnostics; counters are lock-guarded
        public static int RelaxFacesSeen, RelaxFacesRelaxed, RelaxFacesReverted, RelaxFacesSkipped;
        /// <summary>
        /// Largest and summed per-ring area drift in percent over accepted faces. The sum divided
        /// by RelaxRingsMeasured is the mean drift per ring.
        /// </summary>
        public static double RelaxMaxAreaDriftPct, RelaxSumAreaDriftPct;
        public static int RelaxRingsMeasured;
        /// <summary>
        /// Start and result minimum angle of the angle revert with the lowest result seen since the
        /// last reset.
        /// </summary>
        public static double RelaxAngleRevertBefore, RelaxAngleRevertAfter;
        /// <summary>
        /// Reverts by reason: 0 invalid or flipped ring, 1 self-intersection, 2 area drift, 3
        /// vertex outside the face, 4 angle too small.
        /// </summary>
        public static readonly int[] RelaxRevertReasons = new int[5];
        /// <summary>
        /// Skips by reason: 0 an edge shared by more than two pieces; 1 too few pieces, a bad face
        /// or every vertex pinned; 2 a ring that does not weld into a simple loop.
        /// </summary>
        public static readonly int[] RelaxSkipReasons = new int[3];
        /// <summary>
        /// Guards every read-modify-write of the relax counters above, including ResetRelaxStats.
        /// </summary>
        private static readonly object RelaxStatsLock = new object();

        /// <summary>
        /// When false, RelaxFace returns before counting the face, so the counters stay untouched
        /// and lot rings keep their split shape.
        /// </summary>
        public static bool RelaxEnabled = true;

        /// <summary>
        /// When true, progress and diagnostics for each stage are written to the console.
        /// </summary>
        public static bool Verbose = false;

        // when set, every split hands its face, the cutter curves and the resulting pieces to the sink
        public static Action<Polyline, List<Curve>, List<Polyline>> DebugSplitSink = null;

        /// <summary>
        /// Single-pass subdivision. It returns lots and cores for one face, or an empty list when
        /// the face is null, open or has fewer than four points. The frontage is cut once, with no
        /// recursion, relaxation or access output. With exactStep every lot is one step wide and a
        /// remainder lot may follow; otherwise the run is divided evenly.
        /// </summary>
        public static List<AParcelAttributes> Subdivide(Polyline face, double targetParcelArea,
            double targetBuildingDepth, double targetBuildingWidth,
            double frontSetback, double sideSetback, double rearSetback,
            List<Line> frontageLines, double streetTol, bool exactStep = false)
        {
            List<AParcelAttributes> result = new List<AParcelAttributes>();
            if (face == null || !face.IsClosed || face.Count < 4)
                return result;

            // Works on a copy so the caller's polyline is not reversed.
            Polyline ring = face.Duplicate();
            // Reversing counter-clockwise input makes the ring clockwise. The right-hand normal
            // -(Z × tangent) used by the inward rays and offsets below then points into the face.
            if (ring.ToNurbsCurve().ClosedCurveOrientation() == CurveOrientation.CounterClockwise)
                ring.Reverse();
            // n counts edges. A closed polyline repeats its first point, so edge i runs from
            // ring[i] to ring[i + 1].
            int n = ring.Count - 1;

            // A null result from IdentifyStreetEdgeIndices is treated like no street edges.
            List<int> streetIdx = AParcel.IdentifyStreetEdgeIndices(ring, frontageLines, streetTol) ?? new List<int>();
            if (streetIdx.Count == 0)
            {
                // no street on this face: it is a core, not a parcel
                AParcelAttributes core = new AParcelAttributes(ring, new List<int>());
                core.IsCore = true;
                result.Add(core);
                return result;
            }

            // The frontage step is the building width plus both side setbacks, at least 6 m: width
            // 10 and side setback 2 give 14 m.
            double step = Math.Max(6.0, targetBuildingWidth + 2.0 * sideSetback);
            double wantedDepth = targetBuildingDepth + frontSetback + rearSetback;
            // Lot depth is the depth that gives the target area at one step, never below the row
            // depth and capped at twice it. With step 14, row 18 (12 + 3 + 3) and target 400, the
            // depth 400 / 14 = 28.6 m stays under the 36 m cap.
            double depthMax = Math.Max(wantedDepth, targetParcelArea / step);
            depthMax = Math.Min(depthMax, wantedDepth * 2.0);

            // Largest lot one step can hold: here 14 × 28.6 = 400 m2. A 600 m2 target would need
            // 42.9 m and is capped at 36 m, which gives 504 m2 lots and the verbose warning.
            double maxLotArea = step * depthMax;
            if (Verbose && targetParcelArea > maxLotArea * 1.05)
                Console.WriteLine($"      target parcel area {targetParcelArea:0} m2 is unreachable at a {step:0.0} m frontage " +
                    $"(depth capped at {wantedDepth * 2.0:0.0} m); lots will be {maxLotArea:0} m2. " +
                    $"Widen the building or raise its depth/setbacks to ask for larger lots.");

            List<Curve> cutters = new List<Curve>();

            // Street edges are grouped into contiguous runs, then each run is broken at sharp
            // turns into sub-runs. SplitRunAtCorners adds a bisector cutter at each break into the
            // shared cutter list.
            List<List<int>> runs = FrontageRuns(streetIdx, n);
            List<List<int>> sprints = new List<List<int>>();
            foreach (List<int> run in runs)
                sprints.AddRange(SplitRunAtCorners(ring, run, cutters, depthMax));

            // Maps each ring edge to its sub-run, or -1 for non-street edges. AdaptiveDepth uses
            // it to tell whether a ray hit its own frontage, another frontage or a plain side.
            int[] subRunOf = new int[n];
            for (int i = 0; i < n; i++)
                subRunOf[i] = -1;
            double[] subRunLen = new double[sprints.Count];
            for (int s = 0; s < sprints.Count; s++)
            {
                foreach (int seg in sprints[s])
                    subRunOf[seg] = s;
                // Sub-run length decides which of two facing frontages keeps contested ground: the
                // longer wins, and ties go to the lower index.
                subRunLen[s] = ChainPolyline(ring, sprints[s]).Length;
            }

            // Depth of one full row. Frontages closer than two rows apart contest the ground
            // between them.
            double minRowDepth = wantedDepth;
            if (Verbose)
                Console.WriteLine($"    subdiv: {streetIdx.Count}/{n} street edges, {runs.Count} run(s) / {sprints.Count} sub-run(s), step {step:0.#}, depth {depthMax:0.#}");

            for (int s = 0; s < sprints.Count; s++)
            {
                List<int> segs = sprints[s];
                // Resampling to at most min(step / 2, 10 m) spacing gives depth enough vertices to
                // vary along a long edge. A 23 m edge at 7 m spacing becomes four 5.75 m pieces.
                Polyline chain = ResampleChain(ChainPolyline(ring, segs), Math.Min(step * 0.5, 10.0));
                double runLen = chain.Length;
                // A run shorter than half a step cannot hold a lot and gets no cutters.
                if (runLen < step * 0.5)
                    continue;

                HashSet<int> own = new HashSet<int>(segs);
                double[] depth = new double[chain.Count];
                double[] raw = new double[chain.Count];
                // Each resampled vertex gets a depth from a ray cast along its averaged inward
                // normal against the rest of the ring. raw keeps the unadjusted hit distance for
                // RegulariseDepths.
                for (int v = 0; v < chain.Count; v++)
                    depth[v] = AdaptiveDepth(ring, chain[v], VertexInward(chain, v), own, subRunOf, s, subRunLen, depthMax, minRowDepth, out raw[v]);
                // Short yielded gaps regain depth, and neighbouring depths are slope-limited so
                // the rear line does not jump.
                RegulariseDepths(chain, depth, raw, step);

                // A sub-run that lost more than half its vertices to a longer facing frontage
                // produces nothing: 5 of 9 yielded skips it, while 4 of 9 keeps it.
                int yielded = depth.Count(d => d <= 0.0);
                if (yielded > chain.Count / 2)
                {
                    if (Verbose)
                        Console.WriteLine($"      sub-run: {segs.Count} edges, {runLen:0.#} m -> YIELDS (narrow strip, opposite frontage wins)");
                    continue;
                }

                int lotCount;
                double lotLen;
                // Exact mode counts whole steps and adds one more lot if the remainder reaches
                // half a step. A 50 m run at step 14 holds 3 whole steps and leaves 8 m ≥ 7, so 4
                // lots with cutters at 14, 28 and 42 m and an 8 m last lot. A 5 m remainder would
                // instead widen the last lot to 19 m.
                if (exactStep)
                {
                    int whole = Math.Max(1, (int)Math.Floor(runLen / step + 1e-9));
                    double rest = runLen - whole * step;
                    lotCount = rest >= step * 0.5 ? whole + 1 : whole;
                    lotLen = step;
                }
                else
                {
                    // Even mode rounds to the nearest lot count and shares the run equally: 50 m
                    // at step 14 gives 4 lots of 12.5 m.
                    lotCount = Math.Max(1, (int)Math.Round(runLen / step));
                    lotLen = runLen / lotCount;
                }
                if (Verbose)
                    Console.WriteLine($"      sub-run: {segs.Count} edges, {runLen:0.#} m -> {lotCount} lots, depth {depth.Min():0.#}-{depth.Max():0.#}");

                // Side cutters go only between lots, at k × lotLen for k = 1 .. lotCount - 1. The
                // run's own ends need none.
                for (int k = 1; k < lotCount; k++)
                {
                    Point3d pt;
                    Vector3d tan;
                    if (!PointAndTangentAt(chain, lotLen * k, out pt, out tan))
                        continue;
                    Vector3d inward = -Vector3d.CrossProduct(Vector3d.ZAxis, tan);
                    inward.Unitize();
                    double cutDepth = DepthAtArc(chain, depth, lotLen * k);
                    // No cutter is placed where the frontage yielded its depth.
                    if (cutDepth <= 0.0)
                        continue;
                    // The cutter starts 1 m outside the frontage so it crosses the boundary fully.
                    // It runs 1.35 × the local depth inward, past the rear cutter, so the split
                    // sees a complete crossing.
                    cutters.Add(new LineCurve(pt - inward * 1.0, pt + inward * cutDepth * 1.35));
                }

                // Rear cutter: the frontage chain offset inward by each vertex's depth. Yielded
                // vertices stay on the frontage itself.
                Polyline rear = OffsetChainInwardVar(chain, depth);
                if (rear != null && rear.Count >= 2)
                {
                    Vector3d startDir = rear[1] - rear[0];
                    startDir.Unitize();
                    Vector3d endDir = rear[rear.Count - 1] - rear[rear.Count - 2];
                    endDir.Unitize();
                    // Both ends are extended along their end directions by the end depth or half a
                    // step, whichever is larger, so the rear line crosses the face sides instead
                    // of stopping short.
                    rear.Insert(0, rear[0] - startDir * Math.Max(depth[0], step * 0.5));
                    rear.Add(rear[rear.Count - 1] + endDir * Math.Max(depth[depth.Length - 1], step * 0.5));
                    cutters.Add(rear.ToPolylineCurve());
                }
            }

            // With no cutter at all, the face stays one lot with its own street edges.
            if (cutters.Count == 0)
            {
                result.Add(new AParcelAttributes(ring, streetIdx));
                return result;
            }

            // SplitFace retries at near-zero tolerance if the model-tolerance split loses area.
            List<Polyline> pieces = SplitFace(ring, cutters);
            // The sink receives the oriented ring, every cutter and the raw pieces before any
            // classification or merging.
            DebugSplitSink?.Invoke(ring, cutters, pieces);
            if (Verbose)
                Console.WriteLine($"    subdiv: {cutters.Count} cutters -> {pieces.Count} pieces");
            // A failed split also keeps the face as one lot.
            if (pieces.Count == 0)
            {
                result.Add(new AParcelAttributes(ring, streetIdx));
                return result;
            }

            // Street edges as lines. A piece counts as fronting when the midpoint of one of its
            // edges lies within 0.8 m of one of them.
            List<Line> frontSegs = streetIdx.Select(idx => new Line(ring[idx], ring[idx + 1])).ToList();
            List<Polyline> lots = new List<Polyline>();
            List<Polyline> cores = new List<Polyline>();
            // Pieces larger than three times the target are not kept as lots.
            double lotCap = targetParcelArea * MaxLotAreaFactor;
            foreach (Polyline piece in pieces)
            {
                double area = Math.Abs(AFnPolyline.SignedAreaXY(piece));
                if (area < 1e-6)
                    continue;
                // The distance is taken to the finite segment, so a piece beside the extension of
                // a street line does not count as fronting.
                bool touches = piece.GetSegments().Any(seg => frontSegs.Any(fs => fs.DistanceTo(seg.PointAt(0.5), true) < 0.8));
                if (Verbose && area > targetParcelArea * MaxLotAreaFactor)
                    Console.WriteLine($"      BIG piece {area:0} m2 touches={touches} centroid=({piece.CenterPoint().X:0},{piece.CenterPoint().Y:0})");
                // A lot must front the street and lie between 40 m2 and the cap. Everything else,
                // including debris under 40 m2, goes to cores for merging.
                if (touches && area <= lotCap && area >= 40.0)
                    lots.Add(piece);
                else
                    cores.Add(piece);
            }

            // Lots below 65% of the largest one-step lot merge into the neighbouring lot they
            // share most boundary with, as long as the union stays under the cap.
            MergeSmall(lots, maxLotArea * 0.65, lotCap, null, false);
            // Small cores under 90% of the target then join an adjacent lot sharing at least 1 m
            // of boundary, with the union under three times the target.
            MergeCoreFragmentsIntoLots(lots, cores, targetParcelArea);
            List<Polyline> all = lots.Concat(cores).ToList();
            // lotSet is built after both merges so it holds the current lot objects. MergeSmall
            // adds each union that contains a lot, which keeps merged lots labelled as lots.
            HashSet<Polyline> lotSet = new HashSet<Polyline>(lots);
            // Last, any piece under 30% of the target, lot or core, merges into its best
            // neighbour.
            MergeSmall(all, targetParcelArea * 0.3, lotCap, lotSet, false);

            foreach (Polyline piece in all)
            {
                // Each output ring is oriented clockwise again and its street edges are found
                // again, because unions and splits change vertex order. Pieces not in lotSet
                // become cores.
                Polyline oriented = piece.Duplicate();
                if (oriented.ToNurbsCurve().ClosedCurveOrientation() == CurveOrientation.CounterClockwise)
                    oriented.Reverse();
                AParcelAttributes attrs = new AParcelAttributes(oriented, AParcel.IdentifyStreetEdgeIndices(oriented, frontageLines, streetTol));
                attrs.IsCore = !lotSet.Contains(piece);
                result.Add(attrs);
            }
            return result;
        }

        /// <summary>
        /// Tiered subdivision with a lot-frontage step, station jitter, rear-line fitting and a
        /// final relax stage. accessCandidates receives midlines of large, wide cores found in
        /// FinaliseFace. Only EBacklandPolicy.CorePocket is accepted, and any other value throws
        /// before the face is checked.
        /// </summary>
        public static List<AParcelAttributes> SubdivideRecursive(Polyline face, double lotFrontage, double targetParcelArea,
            double variation, double targetBuildingDepth, EBacklandPolicy backland,
            double frontSetback, double sideSetback, double rearSetback,
            List<Line> frontageLines, double streetTol, out List<Polyline> accessCandidates)
        {
            // The out list is also stored in the context, so EmitAccessCandidate adds to the
            // caller's list directly.
            accessCandidates = new List<Polyline>();
            List<AParcelAttributes> result = new List<AParcelAttributes>();
            if (backland != EBacklandPolicy.CorePocket)
                throw new NotSupportedException("EBacklandPolicy." + backland.ToString() + " is declared for a later phase; only CorePocket is implemented.");
            if (face == null || !face.IsClosed || face.Count < 4)
                return result;

            // Inputs are floored so later divisions stay finite: a step of at least 6 m, target
            // area and row depth of at least 1, and no negative variation.
            RecursiveContext ctx = new RecursiveContext
            {
                Step = Math.Max(6.0, lotFrontage),
                TargetParcelArea = Math.Max(1.0, targetParcelArea),
                Variation = Math.Max(0.0, variation),
                MinRowDepth = Math.Max(1.0, targetBuildingDepth + frontSetback + rearSetback),
                StreetTol = streetTol,
                FrontageLines = frontageLines ?? new List<Line>(),
                AccessCandidates = accessCandidates
            };
            List<FacePiece> pieces = new List<FacePiece>();
            // SubdivideTier fills pieces depth-first from tier 1. FinaliseFace then turns the flat
            // list into AParcelAttributes in result.
            SubdivideTier(face, 1, ctx, pieces);
            FinaliseFace(pieces, face, ctx, result);
            return result;
        }

        /// <summary>
        /// Cuts one face or leftover piece and appends FacePieces to sink, recursing with tier + 1
        /// into large leftovers that touch a street. A face without street edges becomes a core
        /// piece. A face that is too small, fails to split, or whose split loses more than 0.5% of
        /// its area is kept whole as a lot.
        /// </summary>
        private static void SubdivideTier(Polyline face, int tier, RecursiveContext ctx, List<FacePiece> sink)
        {
            // NormaliseRing closes the ring, strips spikes and orients it clockwise. Null means
            // the piece cannot form a ring, and it is dropped.
            Polyline ring = NormaliseRing(face);
            if (ring == null)
                return;
            double faceArea = Math.Abs(AFnPolyline.SignedAreaXY(ring));
            if (faceArea < 1e-6)
                return;
            int n = ring.Count - 1;

            List<int> streetIdx = AParcel.IdentifyStreetEdgeIndices(ring, ctx.FrontageLines, ctx.StreetTol) ?? new List<int>();
            if (streetIdx.Count == 0)
            {
                sink.Add(new FacePiece(ring, true));
                return;
            }

            // Smallest face worth cutting: 75% of the smaller of the target area and one step ×
            // row depth. Step 14, row 18 and target 400 give min(400, 252) × 0.75 = 189 m2.
            double minPieceArea = Math.Min(ctx.TargetParcelArea, ctx.Step * ctx.MinRowDepth) * 0.75;
            if (faceArea < minPieceArea)
            {
                sink.Add(new FacePiece(ring, false));
                return;
            }

            // The wanted depth gives the target area at one step and never goes below the row
            // depth. There is no upper cap here, so 400 / 14 gives 28.6 m.
            double depthWanted = Math.Max(ctx.MinRowDepth, ctx.TargetParcelArea / ctx.Step);
            List<Curve> cutters = new List<Curve>();
            List<Curve> cornerCutters = new List<Curve>();
            // Runs are partitioned into sub-runs at sharp turns. The corner cutters used in the
            // split come from AddClampedCornerCutter below, clamped to the ring.
            List<List<int>> runs = FrontageRuns(streetIdx, n);
            List<List<int>> subRuns = new List<List<int>>();
            foreach (List<int> run in runs)
                subRuns.AddRange(SplitRunAtCorners(ring, run, cornerCutters, 1.0));

            // Edge-to-sub-run map and sub-run lengths, read by AdaptiveDepthRecursive to settle
            // contests between facing frontages.
            int[] subRunOf = new int[n];
            for (int i = 0; i < n; i++)
                subRunOf[i] = -1;
            double[] subRunLen = new double[subRuns.Count];
            for (int s = 0; s < subRuns.Count; s++)
            {
                foreach (int seg in subRuns[s])
                    subRunOf[seg] = s;
                subRunLen[s] = ChainPolyline(ring, subRuns[s]).Length;
            }

            if (Verbose)
                Console.WriteLine($"    tier {tier}: {streetIdx.Count}/{n} street edges, {subRuns.Count} sub-run(s), " +
                    $"step {ctx.Step:0.#}, depth wanted {depthWanted:0.#}, area {faceArea:0} m2");

            List<SubBand> bands = new List<SubBand>();
            for (int s = 0; s < subRuns.Count; s++)
            {
                SubBand band = new SubBand { Segs = subRuns[s] };
                // A band is added even when it is too short, so band index matches sub-run index.
                // A short band keeps null depth arrays and Active false.
                band.Chain = ResampleChain(ChainPolyline(ring, band.Segs), Math.Min(ctx.Step * 0.5, 10.0));
                band.Len = band.Chain.Length;
                bands.Add(band);
                if (band.Len < ctx.Step * 0.5)
                    continue;

                int count = band.Chain.Count;
                band.Depth = new double[count];
                band.Raw = new double[count];
                band.Local = new double[count];
                band.Cap = new double[count];
                HashSet<int> own = new HashSet<int>(band.Segs);
                for (int v = 0; v < count; v++)
                {
                    // Depth, raw hit distance and local through-depth for each vertex.
                    band.Depth[v] = AdaptiveDepthRecursive(ring, band.Chain[v], VertexInward(band.Chain, v), own, subRunOf, s, subRunLen,
                        depthWanted, ctx.MinRowDepth, out band.Raw[v], out band.Local[v]);
                    // The cap limits restored depth to the wanted depth or the through-depth,
                    // whichever is smaller.
                    band.Cap[v] = Math.Min(Math.Max(ctx.MinRowDepth, depthWanted), band.Local[v]);
                }
                // Restore is allowed on this first pass, so short yielded gaps regain depth up to
                // the cap.
                RegulariseDepths(band.Chain, band.Depth, band.Raw, ctx.Step, band.Cap, true);
                // A band stays active while at most half its vertices are yielded: 4 of 9 keeps
                // it, 5 of 9 drops it.
                band.Active = band.Depth.Count(d => d <= 0.0) <= count / 2;
            }

            // longer frontages claim shared ground first
            List<int> order = Enumerable.Range(0, bands.Count).OrderByDescending(i => bands[i].Len).ThenBy(i => i).ToList();
            // The longest band (o = 0) is never trimmed. Each later band gives up any vertex whose
            // half-depth probe lies inside an earlier, longer active band.
            for (int o = 1; o < order.Count; o++)
            {
                SubBand band = bands[order[o]];
                if (!band.Active)
                    continue;
                bool trimmed = false;
                for (int v = 0; v < band.Chain.Count; v++)
                {
                    if (band.Depth[v] <= 0.0)
                        continue;
                    Vector3d inward = VertexInward(band.Chain, v);
                    // The probe sits halfway down this vertex's row, in the middle of the ground
                    // it would take.
                    Point3d probe = band.Chain[v] + inward * band.Depth[v] * 0.5;
                    for (int longerIdx = 0; longerIdx < o; longerIdx++)
                    {
                        SubBand longer = bands[order[longerIdx]];
                        // One covering band is enough to zero the vertex.
                        if (longer.Active && CoveredBy(longer, probe, inward))
                        {
                            band.Depth[v] = 0.0;
                            trimmed = true;
                            break;
                        }
                    }
                }
                if (!trimmed)
                    continue;
                // After trimming, gaps are not restored, so trimmed ground stays with the longer
                // band and only the slope limit runs.
                RegulariseDepths(band.Chain, band.Depth, band.Raw, ctx.Step, band.Cap, false);
                band.Active = band.Depth.Count(d => d <= 0.0) <= band.Chain.Count / 2;
            }

            // A corner cutter goes between each pair of consecutive active bands that meet at a
            // shared ring vertex, including the pair that wraps from the last band to the first.
            for (int b = 0; b < bands.Count && bands.Count > 1; b++)
            {
                SubBand cur = bands[b];
                SubBand next = bands[(b + 1) % bands.Count];
                if (!cur.Active || !next.Active)
                    continue;
                int lastSeg = cur.Segs[cur.Segs.Count - 1];
                int firstSeg = next.Segs[0];
                // Bands separated by a non-street edge do not meet and get no corner cutter.
                if ((lastSeg + 1) % n != firstSeg)
                    continue;
                // The deeper of the two touching ends sets the cutter length.
                double cornerDepth = Math.Max(cur.Depth[cur.Depth.Length - 1], next.Depth[0]);
                if (cornerDepth <= 0.0)
                    continue;
                AddClampedCornerCutter(ring, lastSeg, firstSeg, cutters, cornerDepth);
            }

            // The seed comes from the rounded coordinates, so the same outline always jitters the
            // same way.
            int seed = ContentSeed(ring);
            List<double> lotAreas = new List<double>();
            for (int b = 0; b < bands.Count; b++)
            {
                SubBand band = bands[b];
                if (!band.Active)
                {
                    if (Verbose)
                        Console.WriteLine($"      sub-run {b}: {band.Len:0.#} m -> YIELDS (a longer frontage takes this ground)");
                    continue;
                }

                Polyline chain = band.Chain;
                double[] depth = band.Depth;
                double[] local = band.Local;
                double runLen = band.Len;
                // The lot count rounds the band length to whole steps, with at least one lot.
                int lotCount = Math.Max(1, (int)Math.Round(runLen / ctx.Step));
                // Stations are arc lengths of the side cutters, balanced so each lot's width ×
                // depth approaches the target area.
                List<double> stations = EqualiseStations(chain, depth, runLen, lotCount, ctx.Step, ctx.TargetParcelArea);
                // Each band gets its own seed, seed × 31 + b; int overflow wraps.
                if (ctx.Variation > 0.0)
                    JitterStations(stations, runLen, ctx.Step, ctx.Variation, seed * 31 + b);

                // Estimated area of each lot is its width times the depth at its mid-arc,
                // collected across all bands. Their median sets the merge thresholds below, and
                // yielded lots add nothing.
                double prev = 0.0;
                for (int k = 0; k <= stations.Count; k++)
                {
                    double at = k < stations.Count ? stations[k] : runLen;
                    double mid = DepthAtArc(chain, depth, (prev + at) * 0.5);
                    if (mid > 0.0)
                        lotAreas.Add((at - prev) * mid);
                    prev = at;
                }

                // A band is through when every active vertex already reaches within 0.25 m of the
                // far side. Its lots then run to that side and need no rear cutter.
                bool through = true;
                for (int v = 0; v < depth.Length && through; v++)
                    if (depth[v] > 0.0 && depth[v] < local[v] - 0.25)
                        through = false;

                // Cutter directions follow the smoothed frontage normal, with the turn between
                // neighbours limited so adjacent cutters do not meet inside a lot.
                List<Vector3d> dirs = BandCutterDirections(chain, stations, depth, ctx.Step);
                Polyline rear = null;
                // A band that is not through gets a rear line fitted through its cutter tips and
                // extended at each end until it just passes the face outline.
                if (!through)
                {
                    rear = BuildRearLine(chain, depth, local, ctx.MinRowDepth, ctx.Step, stations, dirs);
                    if (rear != null && rear.Count >= 2)
                    {
                        Vector3d startDir = rear[1] - rear[0];
                        startDir.Unitize();
                        Vector3d endDir = rear[rear.Count - 1] - rear[rear.Count - 2];
                        endDir.Unitize();
                        // ExtendToRing limits each extension to 0.5 m past the first outline hit,
                        // or to the end depth / half a step when no outline is hit.
                        rear.Insert(0, rear[0] - startDir * ExtendToRing(ring, rear[0], -startDir, Math.Max(depth[0], ctx.Step * 0.5)));
                        rear.Add(rear[rear.Count - 1] + endDir * ExtendToRing(ring, rear[rear.Count - 1], endDir, Math.Max(depth[depth.Length - 1], ctx.Step * 0.5)));
                    }
                    else
                        rear = null;
                }

                // Side cutters are placed at every station with positive depth.
                for (int k = 0; k < stations.Count; k++)
                {
                    Point3d pt;
                    Vector3d tan;
                    if (!PointAndTangentAt(chain, stations[k], out pt, out tan))
                        continue;
                    double cutDepth = DepthAtArc(chain, depth, stations[k]);
                    if (cutDepth <= 0.0)
                        continue;
                    Vector3d dir = dirs[k];
                    // The default reach is 1.35 × depth. When the ray meets the rear line, the
                    // cutter stops just past it, by 5% of the depth and at least 1 m, so it does
                    // not cut the ground behind.
                    double reach = cutDepth * 1.35;
                    double hit;
                    if (rear != null && RayToChain(pt, dir, rear, out hit))
                        reach = hit + Math.Max(1.0, cutDepth * 0.05);
                    cutters.Add(new LineCurve(pt - dir * 1.0, pt + dir * reach));
                }

                // Through bands add no rear line; their cutters meet the far side.
                if (through)
                {
                    if (Verbose)
                        Console.WriteLine($"      sub-run {b}: {runLen:0.#} m -> {lotCount} THROUGH lot(s), depth {depth.Max():0.#}");
                }
                else
                {
                    if (Verbose)
                        Console.WriteLine($"      sub-run {b}: {runLen:0.#} m -> {lotCount} lot(s), depth {depth.Where(x => x > 0.0).DefaultIfEmpty(0.0).Min():0.#}-{depth.Max():0.#}");
                    if (rear != null)
                        cutters.Add(rear.ToPolylineCurve());
                }
            }

            if (cutters.Count == 0)
            {
                sink.Add(new FacePiece(ring, false));
                return;
            }

            List<Polyline> pieces = SplitFace(ring, cutters);
            if (pieces.Count == 0)
            {
                sink.Add(new FacePiece(ring, false));
                return;
            }

            // A split that loses or gains more than 0.5% of the face area (5 m2 of 1000 m2) is not
            // used, and the face is kept as one lot.
            double splitArea = pieces.Sum(pc => Math.Abs(AFnPolyline.SignedAreaXY(pc)));
            if (Math.Abs(splitArea - faceArea) > faceArea * 0.005)
            {
                if (Verbose)
                    Console.WriteLine($"      tier {tier}: split area {splitArea:0} vs face {faceArea:0} -> face kept whole");
                sink.Add(new FacePiece(ring, false));
                return;
            }

            // The typical lot is the median estimated lot area, or step × row depth if no band
            // produced any.
            double typicalLot = lotAreas.Count > 0 ? Median(lotAreas) : ctx.Step * ctx.MinRowDepth;
            // Thresholds come from the larger of target and typical lot. Step 14, target 400 and
            // typical 450 give a floor of max(56, 400) = 400, a cap of 1350 and a keep limit of
            // 900 m2.
            double lotFloor = Math.Max(ctx.Step * 4.0, Math.Min(ctx.TargetParcelArea, typicalLot));
            double lotCap = Math.Max(ctx.TargetParcelArea, typicalLot) * 3.0;
            double lotKeep = Math.Max(ctx.TargetParcelArea, typicalLot) * 2.0;

            List<Line> frontSegs = streetIdx.Select(idx => new Line(ring[idx], ring[idx + 1])).ToList();
            List<Polyline> lotPieces = new List<Polyline>();
            List<Polyline> otherPieces = new List<Polyline>();
            foreach (Polyline piece in pieces)
            {
                double area = Math.Abs(AFnPolyline.SignedAreaXY(piece));
                if (area < 1e-6)
                    continue;
                bool touches = piece.GetSegments().Any(seg => frontSegs.Any(fs => fs.DistanceTo(seg.PointAt(0.5), true) < 0.8));
                // Lot pieces front the street and lie between 40 m2 and the keep limit. The rest
                // may be cut again in a deeper tier.
                if (touches && area <= lotKeep && area >= 40.0)
                    lotPieces.Add(piece);
                else
                    otherPieces.Add(piece);
            }

            // Lots under 55% of the floor (220 m2 above) merge into a neighbour. Core fragments
            // under 30% of the floor then join adjacent lots, and finally any piece under 30%
            // merges. Every union stays under the cap.
            MergeSmall(lotPieces, lotFloor * 0.55, lotCap, null, false);
            MergeCoreFragmentsIntoLots(lotPieces, otherPieces, lotFloor * 0.3, lotCap, false);
            List<Polyline> all = lotPieces.Concat(otherPieces).ToList();
            HashSet<Polyline> lotSet = new HashSet<Polyline>(lotPieces);
            MergeSmall(all, lotFloor * 0.3, lotCap, lotSet, false);

            foreach (Polyline piece in all)
            {
                bool isLot = lotSet.Contains(piece);
                // Every piece is normalised again, because unions change orientation and vertex
                // order.
                Polyline norm = NormaliseRing(piece);
                if (norm == null)
                    continue;
                List<int> street = AParcel.IdentifyStreetEdgeIndices(norm, ctx.FrontageLines, ctx.StreetTol) ?? new List<int>();
                if (isLot)
                {
                    sink.Add(new FacePiece(norm, false));
                    continue;
                }
                double area = Math.Abs(AFnPolyline.SignedAreaXY(norm));
                // A leftover that still fronts a street and is at least 1.5 × the minimum face
                // area is cut again in the next tier while tier < MaxTiers. Smaller street pieces
                // up to the keep limit become lots, and the rest become cores.
                if (street.Count > 0 && tier < MaxTiers && area >= minPieceArea * 1.5)
                    SubdivideTier(norm, tier + 1, ctx, sink);
                else if (street.Count > 0 && area <= lotKeep)
                    sink.Add(new FacePiece(norm, false));
                else
                    sink.Add(new FacePiece(norm, true));
            }
        }

        /// <summary>
        /// Turns the flat piece list of one face into results. It alternates re-cutting oversized
        /// lots with merging slivers for up to three passes, stopping early when neither changes
        /// anything. It then relaxes shared vertices on that final piece set, tidies each ring and
        /// emits lots and cores.
        /// </summary>
        private static void FinaliseFace(List<FacePiece> pieces, Polyline face, RecursiveContext ctx, List<AParcelAttributes> result)
        {
            double lotCap = ctx.TargetParcelArea * MaxLotAreaFactor;
            double sliverFloor = ctx.TargetParcelArea * MinLotAreaFactor;
            for (int pass = 0; pass < 3; pass++)
            {
                bool changed = SplitOversizedLots(pieces, ctx, lotCap);
                changed |= MergeFaceSlivers(pieces, sliverFloor, lotCap);
                if (!changed)
                    break;
            }

            RelaxFace(pieces, face, ctx);

            foreach (FacePiece piece in pieces)
            {
                Polyline ring = NormaliseRing(piece.Ring);
                if (ring == null)
                    continue;
                // Collinear vertices left by splits and unions are dropped when that changes the
                // area by less than 0.2%.
                ring = RemoveCollinear(ring, CollinearSagitta);
                // Pieces already flagged core keep no street edges; the others have their street
                // edges found again on the tidied ring.
                List<int> street = piece.IsCore
                    ? new List<int>()
                    : (AParcel.IdentifyStreetEdgeIndices(ring, ctx.FrontageLines, ctx.StreetTol) ?? new List<int>());
                // A piece is emitted as core if flagged, if it has no street edges, if it is under
                // 1 m2, or if it is over three times the target and is not a through lot fronting
                // opposite streets.
                bool asCore = piece.IsCore || street.Count == 0 || PolyArea(ring) < DebrisArea
                    || (PolyArea(ring) > lotCap && !IsThroughLot(ring, street));
                if (asCore)
                {
                    AParcelAttributes core = new AParcelAttributes(ring, new List<int>());
                    core.IsCore = true;
                    result.Add(core);
                    // Large, wide cores may also yield an access midline.
                    EmitAccessCandidate(ring, ctx);
                }
                else
                    result.Add(new AParcelAttributes(ring, street));
            }
        }

        /// <summary>
        /// Zeroes every relax counter and reason array under the lock, ready for a new measured
        /// run.
        /// </summary>
        public static void ResetRelaxStats()
        {
            lock (RelaxStatsLock)
            {
                RelaxFacesSeen = 0;
                RelaxFacesRelaxed = 0;
                RelaxFacesReverted = 0;
                RelaxFacesSkipped = 0;
                RelaxMaxAreaDriftPct = 0.0;
                RelaxSumAreaDriftPct = 0.0;
                RelaxAngleRevertBefore = 0.0;
                RelaxAngleRevertAfter = 0.0;
                RelaxRingsMeasured = 0;
                Array.Clear(RelaxRevertReasons, 0, RelaxRevertReasons.Length);
                Array.Clear(RelaxSkipReasons, 0, RelaxSkipReasons.Length);
            }
        }

        /// <summary>
        /// Smooths the vertices shared by a face's pieces while holding the face outline,
        /// street-side points and each piece's area. It welds the pieces into a mesh and alternates
        /// smoothing sweeps with area corrections. It then checks every ring and either writes all
        /// rings back or leaves every piece as it was. Counters record seen, skipped, reverted and
        /// relaxed faces.
        /// </summary>
        private static void RelaxFace(List<FacePiece> pieces, Polyline face, RecursiveContext ctx)
        {
            if (!RelaxEnabled)
                return;
            lock (RelaxStatsLock)
            {
                // Each face counted here ends in exactly one of skipped, reverted or relaxed.
                RelaxFacesSeen++;
            }
            // A single piece has no shared edge to move.
            if (pieces == null || pieces.Count < 2 || face == null || !face.IsClosed || face.Count < 4)
            {
                RelaxSkipped(1);
                return;
            }

            int skipReason;
            // A null mesh carries a skip reason: 0 for an edge used by more than two pieces, 2 for
            // a ring that does not form a simple loop.
            RelaxMesh mesh = BuildRelaxMesh(pieces, face, ctx, out skipReason);
            if (mesh == null)
            {
                RelaxSkipped(skipReason);
                return;
            }

            // If every vertex is pinned, the face is skipped.
            int vertexCount = mesh.P.Count;
            bool anyFree = false;
            for (int i = 0; i < vertexCount && !anyFree; i++)
                if (!mesh.Pinned[i])
                    anyFree = true;
            if (!anyFree)
            {
                RelaxSkipped(1);
                return;
            }

            // Each smoothing sweep is followed by a few area passes so drift cannot build up. The
            // long tail pass pulls areas back after the last sweep.
            for (int sweep = 0; sweep < RelaxSweeps; sweep++)
            {
                RelaxSweep(mesh);
                RelaxProjectAreas(mesh, RelaxAreaPasses);
            }
            RelaxProjectAreas(mesh, RelaxAreaTailPasses);

            Polyline[] rings = new Polyline[mesh.Loops.Count];
            double maxDrift = 0.0;
            double sumDrift = 0.0;
            int revertReason = -1;
            // Checks stop at the first failing ring. rings[t] is filled only for passing rings,
            // and nothing is written back unless every ring and vertex passes.
            for (int t = 0; t < mesh.Loops.Count && revertReason < 0; t++)
            {
                List<int> loop = mesh.Loops[t];
                Polyline ring = new Polyline();
                for (int k = 0; k < loop.Count; k++)
                    ring.Add(mesh.P[loop[k]]);
                ring.Add(mesh.P[loop[0]]);
                if (!ring.IsValid || !ring.IsClosed || ring.Count < 4)
                {
                    revertReason = 0;
                    break;
                }
                double area = AFnPolyline.SignedAreaXY(ring);
                // A sign change against the starting signed area means the ring turned inside out.
                if (area * mesh.Area0[t] <= 0.0)
                {
                    revertReason = 0;
                    break;
                }
                double area0 = Math.Abs(mesh.Area0[t]);
                // Relative drift: 1010 m2 against 1000 m2 is exactly 1%, which is still accepted;
                // more than that reverts the face.
                double drift = area0 < 1e-9 ? 0.0 : Math.Abs(Math.Abs(area) - area0) / area0;
                if (drift > RelaxAreaTol)
                {
                    revertReason = 2;
                    break;
                }
                if (AFnPolyline.FindSelfIntersections(ring).Count > 0)
                {
                    revertReason = 1;
                    break;
                }
                // Cores are exempt from the angle test, because their starting minimum is used as
                // the current one.
                double minAngle = pieces[t].IsCore ? mesh.MinAngle0[t] : RelaxMinInteriorAngle(ring);
                // The floor uses the ring's own starting minimum angle, so an already sharp lot is
                // not judged against a fixed angle.
                double angleFloor = mesh.MinAngle0[t] - Math.Max(mesh.MinAngle0[t] * (1.0 - RelaxAngleKeep), RelaxAngleSlackDeg);
                if (minAngle < angleFloor)
                {
                    lock (RelaxStatsLock)
                    {
                        // Keeps the revert with the lowest resulting angle. A Before value of zero
                        // means none has been recorded yet.
                        if (RelaxAngleRevertBefore <= 0.0 || minAngle < RelaxAngleRevertAfter)
                        {
                            RelaxAngleRevertBefore = mesh.MinAngle0[t];
                            RelaxAngleRevertAfter = minAngle;
                        }
                    }
                    revertReason = 4;
                    break;
                }
                if (drift > maxDrift)
                    maxDrift = drift;
                sumDrift += drift;
                rings[t] = ring;
            }

            // Every moved free vertex must stay inside the face or within the pin tolerance of its
            // outline.
            for (int i = 0; i < vertexCount && revertReason < 0; i++)
            {
                if (mesh.Pinned[i] || mesh.P[i].DistanceTo(mesh.P0[i]) < 1e-12)
                    continue;
                if (!RelaxInsideFace(face, mesh.P[i]))
                    revertReason = 3;
            }

            // A revert leaves the pieces untouched; only the counters change.
            if (revertReason >= 0)
            {
                lock (RelaxStatsLock)
                {
                    RelaxFacesReverted++;
                    if (revertReason < RelaxRevertReasons.Length)
                        RelaxRevertReasons[revertReason]++;
                }
                return;
            }

            // Loops were built one per piece in order, so rings[i] belongs to pieces[i].
            for (int i = 0; i < pieces.Count; i++)
                pieces[i].Ring = rings[i];
            lock (RelaxStatsLock)
            {
                RelaxFacesRelaxed++;
                RelaxRingsMeasured += mesh.Loops.Count;
                RelaxSumAreaDriftPct += sumDrift * 100.0;
                if (maxDrift * 100.0 > RelaxMaxAreaDriftPct)
                    RelaxMaxAreaDriftPct = maxDrift * 100.0;
            }
        }

        /// <summary>
        /// Counts a skipped face and its reason. A reason outside the array is counted only in the
        /// total.
        /// </summary>
        private static void RelaxSkipped(int reason)
        {
            lock (RelaxStatsLock)
            {
                RelaxFacesSkipped++;
                if (reason >= 0 && reason < RelaxSkipReasons.Length)
                    RelaxSkipReasons[reason]++;
            }
        }

        /// <summary>
        /// Builds the shared-vertex mesh. It welds each piece ring into a loop of vertex ids,
        /// stitches T-vertices and counts edge uses to pin the outer boundary. Points on the face
        /// outline or near frontage lines are also pinned. The remaining vertices are classed as
        /// corners or straight points, and curved sides are frozen. It records per-vertex caps,
        /// slide axes and each loop's starting area and minimum angle. Returns null with skipReason
        /// set on a bad loop or an edge shared more than twice.
        /// </summary>
        private static RelaxMesh BuildRelaxMesh(List<FacePiece> pieces, Polyline face, RecursiveContext ctx, out int skipReason)
        {
            // Default reason for the early null returns on bad loops.
            skipReason = 2;
            RelaxMesh mesh = new RelaxMesh();
            Dictionary<long, List<int>> grid = new Dictionary<long, List<int>>();

            for (int p = 0; p < pieces.Count; p++)
            {
                Polyline ring = pieces[p].Ring;
                if (ring == null || ring.Count < 4)
                    return null;
                int last = ring.Count - 1;
                // Drops the closing point that repeats the first.
                if (ring[0].DistanceTo(ring[last]) < RelaxWeldTol)
                    last--;
                List<int> loop = new List<int>(last + 1);
                for (int k = 0; k <= last; k++)
                {
                    int id = RelaxWeldVertex(mesh, grid, ring[k]);
                    // Consecutive points that weld to one vertex are recorded once.
                    if (loop.Count == 0 || loop[loop.Count - 1] != id)
                        loop.Add(id);
                }
                // Also removes trailing ids that welded to the first vertex.
                while (loop.Count > 1 && loop[0] == loop[loop.Count - 1])
                    loop.RemoveAt(loop.Count - 1);
                if (loop.Count < 3)
                    return null;
                // A ring that passes through the same vertex twice is not a simple loop.
                HashSet<int> seen = new HashSet<int>();
                for (int k = 0; k < loop.Count; k++)
                    if (!seen.Add(loop[k]))
                        return null;
                mesh.Loops.Add(loop);
            }

            // Face-outline flags are taken before stitching. Stitching adds no vertices, so the
            // array stays sized to mesh.P.
            bool[] onFace = new bool[mesh.P.Count];
            for (int i = 0; i < mesh.P.Count; i++)
                onFace[i] = RelaxDistToRing(face, mesh.P[i]) <= RelaxPinTol;
            // After stitching, an edge that had another piece's vertex lying on it passes through
            // that vertex, so neighbouring pieces share the same edges.
            RelaxStitchTVertices(mesh, onFace);

            int count = mesh.P.Count;
            mesh.Pinned = new bool[count];
            mesh.Corner = new bool[count];
            mesh.Frozen = new bool[count];
            mesh.Nbr = new int[count][];
            mesh.Gx = new double[count];
            mesh.Gy = new double[count];

            // The edge key packs the smaller id into the high 32 bits and the larger into the low
            // bits, so a-b and b-a share one key.
            Dictionary<long, int> edgeUse = new Dictionary<long, int>();
            List<List<int>> adjacency = new List<List<int>>(count);
            for (int i = 0; i < count; i++)
                adjacency.Add(new List<int>(4));
            foreach (List<int> loop in mesh.Loops)
            {
                for (int k = 0; k < loop.Count; k++)
                {
                    int va = loop[k];
                    int vb = loop[(k + 1) % loop.Count];
                    if (va == vb)
                        continue;
                    long key = va < vb ? ((long)va << 32) | (uint)vb : ((long)vb << 32) | (uint)va;
                    int uses;
                    edgeUse[key] = edgeUse.TryGetValue(key, out uses) ? uses + 1 : 1;
                    if (!adjacency[va].Contains(vb))
                        adjacency[va].Add(vb);
                    if (!adjacency[vb].Contains(va))
                        adjacency[vb].Add(va);
                }
            }

            // edges used once lie on the face boundary; more than twice is non-manifold
            foreach (KeyValuePair<long, int> edge in edgeUse)
            {
                if (edge.Value == 2)
                    continue;
                if (edge.Value > 2)
                {
                    skipReason = 0;
                    return null;
                }
                // An edge used by only one loop lies on the outer boundary of the pieces' union,
                // so both its ends are pinned.
                mesh.Pinned[(int)(edge.Key >> 32)] = true;
                mesh.Pinned[(int)(edge.Key & 0xFFFFFFFFL)] = true;
            }

            // Only frontage lines whose boxes touch the face box, inflated by StreetTol + 1, are
            // tested against each vertex.
            BoundingBox faceBox = face.BoundingBox;
            faceBox.Inflate(ctx.StreetTol + 1.0);
            List<Line> nearFrontage = new List<Line>();
            if (ctx.FrontageLines != null)
            {
                for (int i = 0; i < ctx.FrontageLines.Count; i++)
                {
                    BoundingBox box = ctx.FrontageLines[i].BoundingBox;
                    if (BoxesTouch(faceBox, box, 0.0))
                        nearFrontage.Add(ctx.FrontageLines[i]);
                }
            }

            for (int i = 0; i < count; i++)
            {
                if (mesh.Pinned[i])
                    continue;
                // Vertices on the face outline or within StreetTol of a nearby frontage line are
                // pinned, so the face boundary and street fronts keep their shape.
                if (RelaxDistToRing(face, mesh.P0[i]) <= RelaxPinTol)
                {
                    mesh.Pinned[i] = true;
                    continue;
                }
                for (int k = 0; k < nearFrontage.Count; k++)
                {
                    if (nearFrontage[k].DistanceTo(mesh.P0[i], true) <= ctx.StreetTol)
                    {
                        mesh.Pinned[i] = true;
                        break;
                    }
                }
            }

            // Neighbour lists are sorted so the order is stable. Pinned vertices and any vertex
            // without exactly two neighbours count as corners.
            for (int i = 0; i < count; i++)
            {
                int[] nbr = adjacency[i].ToArray();
                Array.Sort(nbr);
                mesh.Nbr[i] = nbr;
                if (mesh.Pinned[i] || nbr.Length != 2)
                {
                    mesh.Corner[i] = true;
                    continue;
                }
                // A two-neighbour vertex is a corner when its arms meet at under 135°; a
                // degenerate arm also makes it a corner.
                Vector3d toA = mesh.P0[nbr[0]] - mesh.P0[i];
                toA.Z = 0.0;
                Vector3d toB = mesh.P0[nbr[1]] - mesh.P0[i];
                toB.Z = 0.0;
                if (!toA.Unitize() || !toB.Unitize())
                    mesh.Corner[i] = true;
                else
                    mesh.Corner[i] = Vector3d.VectorAngle(toA, toB) * 180.0 / Math.PI < RelaxCornerAngleDeg;
            }

            // This must run after corners are known, since it walks sides from corner to corner.
            RelaxFreezeCurvedSides(mesh);

            mesh.Cap = new double[count];
            mesh.Slide = new Vector3d[count];
            for (int i = 0; i < count; i++)
            {
                double shortest = double.MaxValue;
                int[] nbr = mesh.Nbr[i];
                for (int k = 0; k < nbr.Length; k++)
                    shortest = Math.Min(shortest, mesh.P0[nbr[k]].DistanceTo(mesh.P0[i]));
                // Cap example: a shortest incident edge of 8 m gives min(1, 0.4) = 0.4 m, and a
                // vertex without neighbours gets 1 m.
                mesh.Cap[i] = shortest == double.MaxValue ? RelaxMoveCap : Math.Min(RelaxMoveCap, RelaxMoveCapFraction * shortest);
                // Only three-way junctions with a through line get a slide axis along that line.
                // RelaxProjectAreas then moves them only along it.
                if (nbr.Length != 3)
                    continue;
                int armA, armB, side;
                if (!RelaxThroughArms(mesh, i, nbr, out armA, out armB, out side))
                    continue;
                Vector3d slide = mesh.P0[armB] - mesh.P0[armA];
                slide.Z = 0.0;
                if (slide.Unitize())
                    mesh.Slide[i] = slide;
            }

            // The starting signed area and minimum interior angle of each loop are the references
            // for area correction and for the final checks.
            mesh.Area0 = new double[mesh.Loops.Count];
            mesh.MinAngle0 = new double[mesh.Loops.Count];
            for (int t = 0; t < mesh.Loops.Count; t++)
            {
                mesh.Area0[t] = RelaxSignedArea(mesh, mesh.Loops[t]);
                Polyline ring = new Polyline();
                for (int k = 0; k < mesh.Loops[t].Count; k++)
                    ring.Add(mesh.P[mesh.Loops[t][k]]);
                ring.Add(mesh.P[mesh.Loops[t][0]]);
                mesh.MinAngle0[t] = RelaxMinInteriorAngle(ring);
            }

            skipReason = -1;
            return mesh;
        }

        /// <summary>
        /// Returns the id of an existing vertex within RelaxWeldTol on both X and Y, searching the
        /// point's grid cell and its eight neighbours. Otherwise it appends the point to P and P0
        /// as a new vertex and files it in its cell.
        /// </summary>
        private static int RelaxWeldVertex(RelaxMesh m, Dictionary<long, List<int>> grid, Point3d p)
        {
            long cellX = (long)Math.Floor(p.X / RelaxWeldTol);
            long cellY = (long)Math.Floor(p.Y / RelaxWeldTol);
            for (long dx = -1; dx <= 1; dx++)
            {
                for (long dy = -1; dy <= 1; dy++)
                {
                    List<int> cell;
                    if (!grid.TryGetValue(RelaxCellKey(cellX + dx, cellY + dy), out cell))
                        continue;
                    for (int j = 0; j < cell.Count; j++)
                    {
                        Point3d q = m.P[cell[j]];
                        // The match is per axis, a square of side 2 × tolerance. The 3 × 3 cell
                        // search covers it because each cell is one tolerance wide.
                        if (Math.Abs(q.X - p.X) <= RelaxWeldTol && Math.Abs(q.Y - p.Y) <= RelaxWeldTol)
                            return cell[j];
                    }
                }
            }

            int id = m.P.Count;
            m.P.Add(p);
            m.P0.Add(p);
            long key = RelaxCellKey(cellX, cellY);
            List<int> bucket;
            if (!grid.TryGetValue(key, out bucket))
            {
                bucket = new List<int>(2);
                grid[key] = bucket;
            }
            bucket.Add(id);
            return id;
        }

        /// <summary>
        /// Hashes a cell pair into one long key. Two cells may share a key, which does no harm
        /// because RelaxWeldVertex compares the coordinates of every candidate.
        /// </summary>
        private static long RelaxCellKey(long cx, long cy)
        {
            return (cx * 73856093L) ^ (cy * 19349663L);
        }

        /// <summary>
        /// Inserts into each loop edge any vertex of another loop that lies on that edge's
        /// interior, in order along the edge, so neighbouring pieces share exactly the same edges.
        /// Vertices off the face outline are snapped onto the edge in both P and P0; vertices on
        /// the outline keep their position.
        /// </summary>
        private static void RelaxStitchTVertices(RelaxMesh m, bool[] onFace)
        {
            // Only vertices that existed before stitching are candidates; no vertex is created.
            int original = m.P.Count;
            for (int l = 0; l < m.Loops.Count; l++)
            {
                List<int> loop = m.Loops[l];
                HashSet<int> inLoop = new HashSet<int>(loop);
                List<int> stitched = new List<int>(loop.Count);
                List<KeyValuePair<double, int>> hits = new List<KeyValuePair<double, int>>();
                for (int k = 0; k < loop.Count; k++)
                {
                    int i0 = loop[k];
                    int i1 = loop[(k + 1) % loop.Count];
                    Point3d a = m.P[i0];
                    Point3d b = m.P[i1];
                    stitched.Add(i0);
                    double dx = b.X - a.X;
                    double dy = b.Y - a.Y;
                    double len2 = dx * dx + dy * dy;
                    if (len2 < 1e-6)
                        continue;

                    double minX = Math.Min(a.X, b.X) - RelaxConformTol;
                    double maxX = Math.Max(a.X, b.X) + RelaxConformTol;
                    double minY = Math.Min(a.Y, b.Y) - RelaxConformTol;
                    double maxY = Math.Max(a.Y, b.Y) + RelaxConformTol;
                    hits.Clear();
                    for (int v = 0; v < original; v++)
                    {
                        if (inLoop.Contains(v))
                            continue;
                        Point3d p = m.P[v];
                        if (p.X < minX || p.X > maxX || p.Y < minY || p.Y > maxY)
                            continue;
                        // t is the projection parameter along a→b, and a hit must lie strictly
                        // inside the edge.
                        double t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2;
                        if (t <= 0.0 || t >= 1.0)
                            continue;
                        double ex = a.X + dx * t - p.X;
                        double ey = a.Y + dy * t - p.Y;
                        if (ex * ex + ey * ey > RelaxConformTol * RelaxConformTol)
                            continue;
                        // A hit must also be at least one weld tolerance from either end, so an
                        // end vertex is not inserted a second time.
                        double along = t * Math.Sqrt(len2);
                        if (along < RelaxWeldTol || along > Math.Sqrt(len2) - RelaxWeldTol)
                            continue;
                        hits.Add(new KeyValuePair<double, int>(t, v));
                    }
                    if (hits.Count == 0)
                        continue;

                    // Hits are sorted by t, then by id, so several vertices on one edge go in
                    // along the edge and ties resolve the same way every run.
                    hits.Sort((x, y) => x.Key != y.Key ? x.Key.CompareTo(y.Key) : x.Value.CompareTo(y.Value));
                    foreach (KeyValuePair<double, int> hit in hits)
                    {
                        int v = hit.Value;
                        if (stitched[stitched.Count - 1] == v)
                            continue;
                        // Snapping onto the edge keeps the two new edges collinear with the edge
                        // they replace. Outline vertices stay put so the face boundary is
                        // unchanged.
                        if (!onFace[v])
                        {
                            Point3d snapped = new Point3d(a.X + dx * hit.Key, a.Y + dy * hit.Key, m.P[v].Z);
                            m.P[v] = snapped;
                            m.P0[v] = snapped;
                        }
                        stitched.Add(v);
                        inLoop.Add(v);
                    }
                }
                if (stitched.Count != loop.Count)
                    m.Loops[l] = stitched;
            }
        }

        /// <summary>
        /// Walks from each corner along chains of non-corner vertices to the next corner and sums
        /// their signed turning. A chain turning more than RelaxSideTurnDeg is marked corner and
        /// frozen so arcs keep their shape; four vertices each turning 10° sum to 40° and freeze.
        /// Non-corner vertices that no walk reached, such as a loop with no corner, are frozen too.
        /// </summary>
        private static void RelaxFreezeCurvedSides(RelaxMesh m)
        {
            int count = m.P.Count;
            bool[] visited = new bool[count];
            List<int> side = new List<int>();
            for (int c = 0; c < count; c++)
            {
                if (!m.Corner[c])
                    continue;
                int[] nbr = m.Nbr[c];
                for (int k = 0; k < nbr.Length; k++)
                {
                    int prev = c;
                    int cur = nbr[k];
                    if (m.Corner[cur] || visited[cur])
                        continue;

                    side.Clear();
                    // The guard caps a walk at the vertex count in case the chain loops.
                    int guard = count + 2;
                    while (!m.Corner[cur] && guard-- > 0)
                    {
                        side.Add(cur);
                        visited[cur] = true;
                        int[] next = m.Nbr[cur];
                        if (next.Length != 2)
                            break;
                        // Continues away from the vertex just left.
                        int following = next[0] == prev ? next[1] : next[0];
                        prev = cur;
                        cur = following;
                    }
                    if (side.Count == 0)
                        continue;

                    double turn = 0.0;
                    int from = c;
                    for (int t = 0; t < side.Count; t++)
                    {
                        int at = side[t];
                        int to = t + 1 < side.Count ? side[t + 1] : cur;
                        Vector3d inDir = m.P0[at] - m.P0[from];
                        inDir.Z = 0.0;
                        Vector3d outDir = m.P0[to] - m.P0[at];
                        outDir.Z = 0.0;
                        if (inDir.Unitize() && outDir.Unitize())
                        {
                            double angle = Vector3d.VectorAngle(inDir, outDir) * 180.0 / Math.PI;
                            // The cross-product sign gives the turn direction, so left and right
                            // turns cancel: a zigzag of +10° and -10° sums to zero and stays free.
                            turn += inDir.X * outDir.Y - inDir.Y * outDir.X >= 0.0 ? angle : -angle;
                        }
                        from = at;
                    }

                    if (Math.Abs(turn) > RelaxSideTurnDeg)
                    {
                        for (int s = 0; s < side.Count; s++)
                        {
                            m.Corner[side[s]] = true;
                            m.Frozen[side[s]] = true;
                        }
                    }
                }
            }

            for (int i = 0; i < count; i++)
            {
                if (!m.Corner[i] && !visited[i])
                {
                    m.Corner[i] = true;
                    m.Frozen[i] = true;
                }
            }
        }

        /// <summary>
        /// One in-place smoothing pass: each free vertex moves halfway toward a weighted target,
        /// and later vertices see earlier moves in the same pass. Straight vertices aim at their
        /// neighbours' midpoint. Corners aim at a mix of their start point and, at a T-junction, a
        /// squared position. Every move is capped from the start point.
        /// </summary>
        private static void RelaxSweep(RelaxMesh m)
        {
            int count = m.P.Count;
            for (int i = 0; i < count; i++)
            {
                if (m.Pinned[i] || m.Frozen[i])
                    continue;
                int[] nbr = m.Nbr[i];
                double sx = 0.0;
                double sy = 0.0;
                double weight = 0.0;
                if (!m.Corner[i] && nbr.Length == 2)
                {
                    sx = (m.P[nbr[0]].X + m.P[nbr[1]].X) * 0.5;
                    sy = (m.P[nbr[0]].Y + m.P[nbr[1]].Y) * 0.5;
                    weight = RelaxWeightStraight;
                }
                else
                {
                    int armA, armB, side;
                    if (nbr.Length == 3 && RelaxThroughArms(m, i, nbr, out armA, out armB, out side))
                    {
                        Point3d here = m.P[i];
                        Vector3d axis = m.P[armB] - m.P[armA];
                        axis.Z = 0.0;
                        if (axis.Unitize())
                        {
                            // foot slides the vertex along the through axis to where the side
                            // neighbour projects onto it, which makes the side arm square to the
                            // through line.
                            Point3d foot = here + axis * ((m.P[side] - here) * axis);
                            Vector3d shift = foot - m.P0[i];
                            shift.Z = 0.0;
                            // The squaring target is used only if it lies within 20% of the
                            // shortest arm and within the cap, measured from the start position.
                            double reach = RelaxSquareReach * Math.Min(m.P0[armA].DistanceTo(m.P0[i]),
                                Math.Min(m.P0[armB].DistanceTo(m.P0[i]), m.P0[side].DistanceTo(m.P0[i])));
                            if (shift.Length <= Math.Min(reach, m.Cap[i]))
                            {
                                sx += RelaxWeightSquare * foot.X;
                                sy += RelaxWeightSquare * foot.Y;
                                weight += RelaxWeightSquare;
                            }
                        }
                    }
                    // A weak pull to the start point keeps corners from drifting when there is no
                    // squaring target.
                    sx += RelaxWeightClose * m.P0[i].X;
                    sy += RelaxWeightClose * m.P0[i].Y;
                    weight += RelaxWeightClose;
                }
                if (weight < 1e-12)
                    continue;
                Point3d current = m.P[i];
                // With a squaring target and the start pull, the target is (0.3 foot + 0.1 start)
                // / 0.4, and the vertex moves half the gap to it.
                m.P[i] = RelaxCapped(m, i,
                    current.X + RelaxStep * (sx / weight - current.X),
                    current.Y + RelaxStep * (sy / weight - current.Y));
            }
        }

        /// <summary>
        /// Among the three neighbour pairs, picks the most opposite pair with a dot below
        /// RelaxThroughDot as the through arms. The remaining neighbour is the side; its index is 3
        /// - f - g because the three indices sum to 3. Returns false when no pair is straight
        /// enough.
        /// </summary>
        private static bool RelaxThroughArms(RelaxMesh m, int i, int[] nb, out int armA, out int armB, out int side)
        {
            armA = -1;
            armB = -1;
            side = -1;
            double best = 0.0;
            for (int f = 0; f < 3; f++)
            {
                for (int g = f + 1; g < 3; g++)
                {
                    Vector3d u = m.P[nb[f]] - m.P[i];
                    u.Z = 0.0;
                    Vector3d w = m.P[nb[g]] - m.P[i];
                    w.Z = 0.0;
                    if (!u.Unitize() || !w.Unitize())
                        continue;
                    double dot = u * w;
                    if (dot >= RelaxThroughDot || dot >= best)
                        continue;
                    best = dot;
                    armA = nb[f];
                    armB = nb[g];
                    side = nb[3 - f - g];
                }
            }
            return armA >= 0;
        }

        /// <summary>
        /// Restores each loop's starting signed area by moving free vertices along the area
        /// gradient. The shoelace gradient at a vertex is half the perpendicular of next - prev.
        /// Moving every vertex by scale × gradient changes the area by about scale × the sum of
        /// squared gradients, so scale = 0.8 × deficit / norm removes 80% of the deficit per pass.
        /// A deficit of 2 m2 with norm 10 gives scale 0.16.
        /// </summary>
        private static void RelaxProjectAreas(RelaxMesh m, int passes)
        {
            for (int pass = 0; pass < passes; pass++)
            {
                for (int l = 0; l < m.Loops.Count; l++)
                {
                    List<int> loop = m.Loops[l];
                    int n = loop.Count;
                    double deficit = m.Area0[l] - RelaxSignedArea(m, loop);
                    // Loops whose area already matches are left alone.
                    if (Math.Abs(deficit) < Math.Abs(m.Area0[l]) * 1e-9)
                        continue;

                    double cornerNorm = 0.0;
                    double totalNorm = 0.0;
                    for (int k = 0; k < n; k++)
                    {
                        int v = loop[k];
                        if (m.Pinned[v] || m.Frozen[v])
                            continue;
                        Point3d prev = m.P[loop[(k - 1 + n) % n]];
                        Point3d next = m.P[loop[(k + 1) % n]];
                        // Gx and Gy are scratch values per vertex. A vertex shared by several
                        // loops has them recomputed for each loop before use.
                        m.Gx[v] = 0.5 * (next.Y - prev.Y);
                        m.Gy[v] = 0.5 * (prev.X - next.X);
                        Vector3d slide = m.Slide[v];
                        // T-junction vertices keep only the part of the gradient along their
                        // through line.
                        if (slide.X != 0.0 || slide.Y != 0.0)
                        {
                            double along = m.Gx[v] * slide.X + m.Gy[v] * slide.Y;
                            m.Gx[v] = along * slide.X;
                            m.Gy[v] = along * slide.Y;
                        }
                        double g2 = m.Gx[v] * m.Gx[v] + m.Gy[v] * m.Gy[v];
                        totalNorm += g2;
                        if (m.Corner[v])
                            cornerNorm += g2;
                    }

                    // Corners normally take the correction; if they carry under 5% of the squared
                    // gradient, straight vertices move too.
                    bool allMove = cornerNorm < totalNorm * RelaxAreaCornerFallback;
                    double norm = allMove ? totalNorm : cornerNorm;
                    if (norm < 1e-12)
                        continue;
                    double scale = RelaxAreaStep * deficit / norm;
                    for (int k = 0; k < n; k++)
                    {
                        int v = loop[k];
                        if (m.Pinned[v] || m.Frozen[v] || (!allMove && !m.Corner[v]))
                            continue;
                        Point3d p = m.P[v];
                        m.P[v] = RelaxCapped(m, v, p.X + scale * m.Gx[v], p.Y + scale * m.Gy[v]);
                    }
                }
            }
        }

        /// <summary>
        /// Limits a move to the vertex cap measured from its start point, scaling the offset back
        /// along the same direction. Z is always the start Z.
        /// </summary>
        private static Point3d RelaxCapped(RelaxMesh m, int i, double x, double y)
        {
            double dx = x - m.P0[i].X;
            double dy = y - m.P0[i].Y;
            double dist = Math.Sqrt(dx * dx + dy * dy);
            if (dist > m.Cap[i] && dist > 1e-12)
            {
                double f = m.Cap[i] / dist;
                return new Point3d(m.P0[i].X + dx * f, m.P0[i].Y + dy * f, m.P0[i].Z);
            }
            return new Point3d(x, y, m.P0[i].Z);
        }

        /// <summary>
        /// Shoelace area of a loop on current positions; its sign follows the loop's orientation.
        /// </summary>
        private static double RelaxSignedArea(RelaxMesh m, List<int> loop)
        {
            double sum = 0.0;
            int n = loop.Count;
            for (int i = 0; i < n; i++)
            {
                Point3d a = m.P[loop[i]];
                Point3d b = m.P[loop[(i + 1) % n]];
                sum += a.X * b.Y - b.X * a.Y;
            }
            return sum * 0.5;
        }

        /// <summary>
        /// Smallest interior angle of a closed polyline in degrees, taking the ring as clockwise: a
        /// right turn of 90° gives 90°, and a left turn of 30° gives a reflex 210°. Edges shorter
        /// than 0.5 m are skipped, and with nothing measured it returns 180.
        /// </summary>
        private static double RelaxMinInteriorAngle(Polyline pl)
        {
            if (pl == null || pl.Count < 4)
                return 180.0;
            int n = pl.Count - 1;
            double min = 360.0;
            for (int i = 0; i < n; i++)
            {
                Vector3d inDir = pl[i] - pl[(i - 1 + n) % n];
                inDir.Z = 0.0;
                Vector3d outDir = pl[(i + 1) % n] - pl[i];
                outDir.Z = 0.0;
                if (inDir.Length < 0.5 || outDir.Length < 0.5)
                    continue;
                if (!inDir.Unitize() || !outDir.Unitize())
                    continue;
                double turn = Vector3d.VectorAngle(inDir, outDir) * 180.0 / Math.PI;
                double interior = inDir.X * outDir.Y - inDir.Y * outDir.X > 0.0 ? 180.0 + turn : 180.0 - turn;
                if (interior < min)
                    min = interior;
            }
            return min == 360.0 ? 180.0 : min;
        }

        /// <summary>
        /// Distance in XY from a point to the nearest segment of the polyline, clamping the
        /// projection onto each segment.
        /// </summary>
        private static double RelaxDistToRing(Polyline ring, Point3d p)
        {
            double best = double.MaxValue;
            for (int i = 0; i < ring.Count - 1; i++)
            {
                Point3d a = ring[i];
                Point3d b = ring[i + 1];
                double dx = b.X - a.X;
                double dy = b.Y - a.Y;
                double len2 = dx * dx + dy * dy;
                double t = len2 < 1e-18 ? 0.0 : ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2;
                if (t < 0.0)
                    t = 0.0;
                else if (t > 1.0)
                    t = 1.0;
                double ex = a.X + dx * t - p.X;
                double ey = a.Y + dy * t - p.Y;
                double d2 = ex * ex + ey * ey;
                if (d2 < best)
                    best = d2;
            }
            return best == double.MaxValue ? double.MaxValue : Math.Sqrt(best);
        }

        /// <summary>
        /// Even-odd ray-crossing test in XY that also accepts points within RelaxPinTol of the
        /// outline, so vertices pinned on or near it pass.
        /// </summary>
        private static bool RelaxInsideFace(Polyline face, Point3d p)
        {
            bool inside = false;
            int n = face.Count - 1;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                Point3d a = face[i];
                Point3d b = face[j];
                if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                    inside = !inside;
            }
            return inside || RelaxDistToRing(face, p) <= RelaxPinTol;
        }

        /// <summary>
        /// Handles lots above maxLotArea. A lot without street edges becomes core and a through lot
        /// is kept. Other lots are re-cut along their longest frontage when the re-cut preserves
        /// area. It iterates from the end, so removing a piece and appending its replacements never
        /// skips an unvisited one; appended pieces wait for the next FinaliseFace pass.
        /// </summary>
        private static bool SplitOversizedLots(List<FacePiece> pieces, RecursiveContext ctx, double maxLotArea)
        {
            bool changed = false;
            for (int i = pieces.Count - 1; i >= 0; i--)
            {
                FacePiece piece = pieces[i];
                if (piece.IsCore)
                    continue;
                double area = PolyArea(piece.Ring);
                if (area <= maxLotArea)
                    continue;
                List<int> street = AParcel.IdentifyStreetEdgeIndices(piece.Ring, ctx.FrontageLines, ctx.StreetTol) ?? new List<int>();
                if (street.Count == 0)
                {
                    piece.IsCore = true;
                    changed = true;
                    continue;
                }
                if (IsThroughLot(piece.Ring, street))
                    continue;
                List<FacePiece> recut = RecutAlongFrontage(piece.Ring, street, ctx, area);
                if (recut == null)
                    continue;
                if (Verbose)
                    Console.WriteLine($"      finalise: {area:0} m2 lot re-cut into {recut.Count} piece(s)");
                pieces.RemoveAt(i);
                pieces.AddRange(recut);
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Splits an oversized lot with straight cutters, spaced evenly and perpendicular to its
        /// longest frontage run, and returns the pieces. It returns null if the frontage is too
        /// short, the split gives fewer than two pieces, or the areas disagree by more than 0.5%.
        /// Pieces without street edges come back as cores.
        /// </summary>
        private static List<FacePiece> RecutAlongFrontage(Polyline ring, List<int> streetIdx, RecursiveContext ctx, double area)
        {
            int segCount = ring.Count - 1;
            List<int> street = streetIdx.Where(i => i >= 0 && i < segCount).Distinct().OrderBy(i => i).ToList();
            if (street.Count == 0)
                return null;

            Polyline chain = null;
            foreach (List<int> run in FrontageRuns(street, segCount))
            {
                Polyline candidate = ChainPolyline(ring, run);
                if (candidate != null && candidate.Count >= 2 && (chain == null || candidate.Length > chain.Length))
                    chain = candidate;
            }
            if (chain == null)
                return null;

            chain = ResampleChain(chain, Math.Min(ctx.Step * 0.5, 10.0));
            double runLen = chain.Length;
            int maxLots = (int)Math.Floor(runLen / Math.Max(4.0, ctx.Step * 0.5));
            if (maxLots < 2)
                return null;
            // The lot count is the area over the target, at least 2 and at most one lot per max(4
            // m, half a step) of frontage. For area 1500, target 400, 40 m of frontage and step
            // 14: round(3.75) = 4 against a limit of floor(40 / 7) = 5, so 4 lots with cutters at
            // 10, 20 and 30 m.
            int lotCount = Math.Max(2, Math.Min((int)Math.Round(area / ctx.TargetParcelArea), maxLots));
            // Cutters reach the box diagonal plus 10 m, so they cross the whole lot whatever its
            // depth.
            double reach = ring.BoundingBox.Diagonal.Length + 10.0;
            List<Curve> cutters = new List<Curve>();
            double halfWindow = Math.Max(ctx.Step * TangentWindowSteps, 1.0);
            for (int k = 1; k < lotCount; k++)
            {
                double at = runLen * k / lotCount;
                Point3d pt;
                Vector3d tan;
                if (!PointAndTangentAt(chain, at, out pt, out tan))
                    continue;
                // The direction comes from the smoothed tangent rather than the local segment, so
                // a short kink in the frontage does not tilt the cutter.
                Vector3d inward = -Vector3d.CrossProduct(Vector3d.ZAxis, SmoothTangentAt(chain, at, halfWindow));
                if (!inward.Unitize())
                    continue;
                cutters.Add(new LineCurve(pt - inward * 1.0, pt + inward * reach));
            }
            if (cutters.Count == 0)
                return null;

            List<Polyline> split = SplitFace(ring, cutters);
            if (split.Count < 2)
                return null;

            List<FacePiece> pieces = new List<FacePiece>();
            foreach (Polyline part in split)
            {
                Polyline norm = NormaliseRing(part);
                if (norm == null || PolyArea(norm) < 1e-6)
                    continue;
                bool onStreet = (AParcel.IdentifyStreetEdgeIndices(norm, ctx.FrontageLines, ctx.StreetTol) ?? new List<int>()).Count > 0;
                pieces.Add(new FacePiece(norm, !onStreet));
            }
            if (pieces.Count < 2)
                return null;
            double total = pieces.Sum(p => PolyArea(p.Ring));
            if (Math.Abs(total - area) > area * 0.005)
                return null;
            return pieces;
        }

        /// <summary>
        /// Repeatedly takes the smallest non-core piece under areaFloor and unions it with a
        /// neighbour sharing boundary. It prefers, in order: a lot whose shape stays tidy within
        /// the cap, any lot within the cap, a core, then any piece. A sliver with no usable
        /// neighbour is set aside until the next successful merge. The loop ends when no sliver is
        /// left or the guard runs out.
        /// </summary>
        private static bool MergeFaceSlivers(List<FacePiece> pieces, double areaFloor, double areaCap)
        {
            bool changed = false;
            HashSet<FacePiece> stuck = new HashSet<FacePiece>();
            // The guard of 4 × pieces + 16 iterations bounds the loop, since set-aside slivers
            // become candidates again after each merge.
            int guard = pieces.Count * 4 + 16;
            while (guard-- > 0)
            {
                int sliver = -1;
                double sliverArea = double.MaxValue;
                for (int i = 0; i < pieces.Count; i++)
                {
                    if (pieces[i].IsCore || stuck.Contains(pieces[i]))
                        continue;
                    double area = PolyArea(pieces[i].Ring);
                    if (area < areaFloor && area < sliverArea)
                    {
                        sliver = i;
                        sliverArea = area;
                    }
                }
                if (sliver < 0)
                    break;

                BoundingBox box = pieces[sliver].Ring.BoundingBox;
                List<KeyValuePair<double, int>> neighbours = new List<KeyValuePair<double, int>>();
                for (int s = 0; s < pieces.Count; s++)
                {
                    // The box test within 0.5 m filters before the costlier shared-perimeter
                    // check, and only neighbours sharing more than 0.05 m of edge are candidates.
                    if (s == sliver || !BoxesTouch(box, pieces[s].Ring.BoundingBox, 0.5))
                        continue;
                    double shared = SharedPerimeter(pieces[sliver].Ring, pieces[s].Ring);
                    if (shared > 0.05)
                        neighbours.Add(new KeyValuePair<double, int>(shared, s));
                }
                // Neighbours sharing the most boundary come first; ties go by index.
                neighbours.Sort((x, y) => x.Key != y.Key ? y.Key.CompareTo(x.Key) : x.Value.CompareTo(y.Value));

                int partner = -1;
                Polyline merged = null;
                bool mergedIsCore = false;

                // lots first: tidy unions, then any union
                for (int pass = 0; pass < 2 && partner < 0; pass++)
                {
                    foreach (KeyValuePair<double, int> nb in neighbours)
                    {
                        FacePiece other = pieces[nb.Value];
                        if (other.IsCore || sliverArea + PolyArea(other.Ring) > areaCap)
                            continue;
                        Polyline union;
                        if (!TryUnionRings(pieces[sliver].Ring, other.Ring, out union))
                            continue;
                        // The tidiness veto applies only in pass 0.
                        if (pass == 0 && Rectangularity(union) < Rectangularity(other.Ring) * MergeTidinessVeto)
                            continue;
                        partner = nb.Value;
                        merged = union;
                        mergedIsCore = false;
                        break;
                    }
                }

                // then cores, then anything
                for (int pass = 1; pass < 3 && partner < 0; pass++)
                {
                    foreach (KeyValuePair<double, int> nb in neighbours)
                    {
                        FacePiece other = pieces[nb.Value];
                        // Pass 1 tries cores only. Pass 2 takes any neighbour with no cap check,
                        // and the union keeps the partner's core flag.
                        if (pass == 1 && !other.IsCore)
                            continue;
                        Polyline union;
                        if (!TryUnionRings(pieces[sliver].Ring, other.Ring, out union))
                            continue;
                        partner = nb.Value;
                        merged = union;
                        mergedIsCore = other.IsCore;
                        break;
                    }
                }

                if (partner < 0)
                {
                    stuck.Add(pieces[sliver]);
                    continue;
                }
                // The higher index is removed first so the lower one stays valid, and the union is
                // appended.
                pieces.RemoveAt(Math.Max(sliver, partner));
                pieces.RemoveAt(Math.Min(sliver, partner));
                pieces.Add(new FacePiece(merged, mergedIsCore));
                // A merge changes neighbourhoods, so set-aside slivers get another try.
                stuck.Clear();
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Unions two rings with the Rhino curve boolean at 0.01 tolerance. It accepts only a
        /// single closed polyline without self-intersections whose area matches the two inputs
        /// within 0.5%, so overlapping or gapped pairs are rejected. Spikes and collinear points
        /// are removed, and the result is returned clockwise.
        /// </summary>
        private static bool TryUnionRings(Polyline a, Polyline b, out Polyline merged)
        {
            merged = null;
            Curve[] union;
            try
            {
                union = Curve.CreateBooleanUnion(new Curve[] { a.ToPolylineCurve(), b.ToPolylineCurve() }, 0.01);
            }
            catch
            {
                return false;
            }
            // Two separate curves mean the rings did not touch.
            if (union == null || union.Length != 1)
                return false;

            Polyline ring;
            if (!union[0].TryGetPolyline(out ring) || ring == null)
                return false;
            ring = StripAntennas(ring);
            if (ring == null || !ring.IsValid || !ring.IsClosed || ring.Count < 4)
                return false;
            if (AFnPolyline.FindSelfIntersections(ring).Count > 0)
                return false;
            ring = RemoveCollinear(ring, CollinearSagitta);
            if (ring == null || !ring.IsValid || !ring.IsClosed || ring.Count < 4)
                return false;
            if (AFnPolyline.FindSelfIntersections(ring).Count > 0)
                return false;

            double expected = PolyArea(a) + PolyArea(b);
            if (expected > 1e-9 && Math.Abs(PolyArea(ring) - expected) > expected * 0.005)
                return false;
            if (ring.ToNurbsCurve().ClosedCurveOrientation() == CurveOrientation.CounterClockwise)
                ring.Reverse();
            merged = ring;
            return true;
        }

        /// <summary>
        /// True when two street edges of the ring run in nearly opposite directions (dot at most
        /// -0.9, about 154° or more), so the lot fronts streets on opposite sides. Fewer than two
        /// street edges never count as through.
        /// </summary>
        private static bool IsThroughLot(Polyline ring, List<int> streetIdx)
        {
            if (streetIdx == null || streetIdx.Count < 2)
                return false;
            List<Vector3d> dirs = new List<Vector3d>();
            foreach (int idx in streetIdx)
            {
                if (idx < 0 || idx >= ring.Count - 1)
                    continue;
                Vector3d dir = ring[idx + 1] - ring[idx];
                dir.Z = 0.0;
                if (dir.Unitize())
                    dirs.Add(dir);
            }
            // Every pair of street-edge directions is compared; one opposite pair is enough.
            for (int i = 0; i < dirs.Count; i++)
                for (int j = i + 1; j < dirs.Count; j++)
                    if (dirs[i] * dirs[j] <= -0.9)
                        return true;
            return false;
        }

        /// <summary>
        /// Adds a midline of a core to the access candidates when the core is over twice the target
        /// area and its minimum box is more than two row depths across. A row depth of 18 m needs
        /// more than 36 m of width. Midline points are about 10 m apart along the long axis.
        /// </summary>
        private static void EmitAccessCandidate(Polyline ring, RecursiveContext ctx)
        {
            if (PolyArea(ring) <= ctx.TargetParcelArea * 2.0)
                return;
            Vector3d axis;
            double longExtent, shortExtent;
            if (!MinAreaBoxAxis(ring, out axis, out longExtent, out shortExtent))
                return;
            if (shortExtent <= ctx.MinRowDepth * 2.0)
                return;
            Polyline midline = OrientedMidline(ring, axis, 10.0);
            if (midline != null && midline.Count >= 2)
                ctx.AccessCandidates.Add(midline);
        }

        /// <summary>
        /// Sums the lengths of a's edges whose midpoints lie within 0.05 m of b's outline. It is
        /// measured on a only, and an edge counts in full whenever its midpoint touches b.
        /// </summary>
        private static double SharedPerimeter(Polyline a, Polyline b)
        {
            PolylineCurve other = b.ToPolylineCurve();
            double shared = 0.0;
            foreach (Line seg in a.GetSegments())
            {
                double t;
                if (other.ClosestPoint(seg.PointAt(0.5), out t, 0.05))
                    shared += seg.Length;
            }
            return shared;
        }

        /// <summary>
        /// XY overlap test of two boxes grown by tol; Z is ignored.
        /// </summary>
        private static bool BoxesTouch(BoundingBox a, BoundingBox b, double tol)
        {
            return a.Min.X - tol <= b.Max.X && b.Min.X - tol <= a.Max.X
                && a.Min.Y - tol <= b.Max.Y && b.Min.Y - tol <= a.Max.Y;
        }

        /// <summary>
        /// Unsigned area; null counts as zero.
        /// </summary>
        private static double PolyArea(Polyline ring)
        {
            return ring == null ? 0.0 : Math.Abs(AFnPolyline.SignedAreaXY(ring));
        }

        /// <summary>
        /// Area over the area of the smallest edge-aligned bounding box, capped at 1. A rectangle
        /// scores 1 and a right triangle 0.5; it is 0 when no box exists.
        /// </summary>
        private static double Rectangularity(Polyline ring)
        {
            Vector3d axis;
            double longExtent, shortExtent;
            if (ring == null || !MinAreaBoxAxis(ring, out axis, out longExtent, out shortExtent))
                return 0.0;
            double boxArea = longExtent * shortExtent;
            if (boxArea < 1e-9)
                return 0.0;
            return Math.Min(1.0, PolyArea(ring) / boxArea);
        }

        /// <summary>
        /// Depth for one frontage vertex from an inward ray. The local depth is the first hit
        /// distance less 0.1 m, at least 2; with no hit it is unbounded and the wanted depth is
        /// used. If another frontage is hit and two rows plus 2 m do not fit, the longer frontage
        /// takes the full local depth and the shorter gets 0. For wanted 28 and a hit at 50, 50 -
        /// 56 &lt; 2, so the longer gets 49.9. A fold of its own frontage halves the distance.
        /// </summary>
        private static double AdaptiveDepthRecursive(Polyline ring, Point3d pt, Vector3d inward, HashSet<int> excludeSegs,
            int[] subOf, int mySub, double[] subTotalLen, double depthWanted, double minRowDepth,
            out double rawT, out double localDepth)
        {
            double nearest = double.MaxValue;
            int hitSeg = -1;
            int n = ring.Count - 1;
            for (int s = 0; s < n; s++)
            {
                if (excludeSegs.Contains(s))
                    continue;
                Point3d a = ring[s];
                Point3d b = ring[s + 1];
                // Edges with an end within 0.75 m of the ray origin are skipped, so the
                // neighbouring edges at a corner are not hit at once.
                if (pt.DistanceTo(a) < 0.75 || pt.DistanceTo(b) < 0.75)
                    continue;
                double t;
                // Hits closer than 0.5 m are ignored.
                if (RaySegment(pt, inward, a, b, out t) && t > 0.5 && t < nearest)
                {
                    nearest = t;
                    hitSeg = s;
                }
            }

            if (hitSeg < 0)
            {
                rawT = depthWanted;
                localDepth = double.MaxValue;
                return depthWanted;
            }

            rawT = nearest;
            localDepth = Math.Max(2.0, nearest - 0.1);
            double depth = Math.Min(Math.Max(minRowDepth, depthWanted), localDepth);
            int other = subOf[hitSeg];
            if (other >= 0 && other != mySub)
            {
                if (nearest - 2.0 * depth < 2.0)
                {
                    bool wins = subTotalLen[mySub] > subTotalLen[other]
                        || (subTotalLen[mySub] == subTotalLen[other] && mySub < other);
                    return wins ? localDepth : 0.0;
                }
                return depth;
            }
            if (other == mySub)
                return Math.Min(depth, nearest * 0.5);
            // A plain side closer than depth + 2 m is reached outright, so no strip narrower than
            // 2 m is left behind.
            if (nearest - depth < 2.0)
                return localDepth;
            return depth;
        }

        /// <summary>
        /// Length-weighted mean direction of the chain segments within halfWindow of arcLen. The
        /// window is cut at the first turn sharper than SmoothingCornerDeg on either side of the
        /// segment holding arcLen. Returns that segment's direction when the sum vanishes, and the
        /// X axis for an empty chain.
        /// </summary>
        private static Vector3d SmoothTangentAt(Polyline chain, double arcLen, double halfWindow)
        {
            int segs = chain.Count - 1;
            if (segs < 1)
                return Vector3d.XAxis;

            Vector3d[] dir = new Vector3d[segs];
            double[] start = new double[segs];
            double[] len = new double[segs];
            double acc = 0.0;
            for (int i = 0; i < segs; i++)
            {
                Vector3d d = chain[i + 1] - chain[i];
                d.Z = 0.0;
                len[i] = d.Length;
                // Zero-length segments reuse the previous direction.
                dir[i] = len[i] > 1e-12 ? d / len[i] : (i > 0 ? dir[i - 1] : Vector3d.XAxis);
                start[i] = acc;
                acc += len[i];
            }

            int at = 0;
            while (at + 1 < segs && start[at + 1] <= arcLen)
                at++;

            // the window stops at the first sharp corner either side
            double lo = arcLen - halfWindow;
            double hi = arcLen + halfWindow;
            double cornerCos = Math.Cos(SmoothingCornerDeg * Math.PI / 180.0);
            for (int i = at; i + 1 < segs; i++)
            {
                if (dir[i] * dir[i + 1] < cornerCos)
                {
                    hi = Math.Min(hi, start[i + 1]);
                    break;
                }
            }
            for (int i = at; i > 0; i--)
            {
                if (dir[i - 1] * dir[i] < cornerCos)
                {
                    lo = Math.Max(lo, start[i]);
                    break;
                }
            }

            Vector3d sum = Vector3d.Zero;
            for (int i = 0; i < segs; i++)
            {
                double from = Math.Max(lo, start[i]);
                double to = Math.Min(hi, start[i] + len[i]);
                if (to > from)
                    sum += dir[i] * (to - from);
            }
            if (sum.Unitize())
                return sum;
            return dir[at];
        }

        /// <summary>
        /// Gives each station a unit cutter direction. The smoothed inward normal is taken as an
        /// angle and unwrapped so neighbours differ by less than π. Adjacent cutters are then
        /// clamped to turn by at most 0.9 × atan(width / (2 × depth)). A cutter tilted by atan(w /
        /// 2d) toward an upright neighbour would meet it at 2d, twice the lot depth. Width 14 and
        /// depth 20 allow about 17.4°.
        /// </summary>
        private static List<Vector3d> BandCutterDirections(Polyline chain, List<double> stations, double[] vDepth, double step)
        {
            List<Vector3d> dirs = new List<Vector3d>();
            int count = stations == null ? 0 : stations.Count;
            if (count == 0)
                return dirs;

            double halfWindow = Math.Max(step * TangentWindowSteps, 1.0);
            double[] angle = new double[count];
            for (int i = 0; i < count; i++)
            {
                Vector3d tan = SmoothTangentAt(chain, stations[i], halfWindow);
                Vector3d normal = -Vector3d.CrossProduct(Vector3d.ZAxis, tan);
                if (!normal.Unitize())
                    normal = Vector3d.YAxis;
                angle[i] = Math.Atan2(normal.Y, normal.X);
                // Adding whole turns keeps each angle within π of the previous one, so the
                // clamping below compares real turns rather than a jump across ±π.
                if (i > 0)
                    angle[i] += 2.0 * Math.PI * Math.Round((angle[i - 1] - angle[i]) / (2.0 * Math.PI));
            }

            // neighbouring cutters may not turn more than the lot between them allows
            double[] maxTurn = new double[Math.Max(0, count - 1)];
            for (int i = 0; i + 1 < count; i++)
            {
                double width = Math.Max(0.5, stations[i + 1] - stations[i]);
                double depth = Math.Max(1.0, Math.Max(DepthAtArc(chain, vDepth, stations[i]), DepthAtArc(chain, vDepth, stations[i + 1])));
                maxTurn[i] = 0.9 * Math.Atan(width / (2.0 * depth));
            }
            // Clamping forward and backward, twice, spreads the limit both ways along the band.
            for (int pass = 0; pass < 2; pass++)
            {
                for (int i = 1; i < count; i++)
                    angle[i] = ClampTo(angle[i], angle[i - 1] - maxTurn[i - 1], angle[i - 1] + maxTurn[i - 1]);
                for (int i = count - 2; i >= 0; i--)
                    angle[i] = ClampTo(angle[i], angle[i + 1] - maxTurn[i], angle[i + 1] + maxTurn[i]);
            }

            for (int i = 0; i < count; i++)
                dirs.Add(new Vector3d(Math.Cos(angle[i]), Math.Sin(angle[i]), 0.0));
            return dirs;
        }

        private static double ClampTo(double v, double lo, double hi)
        {
            return v < lo ? lo : v > hi ? hi : v;
        }

        /// <summary>
        /// Replaces a band's variable inward offset with a few straight runs. Anchors are the
        /// offset ends, each cutter tip, and the offset points either side of a switch between
        /// yielded and active vertices. From each anchor the line reaches the furthest later anchor
        /// that keeps every chain vertex in between within its loss/gain budget. Returns the plain
        /// offset for a budget under 0.25 m, fewer than two anchors, or an invalid or
        /// self-intersecting result.
        /// </summary>
        private static Polyline BuildRearLine(Polyline chain, double[] vDepth, double[] vLocal, double minRowDepth, double step,
            List<double> stations, List<Vector3d> dirs)
        {
            Polyline offset = OffsetChainInwardVar(chain, vDepth);
            if (offset == null || offset.Count < 3)
                return offset;

            int count = offset.Count;
            // A 14 m step gives a 3.5 m budget.
            double budget = Math.Min(step * RearFitToleranceSteps, RearFitToleranceMax);
            if (budget < 0.25)
                return offset;

            double[] arc = new double[count];
            Vector3d[] inward = new Vector3d[count];
            double[] rawDist = new double[count];
            double[] loss = new double[count];
            double[] gain = new double[count];
            for (int i = 0; i < count; i++)
            {
                if (i > 0)
                    arc[i] = arc[i - 1] + chain[i - 1].DistanceTo(chain[i]);
                inward[i] = VertexInward(chain, i);
                rawDist[i] = chain[i].DistanceTo(offset[i]);
                // Yielded vertices tolerate only 0.1 m either way, so the line hugs the frontage
                // there.
                if (vDepth[i] <= 0.0)
                {
                    loss[i] = 0.1;
                    gain[i] = 0.1;
                }
                else
                {
                    // Loss, how much shallower the row may become, never takes it below the row
                    // depth. Gain, how much deeper it may become, is limited to half the room left
                    // to the far side. Depth 25, row 18 and budget 3.5 allow 3.5 shallower, and a
                    // local depth of 28 limits gain to 1.5.
                    loss[i] = Math.Max(0.0, Math.Min(budget, vDepth[i] - minRowDepth));
                    double room = budget;
                    if (vLocal[i] < double.MaxValue && vDepth[i] < vLocal[i] - 0.25)
                        room = Math.Min(room, (vLocal[i] - vDepth[i]) * 0.5);
                    gain[i] = Math.Max(0.0, room);
                }
            }

            List<double> anchorArc = new List<double> { 0.0 };
            List<Point3d> anchorPt = new List<Point3d> { offset[0] };
            if (stations != null && dirs != null)
            {
                for (int k = 0; k < stations.Count && k < dirs.Count; k++)
                {
                    double depth = DepthAtArc(chain, vDepth, stations[k]);
                    if (depth <= 0.0)
                        continue;
                    Point3d pt;
                    Vector3d tan;
                    if (!PointAndTangentAt(chain, stations[k], out pt, out tan))
                        continue;
                    anchorArc.Add(stations[k]);
                    // Cutter tips are anchors, so the rear line passes through the end of each
                    // side cutter.
                    anchorPt.Add(pt + dirs[k] * depth);
                }
            }
            for (int i = 0; i + 1 < count; i++)
            {
                if ((vDepth[i] > 0.0) != (vDepth[i + 1] > 0.0))
                {
                    anchorArc.Add(arc[i]);
                    anchorPt.Add(offset[i]);
                    anchorArc.Add(arc[i + 1]);
                    anchorPt.Add(offset[i + 1]);
                }
            }
            anchorArc.Add(arc[count - 1]);
            anchorPt.Add(offset[count - 1]);

            // Anchors are sorted by arc, and one at the same arc within 1e-6 is dropped.
            List<int> order = Enumerable.Range(0, anchorArc.Count).OrderBy(idx => anchorArc[idx]).ThenBy(idx => idx).ToList();
            List<double> sortedArc = new List<double>();
            List<Point3d> sortedPt = new List<Point3d>();
            foreach (int idx in order)
            {
                if (sortedArc.Count > 0 && anchorArc[idx] - sortedArc[sortedArc.Count - 1] < 1e-6)
                    continue;
                sortedArc.Add(anchorArc[idx]);
                sortedPt.Add(anchorPt[idx]);
            }
            if (sortedArc.Count < 2)
                return offset;

            // greedily join anchors with the longest straight runs that stay within budget
            List<int> kept = new List<int> { 0 };
            // Greedy fit: from each kept anchor, extend to later anchors while the straight run
            // fits, stopping at the first that does not. The next anchor is always taken, so the
            // loop advances.
            int from = 0;
            while (from < sortedArc.Count - 1)
            {
                int reach = from + 1;
                for (int to = from + 2; to < sortedArc.Count; to++)
                {
                    if (!RunFitsRearLine(chain, arc, inward, rawDist, loss, gain, sortedArc[from], sortedArc[to], sortedPt[from], sortedPt[to]))
                        break;
                    reach = to;
                }
                kept.Add(reach);
                from = reach;
            }

            Polyline rear = new Polyline(kept.Select(idx => sortedPt[idx]));
            if (!rear.IsValid || rear.Count < 2)
                return offset;
            if (AFnPolyline.FindSelfIntersections(rear).Count > 0)
                return offset;
            if (Verbose)
                Console.WriteLine($"        rear line: {count} offset points, {sortedArc.Count} anchor(s) -> {rear.Count} straight run(s), budget {budget:0.0} m");
            return rear;
        }

        /// <summary>
        /// True when the line a-b lies, along the inward ray of each chain vertex between arcA and
        /// arcB, no closer than raw - loss and no further than raw + gain. A ray parallel to the
        /// line or pointing away from it fails the run.
        /// </summary>
        private static bool RunFitsRearLine(Polyline chain, double[] arc, Vector3d[] inward, double[] rawDist, double[] loss, double[] gain,
            double arcA, double arcB, Point3d a, Point3d b)
        {
            for (int i = 0; i < arc.Length; i++)
            {
                if (arc[i] < arcA - 1e-9 || arc[i] > arcB + 1e-9)
                    continue;
                double d;
                if (!DepthToLine(chain[i], inward[i], a, b, out d))
                    return false;
                if (d < rawDist[i] - loss[i] - 1e-9)
                    return false;
                if (d > rawDist[i] + gain[i] + 1e-9)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Distance along dir from origin to the infinite line through a and b, a length when dir
        /// is unit. Returns false if the ray is parallel to the line or the line is behind the
        /// origin.
        /// </summary>
        private static bool DepthToLine(Point3d origin, Vector3d dir, Point3d a, Point3d b, out double t)
        {
            t = 0.0;
            double ex = b.X - a.X;
            double ey = b.Y - a.Y;
            double denom = dir.X * ey - dir.Y * ex;
            if (Math.Abs(denom) < 1e-12)
                return false;
            t = ((a.X - origin.X) * ey - (a.Y - origin.Y) * ex) / denom;
            return t >= -1e-9;
        }

        /// <summary>
        /// Length to extend from a rear-line end: up to 0.5 m past the first outline hit beyond
        /// 0.05 m, but never more than wanted. When the ray hits nothing, wanted itself is used.
        /// </summary>
        private static double ExtendToRing(Polyline ring, Point3d from, Vector3d dir, double wanted)
        {
            double nearest = double.MaxValue;
            for (int i = 0; i + 1 < ring.Count; i++)
            {
                double t;
                if (RaySegment(from, dir, ring[i], ring[i + 1], out t) && t > 0.05 && t < nearest)
                    nearest = t;
            }
            if (nearest == double.MaxValue)
                return wanted;
            return Math.Min(wanted, nearest + 0.5);
        }

        /// <summary>
        /// Nearest hit beyond 0.1 m of a ray with any segment of the chain; false when there is
        /// none.
        /// </summary>
        private static bool RayToChain(Point3d origin, Vector3d dir, Polyline chain, out double t)
        {
            t = double.MaxValue;
            for (int i = 0; i + 1 < chain.Count; i++)
            {
                double hit;
                if (RaySegment(origin, dir, chain[i], chain[i + 1], out hit) && hit > 0.1 && hit < t)
                    t = hit;
            }
            return t < double.MaxValue;
        }

        /// <summary>
        /// Drops, one at a time and rescanning after each, any vertex whose distance to the chord
        /// between its neighbours is at most tol, keeping at least three. A vertex 0.03 m off a 20
        /// m chord goes at tol 0.05. The input is returned instead if the result is invalid,
        /// self-intersecting or off in area by more than 0.2%. Closed rings with fewer than five
        /// points are returned as they are.
        /// </summary>
        private static Polyline RemoveCollinear(Polyline ring, double tol)
        {
            if (ring == null || ring.Count < 5)
                return ring;
            List<Point3d> pts = new List<Point3d>(ring);
            if (pts[0].DistanceTo(pts[pts.Count - 1]) < 1e-9)
                pts.RemoveAt(pts.Count - 1);
            if (pts.Count < 4)
                return ring;

            bool removed = true;
            int guard = pts.Count * 3;
            while (removed && guard-- > 0 && pts.Count > 3)
            {
                removed = false;
                for (int i = 0; i < pts.Count && pts.Count > 3; i++)
                {
                    Point3d prev = pts[(i - 1 + pts.Count) % pts.Count];
                    Point3d next = pts[(i + 1) % pts.Count];
                    Vector3d chord = next - prev;
                    chord.Z = 0.0;
                    double len = chord.Length;
                    if (len < 1e-9)
                        continue;
                    Vector3d off = pts[i] - prev;
                    // The cross product over the chord length is the vertex's perpendicular
                    // distance from the chord line.
                    if (Math.Abs(off.X * chord.Y - off.Y * chord.X) / len > tol)
                        continue;
                    pts.RemoveAt(i);
                    removed = true;
                    break;
                }
            }

            if (pts.Count < 3)
                return ring;
            Polyline result = new Polyline(pts);
            result.Add(pts[0]);
            if (!result.IsValid || !result.IsClosed || result.Count < 4)
                return ring;
            if (AFnPolyline.FindSelfIntersections(result).Count > 0)
                return ring;
            double area = PolyArea(ring);
            if (area > 1e-9 && Math.Abs(PolyArea(result) - area) > area * 0.002)
                return ring;
            return result;
        }

        /// <summary>
        /// Starts from evenly spaced stations. In three passes it nudges each toward the point
        /// where the lots on both sides reach targetArea at their mid depth, by at most a quarter
        /// step per pass, keeping stations ordered and half a step apart. Run 42, step 14, target
        /// 400: station 14 with mid depths 25 before and 20 after aims at (16 + 8) / 2 = 12 and
        /// moves -2 m.
        /// </summary>
        private static List<double> EqualiseStations(Polyline chain, double[] vDepth, double runLen, int lots, double step, double targetArea)
        {
            List<double> stations = new List<double>();
            for (int i = 1; i < lots; i++)
                stations.Add(runLen * i / lots);
            if (stations.Count == 0)
                return stations;

            double maxShift = step * 0.25;
            double minGap = step * 0.5;
            for (int pass = 0; pass < 3; pass++)
            {
                for (int i = 0; i < stations.Count; i++)
                {
                    double before = i == 0 ? 0.0 : stations[i - 1];
                    double after = i == stations.Count - 1 ? runLen : stations[i + 1];
                    double depthBefore = DepthAtArc(chain, vDepth, (before + stations[i]) * 0.5);
                    double depthAfter = DepthAtArc(chain, vDepth, (stations[i] + after) * 0.5);
                    // A yielded lot on either side leaves the station where it is.
                    if (depthBefore <= 0.01 || depthAfter <= 0.01)
                        continue;
                    double fromBefore = before + targetArea / depthBefore;
                    double fromAfter = after - targetArea / depthAfter;
                    double wanted = (fromBefore + fromAfter) * 0.5;
                    stations[i] += Math.Max(-maxShift, Math.Min(maxShift, wanted - stations[i]));
                }
                ClampMonotonic(stations, runLen, minGap);
            }
            return stations;
        }

        /// <summary>
        /// Shifts each station by a uniform random amount up to ±variation × step / 4, then
        /// restores half-step gaps; variation 0.4 at step 14 gives ±1.4 m. The seed is masked to a
        /// non-negative int for Random.
        /// </summary>
        private static void JitterStations(List<double> stations, double runLen, double step, double variation, int seed)
        {
            if (stations.Count == 0 || variation <= 0.0)
                return;
            Random random = new Random(seed & int.MaxValue);
            double amplitude = variation * 0.25 * step;
            for (int i = 0; i < stations.Count; i++)
                stations[i] += (random.NextDouble() * 2.0 - 1.0) * amplitude;
            ClampMonotonic(stations, runLen, step * 0.5);
        }

        /// <summary>
        /// The forward pass raises each station to at least minGap after the previous one (the
        /// first after 0). The backward pass lowers it to at most minGap before the next (the last
        /// before runLen), so the backward pass has the final say.
        /// </summary>
        private static void ClampMonotonic(List<double> stations, double runLen, double minGap)
        {
            for (int i = 0; i < stations.Count; i++)
            {
                double low = (i == 0 ? 0.0 : stations[i - 1]) + minGap;
                if (stations[i] < low)
                    stations[i] = low;
            }
            for (int i = stations.Count - 1; i >= 0; i--)
            {
                double high = (i == stations.Count - 1 ? runLen : stations[i + 1]) - minGap;
                if (stations[i] > high)
                    stations[i] = high;
            }
        }

        /// <summary>
        /// Hash of the ring's coordinates rounded to millimetres, using wrapping int arithmetic and
        /// masked non-negative. The same outline always gives the same seed.
        /// </summary>
        private static int ContentSeed(Polyline ring)
        {
            int hash = 17;
            for (int i = 0; i < ring.Count; i++)
            {
                hash = hash * 31 + (int)Math.Round(ring[i].X * 1000.0);
                hash = hash * 31 + (int)Math.Round(ring[i].Y * 1000.0);
            }
            return hash & int.MaxValue;
        }

        /// <summary>
        /// Middle value after sorting. For an even count it takes the upper of the two middles, so
        /// [1, 2, 3, 4] gives 3; an empty list gives 0.
        /// </summary>
        private static double Median(List<double> values)
        {
            if (values == null || values.Count == 0)
                return 0.0;
            List<double> sorted = values.OrderBy(v => v).ToList();
            return sorted[sorted.Count / 2];
        }

        /// <summary>
        /// Returns a copy of the polyline, closed, with spikes stripped when that still leaves a
        /// valid closed ring, and oriented clockwise. Returns null for fewer than four points or an
        /// invalid result.
        /// </summary>
        private static Polyline NormaliseRing(Polyline poly)
        {
            if (poly == null || poly.Count < 4)
                return null;
            Polyline ring = poly.Duplicate();
            if (!ring.IsClosed)
                ring.Add(ring[0]);
            Polyline stripped = StripAntennas(ring);
            if (stripped != null && stripped.IsValid && stripped.IsClosed && stripped.Count >= 4)
                ring = stripped;
            if (!ring.IsValid || !ring.IsClosed || ring.Count < 4)
                return null;
            if (ring.ToNurbsCurve().ClosedCurveOrientation() == CurveOrientation.CounterClockwise)
                ring.Reverse();
            return ring;
        }

        /// <summary>
        /// True when the probe lies within another band's row. It must be closer to that band's
        /// chain than the band's depth there less 0.5 m. The two frontages must also face different
        /// ways, with inward normals whose dot is under 0.7, more than about 45.6° apart.
        /// </summary>
        private static bool CoveredBy(SubBand other, Point3d probe, Vector3d myInward)
        {
            if (other.Chain == null || other.Chain.Count < 2 || other.Depth == null)
                return false;
            double arc;
            int vIdx;
            double dist = ClosestOnChain(other.Chain, probe, out arc, out vIdx);
            double depth = DepthAtArc(other.Chain, other.Depth, arc);
            if (depth <= 0.0 || dist > depth - 0.5)
                return false;
            Vector3d otherInward = VertexInward(other.Chain, vIdx);
            return myInward * otherInward < 0.7;
        }

        /// <summary>
        /// Distance from p to the chain, with the arc length of the closest point and the nearer
        /// end vertex of its segment. Zero-length segments are skipped and add no arc length.
        /// </summary>
        private static double ClosestOnChain(Polyline chain, Point3d p, out double arc, out int vIdx)
        {
            arc = 0.0;
            vIdx = 0;
            double best = double.MaxValue;
            double acc = 0.0;
            for (int i = 0; i < chain.Count - 1; i++)
            {
                Point3d a = chain[i];
                Point3d b = chain[i + 1];
                double len = a.DistanceTo(b);
                if (len < 1e-12)
                    continue;
                Vector3d dir = (b - a) / len;
                double t = Math.Max(0.0, Math.Min(len, (p - a) * dir));
                double dist = p.DistanceTo(a + dir * t);
                if (dist < best)
                {
                    best = dist;
                    arc = acc + t;
                    vIdx = t < len * 0.5 ? i : i + 1;
                }
                acc += len;
            }
            return best;
        }

        /// <summary>
        /// Adds a cutter along the inward bisector at the vertex shared by two street edges turning
        /// more than CornerSplitAngleDeg. Its length is 1.35 × bandDepth, stopping 0.05 m short of
        /// the first other ring edge in its way. No cutter is added if that leaves less than 1 m.
        /// Returns whether a cutter was added.
        /// </summary>
        private static bool AddClampedCornerCutter(Polyline ring, int prevSeg, int nextSeg, List<Curve> cutters, double bandDepth)
        {
            Vector3d prevDir = ring[prevSeg + 1] - ring[prevSeg];
            Vector3d nextDir = ring[nextSeg + 1] - ring[nextSeg];
            if (!prevDir.Unitize() || !nextDir.Unitize())
                return false;
            if (prevDir * nextDir >= Math.Cos(CornerSplitAngleDeg * Math.PI / 180.0))
                return false;

            Vector3d prevNormal = -Vector3d.CrossProduct(Vector3d.ZAxis, prevDir);
            Vector3d nextNormal = -Vector3d.CrossProduct(Vector3d.ZAxis, nextDir);
            // Bisector of the two inward normals; opposite normals fall back to the first.
            Vector3d bisector = prevNormal + nextNormal;
            if (!bisector.Unitize())
                bisector = prevNormal;
            Point3d corner = ring[nextSeg];
            double length = bandDepth * 1.35;

            int n = ring.Count - 1;
            double nearest = double.MaxValue;
            for (int i = 0; i < n; i++)
            {
                if (i == prevSeg || i == nextSeg)
                    continue;
                double t;
                if (RaySegment(corner, bisector, ring[i], ring[i + 1], out t) && t > 0.5 && t < nearest)
                    nearest = t;
            }
            if (nearest < double.MaxValue)
                length = Math.Min(length, nearest - 0.05);
            if (length < 1.0)
                return false;
            cutters.Add(new LineCurve(corner - bisector * 1.0, corner + bisector * length));
            return true;
        }

        /// <summary>
        /// Finds the smallest-area bounding rectangle among those aligned with an edge of the ring.
        /// axis is the direction of its longer side, with the long and short extents. Returns false
        /// when every edge is degenerate or every box has zero area.
        /// </summary>
        private static bool MinAreaBoxAxis(Polyline ring, out Vector3d axis, out double longExtent, out double shortExtent)
        {
            axis = Vector3d.XAxis;
            longExtent = shortExtent = 0.0;
            if (ring == null || ring.Count < 4)
                return false;

            double bestArea = double.MaxValue;
            for (int i = 0; i < ring.Count - 1; i++)
            {
                Vector3d u = ring[i + 1] - ring[i];
                u.Z = 0.0;
                if (!u.Unitize())
                    continue;
                Vector3d v = new Vector3d(-u.Y, u.X, 0.0);
                double minU = double.MaxValue, maxU = double.MinValue;
                double minV = double.MaxValue, maxV = double.MinValue;
                for (int k = 0; k < ring.Count - 1; k++)
                {
                    double pu = ring[k].X * u.X + ring[k].Y * u.Y;
                    double pv = ring[k].X * v.X + ring[k].Y * v.Y;
                    if (pu < minU) minU = pu;
                    if (pu > maxU) maxU = pu;
                    if (pv < minV) minV = pv;
                    if (pv > maxV) maxV = pv;
                }
                double extU = maxU - minU;
                double extV = maxV - minV;
                double area = extU * extV;
                if (area >= bestArea || area <= 1e-9)
                    continue;
                bestArea = area;
                if (extU >= extV)
                {
                    axis = u;
                    longExtent = extU;
                    shortExtent = extV;
                }
                else
                {
                    axis = v;
                    longExtent = extV;
                    shortExtent = extU;
                }
            }
            return bestArea < double.MaxValue;
        }

        /// <summary>
        /// Slices the ring across its long axis at about spacing intervals and joins the midpoints
        /// between the outermost crossings of each slice. Slices whose midpoint falls outside the
        /// ring are skipped, so a bent shape can lose points. An extent of 45 m at spacing 10 gives
        /// 4 slices 11.25 m apart and at most five points.
        /// </summary>
        private static Polyline OrientedMidline(Polyline ring, Vector3d axis, double spacing)
        {
            Vector3d along = axis;
            along.Z = 0.0;
            if (!along.Unitize())
                return null;
            Vector3d across = new Vector3d(-along.Y, along.X, 0.0);

            double min = double.MaxValue;
            double max = double.MinValue;
            for (int i = 0; i < ring.Count - 1; i++)
            {
                double proj = ring[i].X * along.X + ring[i].Y * along.Y;
                if (proj < min) min = proj;
                if (proj > max) max = proj;
            }
            if (max - min < spacing)
                return null;

            PolylineCurve curve = ring.ToPolylineCurve();
            List<Point3d> pts = new List<Point3d>();
            int slices = Math.Max(2, (int)Math.Floor((max - min) / spacing));
            for (int s = 0; s <= slices; s++)
            {
                double at = min + (max - min) * s / slices;
                // The end slices move 0.25 m inward so they do not land on an extreme vertex,
                // where the crossing would be a single point.
                if (s == 0)
                    at += 0.25;
                if (s == slices)
                    at -= 0.25;

                double lo = double.MaxValue;
                double hi = double.MinValue;
                for (int i = 0; i < ring.Count - 1; i++)
                {
                    double p0 = ring[i].X * along.X + ring[i].Y * along.Y;
                    double p1 = ring[i + 1].X * along.X + ring[i + 1].Y * along.Y;
                    if (Math.Abs(p1 - p0) < 1e-12)
                        continue;
                    double t = (at - p0) / (p1 - p0);
                    if (t < 0.0 || t > 1.0)
                        continue;
                    Point3d x = ring[i] + (ring[i + 1] - ring[i]) * t;
                    double c = x.X * across.X + x.Y * across.Y;
                    if (c < lo) lo = c;
                    if (c > hi) hi = c;
                }
                if (hi <= lo)
                    continue;
                double mid = (lo + hi) * 0.5;
                Point3d pt = new Point3d(along.X * at + across.X * mid, along.Y * at + across.Y * mid, 0.0);
                if (curve.Contains(pt, Plane.WorldXY, 0.01) != PointContainment.Inside)
                    continue;
                pts.Add(pt);
            }
            if (pts.Count < 2)
                return null;
            return new Polyline(pts);
        }

        /// <summary>
        /// Returns strip polygons of width inset along each contiguous run of street edges, in ring
        /// order. Indices outside the ring and duplicates are ignored. Null input or a non-positive
        /// inset gives an empty list.
        /// </summary>
        public static List<Polyline> BuildFrontageStrips(Polyline facePoly, List<int> streetEdges, double inset)
        {
            List<Polyline> strips = new List<Polyline>();
            if (facePoly == null || streetEdges == null || inset <= 0.0)
                return strips;

            int segmentCount = facePoly.Count - 1;
            List<int> edges = streetEdges.Where(i => i >= 0 && i < segmentCount).Distinct().OrderBy(i => i).ToList();
            if (edges.Count == 0)
                return strips;

            int chainIndex = 0;
            foreach (List<int> run in FrontageRuns(edges, segmentCount))
            {
                Polyline chain = ChainPolyline(facePoly, run);
                if (chain == null || chain.Count < 2)
                    continue;
                int before = strips.Count;
                AppendChainStrips(chain, inset, strips, 0);
                if (Verbose)
                {
                    int added = strips.Count - before;
                    Console.WriteLine($"    strips: chain {chainIndex} ({chain.Count - 1} edges, {chain.Length:0.#} m) -> {added} strip(s){(added == 1 ? "" : " [fold fallback]")}");
                }
                chainIndex++;
            }
            return strips;
        }

        /// <summary>
        /// Adds one mitred strip for the chain if it is valid and does not self-intersect.
        /// Otherwise it halves the chain at its middle vertex, which both halves share, and retries
        /// up to 12 levels deep. A chain that cannot be halved, or that goes too deep, becomes one
        /// rectangle per edge; each is extended by inset at both ends, so rectangles overlap at
        /// corners.
        /// </summary>
        private static void AppendChainStrips(Polyline chain, double inset, List<Polyline> strips, int depth)
        {
            if (chain == null || chain.Count < 2)
                return;
            Polyline strip = MitredStrip(chain, inset);
            if (strip != null && strip.IsValid && AFnPolyline.FindSelfIntersections(strip).Count == 0)
            {
                strips.Add(strip);
            }
            else if (chain.Count > 2 && depth < 12)
            {
                int half = chain.Count / 2;
                AppendChainStrips(new Polyline(chain.Take(half + 1)), inset, strips, depth + 1);
                AppendChainStrips(new Polyline(chain.Skip(half)), inset, strips, depth + 1);
            }
            else
            {
                for (int i = 0; i < chain.Count - 1; i++)
                {
                    Vector3d dir = chain[i + 1] - chain[i];
                    dir.Z = 0.0;
                    if (!dir.Unitize())
                        continue;
                    Vector3d inward = -Vector3d.CrossProduct(Vector3d.ZAxis, dir);
                    Point3d a = chain[i] - dir * inset;
                    Point3d b = chain[i + 1] + dir * inset;
                    Polyline box = new Polyline(new Point3d[] { a, b, b + inward * inset, a + inward * inset, a });
                    if (box.IsValid)
                        strips.Add(box);
                }
            }
        }

        /// <summary>
        /// Closed outline of the band between the chain, extended by inset at both ends, and its
        /// inward offset by inset. Mitre lengthening is limited to 3×.
        /// </summary>
        private static Polyline MitredStrip(Polyline chain, double inset)
        {
            if (chain == null || chain.Count < 2)
                return null;
            Vector3d startDir = chain[1] - chain[0];
            startDir.Unitize();
            Vector3d endDir = chain[chain.Count - 1] - chain[chain.Count - 2];
            endDir.Unitize();

            Polyline extended = chain.Duplicate();
            extended[0] = extended[0] - startDir * inset;
            extended[extended.Count - 1] = extended[extended.Count - 1] + endDir * inset;
            Polyline inner = OffsetChainInward(extended, inset);
            if (inner == null)
                return null;

            List<Point3d> pts = new List<Point3d>(extended);
            for (int i = inner.Count - 1; i >= 0; i--)
                pts.Add(inner[i]);
            pts.Add(extended[0]);
            return new Polyline(pts);
        }

        /// <summary>
        /// Groups street edge indices into maximal runs of consecutive edges in ring order. With
        /// edges 0–5 and street edges {0, 1, 4, 5}, scanning starts after edge 2 and yields one run
        /// 4, 5, 0, 1. If every edge is street there is one run 0..n-1; if none is, there are no
        /// runs.
        /// </summary>
        private static List<List<int>> FrontageRuns(List<int> streetIdx, int segCount)
        {
            bool[] isStreet = new bool[segCount];
            foreach (int idx in streetIdx)
                if (idx >= 0 && idx < segCount)
                    isStreet[idx] = true;

            List<List<int>> runs = new List<List<int>>();
            if (isStreet.All(b => b))
            {
                runs.Add(Enumerable.Range(0, segCount).ToList());
                return runs;
            }

            // start just after a non-street edge so no run wraps around
            int start = 0;
            while (isStreet[start])
                start++;
            List<int> current = null;
            for (int k = 1; k <= segCount; k++)
            {
                int seg = (start + k) % segCount;
                if (isStreet[seg])
                {
                    if (current == null)
                        current = new List<int>();
                    current.Add(seg);
                }
                else if (current != null)
                {
                    runs.Add(current);
                    current = null;
                }
            }
            if (current != null)
                runs.Add(current);
            return runs;
        }

        /// <summary>
        /// Breaks a run into sub-runs where consecutive edges turn more than CornerSplitAngleDeg or
        /// are not adjacent. At each sharp turn it adds a cutter along the inward bisector, from 1
        /// m outside to 1.6 × depth inside. The run must not be empty.
        /// </summary>
        private static List<List<int>> SplitRunAtCorners(Polyline ring, List<int> run, List<Curve> cutters, double depth)
        {
            List<List<int>> subRuns = new List<List<int>>();
            List<int> current = new List<int> { run[0] };
            double cornerCos = Math.Cos(CornerSplitAngleDeg * Math.PI / 180.0);
            for (int k = 1; k < run.Count; k++)
            {
                int prev = run[k - 1];
                int seg = run[k];
                Vector3d prevDir = ring[prev + 1] - ring[prev];
                Vector3d segDir = ring[seg + 1] - ring[seg];
                prevDir.Unitize();
                segDir.Unitize();
                // Adjacency wraps, so the last edge and edge 0 count as neighbours.
                bool adjacent = (prev + 1) % (ring.Count - 1) == seg;
                if (adjacent && prevDir * segDir < cornerCos)
                {
                    Vector3d prevNormal = -Vector3d.CrossProduct(Vector3d.ZAxis, prevDir);
                    Vector3d segNormal = -Vector3d.CrossProduct(Vector3d.ZAxis, segDir);
                    Vector3d bisector = prevNormal + segNormal;
                    if (!bisector.Unitize())
                        bisector = prevNormal;
                    Point3d corner = ring[seg];
                    cutters.Add(new LineCurve(corner - bisector * 1.0, corner + bisector * depth * 1.6));
                    subRuns.Add(current);
                    current = new List<int>();
                }
                else if (!adjacent)
                {
                    subRuns.Add(current);
                    current = new List<int>();
                }
                current.Add(seg);
            }
            subRuns.Add(current);
            return subRuns;
        }

        /// <summary>
        /// Polyline through the start of the run's first edge and the end of every edge. The edges
        /// are taken to be consecutive.
        /// </summary>
        private static Polyline ChainPolyline(Polyline ring, List<int> run)
        {
            List<Point3d> pts = new List<Point3d> { ring[run[0]] };
            foreach (int seg in run)
                pts.Add(ring[seg + 1]);
            return new Polyline(pts);
        }

        /// <summary>
        /// Inserts evenly spaced points so no piece is longer than spacing, keeping every input
        /// vertex. A spacing of 0.1 or less returns the chain unchanged.
        /// </summary>
        private static Polyline ResampleChain(Polyline chain, double spacing)
        {
            if (chain == null || chain.Count < 2 || spacing <= 0.1)
                return chain;
            List<Point3d> pts = new List<Point3d>();
            for (int i = 0; i < chain.Count - 1; i++)
            {
                Point3d a = chain[i];
                Point3d b = chain[i + 1];
                pts.Add(a);
                int extra = (int)Math.Floor(a.DistanceTo(b) / spacing);
                for (int k = 1; k <= extra; k++)
                    pts.Add(a + (b - a) * ((double)k / (extra + 1)));
            }
            pts.Add(chain[chain.Count - 1]);
            return new Polyline(pts);
        }

        /// <summary>
        /// Point and unit tangent at an arc length along the chain, skipping zero-length segments.
        /// Past the end it gives the last point and the last direction.
        /// </summary>
        private static bool PointAndTangentAt(Polyline chain, double arcLen, out Point3d pt, out Vector3d tan)
        {
            pt = chain[0];
            tan = Vector3d.XAxis;
            double acc = 0.0;
            for (int i = 0; i < chain.Count - 1; i++)
            {
                double len = chain[i].DistanceTo(chain[i + 1]);
                if (len < 1e-12)
                    continue;
                if (arcLen <= acc + len)
                {
                    double t = (arcLen - acc) / len;
                    pt = chain[i] + (chain[i + 1] - chain[i]) * t;
                    tan = chain[i + 1] - chain[i];
                    tan.Unitize();
                    return true;
                }
                acc += len;
            }
            pt = chain[chain.Count - 1];
            tan = chain[chain.Count - 1] - chain[chain.Count - 2];
            tan.Unitize();
            return true;
        }

        /// <summary>
        /// Unit mean of the right-hand normals of the edges meeting at vertex i, which points
        /// inward on a clockwise ring. End vertices use their one edge, and opposite normals fall
        /// back to the earlier edge's.
        /// </summary>
        private static Vector3d VertexInward(Polyline chain, int i)
        {
            Vector3d before = Vector3d.Zero;
            Vector3d after = Vector3d.Zero;
            if (i > 0)
            {
                Vector3d dir = chain[i] - chain[i - 1];
                dir.Unitize();
                before = -Vector3d.CrossProduct(Vector3d.ZAxis, dir);
            }
            if (i < chain.Count - 1)
            {
                Vector3d dir = chain[i + 1] - chain[i];
                dir.Unitize();
                after = -Vector3d.CrossProduct(Vector3d.ZAxis, dir);
            }
            Vector3d inward = before + after;
            if (!inward.Unitize())
                inward = before.IsZero ? after : before;
            return inward;
        }

        /// <summary>
        /// Single-pass counterpart of AdaptiveDepthRecursive. If another frontage is closer than
        /// two row depths, the longer one takes the full distance less 0.1 m and the shorter
        /// yields; further away, both take half the gap up to depthMax. A fold of its own frontage
        /// takes half the distance. A plain side nearer than 1.5 row depths is reached outright;
        /// otherwise the distance less 0.1 is used, up to depthMax. Row 18 with frontages 50 m
        /// apart: 50 ≥ 36, so both take 25.
        /// </summary>
        private static double AdaptiveDepth(Polyline ring, Point3d pt, Vector3d inward, HashSet<int> excludeSegs,
            int[] runOf, int myRun, double[] runTotalLen, double depthMax, double minRowDepth, out double rawT)
        {
            double nearest = double.MaxValue;
            int hitSeg = -1;
            int n = ring.Count - 1;
            for (int s = 0; s < n; s++)
            {
                if (excludeSegs.Contains(s))
                    continue;
                Point3d a = ring[s];
                Point3d b = ring[s + 1];
                if (pt.DistanceTo(a) < 0.75 || pt.DistanceTo(b) < 0.75)
                    continue;
                double t;
                if (RaySegment(pt, inward, a, b, out t) && t > 0.5 && t < nearest)
                {
                    nearest = t;
                    hitSeg = s;
                }
            }

            rawT = hitSeg < 0 ? depthMax : nearest;
            if (hitSeg < 0)
                return depthMax;

            int other = runOf[hitSeg];
            if (other >= 0 && other != myRun)
            {
                if (nearest < 2.0 * minRowDepth)
                {
                    bool wins = runTotalLen[myRun] > runTotalLen[other]
                        || (runTotalLen[myRun] == runTotalLen[other] && myRun < other);
                    return wins ? Math.Max(2.0, nearest - 0.1) : 0.0;
                }
                return Math.Min(depthMax, nearest * 0.5);
            }
            if (other == myRun)
                return Math.Min(depthMax, nearest * 0.5);
            if (nearest < minRowDepth * 1.5)
                return Math.Max(2.0, nearest - 0.1);
            return Math.Min(depthMax, nearest - 0.1);
        }

        /// <summary>
        /// Regularises with restore and no cap.
        /// </summary>
        private static void RegulariseDepths(Polyline chain, double[] vDepth, double[] vRaw, double step)
        {
            RegulariseDepths(chain, vDepth, vRaw, step, null, true);
        }

        /// <summary>
        /// Optionally gives a run of yielded vertices back its raw depth less 0.1 m, at least 2 and
        /// under cap when one is given. This happens when the span between the active vertices
        /// around the run is under 1.5 steps (21 m at step 14). All depths are then slope-limited.
        /// </summary>
        private static void RegulariseDepths(Polyline chain, double[] vDepth, double[] vRaw, double step, double[] cap, bool allowRestore)
        {
            int count = vDepth.Length;
            if (allowRestore)
            {
                // short yielded gaps get their raw depth back
                int i = 0;
                while (i < count)
                {
                    if (vDepth[i] > 0.0)
                    {
                        i++;
                        continue;
                    }
                    int end = i;
                    while (end < count && vDepth[end] <= 0.0)
                        end++;
                    double gapLen = 0.0;
                    // The span runs from the active vertex before the gap to the first active
                    // vertex after it, or to the chain end.
                    for (int k = Math.Max(0, i - 1); k < Math.Min(count - 1, end); k++)
                        gapLen += chain[k].DistanceTo(chain[k + 1]);
                    if (gapLen < step * 1.5)
                    {
                        for (int k = i; k < end; k++)
                        {
                            double restored = Math.Max(2.0, vRaw[k] - 0.1);
                            vDepth[k] = cap != null ? Math.Min(restored, Math.Max(2.0, cap[k])) : restored;
                        }
                    }
                    i = end;
                }
            }
            SlopeLimitDepths(chain, vDepth);
        }

        /// <summary>
        /// Limits the depth change between neighbouring active vertices to their distance apart, a
        /// slope of one, in two forward-backward passes. Yielded vertices stay at zero and do not
        /// constrain their neighbours. Depths 30 and 10 five metres apart become 15 and 10.
        /// </summary>
        private static void SlopeLimitDepths(Polyline chain, double[] vDepth)
        {
            int count = vDepth.Length;
            for (int pass = 0; pass < 2; pass++)
            {
                for (int i = 1; i < count; i++)
                    if (vDepth[i] > 0.0 && vDepth[i - 1] > 0.0)
                        vDepth[i] = Math.Min(vDepth[i], vDepth[i - 1] + chain[i - 1].DistanceTo(chain[i]));
                for (int i = count - 2; i >= 0; i--)
                    if (vDepth[i] > 0.0 && vDepth[i + 1] > 0.0)
                        vDepth[i] = Math.Min(vDepth[i], vDepth[i + 1] + chain[i].DistanceTo(chain[i + 1]));
            }
        }

        /// <summary>
        /// Depth at an arc length, interpolated linearly between vertex depths. Beside a yielded
        /// vertex it steps instead of tapering: the active depth on the active half of the segment
        /// and 0 on the other. With depths 20 and 0 it gives 20 at t = 0.3 and 0 at t = 0.7. Past
        /// the end it gives the last depth.
        /// </summary>
        private static double DepthAtArc(Polyline chain, double[] vDepth, double arcLen)
        {
            double acc = 0.0;
            for (int i = 0; i < chain.Count - 1; i++)
            {
                double len = chain[i].DistanceTo(chain[i + 1]);
                if (len < 1e-12)
                    continue;
                if (arcLen <= acc + len)
                {
                    double t = (arcLen - acc) / len;
                    if (vDepth[i] <= 0.0 || vDepth[i + 1] <= 0.0)
                    {
                        int nearSide = t < 0.5 ? (vDepth[i] > 0.0 ? 1 : 0) : (vDepth[i + 1] > 0.0 ? 1 : 0);
                        return Math.Max(vDepth[i], vDepth[i + 1]) * nearSide;
                    }
                    return vDepth[i] + (vDepth[i + 1] - vDepth[i]) * t;
                }
                acc += len;
            }
            return vDepth[vDepth.Length - 1];
        }

        /// <summary>
        /// 2D ray-segment intersection. t is the ray parameter, a distance when dir is unit, and
        /// must be positive. u, the position along a→b, must lie in [0, 1] within 1e-9. Parallel
        /// lines fail.
        /// </summary>
        private static bool RaySegment(Point3d o, Vector3d dir, Point3d a, Point3d b, out double t)
        {
            t = 0.0;
            double ex = b.X - a.X;
            double ey = b.Y - a.Y;
            double denom = dir.X * ey - dir.Y * ex;
            if (Math.Abs(denom) < 1e-12)
                return false;
            double ax = a.X - o.X;
            double ay = a.Y - o.Y;
            t = (ax * ey - ay * ex) / denom;
            double u = (ax * dir.Y - ay * dir.X) / denom;
            return t > 0.0 && u >= -1e-9 && u <= 1.0 + 1e-9;
        }

        /// <summary>
        /// Moves each vertex inward by its own depth, divided by the cosine between the averaged
        /// normal and the outgoing edge's normal so both edges at a bend stay that depth away. The
        /// cosine is floored at 1/3, which limits the offset to 3 × depth. At a 90° bend the factor
        /// is 1.41. Returns null if the depths do not match the vertices.
        /// </summary>
        private static Polyline OffsetChainInwardVar(Polyline chain, double[] depths)
        {
            int count = chain.Count;
            if (count < 2 || depths.Length != count)
                return null;
            List<Point3d> pts = new List<Point3d>(count);
            for (int i = 0; i < count; i++)
            {
                Vector3d inward = VertexInward(chain, i);
                double mitre = 1.0;
                if (i > 0 && i < count - 1)
                {
                    Vector3d dir = chain[i + 1] - chain[i];
                    dir.Unitize();
                    Vector3d normal = -Vector3d.CrossProduct(Vector3d.ZAxis, dir);
                    mitre = Math.Max(inward * normal, 1.0 / 3.0);
                }
                pts.Add(chain[i] + inward * (depths[i] / mitre));
            }
            return new Polyline(pts);
        }

        /// <summary>
        /// Constant-distance version of the same mitred offset. Zero-length edges borrow the
        /// previous direction.
        /// </summary>
        private static Polyline OffsetChainInward(Polyline chain, double d)
        {
            int count = chain.Count;
            if (count < 2)
                return null;
            Vector3d[] dirs = new Vector3d[count - 1];
            for (int i = 0; i < count - 1; i++)
            {
                dirs[i] = chain[i + 1] - chain[i];
                if (!dirs[i].Unitize())
                    dirs[i] = i > 0 ? dirs[i - 1] : Vector3d.XAxis;
            }

            List<Point3d> pts = new List<Point3d>(count);
            for (int i = 0; i < count; i++)
            {
                Vector3d before = i > 0 ? -Vector3d.CrossProduct(Vector3d.ZAxis, dirs[i - 1]) : Vector3d.Zero;
                Vector3d after = i < count - 1 ? -Vector3d.CrossProduct(Vector3d.ZAxis, dirs[i]) : Vector3d.Zero;
                Vector3d inward = before + after;
                if (!inward.Unitize())
                    inward = before.IsZero ? after : before;
                double mitre = i > 0 && i < count - 1 ? Math.Max(inward * after, 1.0 / 3.0) : 1.0;
                pts.Add(chain[i] + inward * (d / mitre));
            }
            return new Polyline(pts);
        }

        /// <summary>
        /// Splits at the document's absolute tolerance clamped to [1e-6, 0.1], or at 0.001 with no
        /// active document. It retries at 1e-12 if that gives no pieces or misses the face area by
        /// more than 0.5%. The retry's result is returned as it is, and callers check it.
        /// </summary>
        private static List<Polyline> SplitFace(Polyline ring, List<Curve> cutters)
        {
            double tol = Rhino.RhinoDoc.ActiveDoc != null ? Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance : 0.001;
            tol = Math.Min(Math.Max(tol, 1e-6), 0.1);
            double faceArea = Math.Abs(AFnPolyline.SignedAreaXY(ring));
            List<Polyline> pieces = SplitFaceAt(ring, cutters, tol);
            if (pieces.Count == 0 || Math.Abs(pieces.Sum(p => Math.Abs(AFnPolyline.SignedAreaXY(p))) - faceArea) > faceArea * 0.005)
            {
                if (Verbose)
                    Console.WriteLine($"    subdiv: model-tol split unusable ({pieces.Count} pieces) — retrying at zero tolerance");
                pieces = SplitFaceAt(ring, cutters, 1e-12);
            }
            return pieces;
        }

        /// <summary>
        /// Builds a planar Brep from the ring, splits it with the cutters and returns each piece's
        /// outer loop as a closed polyline. Loops that are not exact polylines are approximated. An
        /// exception or empty result gives an empty list.
        /// </summary>
        private static List<Polyline> SplitFaceAt(Polyline ring, List<Curve> cutters, double tolerance)
        {
            List<Polyline> pieces = new List<Polyline>();
            Brep[] breps = Brep.CreatePlanarBreps(ring.ToPolylineCurve(), 1e-12);
            if (breps == null || breps.Length == 0)
                return pieces;

            Brep[] split;
            try
            {
                split = breps[0].Split(cutters, tolerance);
            }
            catch
            {
                return pieces;
            }
            if (split == null || split.Length == 0)
                return pieces;

            foreach (Brep brep in split)
            {
                foreach (BrepLoop loop in brep.Loops)
                {
                    if (loop.LoopType != BrepLoopType.Outer)
                        continue;
                    Curve outline = loop.To3dCurve();
                    Polyline poly;
                    if (outline.TryGetPolyline(out poly) && poly != null && poly.IsValid && poly.IsClosed && poly.Count >= 4)
                    {
                        pieces.Add(poly);
                    }
                    else
                    {
                        PolylineCurve approx = outline.ToPolyline(1e-12, 1.0, 0.0, 0.0);
                        Polyline approxPoly;
                        if (approx != null && approx.TryGetPolyline(out approxPoly) && approxPoly.IsValid && approxPoly.IsClosed)
                            pieces.Add(approxPoly);
                    }
                }
            }
            return pieces;
        }

        /// <summary>
        /// Removes out-and-back spikes, where a vertex whose two neighbours coincide loses both
        /// itself and the return point. It also removes repeated consecutive points, restarting
        /// after each change. Returns the closed ring, or null if fewer than three points remain.
        /// </summary>
        public static Polyline StripAntennas(Polyline ring)
        {
            if (ring == null || ring.Count < 4)
                return ring;
            List<Point3d> pts = new List<Point3d>(ring);
            if (pts[0].DistanceTo(pts[pts.Count - 1]) < 1e-9)
                pts.RemoveAt(pts.Count - 1);

            bool changed = true;
            int guard = pts.Count * 3;
            while (changed && guard-- > 0 && pts.Count >= 3)
            {
                changed = false;
                for (int i = 0; i < pts.Count && pts.Count >= 3; i++)
                {
                    int prev = (i - 1 + pts.Count) % pts.Count;
                    int next = (i + 1) % pts.Count;
                    if (pts[prev].DistanceTo(pts[next]) < 1e-6)
                    {
                        // a spike out and back: drop its tip and the doubled return point
                        int hi = Math.Max(i, next);
                        int lo = Math.Min(i, next);
                        pts.RemoveAt(hi);
                        if (lo < pts.Count)
                            pts.RemoveAt(lo);
                        changed = true;
                        break;
                    }
                    if (pts[i].DistanceTo(pts[next]) < 1e-6)
                    {
                        pts.RemoveAt(next);
                        changed = true;
                        break;
                    }
                }
            }

            if (pts.Count < 3)
                return null;
            Polyline result = new Polyline(pts);
            result.Add(pts[0]);
            return result;
        }

        /// <summary>
        /// Default thresholds: fragments under 90% of the target merge into lots, with unions
        /// capped at three times the target.
        /// </summary>
        private static void MergeCoreFragmentsIntoLots(List<Polyline> lots, List<Polyline> cores, double targetArea)
        {
            MergeCoreFragmentsIntoLots(lots, cores, targetArea * 0.9, targetArea * MaxLotAreaFactor, false);
        }

        /// <summary>
        /// Repeatedly takes the smallest core under fragmentFloor and merges it into an adjacent
        /// lot within lotCap. That is the lot sharing the most boundary (at least 1 m) or, with
        /// preferClean, the one whose union is most rectangular. The union replaces the lot in
        /// place and the core is removed. A fragment that cannot merge is set aside for the rest of
        /// the call.
        /// </summary>
        private static void MergeCoreFragmentsIntoLots(List<Polyline> lots, List<Polyline> cores, double fragmentFloor, double lotCap, bool preferClean = false)
        {
            HashSet<Polyline> stuck = new HashSet<Polyline>();
            int guard = cores.Count * 2;
            while (guard-- > 0)
            {
                int frag = -1;
                double fragArea = double.MaxValue;
                for (int i = 0; i < cores.Count; i++)
                {
                    if (stuck.Contains(cores[i]))
                        continue;
                    double area = Math.Abs(AFnPolyline.SignedAreaXY(cores[i]));
                    if (area < fragmentFloor && area < fragArea)
                    {
                        frag = i;
                        fragArea = area;
                    }
                }
                if (frag < 0)
                    return;

                int target = -1;
                Polyline merged = null;
                if (preferClean)
                {
                    double best = -1.0;
                    for (int i = 0; i < lots.Count; i++)
                    {
                        if (fragArea + Math.Abs(AFnPolyline.SignedAreaXY(lots[i])) > lotCap)
                            continue;
                        if (SharedPerimeter(cores[frag], lots[i]) < 1.0)
                            continue;
                        Polyline union;
                        if (!TryUnionRings(cores[frag], lots[i], out union))
                            continue;
                        double score = Rectangularity(union);
                        if (score <= best + 1e-9)
                            continue;
                        best = score;
                        target = i;
                        merged = union;
                    }
                    if (target < 0)
                    {
                        stuck.Add(cores[frag]);
                    }
                    else
                    {
                        lots[target] = merged;
                        cores.RemoveAt(frag);
                    }
                }
                else
                {
                    double bestShared = 0.0;
                    for (int i = 0; i < lots.Count; i++)
                    {
                        if (fragArea + Math.Abs(AFnPolyline.SignedAreaXY(lots[i])) > lotCap)
                            continue;
                        double shared = SharedPerimeter(cores[frag], lots[i]);
                        if (shared > bestShared)
                        {
                            bestShared = shared;
                            target = i;
                        }
                    }
                    if (target < 0 || bestShared < 1.0)
                    {
                        stuck.Add(cores[frag]);
                        continue;
                    }

                    Curve[] union = Curve.CreateBooleanUnion(new Curve[] { cores[frag].ToPolylineCurve(), lots[target].ToPolylineCurve() }, 0.01);
                    if (union == null || union.Length != 1)
                    {
                        stuck.Add(cores[frag]);
                        continue;
                    }
                    if (!union[0].TryGetPolyline(out merged) || merged == null)
                    {
                        stuck.Add(cores[frag]);
                        continue;
                    }
                    merged = StripAntennas(merged);
                    if (merged == null || !merged.IsValid || !merged.IsClosed || AFnPolyline.FindSelfIntersections(merged).Count > 0)
                    {
                        stuck.Add(cores[frag]);
                        continue;
                    }
                    lots[target] = merged;
                    cores.RemoveAt(frag);
                }
            }
        }

        /// <summary>
        /// Repeatedly merges the smallest piece under areaFloor into a neighbour within areaCap,
        /// chosen by most shared boundary or, with preferClean, by most rectangular union. The
        /// union is appended and both parts are removed. When lotSet is given, a union containing a
        /// lot is added to it. Pieces that cannot merge are set aside by index until the next merge
        /// clears the set, since a merge shifts indices.
        /// </summary>
        private static void MergeSmall(List<Polyline> pieces, double areaFloor, double areaCap, HashSet<Polyline> lotSet = null, bool preferClean = false)
        {
            int guard = pieces.Count * 2;
            HashSet<int> stuck = new HashSet<int>();
            while (guard-- > 0)
            {
                int small = -1;
                double smallArea = double.MaxValue;
                for (int i = 0; i < pieces.Count; i++)
                {
                    double area = Math.Abs(AFnPolyline.SignedAreaXY(pieces[i]));
                    if (area < areaFloor && area < smallArea && !stuck.Contains(i))
                    {
                        small = i;
                        smallArea = area;
                    }
                }
                if (small < 0)
                    return;

                int partner = -1;
                Polyline merged = null;
                if (preferClean)
                {
                    double best = -1.0;
                    for (int i = 0; i < pieces.Count; i++)
                    {
                        if (i == small)
                            continue;
                        if (smallArea + Math.Abs(AFnPolyline.SignedAreaXY(pieces[i])) > areaCap)
                            continue;
                        if (SharedPerimeter(pieces[small], pieces[i]) <= 0.05)
                            continue;
                        Polyline union;
                        if (!TryUnionRings(pieces[small], pieces[i], out union))
                            continue;
                        double score = Rectangularity(union);
                        if (score <= best + 1e-9)
                            continue;
                        best = score;
                        partner = i;
                        merged = union;
                    }
                    if (partner < 0)
                    {
                        stuck.Add(small);
                        continue;
                    }
                }
                else
                {
                    double bestShared = 0.0;
                    for (int i = 0; i < pieces.Count; i++)
                    {
                        if (i == small)
                            continue;
                        if (smallArea + Math.Abs(AFnPolyline.SignedAreaXY(pieces[i])) > areaCap)
                            continue;
                        double shared = SharedPerimeter(pieces[small], pieces[i]);
                        if (shared > bestShared)
                        {
                            bestShared = shared;
                            partner = i;
                        }
                    }
                    if (partner < 0)
                    {
                        stuck.Add(small);
                        continue;
                    }

                    Curve[] union = Curve.CreateBooleanUnion(new Curve[] { pieces[small].ToPolylineCurve(), pieces[partner].ToPolylineCurve() }, 0.01);
                    if (union == null || union.Length != 1)
                    {
                        stuck.Add(small);
                        continue;
                    }
                    if (!union[0].TryGetPolyline(out merged) || merged == null || !merged.IsValid)
                    {
                        stuck.Add(small);
                        continue;
                    }
                    merged = StripAntennas(merged);
                    if (merged == null || !merged.IsValid || !merged.IsClosed || AFnPolyline.FindSelfIntersections(merged).Count > 0)
                    {
                        stuck.Add(small);
                        continue;
                    }
                }

                bool isLot = lotSet != null && (lotSet.Contains(pieces[small]) || lotSet.Contains(pieces[partner]));
                pieces.RemoveAt(Math.Max(small, partner));
                pieces.RemoveAt(Math.Min(small, partner));
                pieces.Add(merged);
                if (isLot)
                    lotSet.Add(merged);
                stuck.Clear();
            }
        }

        /// <summary>
        /// Settings shared by every tier of one SubdivideRecursive call; AccessCandidates is the
        /// caller's out list.
        /// </summary>
        private sealed class RecursiveContext
        {
            public double Step;
            public double TargetParcelArea;
            public double Variation;
            public double MinRowDepth;
            public double StreetTol;
            public List<Line> FrontageLines;
            public List<Polyline> AccessCandidates;
        }

        /// <summary>
        /// A ring produced by a tier, with a flag saying whether it is core. FinaliseFace,
        /// SplitOversizedLots and RelaxFace replace Ring and change IsCore in place.
        /// </summary>
        private sealed class FacePiece
        {
            public Polyline Ring;
            public bool IsCore;

            public FacePiece(Polyline ring, bool isCore)
            {
                Ring = ring;
                IsCore = isCore;
            }
        }

        /// <summary>
        /// Welded mesh of one face's pieces. P holds the current and P0 the starting vertex
        /// positions, and Loops holds one vertex-id loop per piece in piece order. The arrays are
        /// indexed by vertex, except Area0 and MinAngle0, which are indexed by loop. Gx and Gy are
        /// scratch space for the area gradient.
        /// </summary>
        private sealed class RelaxMesh
        {
            public bool[] Pinned;
            public bool[] Corner;
            public bool[] Frozen;
            public int[][] Nbr;
            public double[] Area0;
            public double[] MinAngle0;
            public double[] Cap;
            public Vector3d[] Slide;
            public double[] Gx;
            public double[] Gy;
            public readonly List<Point3d> P = new List<Point3d>();
            public readonly List<Point3d> P0 = new List<Point3d>();
            public readonly List<List<int>> Loops = new List<List<int>>();
        }

        /// <summary>
        /// One frontage sub-run in a tier: its ring edges, resampled chain, per-vertex depth, raw
        /// ray distance, through-depth and restore cap, chain length, and whether it still produces
        /// lots. The depth arrays stay null for bands too short to cut.
        /// </summary>
        private sealed class SubBand
        {
            public List<int> Segs;
            public Polyline Chain;
            public double[] Depth;
            public double[] Raw;
            public double[] Local;
            public double[] Cap;
            public double Len;
            public bool Active;
        }
    }
}
