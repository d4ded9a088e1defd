using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;

namespace TelmeLor.Architecture
{
    public partial class ABuildingLevelOutline
    {
        /// <summary>
        /// Reshapes the building's existing units so their areas match the supplied mix when
        /// possible, trying each registered unit-mix solver in turn.
        /// Returns false if no solver could satisfy the mix.
        /// </summary>
        public bool ReshapeWithMix(AUnitSizeMix mix, EUnitType type = EUnitType.none, ISegmentAllocator allocator = null)
        {
            if (levels == null || levels.Count < 2)
                return false;

            double tol = RhinoDoc.ActiveDoc != null
                ? RhinoDoc.ActiveDoc.ModelAbsoluteTolerance
                : 0.01;

            if (type == EUnitType.none)
                type = InferDominantUnitType();

            if (mix == null || mix.IsEmpty || mix.TotalRatio() <= 0)
            {
                if (unitDivisionBoundaries != null)
                    for (int i = 0; i < unitDivisionBoundaries.Count; i++)
                        unitDivisionBoundaries[i] = new List<Curve>();

                CreateUnitsByType(type);
                LastAppliedMix = null;
                return true;
            }

            // Snapshot state so a failed solver attempt can be undone before the next one.
            var boundariesBackup = CloneBoundaries(unitDivisionBoundaries);
            var unitsBackup = CloneUnits(units);
            var mixBackup = LastAppliedMix;
            var circBackup = CloneBoundaries(circulationOutlines);
            int preCount = CountDelimiters(boundariesBackup);

            // Heal circulation topology before any solver runs.
            HealCirculationForMix(tol);

            var solvers = UnitMixSolvers.All;
            foreach (IUnitMixSolver solver in solvers)
            {
                if (solver.TrySolve(this, mix, type, allocator, tol))
                {
                    // Roll back a solve that removed every delimiter the building had.
                    if (preCount > 0 && CountDelimiters(unitDivisionBoundaries) == 0)
                    {
                        unitDivisionBoundaries = CloneBoundaries(boundariesBackup);
                        units = CloneUnits(unitsBackup);
                        LastAppliedMix = mixBackup;
                        continue;
                    }
                    return true;
                }

                unitDivisionBoundaries = CloneBoundaries(boundariesBackup);
                units = CloneUnits(unitsBackup);
                LastAppliedMix = mixBackup;
            }

            unitDivisionBoundaries = boundariesBackup;
            units = unitsBackup;
            LastAppliedMix = mixBackup;
            circulationOutlines = circBackup;
            return false;
        }

        /// <summary>
        /// Bridge tiny gaps in each level's circulation curves before any solver reads them.
        /// Joins open fragments, closes small end gaps, projects the loops onto the level plane
        /// and drops loops that lie outside the level outlines.
        /// </summary>
        private void HealCirculationForMix(double tol)
        {
            if (circulationOutlines == null || levels == null || levels.Count < 2)
                return;

            int maxLevels = Math.Min(circulationOutlines.Count, levels.Count - 1);
            for (int L = 0; L < maxLevels; L++)
            {
                var raw = circulationOutlines[L];
                if (raw == null || raw.Count == 0)
                    continue;

                // Split into closed loops and open fragments.
                var curvesOnly = new List<Curve>();
                var polylinesOnly = new List<Curve>();
                foreach (Curve c in raw)
                {
                    if (c == null || !c.IsValid)
                        continue;
                    if (c.IsClosed) curvesOnly.Add(c);
                    else            polylinesOnly.Add(c);
                }

                // Join open fragments and close small end gaps.
                if (polylinesOnly.Count > 0)
                {
                    var joined = Curve.JoinCurves(polylinesOnly, Math.Max(tol * 10.0, 0.05))
                                 ?? new Curve[0];
                    foreach (Curve c in joined)
                    {
                        if (c == null || !c.IsValid) continue;
                        if (!c.IsClosed)
                        {
                            double gap = Math.Min(0.5, c.GetLength() * 0.05);
                            c.MakeClosed(gap);
                        }
                        if (c.IsClosed)
                            curvesOnly.Add(c);
                    }
                }

                // Drop any circulation loop that lies outside every outline of this level.
                List<Curve> levelOutlinesForL = (levelOutlines != null && L < levelOutlines.Count)
                    ? levelOutlines[L]
                    : null;

                var plane = new Plane(new Point3d(0.0, 0.0, levels[L]), Vector3d.ZAxis);

                var cleanedCirc = new List<Curve>(curvesOnly.Count);
                foreach (Curve c in curvesOnly)
                {
                    Curve projected = Curve.ProjectToPlane(c, plane);
                    Curve candidate = projected != null && projected.IsValid && projected.IsClosed
                        ? projected
                        : c;

                    if (levelOutlinesForL != null && levelOutlinesForL.Count > 0
                        && !CurveHasPointInsideAnyOutline(candidate, levelOutlinesForL, 0.001))
                        continue;

                    cleanedCirc.Add(candidate);
                }

                circulationOutlines[L] = cleanedCirc;
            }
        }

