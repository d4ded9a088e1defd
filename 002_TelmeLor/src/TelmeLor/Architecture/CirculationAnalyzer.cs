using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace TelmeLor.Architecture
{
    /// <summary>One circulation polyline segment ranked as the master-unit entrance.</summary>
    public class CirculationSpot
    {
        public Line Segment;        // best circulation segment (world space)
        public Point3d Entrance;    // PointAt(0.5) — the mandatory door anchor
        public Vector3d Axis;       // unit direction of Segment
        public double Score;        // parallelism * length * depth factors — higher is better
        public double Parallelism;  // 0..1, alignment with the facade
        public double Depth;        // distance to the nearest facade line (-1 = no facade)
    }

    /// <summary>Ranks the circulation polylines extracted from the flattened circ block:
    /// long segments parallel to the facade score highest ("도어 후보").
    /// The winner's midpoint becomes the plan's mandatory entrance.</summary>
    public static class CirculationAnalyzer
    {
        const double MinDoorSeg = 0.6;    // shorter segments are ramps/jogs
        const double FullLength = 2.0;    // a 2m+ run is fully forgiving if parallel
        const double IdealDepth = 2.5;

        public static CirculationSpot FindEntrance(List<Line> circSegs, List<Line> facadeSegs)
        {
            if (circSegs == null || circSegs.Count == 0) return null;

            CirculationSpot best = null;
            foreach (var seg in circSegs)
            {
                double len = seg.Length;
                if (len < 1e-6) continue;
                double par = FacadeParallelism(seg, facadeSegs);
                double lenMul = len < MinDoorSeg ? 0.05 : Math.Min(1.0, len / FullLength);
                double depth = DepthToFacade(seg, facadeSegs);
                double depMul = depth < 0 ? 1.0
                              : Math.Max(0.2, Math.Min(1.0, depth / IdealDepth));
                double score = Math.Max(0.001, par) * lenMul * depMul;

                if (best == null || score > best.Score + 1e-9 ||
                    (Math.Abs(score - best.Score) <= 1e-9 && len > best.Segment.Length))
                    best = new CirculationSpot
                    {
                        Segment = seg,
                        Entrance = seg.PointAt(0.5),
                        Axis = Unit(seg.Direction),
                        Score = score,
                        Parallelism = par,
                        Depth = depth
                    };
            }
            return best;
        }

        // |cos| weighted by facade length over distance, so long nearby facade runs dominate
        static double FacadeParallelism(Line seg, List<Line> facadeSegs)
        {
            if (facadeSegs == null || facadeSegs.Count == 0) return 1.0;
            var a = Unit(seg.Direction);
            var mid = seg.PointAt(0.5);
            double sum = 0, wsum = 0;
            foreach (var fs in facadeSegs)
            {
                double l = fs.Length;
                if (l < 1e-6) continue;
                double d = DistPointSeg(mid, fs);
                double w = l / (1.0 + d * d);
                sum += w * Math.Abs(a * Unit(fs.Direction));
                wsum += w;
            }
            return wsum > 1e-9 ? sum / wsum : 1.0;
        }

        static double DepthToFacade(Line seg, List<Line> facadeSegs)
        {
            if (facadeSegs == null || facadeSegs.Count == 0) return -1.0;
            var mid = seg.PointAt(0.5);
            double min = double.MaxValue;
            foreach (var fs in facadeSegs)
            {
                double d = DistPointSeg(mid, fs);
                if (d < min) min = d;
            }
            return min;
        }

        static Vector3d Unit(Vector3d v) { v.Unitize(); return v; }

        static double DistPointSeg(Point3d p, Line s)
        {
            double ax = s.To.X - s.From.X, ay = s.To.Y - s.From.Y;
            double len2 = ax * ax + ay * ay;
            double t = len2 < 1e-18 ? 0 :
                ((p.X - s.From.X) * ax + (p.Y - s.From.Y) * ay) / len2;
            if (t < 0) t = 0; else if (t > 1) t = 1;
            double cx = s.From.X + t * ax, cy = s.From.Y + t * ay;
            return Math.Sqrt((p.X - cx) * (p.X - cx) + (p.Y - cy) * (p.Y - cy));
        }
    }
}
