/*
 * Builds a regular 3D grid of sample points spanning a bounding box and keeps one scalar per
 * point. The constructor lays out the points and a zeroed value array. One of the fill methods
 * then overwrites every value from control spheres or sampled curve points. MergeMax can combine
 * several filled fields cell by cell, and GetNormalizedValueAt reads back the value of the grid
 * point nearest to a query position. The static ComputeFacadeBounds helper produces a box suited
 * to the constructor from facade curves and level heights.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace TelmeLor
{
    public class AFacadeField
    {
        /// <summary>
        /// Resolutions count grid points per axis, not cells; every method indexes up to these, so
        /// each must be at least 1 for a lookup to have a point to return.
        /// </summary>
        private int _resX;
        private int _resY;
        private int _resZ;
        private BoundingBox _bounds;

        /// <summary>
        /// Shares its shape and [x, y, z] indexing with FieldPoints, so Values[x, y, z] is the
        /// value at FieldPoints[x, y, z].
        /// </summary>
        public double[,,] Values;
        public Point3d[,,] FieldPoints;

        public AFacadeField(BoundingBox bounds, int resX, int resY, int resZ)
        {
            _bounds = bounds;
            _resX = resX;
            _resY = resY;
            _resZ = resZ;
            InitialiseField();
        }

        private void InitialiseField()
        {
            FieldPoints = new Point3d[_resX, _resY, _resZ];
            Values = new double[_resX, _resY, _resZ];

            double minX = _bounds.Min.X;
            double minY = _bounds.Min.Y;
            double minZ = _bounds.Min.Z;
            double maxX = _bounds.Max.X;
            double maxY = _bounds.Max.Y;
            double maxZ = _bounds.Max.Z;

            // Dividing by res - 1 puts the first and last points exactly on Min and Max, e.g. min
            // 0, max 10, res 5 gives step 2.5 and points 0, 2.5, 5, 7.5, 10; a resolution of 1
            // collapses that axis onto Min.
            double stepX = _resX > 1 ? (maxX - minX) / (_resX - 1) : 0;
            double stepY = _resY > 1 ? (maxY - minY) / (_resY - 1) : 0;
            double stepZ = _resZ > 1 ? (maxZ - minZ) / (_resZ - 1) : 0;

            for (int x = 0; x < _resX; x++)
            {
                for (int y = 0; y < _resY; y++)
                {
                    for (int z = 0; z < _resZ; z++)
                    {
                        FieldPoints[x, y, z] = new Point3d(
                            minX + x * stepX,
                            minY + y * stepY,
                            minZ + z * stepZ);
                    }
                }
            }
        }

        /// <summary>
        /// Brute-force scan over every grid point by squared 3D distance; the strict less-than
        /// keeps the lowest index on ties. The value is returned as stored, and both fill methods
        /// keep values within 0 to 1.
        /// </summary>
        public double GetNormalizedValueAt(Point3d evalPoint)
        {
            int bestX = 0, bestY = 0, bestZ = 0;
            double bestDistSq = double.MaxValue;

            for (int x = 0; x < _resX; x++)
            {
                for (int y = 0; y < _resY; y++)
                {
                    for (int z = 0; z < _resZ; z++)
                    {
                        double dx = evalPoint.X - FieldPoints[x, y, z].X;
                        double dy = evalPoint.Y - FieldPoints[x, y, z].Y;
                        double dz = evalPoint.Z - FieldPoints[x, y, z].Z;
                        double distSq = dx * dx + dy * dy + dz * dz;
                        if (distSq < bestDistSq)
                        {
                            bestDistSq = distSq;
                            bestX = x;
                            bestY = y;
                            bestZ = z;
                        }
                    }
                }
            }

            return Values[bestX, bestY, bestZ];
        }

        // Combine a pre-computed field in (max rule).
        public void MergeMax(AFacadeField other)
        {
            if (other == null)
            {
                return;
            }

            // Only the overlapping index range is merged, and cells are matched by index rather
            // than position, so the result is spatially meaningful only when both fields share
            // bounds and resolution; cells outside the smaller grid keep their own values.
            int rx = Math.Min(_resX, other._resX);
            int ry = Math.Min(_resY, other._resY);
            int rz = Math.Min(_resZ, other._resZ);

            for (int x = 0; x < rx; x++)
            {
                for (int y = 0; y < ry; y++)
                {
                    for (int z = 0; z < rz; z++)
                    {
                        Values[x, y, z] = Math.Max(Values[x, y, z], other.Values[x, y, z]);
                    }
                }
            }
        }

        // Computes the union of all facade curve bounding boxes, with Z set to the first and last
        // level heights and inflated by the margin.
        public static BoundingBox ComputeFacadeBounds(
            List<List<PolyCurve>> facadeCurves,
            List<double> levels,
            double margin = 2.0)
        {
            BoundingBox combined = BoundingBox.Empty;

            if (facadeCurves == null)
            {
                return combined;
            }

            // Z comes from the first and last list entries rather than their minimum and maximum,
            // so levels are expected in ascending order; with no levels the range is 0 to 30.
            double minZ = (levels != null && levels.Count > 0) ? levels[0] : 0;
            double maxZ = (levels != null && levels.Count > 0) ? levels[levels.Count - 1] : 30.0;

            foreach (var compositeCurves in facadeCurves)
            {
                if (compositeCurves == null)
                {
                    continue;
                }

                foreach (var curve in compositeCurves)
                {
                    if (curve == null)
                    {
                        continue;
                    }

                    combined.Union(curve.GetBoundingBox(false));
                }
            }

            // When no curve contributed a box, the empty box is returned without the Z override or
            // margin.
            if (!combined.IsValid)
            {
                return combined;
            }

            combined = new BoundingBox(
                new Point3d(combined.Min.X, combined.Min.Y, minZ),
                new Point3d(combined.Max.X, combined.Max.Y, maxZ));

            // Inflation grows every side on all three axes, so with levels 0 to 30 and margin 2
            // the Z range becomes -2 to 32.
            combined.Inflate(margin);
            return combined;
        }

        /// <summary>
        /// Each centre reaching a point contributes value 1 - d/r with weight (1 - d/r) squared,
        /// and the weighted average favours nearer centres. A single centre at n = 0.5 gives 0.5;
        /// adding a centre at n = 0 gives (1·1 + 0.5·0.25) / 1.25 = 0.9. Points outside every
        /// radius get 0.
        /// </summary>
        public void CreateFromControlPoints(Dictionary<Point3d, double> controlPointsWithRadius)
        {
            if (controlPointsWithRadius == null || controlPointsWithRadius.Count == 0)
            {
                // With no centres, every value is cleared to 0 rather than left from an earlier
                // fill.
                for (int x = 0; x < _resX; x++)
                {
                    for (int y = 0; y < _resY; y++)
                    {
                        for (int z = 0; z < _resZ; z++)
                        {
                            Values[x, y, z] = 0.0;
                        }
                    }
                }
                return;
            }

            for (int x = 0; x < _resX; x++)
            {
                for (int y = 0; y < _resY; y++)
                {
                    for (int z = 0; z < _resZ; z++)
                    {
                        Point3d voxel = FieldPoints[x, y, z];
                        double weightSum = 0.0;
                        double weightedValueSum = 0.0;

                        foreach (var kvp in controlPointsWithRadius)
                        {
                            Point3d center = kvp.Key;
                            double radiusCenter = kvp.Value;
                            double dist = (voxel - center).Length;

                            if (dist <= radiusCenter)
                            {
                                double normalized = dist / radiusCenter;
                                double w = 1.0 - normalized;
                                w *= w;
                                double value = 1.0 - normalized;
                                weightedValueSum += value * w;
                                weightSum += w;
                            }
                        }

                        if (weightSum > 0.0)
                        {
                            Values[x, y, z] = weightedValueSum / weightSum;
                        }
                        else
                        {
                            Values[x, y, z] = 0.0;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each point takes a linear falloff from its nearest sample by full 3D distance: 1 on a
        /// sample, 0 at or beyond influenceRadius, e.g. radius 4 at distance 1 gives 0.75.
        /// </summary>
        public void CreateFromCurveSamples(IList<Point3d> sampledPoints, double influenceRadius)
        {
            if (sampledPoints == null || sampledPoints.Count == 0)
            {
                // An empty sample list clears the field to 0 so earlier values don't survive.
                for (int x = 0; x < _resX; x++)
                {
                    for (int y = 0; y < _resY; y++)
                    {
                        for (int z = 0; z < _resZ; z++)
                        {
                            Values[x, y, z] = 0.0;
                        }
                    }
                }
                return;
            }

            for (int x = 0; x < _resX; x++)
            {
                for (int y = 0; y < _resY; y++)
                {
                    for (int z = 0; z < _resZ; z++)
                    {
                        Point3d voxel = FieldPoints[x, y, z];
                        double minDist = double.MaxValue;

                        foreach (Point3d cp in sampledPoints)
                        {
                            double dist = (voxel - cp).Length;
                            if (dist < minDist)
                            {
                                minDist = dist;
                            }
                        }

                        double normalized = Math.Min(minDist / influenceRadius, 1.0);
                        Values[x, y, z] = 1.0 - normalized;
                    }
                }
            }
        }
    }
}