        private static List<List<Curve>> CloneBoundaries(List<List<Curve>> src)
        {
            if (src == null) return null;
            var dst = new List<List<Curve>>(src.Count);
            foreach (var inner in src)
                dst.Add(inner == null ? null : new List<Curve>(inner));
            return dst;
        }

        private static List<List<AUnit>> CloneUnits(List<List<AUnit>> src)
        {
            if (src == null) return null;
            var dst = new List<List<AUnit>>(src.Count);
            foreach (var inner in src)
                dst.Add(inner == null ? null : new List<AUnit>(inner));
            return dst;
        }

        private static int CountDelimiters(List<List<Curve>> boundaries)
        {
            if (boundaries == null) return 0;
            int n = 0;
            foreach (var perLevel in boundaries)
                if (perLevel != null)
                    foreach (var c in perLevel)
                        if (c != null) n++;
            return n;
        }

        /// <summary>
        /// Merges units smaller than the mix's smallest bucket minimum into an edge-adjacent
        /// neighbour, preferring neighbours whose combined area falls into a bucket, then the
        /// sum closest to a bucket centre, then the larger neighbour. The merged boundary is the
        /// union (or join) of both Breps.
        /// Runs at most 3 passes; no-op when the mix has no sub-threshold candidates.
        /// </summary>
        public void AbsorbSmallSlivers(AUnitSizeMix mix, double tol)
        {
            if (units == null || mix == null || mix.IsEmpty) return;
            double cutoff = mix.SmallestBucketMin;
            if (cutoff <= 0.0 || double.IsInfinity(cutoff)) return;

            for (int pass = 0; pass < 3; pass++)
            {
                bool changed = false;

                for (int L = 0; L < units.Count; L++)
                {
                    var levelUnits = units[L];
                    if (levelUnits == null || levelUnits.Count < 2) continue;

                    // Per-unit area and naked edges (by index), reused for the adjacency test.
                    var cachedAreas = new double[levelUnits.Count];
                    var edgesById = new Dictionary<int, Curve[]>();
                    var candidates = new List<int>();

                    for (int j = 0; j < levelUnits.Count; j++)
                    {
                        AUnit u = levelUnits[j];
                        if (u == null) continue;
                        // Core units are never merged.
                        if (u is AUnitCore) continue;
                        // Units without a boundary Brep can't be merged via Brep ops.
                        if (!u.isBrepBased || u.boundaryBrep == null) continue;
                        AreaMassProperties amp = AreaMassProperties.Compute(u.boundaryBrep);
                        cachedAreas[j] = amp != null ? amp.Area : 0.0;
                        edgesById[j] = u.boundaryBrep.DuplicateNakedEdgeCurves(true, false) ?? new Curve[0];
                        if (cachedAreas[j] > 0.0 && cachedAreas[j] < cutoff)
                            candidates.Add(j);
                    }

                    if (candidates.Count == 0) continue;

                    candidates.Sort((a, b) => cachedAreas[a].CompareTo(cachedAreas[b]));

                    bool[] removed = new bool[levelUnits.Count];

                    foreach (int cand in candidates)
                    {
                        if (removed[cand]) continue;
                        int bestPeer = -1;
                        double bestMismatch = double.MaxValue;

                        foreach (var kv in edgesById)
                        {
                            int id = kv.Key;

                            // Skip self and units already merged away.
                            if (id == cand || removed[id]) continue;
                            if (!AreBrepsEdgeAdjacent(edgesById[cand], edgesById[id], tol))
                                continue;

                            double sum = cachedAreas[id] + cachedAreas[cand];
                            bool inRange = false;
                            double distToTarget = double.MaxValue;
                            foreach (AUnitSizeBucket bucket in mix.Buckets)
                            {
                                if (bucket == null) continue;
                                if (sum >= bucket.MinArea && sum < bucket.MaxArea) inRange = true;
                                distToTarget = Math.Min(distToTarget, Math.Abs(sum - bucket.CenterArea));
                            }

                            // Prefer peers that put the merged sum in-range. Tie-break by
                            // picking the peer closest to ANY bucket centre, then by the
                            // peer with the LARGER current area.
                            double score = (inRange ? 0.0 : 1e6) + distToTarget - cachedAreas[id] * 1e-6;
                            if (score < bestMismatch)
                            {
                                bestMismatch = score;
                                bestPeer = id;
                            }
                        }

                        if (bestPeer < 0) continue;

                        AUnit a = levelUnits[cand];
                        AUnit b = levelUnits[bestPeer];

                        Brep merged = null;

                        // Strategy 1: BOOLEAN UNION.
                        try
                        {
                            Brep[] unionResult = Brep.CreateBooleanUnion(
                                new[] { a.boundaryBrep, b.boundaryBrep }, tol);
                            if (unionResult != null && unionResult.Length == 1)
                                merged = unionResult[0];
                        }
                        catch { merged = null; }

                        // Strategy 2: JOIN BREPS fallback.
                        if (merged == null)
                        {
                            try
                            {
                                Brep[] joinResult = Brep.JoinBreps(
                                    new[] { a.boundaryBrep, b.boundaryBrep }, tol);
                                if (joinResult != null && joinResult.Length == 1)
                                    merged = joinResult[0];
                            }
                            catch { merged = null; }
                        }

                        if (merged == null) continue;

                        // `b` takes the merged Brep; `a` is dropped below.
                        b.boundaryBrep = merged;
                        b.isBrepBased  = true;
                        b.SetFacadeSegments(b.GetFacadeSegments().Concat(a.GetFacadeSegments()).ToList());
                        b.SetCirculationSegments(b.GetCirculationSegments().Concat(a.GetCirculationSegments()).ToList());

                        // Rebuild the boundary polyline from the merged Brep's naked edges.
                        var mergedEdges = merged.DuplicateNakedEdgeCurves(true, false);
                        if (mergedEdges != null && mergedEdges.Length > 0)
                        {
                            Curve[] joindEdges = Curve.JoinCurves(mergedEdges, tol);
                            if (joindEdges != null && joindEdges.Length > 0)
                            {
                                var longestChain = joindEdges.OrderByDescending(c => c.GetLength()).FirstOrDefault();
                                if (longestChain != null && longestChain.TryGetPolyline(out var poly) && poly != null)
                                {
                                    // Enforce clockwise orientation.
                                    if (poly.ToNurbsCurve().ClosedCurveOrientation() == CurveOrientation.CounterClockwise)
                                        poly.Reverse();
                                    b.boundary = poly;
                                }
                            }
                        }

                        AreaMassProperties mergedAmp = AreaMassProperties.Compute(merged);
                        cachedAreas[bestPeer] = mergedAmp != null
                            ? mergedAmp.Area
                            : cachedAreas[bestPeer] + cachedAreas[cand];
                        edgesById[bestPeer] = merged.DuplicateNakedEdgeCurves(true, false) ?? new Curve[0];

                        removed[cand] = true;
                        changed = true;
                    }

                    bool anyRemoved = false;
                    foreach (bool r in removed)
                    {
                        if (r)
                        {
                            anyRemoved = true;
                            break;
                        }
                    }

                    if (anyRemoved)
                    {
                        // Drop removed units and reindex the rest.
                        var keep = new List<AUnit>(levelUnits.Count);
                        for (int j = 0; j < levelUnits.Count; j++)
                            if (!removed[j]) keep.Add(levelUnits[j]);
                        for (int j = 0; j < keep.Count; j++) keep[j].id = j;
                        units[L] = keep;
                    }
                }

                if (!changed) break;
            }
        }

