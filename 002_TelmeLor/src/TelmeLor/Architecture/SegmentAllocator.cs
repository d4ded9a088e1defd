using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace TelmeLor.Architecture
{
    // =========================================================================
    // Segment allocation strategy (decouples the subdivider from cell-count math)
    // =========================================================================

    /// <summary>
    /// Strategy that decides how many unit-cells each free-edge segment should
    /// hold, given the segment's area and the current unit-size mix. The
    /// subdivider procedure owns the actual splitting; the allocator owns only
    /// the cell-count math.
    /// </summary>
    public interface ISegmentAllocator
    {
        /// <summary>
        /// Return one int per segment in <paramref name="segments"/>, in the same order.
        /// </summary>
        int[] Allocate(List<SegmentInfo> segments, AUnitSizeMix mix);
    }



    /// <summary>
    /// Geometric description of one perimeter segment of a region, as handed to an allocator.
    /// </summary>
    public class SegmentInfo
    {
        public int RegionIndex;
        public int SegmentIndex;
        public Line TrimmedSegment;
        public double TrimmedLength;
        public double RegionDepth;
        public double ApproxArea;
        public Curve RegionCurve;
        public IReadOnlyList<Curve> RegionLoops;
        public Polyline RegionBoundary;
        public Vector3d InwardDirection;
        public double StartMargin;
        public double EndMargin;
    }



    /// <summary>
    /// Greedy segment cell-count allocation.
    ///
    /// With no mix, an empty mix, or all-zero ratios every segment gets a single cell.
    /// Otherwise each segment is assigned to the bucket and cell count that best moves the
    /// achieved per-bucket area towards the mix's target ratios.
    /// </summary>
    public class HeuristicSegmentAllocator : ISegmentAllocator
    {
        /// <inheritdoc />
        public int[] Allocate(List<SegmentInfo> segments, AUnitSizeMix mix)
        {
            int n = segments?.Count ?? 0;
            if (n == 0) return new int[0];

            int[] output = new int[n];

            // No mix, or all-zero TargetRatios → one cell per segment.
            if (mix == null || mix.IsEmpty || mix.TotalRatio() <= 0)
            {
                for (int i = 0; i < n; i++) output[i] = 1;
                return output;
            }

            int nBuckets = mix.Buckets.Count;
            double[] ratios = mix.NormalizedRatios();

            // Total segment budget.
            double totalArea = 0.0;
            for (int s = 0; s < n; s++) totalArea += Math.Max(0.0, segments[s].ApproxArea);

            // Target area per bucket — the LP-relaxation solution before discretising to integer cells.
            double[] targetByBucket = new double[nBuckets];
            for (int b = 0; b < nBuckets; b++) targetByBucket[b] = ratios[b] * totalArea;

            // Per-segment candidate set: for each bucket with positive ratio, the integer count that
            // would land the segment's average piece area closest to that bucket's center. Pieces are
            // kept only if their area lands inside the bucket's [MinArea, MaxArea] band.
            var candidatesPerSegment = new List<Candidate>[n];
            for (int s = 0; s < n; s++) candidatesPerSegment[s] = BuildCandidates(segments[s].ApproxArea, mix);

            // Greedy: biggest segments first — they have the most freedom and the most influence on
            // the achieved ratios. Smaller segments conform to whatever residual the bigger picks left.
            int[] sOrder = Enumerable.Range(0, n)
                .OrderByDescending(s => segments[s].ApproxArea)
                .ToArray();

            double[] achievedByBucket = new double[nBuckets];

            foreach (int s in sOrder)
            {
                var cands = candidatesPerSegment[s];
                if (cands.Count == 0)
                {
                    // No bucket fits this segment at any integer count — fall back to a single
                    // unit (the segment doesn't match any band).
                    output[s] = 1;
                    continue;
                }
                double segArea = Math.Max(0.0, segments[s].ApproxArea);
                Candidate bestCand = cands[0];
                double bestScore = double.MaxValue;
                for (int k = 0; k < cands.Count; k++)
                {
                    Candidate c = cands[k];
                    double score = 0.0;
                    for (int b = 0; b < nBuckets; b++)
                    {
                        double after = achievedByBucket[b] + (b == c.BucketIdx ? segArea : 0.0);
                        score += Math.Abs(after - targetByBucket[b]);
                    }
                    // Tie-break: prefer the candidate whose centre-error is smaller (more typical count).
                    if (score < bestScore - 1e-6 ||
                        (Math.Abs(score - bestScore) <= 1e-6 && c.CenterError < bestCand.CenterError))
                    {
                        bestScore = score;
                        bestCand = c;
                    }
                }
                achievedByBucket[bestCand.BucketIdx] += segArea;
                output[s] = bestCand.Count;
            }
            return output;
        }

        /// <summary>
        /// For one segment, enumerate the per-bucket candidate counts: the integer that lands the
        /// segment's mean cell area closest to the bucket's representative size (its interval
        /// midpoint) subject to every piece landing inside that bucket's [MinArea, MaxArea].
        /// A window of ±1 around the rough count gives greedy a little slack to pick a less
        /// typical but band-fitting count when the segment is unusually sized.
        /// </summary>
        private static List<Candidate> BuildCandidates(double approxArea, AUnitSizeMix mix)
        {
            List<Candidate> output = new List<Candidate>();
            if (approxArea <= 0) return output;
            for (int b = 0; b < mix.Buckets.Count; b++)
            {
                AUnitSizeBucket bucket = mix.Buckets[b];
                if (bucket == null || bucket.MaxArea <= 0) continue;
                if (bucket.TargetRatio <= 0) continue;

                // Centre-of-band target — the interval midpoint is the
                // "typical" piece area this bucket should produce.
                double centerArea = bucket.CenterArea > 0 ? bucket.CenterArea : 0.5 * (bucket.MinArea + bucket.MaxArea);
                int rough = (int)Math.Max(1, Math.Round(approxArea / Math.Max(centerArea, 1e-6)));

                // Search ±1 around the rough integer for the count whose resulting
                // average piece area lands closest to the interval centre, subject
                // to every piece landing inside [MinArea, MaxArea].
                int bestCount = -1;
                double bestCenterErr = double.MaxValue;
                for (int dn = -1; dn <= 1; dn++)
                {
                    int n = rough + dn;
                    if (n < 1) continue;
                    double piece = approxArea / n;
                    if (piece < bucket.MinArea || piece > bucket.MaxArea) continue;
                    double err = Math.Abs(piece - centerArea);
                    if (err < bestCenterErr) { bestCenterErr = err; bestCount = n; }
                }
                if (bestCount < 0) continue;
                output.Add(new Candidate
                {
                    BucketIdx = b,
                    Count = bestCount,
                    PieceArea = approxArea / bestCount,
                    CenterError = bestCenterErr
                });
            }
            return output;
        }

        private struct Candidate
        {
            public int BucketIdx;
            public int Count;
            public double PieceArea;
            public double CenterError;
        }
    }
}
