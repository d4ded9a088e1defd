/*
 * Divides each storey's unit regions into sized units so that the area shares approach a target
 * mix of size buckets. TrySolve normalizes the bucket ratios, calls SolveOnce up to ten times
 * while feeding back each attempt's shortfall, and keeps the lowest-scoring candidate. SolveOnce
 * builds closed parent regions per level and finds straight runs of boundary along circulation, or
 * along the facade when none exist. It then reserves corner zones, allocates unit widths along the
 * runs and cuts each parent with inward rays into units. Oversized pieces are sliced further,
 * circulation cores are appended, and the achieved shares are scored. Parents, runs and cutters
 * are rebuilt on every pass, so only the adjusted ratios carry over between passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace TelmeLor.Architecture
{
    public sealed class UnitMixRegionSolver : IUnitMixSolver
    {
        public string Name => "region-first";
        public int Priority => 100;

        /// <summary>
        /// Needs at least two level elevations (one storey) and a non-empty mix; it returns false
        /// otherwise, or when every target ratio is zero or negative. The building's units,
        /// division boundaries and LastAppliedMix are written only after a candidate is found, so a
        /// failed call leaves them as they were.
        /// </summary>
        public bool TrySolve(ABuildingLevelOutline b, AUnitSizeMix mix, EUnitType unitType, ISegmentAllocator allocator, double tol)
        {
            if (b == null || b.levels == null || b.levels.Count < 2 || mix == null || mix.IsEmpty) return false;

            bool hasPerLevel = mix.PerLevel != null && mix.PerLevel.Count > 0;
            int n = mix.Buckets.Count;

            // Ratios are clamped at zero and normalized to sum to one; for example, targets 3, 1
            // and -2 become 0.75, 0.25 and 0.
            double[] ratios = new double[n];
            double sum = 0;
            for (int i = 0; i < n; i++) sum += Math.Max(0.0, mix.Buckets[i].TargetRatio);
            if (sum <= 0) return false;
            for (int i = 0; i < n; i++) ratios[i] = Math.Max(0.0, mix.Buckets[i].TargetRatio) / sum;

            // With a per-level mix, every group takes its ratios from its own level mix inside
            // SolveOnce, so adjusted ratios would change nothing and a single pass is made;
            // otherwise up to ten passes refine the ratios.
            int iterations = hasPerLevel ? 1 : 10;

            SolveCandidate best = null;
            double[] effRatios = (double[])ratios.Clone();

            for (int iter = 0; iter < iterations; iter++)
            {
                SolveCandidate cur = SolveOnce(b, mix, effRatios, hasPerLevel, unitType, tol);
                // A failed pass ends the search: on the first pass it fails the whole call, and on
                // a later pass the best result so far is kept.
                if (cur == null)
                {
                    if (best == null) return false;
                    break;
                }
                // Lower scores are better; a summed deviation of 0.05 or less is accepted at once.
                if (best == null || cur.Score < best.Score) best = cur;
                if (best.Score <= 0.05) break;  // good enough

                // Error-diffusion: pull the next iteration toward the unmet share
                double[] adjusted = new double[n];
                double adjSum = 0;
                for (int i = 0; i < n; i++)
                {
                    // Each next request is twice the true target minus what was reached, so an
                    // under-served bucket asks for more: target 0.4 reached 0.3 becomes 0.5, and
                    // target 0.6 reached 0.7 becomes 0.5. The values are not renormalized here
                    // because AllocateGroup divides by their sum. Corrections always start from
                    // the original ratios and the latest attempt, not the best one.
                    adjusted[i] = Math.Max(0, 2 * ratios[i] - cur.AchievedShares[i]);
                    adjSum += adjusted[i];
                }
                // If every adjusted request is essentially zero, there is nothing left to steer
                // toward, so the loop stops.
                if (adjSum <= 1e-6) break;
                effRatios = adjusted;
            }

            if (best == null) return false;
            b.units = best.Units;
            b.unitDivisionBoundaries = best.Boundaries;
            b.LastAppliedMix = mix.Clone();
            return true;
        }

        /// <summary>
        /// Result of one SolveOnce pass: units per level (cores included), cutter curves per level,
        /// the area share reached by each bucket of the overall mix, and the deviation score.
        /// </summary>
        private class SolveCandidate
        {
            public List<List<AUnit>> Units;
            public List<List<Curve>> Boundaries;
            public double[] AchievedShares;
            public double Score;
        }

        /// <summary>
        /// One closed region on one level that is cut into units. RunIndices point into the shared
        /// run list of the current pass. CornerCutters collects cut curves from corner reservation
        /// and from oversize slicing, and all of them are written to the level's boundaries.
        /// GroupMix is the mix that governs this region; it is set before splitting.
        /// </summary>
        private sealed class UnitMixRegionParent
        {
            public int ParentIndex;
            public int LevelIndex;
            public int SourceUnitIndex;
            public Brep ParentBrep;
            public List<Curve> BoundaryLoops;
            public List<Curve> FacadeRefs;
            public List<Curve> CirculationRefs;
            public double Area;
            public Point3d Centroid;
            public AUnitSizeMix GroupMix;
            public List<int> RunIndices = new List<int>();
            public List<Curve> CornerCutters = new List<Curve>();
        }

        /// <summary>
        /// A straight stretch of one parent loop, made of consecutive, nearly parallel boundary
        /// segments that all face the same interior side. TrimmedSegment is that stretch shortened
        /// by StartMargin and EndMargin. Units are laid side by side along it, each reaching Depth
        /// inward.
        /// </summary>
        private sealed class UnitMixRun
        {
            public int ParentIndex;
            public int LoopIndex;
            public List<int> SegmentIndices;
            public Polyline LoopPolyline;
            public Line TrimmedSegment;
            public double TrimmedLength;
            public Vector3d InwardDirection;
            public double Depth;
            public double ApproxArea;
            public double StartMargin;
            public double EndMargin;
            public bool CornerAtStart;
            public bool CornerAtEnd;

            /// <summary>
            /// Unit direction from the trimmed start to the trimmed end; TryReserveCorner rejects
            /// the run when this comes out zero.
            /// </summary>
            public Vector3d RunDir
            {
                get
                {
                    Vector3d dir = TrimmedSegment.To - TrimmedSegment.From;
                    dir.Unitize();
                    return dir;
                }
            }

            /// <summary>
            /// Parallel lists: entry k holds the bucket index and the width along the run of the
            /// k-th unit, in run order. AllocateGroup fills them, and BuildLocalCuttersForRun turns
            /// the cumulative widths into cut positions.
            /// </summary>
            public List<int> UnitBuckets = new List<int>();
            public List<double> UnitWidths = new List<double>();
        }

        /// <summary>
        /// Builds one complete candidate from the current ratios, or returns null when there is no
        /// parent, no run, nothing to cut or no non-core unit. The order matters. Runs must exist
        /// before grouping. Allocation must fill widths and corner cutters before splitting.
        /// Boundaries are gathered after splitting so that they include the cutters added by
        /// oversize slicing.
        /// </summary>
        private static SolveCandidate SolveOnce(
            ABuildingLevelOutline b, AUnitSizeMix mix, double[] ratios, bool hasPerLevel,
            EUnitType unitType, double tol)
        {
            List<List<AUnit>> coresByLevel;
            // Circulation cores are collected separately per level and are merged with the units
            // only after splitting.
            var parents = BuildRegionParents(b, unitType, tol, out coresByLevel);
            if (parents.Count == 0) return null;

            var runs = new List<UnitMixRun>();
            double smallestBucketMin = mix.SmallestBucketMin;
            foreach (var parent in parents) ClassifyAndGroupRuns(parent, runs, smallestBucketMin, tol);
            // Only parents left without any circulation run get a facade-anchored fallback run.
            AddFacadeStripFallbackRuns(parents, runs, smallestBucketMin, tol);
            if (runs.Count == 0) return null;

            // With per-level mixes, parents are grouped by level. Each level uses its own mix when
            // one is defined and non-empty, and the overall mix otherwise. Level ratios are only
            // clamped at zero here because AllocateGroup normalizes them.
            var parentGroups = new List<(AUnitSizeMix mix, double[] ratios, List<UnitMixRegionParent> parents)>();
            if (hasPerLevel)
            {
                var byLevel = new Dictionary<int, List<UnitMixRegionParent>>();
                foreach (var p in parents)
                {
                    if (!byLevel.TryGetValue(p.LevelIndex, out var l)) byLevel[p.LevelIndex] = l = new List<UnitMixRegionParent>();
                    l.Add(p);
                }
                foreach (var kv in byLevel)
                {
                    AUnitSizeMix gMix = (mix.PerLevel.TryGetValue(kv.Key, out var pl) && pl != null && !pl.IsEmpty) ? pl : mix;
                    double[] gRatios = new double[gMix.Buckets.Count];
                    for (int j = 0; j < gRatios.Length; j++) gRatios[j] = Math.Max(0.0, gMix.Buckets[j].TargetRatio);
                    parentGroups.Add((gMix, gRatios, kv.Value));
                }
            }
            else
            {
                parentGroups.Add((mix, ratios, parents));
            }

            foreach (var grp in parentGroups)
            {
                // GroupMix must be set before splitting, because SplitOversizedPieces reads it to
                // judge which pieces are oversized.
                foreach (var p in grp.parents) p.GroupMix = grp.mix;
                AllocateGroup(grp.mix, grp.ratios, grp.parents, runs, tol);
            }

            // Continues only if allocation produced something to cut: a corner cutter on some
            // parent, or at least one unit width on some run.
            bool anyCorner = false;
            foreach (var p in parents) if (p.CornerCutters.Count > 0) { anyCorner = true; break; }
            if (!anyCorner)
            {
                foreach (var r in runs) if (r.UnitWidths.Count > 0) { anyCorner = true; break; }
            }
            if (!anyCorner) return null;

            var outUnits = new List<List<AUnit>>(b.levels.Count);
            // One unit list per storey, which is levels.Count - 1 lists; a parent's LevelIndex is
            // always below that count.
            for (int i = 0; i < b.levels.Count - 1; i++) outUnits.Add(new List<AUnit>());

            foreach (var parent in parents)
            {
                int lvl = parent.LevelIndex;
                double h = lvl + 1 < b.levels.Count ? b.levels[lvl + 1] - b.levels[lvl] : 0;
                var pRuns = new List<UnitMixRun>();
                foreach (int ri in parent.RunIndices) pRuns.Add(runs[ri]);

                // Each parent yields at least one unit, and when no valid cut exists the whole
                // parent becomes a single unit.
                List<AUnit> extra = TrySplitParent(parent, pRuns, unitType, h, b.buildingId, smallestBucketMin, tol,
                    out List<Curve> usedCutters, out bool accepted);

                foreach (var u in extra) outUnits[lvl].Add(u);
            }

            for (int lvl = 0; lvl < outUnits.Count; lvl++)
            {
                // Cores go after the sized units, and then every unit on a level is renumbered
                // from zero so that ids match list positions.
                if (lvl < coresByLevel.Count && coresByLevel[lvl] != null)
                {
                    foreach (var core in coresByLevel[lvl]) outUnits[lvl].Add(core);
                }
                for (int ui = 0; ui < outUnits[lvl].Count; ui++)
                {
                    outUnits[lvl][ui].id = ui;
                    outUnits[lvl][ui].level = lvl;
                }
            }

            int sizedCount = 0;
            foreach (var lvlList in outUnits)
                foreach (var u in lvlList) if (!(u is AUnitCore)) sizedCount++;
            // A candidate made only of cores does not count.
            if (sizedCount == 0) return null;

            var outBoundaries = new List<List<Curve>>(b.levels.Count);
            // Boundaries get one list per level value, one more than the unit lists. Each parent's
            // corner and slicing cutters come first, followed by the run cutters rebuilt from the
            // final widths.
            for (int i = 0; i < b.levels.Count; i++) outBoundaries.Add(new List<Curve>());
            foreach (var parent in parents)
            {
                int lvl = parent.LevelIndex;
                if (lvl < 0 || lvl >= outBoundaries.Count) continue;
                if (parent.CornerCutters != null)
                    foreach (var c in parent.CornerCutters) if (c != null) outBoundaries[lvl].Add(c);
                foreach (int ri in parent.RunIndices)
                {
                    foreach (var c in BuildLocalCuttersForRun(parent, runs[ri], tol))
                        if (c != null) outBoundaries[lvl].Add(c);
                }
            }

            // AbsorbSmallSlivers works on b.units, so the candidate is swapped in temporarily and
            // read back afterwards. The finally block restores the previous units even if that
            // call throws, so the building stays unchanged until TrySolve commits.
            var prevUnits = b.units;
            b.units = outUnits;
            try
            {
                b.AbsorbSmallSlivers(mix, tol);
            }
            finally
            {
                outUnits = b.units;
                b.units = prevUnits;
            }

            int bn = mix.Buckets.Count;
            var computed = new double[bn];
            double tacreaInBuckets = 0, totalArea = 0;
            // Each non-core unit with positive area counts toward the first bucket whose inclusive
            // range holds its area; area that matches no bucket goes to tacreaInBuckets.
            foreach (var loop in outUnits)
            {
                if (loop == null) continue;
                foreach (var u in loop)
                {
                    if (u == null || u is AUnitCore) continue;
                    double area = u.GetArea();
                    if (area <= 0) continue;
                    totalArea += area;
                    int matched = -1;
                    for (int j = 0; j < bn; j++)
                    {
                        var bk = mix.Buckets[j];
                        if (bk != null && area >= bk.MinArea && area <= bk.MaxArea) { matched = j; break; }
                    }
                    if (matched >= 0) computed[matched] += area; else tacreaInBuckets += area;
                }
            }

            if (totalArea <= 0) return null;

            double tgtSum2 = 0;
            for (int j = 0; j < bn; j++) tgtSum2 += Math.Max(0.0, mix.Buckets[j].TargetRatio);

            var achieved = new double[bn];
            double score = 0;
            // The score is the sum over buckets of the absolute difference between achieved and
            // target share, plus the unmatched share. Example: targets 0.5 and 0.5 with 0.45 and
            // 0.40 achieved and 0.15 unmatched give 0.05 + 0.10 + 0.15 = 0.30. Scoring always uses
            // the overall mix, even when per-level mixes drove allocation.
            for (int j = 0; j < bn; j++)
            {
                achieved[j] = computed[j] / totalArea;
                double target = tgtSum2 > 0 ? Math.Max(0.0, mix.Buckets[j].TargetRatio) / tgtSum2 : 0;
                score += Math.Abs(achieved[j] - target);
            }
            score += tacreaInBuckets / totalArea;

            return new SolveCandidate
            {
                Units = outUnits,
                Boundaries = outBoundaries,
                AchievedShares = achieved,
                Score = score
            };
        }

        #region Parents from faces
        /// <summary>
        /// Walks storeys 0 to levels.Count - 2, turns each level's unit footprint into parent
        /// regions and fills coresByLevel with that level's circulation cores. Facade and
        /// circulation curves are moved to the level's elevation and projected onto a horizontal
        /// plane there, so later containment, ray and split tests all run in one plane. A storey
        /// with no closed footprint curve, or beyond the outline list, is skipped but still keeps
        /// an empty core list.
        /// </summary>
        private static List<UnitMixRegionParent> BuildRegionParents(ABuildingLevelOutline b, EUnitType unitType, double tol,
            out List<List<AUnit>> coresByLevel)
        {
            var parents = new List<UnitMixRegionParent>();
            coresByLevel = new List<List<AUnit>>();
            if (b == null || b.levels == null || b.levels.Count < 2) return parents;
            int levelCount = b.levels.Count - 1;
            for (int i = 0; i < levelCount; i++) coresByLevel.Add(new List<AUnit>());

            var levelOutlines = b.GetLevelOutlines();
            var circOutlines = b.GetCirculationBoundaries();
            if (levelOutlines == null) return parents;
            int buildingId = b.buildingId;

            for (int levelIdx = 0; levelIdx < levelCount; levelIdx++)
            {
                if (levelIdx >= levelOutlines.Count) continue;
                double levelZRef = GetLevelZForUnitMix(b, levelOutlines, levelIdx);
                double h = b.levels[levelIdx + 1] - b.levels[levelIdx];
                var sharedPlane = new Rhino.Geometry.Plane(new Point3d(0, 0, levelZRef), Rhino.Geometry.Vector3d.ZAxis);
                var facadeRefs = BuildFacadeReferenceCurvesForMix(b, levelOutlines, levelIdx, levelZRef, tol);
                var circRefs = BuildCirculationReferenceCurvesForMix(circOutlines, levelIdx, levelZRef, tol);
                var facadeSps = UnitRegionArrangement.ProjectCurvesToPlane(
                    b.GetUnitFootprintAtStory(levelIdx, tol).Where(c => c != null && c.IsClosed), sharedPlane);
                var circSps = UnitRegionArrangement.ProjectCurvesToPlane(
                    ((circOutlines != null && levelIdx < circOutlines.Count)
                        ? circOutlines[levelIdx] : new List<Curve>()).Where(c => c != null && c.IsClosed), sharedPlane);
                bool anyFaces = facadeSps.Count > 0;
                if (!anyFaces) continue;

                // Curves are grouped into outer boundaries with their holes, so a courtyard stays
                // a hole of its footprint rather than becoming a separate region.
                var facadeBoundaryGroups = AFnCurve.GroupCurvesWithHoles(facadeSps, tol);
                var circulationBoundaryGroups = AFnCurve.GroupCurvesWithHoles(circSps, tol);
                // Cores are built from every circulation group of the level, whichever footprint
                // it falls in.
                UnitRegionArrangement.BuildCirculationCoresAtLevel(circulationBoundaryGroups, facadeSps, levelIdx, h, buildingId, tol, coresByLevel[levelIdx]);

                foreach (var boundaryGroup in facadeBoundaryGroups)
                {
                    var outer = boundaryGroup.Outer;
                    var inner = boundaryGroup.Holes;
                    if (outer == null || !outer.IsClosed) continue;

                    var closedInner = (inner ?? new List<Curve>()).Where(c => c != null && c.IsClosed).ToList();
                    var pendingCirculations = new List<(Curve circ, List<Curve> holes)>();
                    // A circulation region belongs to this footprint only when its outer curve
                    // lies inside the footprint's outer boundary and not inside one of its holes.
                    foreach (var cg in circulationBoundaryGroups)
                    {
                        if (cg.Outer == null || !cg.Outer.IsClosed) continue;
                        if (UnitRegionArrangement.IsCurveInsideAnyCurve(cg.Outer, closedInner, sharedPlane, tol)) continue;
                        if (!AFnCurve.IsCurveInsideCurveRobust(cg.Outer, outer, sharedPlane, tol, 24)) continue;
                        pendingCirculations.Add((cg.Outer, (cg.Holes ?? new List<Curve>()).Where(c => c != null && c.IsClosed).ToList()));
                    }

                    // The cell breps returned here become parents that share this level's facade
                    // and circulation reference lists.
                    var localParents = UnitRegionArrangement.BuildLevelCellParentBreps(outer, closedInner, pendingCirculations, sharedPlane, levelIdx, tol);
                    AddRegionParentsFromBreps(parents, localParents, levelIdx, facadeRefs, circRefs, tol);
                }
            }
            return parents;
        }

        /// <summary>
        /// Skips null breps, breps without closed boundary loops, and dust at or below tol² × 100
        /// in area (0.01 for tol 0.01). ParentIndex is the position the parent takes in the list.
        /// </summary>
        private static void AddRegionParentFromBrep(List<UnitMixRegionParent> parents, Brep brep,
            int level, int sourceUnitIndex, List<Curve> facadeRefs, List<Curve> circRefs, double tol)
        {
            if (brep == null) return;
            var boundaryLoops = UnitRegionArrangement.GetClosedBoundaryLoops(brep, tol);
            if (boundaryLoops.Count == 0) return;
            var amp = AreaMassProperties.Compute(brep);
            double area = amp != null ? amp.Area : 0.0;
            if (area <= tol * tol * 100.0) return;
            parents.Add(new UnitMixRegionParent
            {
                ParentIndex = parents.Count,
                LevelIndex = level,
                SourceUnitIndex = sourceUnitIndex,
                ParentBrep = brep,
                BoundaryLoops = boundaryLoops,
                FacadeRefs = facadeRefs,
                CirculationRefs = circRefs,
                Area = area,
                Centroid = amp != null ? amp.Centroid : Point3d.Unset,
            });
        }

        private static void AddRegionParentsFromBreps(List<UnitMixRegionParent> parents, IEnumerable<Brep> breps,
            int level, List<Curve> facadeRefs, List<Curve> circRefs, double tol)
        {
            if (breps == null) return;
            // parents.Count is passed as the source index, so it equals the new parent's
            // ParentIndex.
            foreach (var brep in breps) AddRegionParentFromBrep(parents, brep, level, parents.Count, facadeRefs, circRefs, tol);
        }
        #endregion

        #region Runs by geometry
        /// <summary>
        /// Finds the runs of one parent, appends them to runs and records their indices on the
        /// parent. By default, segments are anchored on circulation references and depth rays must
        /// end on the facade. With anchorOnFacade, the facade itself anchors, depth rays may end
        /// anywhere on the boundary, and no end margins are kept.
        /// </summary>
        private static void ClassifyAndGroupRuns(UnitMixRegionParent parent, List<UnitMixRun> runs,
            double smallestBucketMin, double tol, bool anchorOnFacade = false)
        {
            if (parent == null || parent.ParentBrep == null) return;

            double rayLen = Math.Max(tol * 50, 0.05);
            var wallRefs = anchorOnFacade ? parent.FacadeRefs : parent.CirculationRefs;
            var doorRefs = anchorOnFacade ? null : parent.FacadeRefs;
            for (int loopIdx = 0; loopIdx < parent.BoundaryLoops.Count; loopIdx++)
            {
                Curve loop = parent.BoundaryLoops[loopIdx];
                Polyline poly;
                if (!UnitRegionArrangement.TryGetClosedPolyline(loop, out poly) || poly == null || poly.SegmentCount < 1) continue;

                // The simplified polyline instance is stored on every run from this loop, which
                // ReserveCornerZones relies on when it pairs runs by reference.
                poly = AFnPolyline.SimplifyPolyline(poly, Math.Max(tol, 0.001));
                if (poly == null || poly.SegmentCount < 1) continue;

                int segCount = poly.SegmentCount;
                var onAnchor = new bool[segCount];
                var segDirs = new Vector3d[segCount];
                var segInward = new Vector3d[segCount];
                var segDepth = new double[segCount];
                int anchored = 0;
                for (int i = 0; i < segCount; i++)
                {
                    Line seg = poly.SegmentAt(i);
                    if (seg.Length <= tol) continue;
                    if (!IsSegmentOnReferenceSet(seg, wallRefs, tol)) continue;
                    Vector3d dir = seg.To - seg.From;
                    if (!dir.Unitize()) continue;
                    // The cross product with Z gives the horizontal normal to the right of the
                    // segment direction; both sides are probed a short step off the midpoint.
                    Vector3d perp = Vector3d.CrossProduct(dir, Vector3d.ZAxis);
                    if (!perp.Unitize()) continue;
                    Point3d mid = seg.PointAt(0.5);
                    bool leftIn = UnitRegionArrangement.IsPointInsideRegionLoops(mid + perp * rayLen, parent.BoundaryLoops, tol);
                    bool rightIn = UnitRegionArrangement.IsPointInsideRegionLoops(mid - perp * rayLen, parent.BoundaryLoops, tol);
                    if (leftIn == rightIn) continue;  // exactly one side is interior — required for inward normal
                    Vector3d inward = leftIn ? perp : -perp;
                    // A segment stays anchored only if at least one of its depth rays succeeds,
                    // and its depth is the median of those rays.
                    if (!MeasureInwardDepth(seg, inward, parent.BoundaryLoops, doorRefs,
                        tol, out double depth, out string failReason)) continue;
                    onAnchor[i] = true;
                    segDirs[i] = dir;
                    segInward[i] = inward;
                    segDepth[i] = depth;
                    anchored++;
                }
                if (anchored == 0) continue;

                var assigned = new bool[segCount];

                // Grouping starts at the first segment that does not continue its predecessor: one
                // of the two is unanchored, their directions differ by more than about 18 degrees,
                // or their inward sides differ. This keeps a run that wraps past index 0 in one
                // piece. If every segment continues its predecessor, grouping starts at 0.
                int firstEdge = 0;
                for (int i = 0; i < segCount; i++)
                {
                    int j = (i - 1 + segCount) % segCount;
                    if (!(onAnchor[i] && onAnchor[j] && Math.Abs(segDirs[i] * segDirs[j]) >= 0.95)
                        || segInward[i] * segInward[j] < 0.95)
                    {
                        firstEdge = i;
                        break;
                    }
                }

                int seen = 0;
                int start = firstEdge;
                // Each step either skips one segment or consumes a whole group; seen counts
                // visited segments, so the circular walk ends after one lap.
                while (seen < segCount)
                {
                    if (assigned[start] || !onAnchor[start]) { start = (start + 1) % segCount; seen++; continue; }

                    var group = new List<int> { start };
                    assigned[start] = true;
                    int next = (start + 1) % segCount;
                    // A group grows forward while the next segment is anchored, unassigned,
                    // parallel to the last member and facing the same side, and it never crosses
                    // the starting edge.
                    while (next != firstEdge && !assigned[next] && onAnchor[next])
                    {
                        int prevIdx = group[group.Count - 1];
                        if (Math.Abs(segDirs[next] * segDirs[prevIdx]) < 0.95 || segInward[next] * segInward[prevIdx] < 0.95)
                            break;
                        group.Add(next);
                        assigned[next] = true;
                        next = (next + 1) % segCount;
                    }

                    var firstSeg = poly.SegmentAt(group[0]);
                    var lastSeg = poly.SegmentAt(group[group.Count - 1]);
                    // The run spans from the first member's start to the last member's end,
                    // measured as a straight chord.
                    Point3d groupStart = firstSeg.From;
                    Point3d groupEnd = lastSeg.To;
                    var groupVec = groupEnd - groupStart;
                    double groupLen = groupVec.Length;

                    if (!groupVec.Unitize() || groupLen <= tol)
                    {
                        start = (start + 1) % segCount; seen++;
                        continue;
                    }

                    // The inward direction is the normalized sum of the member normals, and the
                    // depth is the plain mean of the member depths.
                    var inwardSum = Vector3d.Zero;
                    double depthSum = 0;
                    foreach (int gi in group) { inwardSum += segInward[gi]; depthSum += segDepth[gi]; }
                    inwardSum.Unitize();
                    double meanDepth = depthSum / group.Count;

                    // In circulation mode, each end keeps a margin of 45 percent of the length,
                    // capped at 1.2. A group 10 long keeps 1.2 at each end and 7.6 usable; a group
                    // 2 long keeps 0.9 at each end and 0.2 usable.
                    double wallMarginStart = anchorOnFacade ? 0.0 : Math.Min(1.2, groupLen * 0.45);
                    double wallMarginEnd = anchorOnFacade ? 0.0 : Math.Min(1.2, groupLen * 0.45);
                    double trimmedLen = groupLen - wallMarginStart - wallMarginEnd;
                    if (trimmedLen <= tol) { start = (start + 1) % segCount; seen++; continue; }

                    // A run shorter than the width the smallest bucket needs at this depth is
                    // dropped: with a smallest minimum area of 40 and a depth of 8, the run needs
                    // at least 5.
                    double minUnitForBucket = smallestBucketMin / Math.Max(meanDepth, 0.001);
                    if (trimmedLen < minUnitForBucket) { start = (start + 1) % segCount; seen++; continue; }

                    Point3d trimmedFrom = groupStart + groupVec * wallMarginStart;
                    Point3d trimmedTo = groupEnd - groupVec * wallMarginEnd;

                    var trimmedSeg = new Line(trimmedFrom, trimmedTo);
                    var run = new UnitMixRun
                    {
                        ParentIndex = parent.ParentIndex,
                        LoopIndex = loopIdx,
                        SegmentIndices = group,
                        LoopPolyline = poly,
                        TrimmedSegment = trimmedSeg,
                        TrimmedLength = trimmedLen,
                        InwardDirection = inwardSum,
                        Depth = meanDepth,
                        ApproxArea = trimmedLen * meanDepth,
                        StartMargin = wallMarginStart,
                        EndMargin = wallMarginEnd,
                    };
                    parent.RunIndices.Add(runs.Count);
                    runs.Add(run);
                    // The walk resumes at the segment that stopped the group, which may start the
                    // next group.
                    start = next;
                    seen += group.Count;
                }
            }
        }

        /// <summary>
        /// For each parent that found no circulation run but has facade references, runs the
        /// facade-anchored classification into a scratch list and keeps only the longest run. Such
        /// a parent therefore gets at most one run, along the facade.
        /// </summary>
        private static void AddFacadeStripFallbackRuns(List<UnitMixRegionParent> parents, List<UnitMixRun> runs,
            double smallestBucketMin, double tol)
        {
            if (parents == null) return;
            foreach (var parent in parents)
            {
                if (parent == null || parent.RunIndices.Count > 0) continue;
                if (parent.FacadeRefs == null || parent.FacadeRefs.Count == 0) continue;

                var localRuns = new List<UnitMixRun>();
                ClassifyAndGroupRuns(parent, localRuns, smallestBucketMin, tol, anchorOnFacade: true);
                // The scratch classification pushed indices of the scratch list onto the parent,
                // so they are cleared before the one kept run is indexed into the shared list.
                parent.RunIndices.Clear();
                if (localRuns.Count == 0) continue;

                var best = localRuns[0];
                foreach (var r in localRuns) if (r.TrimmedLength > best.TrimmedLength) best = r;
                parent.RunIndices.Add(runs.Count);
                runs.Add(best);
            }
        }

        /// <summary>
        /// Assigns units (a bucket and a width) along every run of one parent group so that the
        /// area per bucket approaches the group ratios. Corner zones are reserved first and
        /// credited to the largest bucket; widths are then handed out in four passes. Returns
        /// without changes when the mix has no buckets, the ratio count does not match, no run
        /// exists, or all ratios are zero or negative.
        /// </summary>
        private static void AllocateGroup(AUnitSizeMix groupMix, double[] ratios,
            List<UnitMixRegionParent> groupParents, List<UnitMixRun> runs, double tol)
        {
            var groupBuckets = groupMix != null ? groupMix.Buckets : null;
            if (groupBuckets == null || groupBuckets.Count == 0) return;
            var buckets = groupBuckets;
            var bn = buckets.Count;
            if (ratios == null || ratios.Length != bn) return;

            var groupRunIndices = new List<int>();
            foreach (var p in groupParents) foreach (int ri in p.RunIndices) groupRunIndices.Add(ri);
            if (groupRunIndices.Count == 0) return;

            double sum = 0;
            for (int i = 0; i < bn; i++) sum += Math.Max(0.0, ratios[i]);
            if (sum <= 0) return;

            var reservedArea = new double[bn];
            ReserveCornerZones(groupMix, ratios, groupParents, runs, reservedArea, tol);

            double rectArea = 0;
            foreach (int ri in groupRunIndices)
            {
                var rr = runs[ri];
                rectArea += Math.Max(0.0, rr.TrimmedLength) * Math.Max(rr.Depth, 0.001);
            }
            double corner = 0;
            foreach (double c in reservedArea) corner += c;

            // The target area per bucket is its share of the run rectangles plus the corner zones,
            // minus what corners already reserved. Example: a total of 1000 with ratios 0.6 and
            // 0.4, and 120 reserved for the first bucket, gives deficits of 480 and 400.
            double totalArea = rectArea + corner;
            if (totalArea <= 0) return;

            var deficit = new double[bn];
            for (int i = 0; i < bn; i++)
                deficit[i] = totalArea * Math.Max(0.0, ratios[i]) / sum - reservedArea[i];

            // Replication stacks: runs with the same plan segment and the same depth
            // (e.g. repeated on several levels) share one width assignment.
            var stacks = new List<List<int>>();
            var stackLookup = new Dictionary<string, int>();
            foreach (int ri in groupRunIndices)
            {
                var r = runs[ri];
                var seg = r.TrimmedSegment;
                // Coordinates are rounded to two decimals and depth to one, so runs at the same
                // plan position on different levels fall into one stack. The stack's first run
                // carries the allocation, and its length sets the stack's remaining length.
                string key = $"{seg.From.X:F2},{seg.From.Y:F2}|{seg.To.X:F2},{seg.To.Y:F2}|{r.Depth:F1}";
                if (!stackLookup.TryGetValue(key, out int idx))
                {
                    idx = stacks.Count;
                    stackLookup[key] = idx;
                    stacks.Add(new List<int>());
                }
                stacks[idx].Add(ri);
            }

            var remaining = new double[stacks.Count];
            for (int si = 0; si < stacks.Count; si++)
                remaining[si] = Math.Max(0, runs[stacks[si][0]].TrimmedLength);

            // Pass 1 — allocate each bucket in turn to the stack with the most length left.
            // Buckets are visited from the largest center area to the smallest so bigs
            // get first pick of the long runs.
            var bucketIdxOrdered = Enumerable.Range(0, bn).Where(i => ratios[i] > 0).OrderByDescending(i => buckets[i].CenterArea);
            foreach (int bi in bucketIdxOrdered)
            {
                // A bucket keeps taking units until its deficit is met or no stack has room for
                // its minimum width, so it can overshoot by up to one unit.
                while (deficit[bi] > 0)
                {
                    if (!TryAllocateBucketToStack(bi)) break;
                }
            }

            // Pass 2 — dump leftover into the most under-served bucket that any stack can contain.
            for (int rounds = 0; rounds < 4096; rounds++)
            {
                bool progressed = false;
                // Each round gives one unit to the bucket with the largest deficit, even a
                // negative one, that still fits somewhere. The passes stop when no stack can take
                // any active bucket's minimum width, or after 4096 rounds.
                foreach (int bi in Enumerable.Range(0, bn).OrderByDescending(i => deficit[i]))
                {
                    if (ratios[bi] <= 0) continue;
                    if (TryAllocateBucketToStack(bi)) { progressed = true; break; }
                }
                if (!progressed) break;
            }

            // Pass 3 — spread each stack's leftover length over units still below their bucket's max width.
            for (int si = 0; si < stacks.Count; si++)
            {
                var stack = stacks[si];
                var first = runs[stack[0]];
                int uc = first.UnitWidths.Count;
                double leftOver = remaining[si];
                if (uc == 0 || leftOver <= tol) continue;

                double d = Math.Max(first.Depth, 0.001);
                // Up to three rounds split the leftover evenly among units still narrower than
                // their bucket's maximum width (MaxArea / depth), and each unit is topped up at
                // most to that maximum. Example: with 3 left and two units short of their maximum
                // by 1 and 5, the first round adds 1 and 1.5, and the second round gives the
                // remaining 0.5 to the second unit.
                for (int demoteRound = 0; demoteRound < 3 && leftOver > tol; demoteRound++)
                {
                    int smallerCount = 0;
                    for (int k = 0; k < uc; k++)
                        if (first.UnitWidths[k] < buckets[first.UnitBuckets[k]].MaxArea / d - tol) smallerCount++;
                    if (smallerCount == 0) break;
                    double per = leftOver / smallerCount;
                    for (int k = 0; k < uc && leftOver > tol; k++)
                    {
                        double maxWidthForBucket = buckets[first.UnitBuckets[k]].MaxArea / d;
                        double toAdd = Math.Min(per, maxWidthForBucket - first.UnitWidths[k]);
                        if (toAdd <= 0) continue;
                        first.UnitWidths[k] += toAdd;
                        leftOver -= toAdd;
                    }
                }

                // Pass 4 — pour any genuine end-of-stack remainder into the slot whose target bucket
                // sits closest to its new area, favoring placements inside an enabled bucket's range.
                if (leftOver > tol)
                {
                    // Any rest goes whole to the unit whose resulting area falls inside an active
                    // bucket range, nearest a bucket centre among those. The 1e6 penalty makes any
                    // in-range placement win over every out-of-range one.
                    int best = -1;
                    double bestScore = double.MaxValue;
                    for (int k = 0; k < uc; k++)
                    {
                        double newArea = (first.UnitWidths[k] + leftOver) * d;
                        bool inRange = false;
                        double minDelta = double.MaxValue;
                        foreach (var bk in buckets)
                        {
                            if (bk == null || bk.TargetRatio <= 0) continue;
                            if (newArea >= bk.MinArea && newArea <= bk.MaxArea) inRange = true;
                            minDelta = Math.Min(minDelta, Math.Abs(newArea - bk.CenterArea));
                        }
                        double score = (inRange ? 0.0 : 1e6) + minDelta;
                        if (score < bestScore) { bestScore = score; best = k; }
                    }
                    if (best >= 0) first.UnitWidths[best] += leftOver;
                }

                // Propagate the allocated widths to every replica.
                for (int i = 1; i < stack.Count; i++)
                {
                    var rep = runs[stack[i]];
                    for (int k = 0; k < uc; k++) rep.UnitWidths[k] = first.UnitWidths[k];
                }
                remaining[si] = 0;
            }

            // Chooses the stack with the most remaining length that can still hold this bucket's
            // minimum width (MinArea / depth, at least 10 × tol). It appends one unit of that
            // bucket to every replica and charges the deficit. The width aims at CenterArea /
            // depth, clamped to the bucket's range and to the remaining length. Example: depth 8,
            // bucket 50 to 80 with centre 65 and 20 remaining gives width 8.125, leaves 11.875,
            // and lowers the deficit by 65 per replica.
            bool TryAllocateBucketToStack(int bi)
            {
                var bucket = buckets[bi];
                int bestIdx = -1;
                double bestRemaining = 0;
                for (int si = 0; si < stacks.Count; si++)
                {
                    var stack = stacks[si];
                    double rd = Math.Max(runs[stack[0]].Depth, 0.001);
                    double minWidth = Math.Max(bucket.MinArea / rd, tol * 10);
                    // The tolerance lets a stack that falls short of the minimum by less than tol
                    // still qualify; its unit then takes all of the remaining length.
                    if (remaining[si] + tol < minWidth) continue;
                    if (remaining[si] > bestRemaining) { bestRemaining = remaining[si]; bestIdx = si; }
                }
                if (bestIdx < 0) return false;

                // Replicas share a width — all must meet the current bucket's min too.
                var replicas = stacks[bestIdx];
                double d = Math.Max(runs[replicas[0]].Depth, 0.001);
                double minWidthR = Math.Max(bucket.MinArea / d, tol * 10);
                double maxWidth = Math.Max(minWidthR, bucket.MaxArea / d);
                double desiredArea = bucket.CenterArea > 0 ? bucket.CenterArea / d : (minWidthR + maxWidth) * 0.5;
                double uw = Math.Min(Math.Max(desiredArea, minWidthR), maxWidth);
                uw = Math.Min(uw, remaining[bestIdx]);
                foreach (int ri in replicas)
                {
                    runs[ri].UnitBuckets.Add(bi);
                    runs[ri].UnitWidths.Add(uw);
                }
                remaining[bestIdx] -= uw;
                double widthPerReplica = uw * d;
                // Each replica adds a unit of this area, so the deficit falls by that area times
                // the number of replicas.
                deficit[bi] -= widthPerReplica * replicas.Count;
                return true;
            }
        }

        #region Corner reservation
        /// <summary>
        /// Finds the active bucket with the largest centre area. In every parent with at least two
        /// runs, it tries a corner zone wherever one run ends at the loop vertex where another
        /// begins. Each corner is used at most once, because TryReserveCorner flags the two run
        /// ends it consumes. The reserved area is added to the largest bucket's entry in
        /// reservedArea.
        /// </summary>
        private static void ReserveCornerZones(AUnitSizeMix groupMix, double[] ratios,
            List<UnitMixRegionParent> groupParents, List<UnitMixRun> runs, double[] reservedArea, double tol)
        {
            var buckets = groupMix.Buckets;

            int biggestIdx = -1;
            double biggestCenter = -1;
            for (int i = 0; i < buckets.Count; i++)
            {
                if (i < ratios.Length && ratios[i] <= 0) continue;
                double c = buckets[i].CenterArea;
                if (c > biggestCenter) { biggestCenter = c; biggestIdx = i; }
            }
            if (biggestIdx < 0) return;

            foreach (var parent in groupParents)
            {
                if (parent == null || parent.RunIndices.Count < 2) continue;

                for (int i = 0; i < parent.RunIndices.Count; i++)
                {
                    for (int j = 0; j < parent.RunIndices.Count; j++)
                    {
                        if (i == j) continue;
                        var A = runs[parent.RunIndices[i]];
                        var B = runs[parent.RunIndices[j]];
                        // Runs are paired only when they come from the same simplified loop and
                        // B's first segment directly follows A's last segment around that loop,
                        // which makes A's end vertex B's start vertex.
                        if (!ReferenceEquals(A.LoopPolyline, B.LoopPolyline)) continue;
                        if (A.CornerAtEnd || B.CornerAtStart) continue;

                        int loopSegCount = A.LoopPolyline.SegmentCount;
                        if (B.SegmentIndices[0] != (A.SegmentIndices[A.SegmentIndices.Count - 1] + 1) % loopSegCount) continue;

                        TryReserveCorner(parent, A, B, biggestCenter, tol, out double reservedAmt);
                        if (reservedAmt > 0) reservedArea[biggestIdx] += reservedAmt;
                    }
                }
            }
        }

        /// <summary>
        /// Carves an L-shaped zone for one large unit at the corner between runs A and B: a depthA
        /// × depthB square at the corner plus an arm along each run. Each arm gets half of the
        /// target area left after the square, divided by its depth, with a minimum of 0.3 and a
        /// maximum of 45 percent of the run's full untrimmed length. Example: a target of 90 with
        /// both depths 6 gives a 36 square, 54 left, arms of 4.5, and 27 + 27 + 36 = 90 reserved.
        /// </summary>
        private static void TryReserveCorner(
            UnitMixRegionParent parent, UnitMixRun A, UnitMixRun B,
            double targetArea, double tol,
            out double reserved)
        {
            reserved = 0;

            var aRunDir = A.RunDir;
            var bRunDir = B.RunDir;
            if (aRunDir.IsZero || bRunDir.IsZero) return;

            int aLast = A.SegmentIndices[A.SegmentIndices.Count - 1];
            Point3d sharedVertex = A.LoopPolyline.SegmentAt(aLast).To;

            // The zone is kept only if a short step from the shared vertex along the bisector of
            // both inward normals lands inside the region.
            Vector3d diagDir = A.InwardDirection + B.InwardDirection;
            if (!diagDir.Unitize()) return;

            double probe = Math.Max(tol * 50, 0.05);
            if (!UnitRegionArrangement.IsPointInsideRegionLoops(sharedVertex + diagDir * probe, parent.BoundaryLoops, tol)) return;

            double depthA = Math.Max(A.Depth, 0.5);
            double depthB = Math.Max(B.Depth, 0.5);
            double cornerRect = Math.Max(targetArea - (depthA * depthB), 0);
            double cornerExtentA = Math.Max(cornerRect * 0.5 / depthA, 0.3);
            double cornerExtentB = Math.Max(cornerRect * 0.5 / depthB, 0.3);

            double usableA = A.TrimmedLength + A.StartMargin + A.EndMargin;
            double usableB = B.TrimmedLength + B.StartMargin + B.EndMargin;
            cornerExtentA = Math.Min(cornerExtentA, usableA * 0.45);
            cornerExtentB = Math.Min(cornerExtentB, usableB * 0.45);
            if (cornerExtentA <= tol || cornerExtentB <= tol) return;

            var bb = BoundingBox.Empty;
            foreach (var l in parent.BoundaryLoops) if (l != null) bb.Union(l.GetBoundingBox(true));
            double rayLen = Math.Max(bb.Diagonal.Length * 2.0, 100);
            double nudge = Math.Max(tol * 2, 0.002);

            // Each cutter starts on the run line at the arm's end, measured from the untrimmed
            // corner vertex, and runs inward until it meets the region boundary. If either cutter
            // cannot be built, nothing is reserved.
            var cutterA = MakeRayCutter(sharedVertex - aRunDir * cornerExtentA, A.InwardDirection, rayLen, parent.BoundaryLoops, tol, nudge);
            var cutterB = MakeRayCutter(sharedVertex + bRunDir * cornerExtentB, B.InwardDirection, rayLen, parent.BoundaryLoops, tol, nudge);
            if (cutterA == null || cutterB == null) return;

            parent.CornerCutters.Add(cutterA);
            parent.CornerCutters.Add(cutterB);

            // The runs are then cut back to stop at the arms: A's trimmed segment now ends at its
            // cutter and B's starts at its cutter, which can shorten or lengthen them relative to
            // their earlier margins. A length that would become negative is set to zero. The
            // corner flags stop BuildLocalCuttersForRun from cutting these ends again and stop the
            // corner from being reserved twice.
            Point3d newAEnd = sharedVertex - aRunDir * cornerExtentA;
            double newALen = Math.Max((newAEnd - A.TrimmedSegment.From) * aRunDir, 0);
            A.TrimmedSegment = new Line(A.TrimmedSegment.From, A.TrimmedSegment.From + aRunDir * newALen);
            A.TrimmedLength = newALen;
            A.EndMargin = cornerExtentA;
            A.CornerAtEnd = true;

            Point3d newBStart = sharedVertex + bRunDir * cornerExtentB;
            double newBLen = Math.Max((B.TrimmedSegment.To - newBStart) * bRunDir, 0);
            B.TrimmedSegment = new Line(B.TrimmedSegment.To - bRunDir * newBLen, B.TrimmedSegment.To);
            B.TrimmedLength = newBLen;
            B.StartMargin = cornerExtentB;
            B.CornerAtStart = true;

            reserved = cornerExtentA * depthA + cornerExtentB * depthB + (depthA * depthB);
        }
        #endregion

        #region Parent split
        /// <summary>
        /// Cuts one parent into units using its corner cutters and the cutters of all its runs. It
        /// falls back to the whole parent when the split throws or fails ValidateSplit, and then
        /// breaks up oversized pieces. Pieces at or below dust area are dropped; if nothing
        /// remains, the whole parent becomes one unit, so the list is never empty. accepted is true
        /// when two or more units result.
        /// </summary>
        private static List<AUnit> TrySplitParent(UnitMixRegionParent parent, List<UnitMixRun> pRuns,
            EUnitType unitType, double height, int buildingId, double smallestBucketMin, double tol,
            out List<Curve> usedCutters, out bool accepted)
        {
            usedCutters = new List<Curve>();
            accepted = false;
            var result = new List<AUnit>();

            if (parent == null || parent.ParentBrep == null) return result;

            var cutters = new List<Curve>();
            if (parent.CornerCutters != null) cutters.AddRange(parent.CornerCutters);
            if (pRuns != null)
            {
                foreach (var run in pRuns)
                    cutters.AddRange(BuildLocalCuttersForRun(parent, run, tol));
            }

            Brep[] pieces = null;
            if (cutters.Count > 0)
            {
                try { pieces = parent.ParentBrep.Split(cutters, tol); }
                catch { pieces = null; }

                if (!ValidateSplit(parent, pieces, smallestBucketMin, tol, out string _))
                    pieces = null;
                else
                    usedCutters = cutters;
            }

            if (pieces == null) pieces = new[] { parent.ParentBrep };

            // Oversize slicing applies to the validated pieces or, after a failed split, to the
            // whole parent.
            pieces = SplitOversizedPieces(parent, pieces, tol);

            foreach (var piece in pieces)
            {
                if (piece == null) continue;
                var amp = AreaMassProperties.Compute(piece);
                double pieceArea = amp != null ? amp.Area : 0.0;
                if (pieceArea <= tol * tol * 100.0) continue;
                result.Add(MakeUnitFromBrep(piece, parent, unitType, height, buildingId, tol));
            }

            accepted = result.Count >= 2;
            if (result.Count == 0) result.Add(MakeUnitFromBrep(parent.ParentBrep, parent, unitType, height, buildingId, tol));

            return result;
        }

        /// <summary>
        /// Pieces larger than 1.1 times the largest MaxArea among active buckets are cut into k
        /// strips. k runs from 2 up to 12, and no higher than the area divided by the smallest
        /// active MinArea (at least 1), rounded up. The chosen k puts the mean strip area inside an
        /// active bucket and closest to a centre, with ties going to the smaller k. Example: area
        /// 200 with buckets 40 to 60 (centre 50) and 70 to 90 (centre 80): k = 4 gives 50, an exact
        /// centre, and is chosen.
        /// </summary>
        private static Brep[] SplitOversizedPieces(UnitMixRegionParent parent, Brep[] pieces, double tol)
        {
            var gm = parent != null ? parent.GroupMix : null;
            if (gm == null || gm.Buckets == null || gm.Buckets.Count == 0 || pieces == null) return pieces;

            double maxActivePieceArea = 0;
            double minActivePieceArea = double.MaxValue;
            foreach (var bk in gm.Buckets)
            {
                if (bk == null || bk.TargetRatio <= 0) continue;
                maxActivePieceArea = Math.Max(maxActivePieceArea, bk.MaxArea);
                minActivePieceArea = Math.Min(minActivePieceArea, bk.MinArea);
            }
            if (maxActivePieceArea <= 0) return pieces;

            double oversizeThreshold = maxActivePieceArea * 1.1;
            var stack = new List<Brep>();
            foreach (var p in pieces)
            {
                if (p == null) continue;
                var amp = AreaMassProperties.Compute(p);
                double area = amp != null ? amp.Area : 0;
                if (area <= oversizeThreshold) { stack.Add(p); continue; }

                int bestK = 0;
                double bestDev = double.MaxValue;
                int maxK = Math.Min(12, (int)Math.Ceiling(area / Math.Max(minActivePieceArea, 1.0)));
                for (int k = 2; k <= maxK; k++)
                {
                    double avg = area / k;
                    bool inside = false;
                    double minDelta = double.MaxValue;
                    foreach (var bk in gm.Buckets)
                    {
                        if (bk == null || bk.TargetRatio <= 0) continue;
                        if (avg >= bk.MinArea && avg <= bk.MaxArea) inside = true;
                        minDelta = Math.Min(minDelta, Math.Abs(avg - bk.CenterArea));
                    }
                    double dev = (inside ? 0.0 : 1e6) + minDelta;
                    if (dev < bestDev - 1e-9) { bestDev = dev; bestK = k; }
                }
                if (bestK < 2) { stack.Add(p); continue; }

                var circRefs = parent.CirculationRefs;
                // A piece that touches circulation must be sliced so that each strip keeps
                // circulation frontage; when the best k fails, fewer strips are tried, down to
                // two.
                bool requireAccess = circRefs != null && circRefs.Count > 0 && HasBoundaryOnReferenceSet(p, circRefs, tol);

                Brep[] sliced = null;
                List<Curve> usedNow = null;
                for (int k = bestK; k >= 2 && sliced == null; k--)
                    sliced = TrySliceBrep(p, k, circRefs, requireAccess, gm, tol, out usedNow);

                if (sliced != null && sliced.Length >= 2)
                {
                    stack.AddRange(sliced);
                    // Slice lines are stored with the corner cutters so that they are written to
                    // the level's boundaries.
                    if (usedNow != null) parent.CornerCutters.AddRange(usedNow);
                }
                else
                    stack.Add(p);
            }

            return stack.ToArray();
        }

        /// <summary>
        /// Slices a piece into k strips with cuts perpendicular to its longest boundary segment,
        /// flattened to the horizontal. Positions are measured along that axis from the bounding
        /// box's minimum corner, over the span of the box corners projected onto the axis. Returns
        /// null when the axis or span is degenerate or when no acceptable cut exists.
        /// </summary>
        private static Brep[] TrySliceBrep(Brep piece, int k, IReadOnlyList<Curve> circRefs,
            bool requireAccess, AUnitSizeMix gm, double tol, out List<Curve> usedCutters)
        {
            usedCutters = null;

            var loops = UnitRegionArrangement.GetClosedBoundaryLoops(piece, tol);
            if (loops.Count == 0) return null;

            var axis = Vector3d.Zero;
            double bestLen = 0;
            foreach (var loop in loops)
            {
                Polyline poly;
                if (!UnitRegionArrangement.TryGetClosedPolyline(loop, out poly) || poly == null) continue;
                for (int i = 0; i < poly.SegmentCount; i++)
                {
                    var seg = poly.SegmentAt(i);
                    if (seg.Length > bestLen) { bestLen = seg.Length; axis = seg.To - seg.From; }
                }
            }
            axis.Z = 0;
            if (bestLen <= tol || !axis.Unitize()) return null;

            var perp = Vector3d.CrossProduct(axis, Vector3d.ZAxis);
            if (!perp.Unitize()) return null;

            var bbox = piece.GetBoundingBox(true);
            double z = bbox.Min.Z;
            var origin = bbox.Min;

            double minAlong = double.MaxValue, maxAlong = double.MinValue;
            foreach (var c in bbox.GetCorners())
            {
                double t = (c - origin) * axis;
                minAlong = Math.Min(minAlong, t);
                maxAlong = Math.Max(maxAlong, t);
            }
            double alongSpan = maxAlong - minAlong;
            if (alongSpan <= tol * 10) return null;

            var amp = AreaMassProperties.Compute(piece);
            double pieceArea = amp != null ? amp.Area : 0;

            double diag = Math.Max(bbox.Diagonal.Length, 1.0);

            // A two-way split that needs circulation access cuts at the weighted middle of the circulation frontage.
            if (requireAccess && k == 2)
            {
                double sumT = 0, sumLen = 0;
                foreach (var loop in loops)
                {
                    Polyline poly;
                    if (!UnitRegionArrangement.TryGetClosedPolyline(loop, out poly) || poly == null) continue;
                    for (int i = 0; i < poly.SegmentCount; i++)
                    {
                        var seg = poly.SegmentAt(i);
                        if (seg.Length <= tol) continue;
                        if (!IsSegmentOnReferenceSet(seg, circRefs, tol)) continue;
                        double t = (seg.PointAt(0.5) - origin) * axis;
                        sumT += t * seg.Length; sumLen += seg.Length;
                    }
                }
                if (sumLen <= 0) return null;
                double weighted = sumT / sumLen;
                // The cut is clamped to the middle 70 percent of the span. Example: on a span from
                // 0 to 20, circulation frontage centred at 2 gives a cut at 3.
                double minP = minAlong + alongSpan * 0.15;
                double maxP = maxAlong - alongSpan * 0.15;
                double pos0 = Math.Min(Math.Max(weighted, minP), maxP);

                var positions = new List<double> { pos0 };
                var sliced = CutAt(positions, out var used0, out var areas);
                if (sliced == null) return null;

                double dev0 = ScoreAreas(areas);
                var best = sliced;
                var bestUsed = used0;

                // When at least one half misses every bucket (score at least 1e6), one retry moves
                // the cut. The worse half is steered toward the nearest area inside a bucket, and
                // the area change is converted into a shift along the axis using the piece area
                // divided by its span. The retry is kept only if it scores better.
                if (gm != null && dev0 >= 1e6 && sliced.Length == 2 && alongSpan > tol)
                {
                    double impliedLongActual = pieceArea / alongSpan;
                    if (impliedLongActual > tol)
                    {
                        // Nudge from the half that is furthest from any bucket.
                        int nudgeIdx = 0;
                        double nudgeWorstDev = -1.0;
                        for (int hi = 0; hi < 2; hi++)
                        {
                            double dh = ScoreAreas(new List<double> { areas[hi] });
                            if (dh > nudgeWorstDev) { nudgeWorstDev = dh; nudgeIdx = hi; }
                        }
                        double nudgedArea = NearestInBucketArea(areas[nudgeIdx], gm);
                        var pc = AreaMassProperties.Compute(sliced[nudgeIdx]);
                        if (pc != null && nudgedArea > 0)
                        {
                            double sliceCenterInPiece = (pc.Centroid - origin) * axis;
                            bool pieceIsTowardMin = sliceCenterInPiece < pos0;
                            // Growing a half that lies on the low side of the cut moves the cut up
                            // the axis, and growing a half on the high side moves it down.
                            // Example: a half that needs 60 instead of 50, on a piece averaging 8
                            // across, moves the cut by 1.25.
                            double deltaAlong = (nudgedArea - areas[nudgeIdx]) / impliedLongActual * (pieceIsTowardMin ? 1.0 : -1.0);
                            double pos1 = Math.Min(Math.Max(pos0 + deltaAlong, minP), maxP);
                            if (Math.Abs(pos1 - pos0) > tol)
                            {
                                var sliced1 = CutAt(new List<double> { pos1 }, out var used1, out var areas1);
                                if (sliced1 != null && ScoreAreas(areas1) < dev0)
                                { best = sliced1; bestUsed = used1; }
                            }
                        }
                    }
                }

                usedCutters = bestUsed;
                return best;
            }

            var cutterPositions = new List<double>();
            // Without the access rule, or for more than two strips, cuts are evenly spaced: k = 3
            // on a span from 0 to 12 cuts at 4 and 8.
            for (int i = 1; i < k; i++) cutterPositions.Add(minAlong + alongSpan * i / k);

            var evenPieces = CutAt(cutterPositions, out var evenUsed, out _);
            if (evenPieces == null) return null;
            usedCutters = evenUsed;
            return evenPieces;

            // Perpendicular cutters at the given positions; reject on split/sanity/access mismatch.
            Brep[] CutAt(IReadOnlyList<double> cutPositions, out List<Curve> cs, out List<double> cutAreas)
            {
                // Cut lines lie at the piece's lowest Z and extend one box diagonal to each side,
                // so they cross the whole piece. The split is rejected when it yields fewer than
                // two pieces above dust, when their total area drifts more than 3 percent from the
                // piece, or when access is required and some piece loses its circulation edge.
                cs = new List<Curve>();
                cutAreas = null;
                foreach (var p0 in cutPositions)
                {
                    var pt = origin + axis * p0;
                    pt.Z = z;
                    cs.Add(new LineCurve(pt - perp * diag, pt + perp * diag));
                }

                Brep[] pp = null;
                try { pp = piece.Split(cs, tol); }
                catch { return null; }
                if (pp == null || pp.Length < 2) return null;

                double sum = 0;
                var kept = new List<Brep>();
                var keptAreas = new List<double>();
                foreach (var q in pp)
                {
                    if (q == null) continue;
                    var qAmp = AreaMassProperties.Compute(q);
                    double qArea = qAmp != null ? qAmp.Area : 0;
                    sum += qArea;
                    if (qArea > tol * tol * 100.0) { kept.Add(q); keptAreas.Add(qArea); }
                }
                if (kept.Count < 2) return null;
                if (pieceArea > 0 && Math.Abs(sum - pieceArea) > Math.Max(pieceArea * 0.03, tol * tol * 100.0)) return null;
                if (requireAccess)
                {
                    foreach (var q in kept)
                        if (!HasBoundaryOnReferenceSet(q, circRefs, tol)) return null;
                }

                cutAreas = keptAreas;
                return kept.ToArray();
            }

            // Per area: distance to the nearest bucket center, plus 1e6 if no bucket contains the area.
            double ScoreAreas(List<double> scoredAreas)
            {
                // Lower is better; with no mix, every set of areas scores zero.
                if (gm == null || gm.Buckets == null || scoredAreas == null) return 0;
                double total = 0;
                foreach (var area in scoredAreas)
                {
                    bool inside = false;
                    double minDelta = double.MaxValue;
                    foreach (var bk in gm.Buckets)
                    {
                        if (bk == null || bk.TargetRatio <= 0) continue;
                        if (area >= bk.MinArea && area <= bk.MaxArea) inside = true;
                        minDelta = Math.Min(minDelta, Math.Abs(area - bk.CenterArea));
                    }
                    total += (inside ? 0.0 : 1e6) + minDelta;
                }
                return total;
            }
        }

        /// <summary>
        /// Clamps the area into each active bucket shrunk by 10 percent of its range at both ends,
        /// and returns the nearest clamped value. Example: bucket 50 to 80 shrinks to 53 to 77, so
        /// 45 becomes 53 and 60 stays 60. Returns 0 when no bucket is active.
        /// </summary>
        private static double NearestInBucketArea(double area, AUnitSizeMix gm)
        {
            double best = 0;
            double bestDelta = double.MaxValue;
            foreach (var bk in gm.Buckets)
            {
                if (bk == null || bk.TargetRatio <= 0) continue;
                double interiorMargin = (bk.MaxArea - bk.MinArea) * 0.1;
                double lo = bk.MinArea + interiorMargin;
                double hi = bk.MaxArea - interiorMargin;
                if (hi < lo) lo = hi = (bk.MinArea + bk.MaxArea) * 0.5;
                double clamped = Math.Min(Math.Max(area, lo), hi);
                double d = Math.Abs(clamped - area);
                if (d < bestDelta) { bestDelta = d; best = clamped; }
            }
            return best;
        }

        /// <summary>
        /// Accepts a split only when all of these hold: at least two pieces exceed dust area, no
        /// piece of at least the smallest bucket minimum is cut off from both facade and
        /// circulation, and the piece areas add up to the parent's within 3 percent. In addition,
        /// some piece must touch the facade, and some piece must touch circulation whenever the
        /// parent has circulation references. The reason text describes a rejection.
        /// </summary>
        private static bool ValidateSplit(UnitMixRegionParent parent, Brep[] pieces, double smallestBucketMin, double tol, out string reason)
        {
            reason = "";
            if (pieces == null || pieces.Length < 2)
            {
                reason = $"only {(pieces == null ? 0 : pieces.Length)} piece(s)";
                return false;
            }

            double sum = 0;
            int meaningfulCount = 0;
            bool anyFacade = false, anyCirc = false;
            foreach (var piece in pieces)
            {
                if (piece == null) continue;
                var amp = AreaMassProperties.Compute(piece);
                double pieceArea = amp != null ? amp.Area : 0.0;
                sum += pieceArea;
                if (pieceArea <= tol * tol * 100.0) continue;
                meaningfulCount++;

                bool hasFacade = HasBoundaryOnReferenceSet(piece, parent.FacadeRefs, tol);
                bool hasCirc = HasBoundaryOnReferenceSet(piece, parent.CirculationRefs, tol);
                if (hasFacade) anyFacade = true;
                if (hasCirc) anyCirc = true;

                if (pieceArea >= smallestBucketMin && !hasFacade && !hasCirc)
                {
                    reason = $"piece area={pieceArea:F1} m² touches neither facade nor circulation refs (orphan)";
                    return false;
                }
            }

            if (meaningfulCount < 2)
            {
                reason = $"only {meaningfulCount} meaningful piece(s) (rest are dust)";
                return false;
            }

            double tolAreaSum = Math.Max(parent.Area * 0.03, tol * tol * 100.0);
            if (Math.Abs(sum - parent.Area) > tolAreaSum)
            {
                reason = $"area drift parent={parent.Area:F1} children={sum:F1} |dev|={Math.Abs(sum - parent.Area):F2} > tol {tolAreaSum:F2}";
                return false;
            }
            if (!anyFacade)
            {
                reason = "no child touches a facade reference";
                return false;
            }
            if (parent.CirculationRefs != null && parent.CirculationRefs.Count > 0 && !anyCirc)
            {
                reason = "no child touches a circulation reference";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds the inward cut lines that separate one run's units. A cut is placed at the
        /// trimmed start and at the trimmed end when a margin is kept there and no corner zone owns
        /// that end, plus one after each unit except the last. Example: widths 8, 8 and 6 on a run
        /// 22 long give cuts at 8 and 16. A cumulative width that reaches the run's end stops
        /// further cuts, and a run without widths gets none.
        /// </summary>
        private static List<Curve> BuildLocalCuttersForRun(UnitMixRegionParent parent, UnitMixRun run, double tol)
        {
            var result = new List<Curve>();
            if (parent == null || run == null) return result;

            var dir = run.TrimmedSegment.To - run.TrimmedSegment.From;
            double segLen = dir.Length;
            if (!dir.Unitize() || segLen <= tol) return result;

            var inward = run.InwardDirection;
            if (inward.IsZero || !inward.Unitize()) return result;

            var bb = BoundingBox.Empty;
            foreach (var l in parent.BoundaryLoops) if (l != null) bb.Union(l.GetBoundingBox(true));
            double rayLen = Math.Max(bb.Diagonal.Length * 2.0, 100);
            double nudge = Math.Max(tol * 2, 0.002);

            int n = run.UnitWidths.Count;
            if (n == 0) return result;

            var first = run.TrimmedSegment.From;
            if (run.StartMargin > tol && !run.CornerAtStart)
            {
                var c = MakeRayCutter(first, inward, rayLen, parent.BoundaryLoops, tol, nudge);
                if (c != null) result.Add(c);
            }
            double along = 0;
            for (int i = 0; i < n - 1; i++)
            {
                along += run.UnitWidths[i];
                if (along >= segLen - tol) break;
                var split = run.TrimmedSegment.From + dir * along;
                var c = MakeRayCutter(split, inward, rayLen, parent.BoundaryLoops, tol, nudge);
                if (c != null) result.Add(c);
            }
            if (run.EndMargin > tol && !run.CornerAtEnd)
            {
                var c = MakeRayCutter(run.TrimmedSegment.To, inward, rayLen, parent.BoundaryLoops, tol, nudge);
                if (c != null) result.Add(c);
            }
            return result;
        }
        #endregion

        #region Geometry helpers

        // Ray-casts inward from three points along the segment and takes the median hit distance.
        private static bool MeasureInwardDepth(Line seg, Vector3d inward,
            IReadOnlyList<Curve> boundaryLoops, IReadOnlyList<Curve> facadeRefs,
            double tol, out double depth, out string failReason)
        {
            depth = 0;
            failReason = "";

            var fractions = new[] { 0.2, 0.5, 0.8 };
            var hitDistances = new List<double>();
            foreach (double t in fractions)
            {
                var anchor = seg.PointAt(t);

                if (!RayCastFirstLoopHit(anchor, inward, boundaryLoops, tol,
                                          out var firstHit, out var hitLoop))
                    continue;

                // When facade references are given (circulation-anchored runs), a ray that first
                // meets some other boundary is ignored, so depth is measured to the facade only.
                if (facadeRefs != null && facadeRefs.Count > 0
                    && !IsPointOnReferenceSet(firstHit, facadeRefs, tol))
                    continue;

                double d = anchor.DistanceTo(firstHit);
                if (d <= tol) continue;
                hitDistances.Add(d);
            }

            if (hitDistances.Count == 0) return false;

            // Takes the median of the sorted hits; with two hits, the larger one is taken.
            // Example: hits of 5.8, 6.0 and 9.5 give 6.0.
            hitDistances.Sort();
            depth = hitDistances[hitDistances.Count / 2];
            return depth > tol;
        }

        /// <summary>
        /// Casts from P along the inward direction to the first boundary hit and returns that
        /// segment extended by nudge past both ends, so it fully crosses the boundary when
        /// splitting. Returns null when nothing is hit, and an unextended line when the hit
        /// coincides with P.
        /// </summary>
        private static LineCurve MakeRayCutter(Point3d P, Vector3d inward, double rayLen,
            IReadOnlyList<Curve> loops, double tol, double nudge)
        {
            if (!RayCastFirstLoopHit(P, inward, loops, tol, out Point3d firstHit, out var _))
                return null;

            var dir = firstHit - P;
            if (!dir.Unitize()) return new LineCurve(P, firstHit);

            return new LineCurve(P - dir * nudge, firstHit + dir * nudge);
        }

        // Returns the closest ray hit that is not at origin.
        private static bool RayCastFirstLoopHit(Point3d P, Vector3d direction,
            IReadOnlyList<Curve> loops, double tol,
            out Point3d hit, out Curve hitLoop)
        {
            hit = Point3d.Unset;
            hitLoop = null;
            if (loops == null || loops.Count == 0) return false;

            var bb = BoundingBox.Empty;
            foreach (var l in loops) if (l != null) bb.Union(l.GetBoundingBox(true));
            // The ray reaches twice the loops' bounding diagonal, at least 100, so any boundary
            // ahead is reached. With its domain set to 0 to 1, hits are ranked by their fraction
            // of the ray length. Hits before 0.001 of that length (0.1 when the ray is 100 long)
            // count as the start point itself.
            double rayLen = Math.Max(bb.Diagonal.Length * 2.0, 100);
            var ray = new LineCurve(P, P + direction * rayLen);
            ray.Domain = new Interval(0, 1);

            double bestT = double.MaxValue;
            foreach (var loop in loops)
            {
                if (loop == null) continue;
                var ci = Rhino.Geometry.Intersect.Intersection.CurveCurve(ray, loop, tol, tol);
                if (ci == null) continue;
                foreach (var ev in ci)
                {
                    // Overlap events are ignored; only point crossings count.
                    if (!ev.IsPoint) continue;
                    double t = ev.ParameterA;
                    if (t < 1e-3) continue;  // skip hits essentially at origin
                    if (t < bestT)
                    {
                        bestT = t;
                        hit = ev.PointA;
                        hitLoop = loop;
                    }
                }
            }
            return hit != Point3d.Unset;
        }

        // Midpoint lies on a reference curve within tolerance and the segment roughly follows its tangent.
        private static bool IsSegmentOnReferenceSet(Line seg, IReadOnlyList<Curve> refs, double tol)
        {
            if (refs == null || refs.Count == 0) return false;

            var mid = seg.PointAt(0.5);
            var segDir = seg.To - seg.From;
            if (!segDir.Unitize()) return false;

            // The matching tolerance is 10 × tol, at least 0.05. The segment must lie within 60
            // degrees of the reference's tangent at the closest point, and a reference with no
            // usable tangent there accepts the segment.
            double projectTol = Math.Max(tol * 10, 0.05);

            foreach (var curve in refs)
            {
                if (curve == null || !curve.IsValid) continue;
                if (!curve.ClosestPoint(mid, out double t, projectTol)) continue;
                var onRef = curve.PointAt(t);
                if (mid.DistanceTo(onRef) > projectTol) continue;
                var refTangent = curve.TangentAt(t);
                if (!refTangent.Unitize()) return true;
                if (Math.Abs(refTangent * segDir) >= 0.5) return true;
            }
            return false;
        }

        // Full inside-tol test (no tangent check) against circulation/facade refs.
        private static bool IsPointOnReferenceSet(Point3d point, IReadOnlyList<Curve> refs, double tol)
        {
            if (refs == null || refs.Count == 0) return false;
            double projectTol = Math.Max(tol * 10, 0.05);
            foreach (var curve in refs)
            {
                if (curve == null || !curve.IsValid) continue;
                if (!curve.ClosestPoint(point, out double t, projectTol)) continue;
                if (point.DistanceTo(curve.PointAt(t)) <= projectTol) return true;
            }
            return false;
        }

        // True if any boundary segment of the brep matches a reference curve.
        private static bool HasBoundaryOnReferenceSet(Brep brep, IReadOnlyList<Curve> refs, double tol)
        {
            if (brep == null || refs == null || refs.Count == 0) return false;
            var loops = UnitRegionArrangement.GetClosedBoundaryLoops(brep, tol);
            foreach (var loop in loops)
            {
                Polyline poly;
                if (!UnitRegionArrangement.TryGetClosedPolyline(loop, out poly) || poly == null) continue;
                for (int i = 0; i < poly.SegmentCount; i++)
                {
                    var seg = poly.SegmentAt(i);
                    if (seg.Length <= tol) continue;
                    if (IsSegmentOnReferenceSet(seg, refs, tol)) return true;
                }
            }
            return false;
        }

        // Sub-unit polylines are derived from the brep's own boundary edges that match refs.
        private static void DeriveSubUnitPolylines(Brep brep, IReadOnlyList<Curve> facadeRefs, IReadOnlyList<Curve> circRefs, double tol,
            out Polyline facadePoly, out Polyline circPoly)
        {
            facadePoly = new Polyline();
            circPoly = new Polyline();

            var facadeSegs = new List<Curve>();
            var circSegs = new List<Curve>();

            var loops = UnitRegionArrangement.GetClosedBoundaryLoops(brep, tol);
            foreach (var loop in loops)
            {
                Polyline poly;
                if (!UnitRegionArrangement.TryGetClosedPolyline(loop, out poly) || poly == null) continue;
                for (int i = 0; i < poly.SegmentCount; i++)
                {
                    var seg = poly.SegmentAt(i);
                    if (seg.Length <= tol) continue;
                    // A segment can land in both lists when it lies on a facade reference and a
                    // circulation reference at once.
                    if (IsSegmentOnReferenceSet(seg, facadeRefs, tol)) facadeSegs.Add(seg.ToNurbsCurve());
                    if (IsSegmentOnReferenceSet(seg, circRefs, tol)) circSegs.Add(seg.ToNurbsCurve());
                }
            }

            facadePoly = JoinLongestPolyline(facadeSegs, tol);
            circPoly = JoinLongestPolyline(circSegs, tol);
        }

        private static Polyline JoinLongestPolyline(List<Curve> segments, double tol)
        {
            var result = new Polyline();
            if (segments == null || segments.Count == 0) return result;

            // Touching segments are joined with 2 × tol, and only the longest joined chain is
            // kept, so separate stretches of frontage reduce to the longest one.
            Curve[] joined = Curve.JoinCurves(segments, tol * 2);
            Curve pick = (joined != null && joined.Length > 0)
                ? joined.OrderByDescending(c => c.GetLength()).FirstOrDefault()
                : segments.OrderByDescending(c => c.GetLength()).FirstOrDefault();
            if (pick == null) return result;

            Polyline pl;
            if (pick.TryGetPolyline(out pl) && pl != null)
                return pl;

            // A curve that is not a polyline is approximated with fine settings; if that fails, an
            // empty polyline is returned.
            var polyCurve = pick.ToPolyline(0.001, 0.01, 0.01, 100000);
            if (polyCurve != null) pl = polyCurve.ToPolyline();
            return pl ?? new Polyline();
        }

        /// <summary>
        /// Each unit gets its own copy of the brep plus the longest facade and circulation
        /// polylines along its boundary, together with the parent's level and the storey height.
        /// </summary>
        private static AUnit MakeUnitFromBrep(Brep brep, UnitMixRegionParent parent, EUnitType unitType,
            double height, int buildingId, double tol)
        {
            Polyline facadePoly, circPoly;
            DeriveSubUnitPolylines(brep, parent.FacadeRefs, parent.CirculationRefs, tol, out facadePoly, out circPoly);
            return ABuildingBase.CreateUnitOfType(unitType, brep.DuplicateBrep(), circPoly, facadePoly, height, parent.LevelIndex, 0, buildingId);
        }

        /// <summary>
        /// The elevation of a storey is the start Z of the first valid outline curve on that level,
        /// otherwise the level's value in b.levels, otherwise 0.
        /// </summary>
        private static double GetLevelZForUnitMix(
            ABuildingLevelOutline b,
            List<List<Curve>> levelOutlines,
            int levelIndex)
        {
            if (levelOutlines != null && levelIndex >= 0 && levelIndex < levelOutlines.Count)
            {
                var curves = levelOutlines[levelIndex];
                if (curves != null)
                    foreach (var c in curves)
                        if (c != null && c.IsValid)
                        {
                            var sp = c.PointAtStart;
                            return sp.Z;
                        }
            }
            if (b != null && b.levels != null && levelIndex >= 0 && levelIndex < b.levels.Count)
                return b.levels[levelIndex];
            return 0.0;
        }

        /// <summary>
        /// Facade references are the level's facade outline plus its level outlines, all moved to
        /// the level elevation. A failure to get the facade outline is swallowed, leaving only the
        /// level outlines.
        /// </summary>
        private static List<Curve> BuildFacadeReferenceCurvesForMix(
            ABuildingLevelOutline b,
            List<List<Curve>> levelOutlines,
            int levelIndex,
            double levelZ,
            double tol)
        {
            var refs = new List<Curve>();
            try
            {
                var levelFacade = b.GetLevelFacadeOutlineByLevel(levelIndex);
                if (levelFacade != null)
                    refs.AddRange(levelFacade);
            }
            catch { }

            if (levelOutlines != null && levelIndex >= 0 && levelIndex < levelOutlines.Count && levelOutlines[levelIndex] != null)
                refs.AddRange(levelOutlines[levelIndex]);

            return AlignReferenceCurvesToZForMix(refs, levelZ, tol);
        }

        private static List<Curve> BuildCirculationReferenceCurvesForMix(
            List<List<Curve>> circOutlines,
            int levelIndex,
            double levelZ,
            double tol)
        {
            if (circOutlines == null || levelIndex < 0 || levelIndex >= circOutlines.Count || circOutlines[levelIndex] == null)
                return new List<Curve>();

            return AlignReferenceCurvesToZForMix(circOutlines[levelIndex], levelZ, tol);
        }

        /// <summary>
        /// Copies each valid curve and, when its start point is more than tol off the level
        /// elevation, moves the copy vertically by that difference; the source curves are not
        /// changed.
        /// </summary>
        private static List<Curve> AlignReferenceCurvesToZForMix(
            IEnumerable<Curve> curves,
            double levelZ,
            double tol)
        {
            var result = new List<Curve>();
            if (curves == null) return result;
            foreach (var c in curves)
            {
                if (c == null || !c.IsValid) continue;
                var dup = c.DuplicateCurve();
                var sp = dup.PointAtStart;
                double dz = levelZ - sp.Z;
                if (Math.Abs(dz) > tol) dup.Transform(Rhino.Geometry.Transform.Translation(0, 0, dz));
                result.Add(dup);
            }
            return result;
        }
        #endregion
        #endregion
    }
}
