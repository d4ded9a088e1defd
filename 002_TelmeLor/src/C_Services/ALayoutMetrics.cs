using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace TelmeLor.Architecture
{
    /// <summary>
    /// Geometry-measured width/depth for a unit's OWN footprint.
    /// Width  = longest segment of the facade polyline.
    /// Depth  = median distance from sample points along the circulation boundary
    ///          to the closest point on the facade.
    /// </summary>
    public static class ALayoutMetrics
    {
        private static readonly double[] DepthSamples = { 0.2, 0.35, 0.5, 0.65, 0.8 };
        private const double MinMeasure = 1e-9;

        /// <summary>Width = longest single segment of the facade polyline.</summary>
        public static double Width(Polyline facade)
        {
            if (facade == null || !facade.IsValid || facade.Count < 2) return 0.0;
            double best = 0.0;
            for (int i = 0; i < facade.SegmentCount; i++)
            {
                double len = Math.Abs(facade.SegmentAt(i).Length);
                if (len > best) best = len;
            }
            return best;
        }

        /// <summary>
        /// Depth = median distance from several points along the circulation boundary
        /// (samples at normalized lengths 0.2, 0.35, 0.5, 0.65, 0.8) to the nearest facade point.
        /// </summary>
        public static double Depth(Polyline facade, Polyline circulation)
        {
            if (facade == null || !facade.IsValid || facade.Count < 2) return 0.0;
            if (circulation == null || !circulation.IsValid || circulation.Count < 2) return 0.0;

            NurbsCurve facadeCrv = facade.ToNurbsCurve();
            NurbsCurve circCrv = circulation.ToNurbsCurve();
            if (facadeCrv == null || circCrv == null) return 0.0;

            double totalLen = circCrv.GetLength();
            if (totalLen <= MinMeasure) return 0.0;

            var depths = new List<double>(DepthSamples.Length);
            foreach (double t in DepthSamples)
            {
                Point3d cp = circCrv.PointAtNormalizedLength(t);
                if (!cp.IsValid) continue;
                if (!facadeCrv.ClosestPoint(cp, out double facT)) continue;
                Point3d facPt = facadeCrv.PointAt(facT);
                if (!facPt.IsValid) continue;
                depths.Add(Math.Abs(facPt.DistanceTo(cp)));
            }

            if (depths.Count == 0) return 0.0;
            depths.Sort();
            return depths[depths.Count / 2];
        }

        public static bool TryMeasure(Polyline facade, Polyline circulation, out double width, out double depth)
        {
            width = Width(facade);
            depth = Depth(facade, circulation);
            return width > MinMeasure && depth > MinMeasure;
        }

        /// <summary>
        /// Legacy measure: length of the last boundary segment taken as depth.
        /// </summary>
        public static double LegacyLastSegmentDepth(Polyline boundary)
        {
            if (boundary == null || !boundary.IsValid || boundary.Count < 2) return 0.0;
            int n = boundary.Count;
            return Math.Abs((boundary[n - 1] - boundary[n - 2]).Length);
        }

        /// <summary>
        /// Legacy measure: distance from the circulation mid-parameter point to the closest facade point.
        /// </summary>
        public static double LegacyMidParameterDepth(Polyline facade, Polyline circulation)
        {
            if (facade == null || !facade.IsValid || facade.Count < 2) return 0.0;
            if (circulation == null || !circulation.IsValid || circulation.Count < 2) return 0.0;

            NurbsCurve facadeCrv = facade.ToNurbsCurve();
            NurbsCurve circCrv = circulation.ToNurbsCurve();
            if (facadeCrv == null || circCrv == null) return 0.0;

            facadeCrv.Domain = new Interval(0.0, 1.0);
            circCrv.Domain = new Interval(0.0, 1.0);

            Point3d mid = circCrv.PointAt(0.5);
            if (!facadeCrv.ClosestPoint(mid, out double t)) return 0.0;
            Point3d closest = facadeCrv.PointAt(t);
            return Math.Abs(closest.DistanceTo(mid));
        }
    }
}
