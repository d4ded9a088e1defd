using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Newtonsoft.Json.Linq;

namespace TelmeLor.OSM
{
    // Represents a Park from OSM
    // Holds information from landuse, natural,leisure keys and generate mesh from polylines
    public class AOSMPark : AOSMPolygon
    {
        // Hard cap on the number of tree candidates considered per park.
        private const int MaxTreeCandidates = 2000;
        // Hard cap on trees emitted (final output).
        private const int MaxTreesPerPark = 1200;

        public AOSMPark() : base() { }

        public AOSMPark(List<Point3d> nodes) : base(nodes)
        {
        }

        // Override ComputeMesh from AOSMPolygon
        public override Mesh ComputeMesh()
        {
            base.ComputeMesh();
            return mesh;
        }

        public List<Point3d> ComputeTrees()
        {
            var trees = new List<Point3d>();

            if (mesh == null)
                ComputeMesh();
            if (mesh == null)
                return trees;

            int faceCount = mesh.Faces.Count;
            if (faceCount == 0)
                return trees;

            var rnd = new Random(Environment.TickCount ^ this.GetHashCode() * 397);

            // Sample candidate faces. Two paths:
            //   * Small mesh: iterate every face (deterministic).
            //   * Large mesh: uniform random pick of MaxTreeCandidates indices.
            int[] sampleIdx;
            if (faceCount <= MaxTreeCandidates)
            {
                sampleIdx = new int[faceCount];
                for (int i = 0; i < faceCount; i++) sampleIdx[i] = i;
            }
            else
            {
                var unique = new HashSet<int>();
                while (unique.Count < MaxTreeCandidates)
                    unique.Add(rnd.Next(faceCount));
                sampleIdx = unique.ToArray();
            }

            // Precompute centers and medial-axis distance per candidate.
            var centers = new Point3d[sampleIdx.Length];
            var distances = new double[sampleIdx.Length];
            double dmax = 0;
            for (int i = 0; i < sampleIdx.Length; i++)
            {
                var c = mesh.Faces.GetFaceCenter(sampleIdx[i]);
                centers[i] = c;
                double d = DistanceToBoundary2D(c);
                distances[i] = d;
                if (d > dmax) dmax = d;
            }

            // Accept each candidate per its threshold; stop as soon as we
            // reach MaxTreesPerPark. Performance guard for huge parks.
            for (int i = 0; i < sampleIdx.Length; i++)
            {
                double randomThreshold = rnd.NextDouble();
                double mappedThreshold = AMath.RemapValue(distances[i], 3, dmax, 0, 0.5);

                if (mappedThreshold < randomThreshold)
                {
                    trees.Add(centers[i]);
                    if (trees.Count >= MaxTreesPerPark)
                        break;
                }
            }

            return trees;
        }

        // 2D medial proxy for park trees: distance from mesh-face center to the outer boundary.
        private double DistanceToBoundary2D(Point3d p)
        {
            double best = double.MaxValue;
            for(int i=0; i< polyline.Count-1;i++)
            {
                var a = polyline[i];
                var b = polyline[i + 1];
                double abx = b.X - a.X, aby = b.Y - a.Y;
                double apx = p.X - a.X, apy = p.Y - a.Y;
                double len2 = abx * abx + aby * aby;
                double t = len2 > 1e-12 ? (apx * abx + apy * aby) / len2 : 0;
                if (t < 0) t = 0; else if (t > 1) t = 1;
                double dx = apx - t * abx;
                double dy = apy - t * aby;
                double d2 = dx * dx + dy * dy;
                if (d2 < best) best = d2;
            }
            return Math.Sqrt(best);
        }
    }
}