        /// <summary>
        /// Edge-adjacency test used by <see cref="AbsorbSmallSlivers"/>. Two Breps are
        /// considered adjacent when the midpoint of a naked edge of one lies within the adjacency
        /// tolerance of a naked edge of the other (checked both ways).
        /// </summary>
        private static bool AreBrepsEdgeAdjacent(Rhino.Geometry.Curve[] edgesA, Rhino.Geometry.Curve[] edgesB, double tolerance)
        {
            if (edgesA == null || edgesB == null)
                return false;

            double adjacencyTol = Math.Max(tolerance * 10.0, 0.01);

            foreach (var edgeA in edgesA)
            {
                if (edgeA == null || !edgeA.IsValid) continue;
                Point3d midA = edgeA.PointAtNormalizedLength(0.5);

                foreach (var edgeB in edgesB)
                {
                    if (edgeB == null || !edgeB.IsValid) continue;
                    double tParam;
                    if (edgeB.ClosestPoint(midA, out tParam))
                    {
                        if (midA.DistanceTo(edgeB.PointAt(tParam)) <= adjacencyTol)
                            return true;
                    }

                    Point3d midB = edgeB.PointAtNormalizedLength(0.5);
                    double tInA;
                    if (edgeA.ClosestPoint(midB, out tInA))
                    {
                        if (midB.DistanceTo(edgeA.PointAt(tInA)) <= adjacencyTol)
                            return true;
                    }
                }
            }
            return false;
        }
    }
}
