using System;
using System.Linq;
using System.Collections.Generic;
using Rhino.Geometry;

namespace TelmeLor
{
    /// <summary>
    /// AField is a 3D field of scalar values sampled on a regular grid within a bounding box.
    /// </summary>
    public class AField
    {
        int res_x;
        int res_y;
        int res_z;

        BoundingBox bounds;

        public double[,,] values;

        public Point3d[,,] fieldPoints;

        public AField()
        {
            bounds = new BoundingBox();
            res_x = 10;
            res_y = 10;
            res_z = 10;
            values = new double[res_x, res_y, res_z];
            InitialiseField();
        }

        public AField(BoundingBox bounds_, int res_x_, int res_y_, int res_z_)
        {
            bounds = bounds_;
            res_x = res_x_;
            res_y = res_y_;
            res_z = res_z_;

            InitialiseField();

        }

        private void InitialiseField()
        {
            fieldPoints = new Point3d[res_x, res_y, res_z];
            values = new double[res_x, res_y, res_z];

            // Get the min and max values of the bounding box.
            double minX = bounds.Min.X;
            double minY = bounds.Min.Y;
            double minZ = bounds.Min.Z;
            double maxX = bounds.Max.X;
            double maxY = bounds.Max.Y;
            double maxZ = bounds.Max.Z;

            // Calculate the step sizes.
            double stepX = (double)(maxX - minX) / res_x;
            double stepY = (double)(maxY - minY) / res_y;
            double stepZ = (double)(maxZ - minZ) / res_z;

            // Loop over each cell in the grid and set the grid points.
            for (int x = 0; x < res_x; x++)
            {
                for (int y = 0; y < res_y; y++)
                {
                    for (int z = 0; z < res_z; z++)
                    {
                        fieldPoints[x, y, z] = new Point3d(
                            minX + x * stepX,
                            minY + y * stepY,
                            minZ + z * stepZ
                        );
                    }
                }
            }
        }

        // Returns the value of the grid point nearest to the evaluation point (by grid index only).
        // Field cell values remain unchanged.
        public double GetValueClosestTo(Point3d evalPoint)
        {
            int i = NearestIndex(evalPoint.X, bounds.Min.X, bounds.Max.X, res_x);
            int j = NearestIndex(evalPoint.Y, bounds.Min.Y, bounds.Max.Y, res_y);
            int k = NearestIndex(evalPoint.Z, bounds.Min.Z, bounds.Max.Z, res_z);

            return values[i, j, k];
        }

    private static int NearestIndex(double coordinate, double min, double max, int res)
    {
    if (res <= 1) return 0;
    double cellSize = (max - min) / res;
    if (cellSize <= 0) return 0;
    int idx = (int)Math.Ceiling((coordinate - min) / cellSize - 0.5);
    if (idx < 0) idx = 0;
    else if (idx > res - 1) idx = res - 1;
    return idx;
    }

        public void CreateFromControlPoints(Dictionary<Point3d, (double, double, double)> controlPoints) // keys are reference points, values are tuples of (minHeight, maxHeight, radius)
        {
            if (controlPoints == null || controlPoints.Count == 0)
            {
                for (int x = 0; x < res_x; x++)
                {
                    for (int y = 0; y < res_y; y++)
                    {
                        for (int z = 0; z < res_z; z++)
                        {
                            values[x, y, z] = 0.0;
                        }
                    }
                }
                return;
            }

            for (int x = 0; x < res_x; x++)
            {
                for (int y = 0; y < res_y; y++)
                {
                    for (int z = 0; z < res_z; z++)
                    {
                        Point3d fieldPoint = fieldPoints[x, y, z];
                        // initial pass, find the closest reference point in XY
                        double minDistance = double.MaxValue;
                        Point3d closestReferencePoint = Point3d.Unset;
                        foreach (var kvp in controlPoints)
                        {
                            Point3d referencePoint = kvp.Key;
                            double distance = Math.Sqrt(Math.Pow(fieldPoint.X - referencePoint.X, 2) + Math.Pow(fieldPoint.Y - referencePoint.Y, 2));
                            if (distance < minDistance)
                            {
                                minDistance = distance;
                                closestReferencePoint = referencePoint;
                            }


                        }
                        // second pass, calculate value based on distance to the reference point

                        if (closestReferencePoint != Point3d.Unset)
                        {
                            var (minHeight, maxHeight, searchRadius) = controlPoints[closestReferencePoint];
                            double normalizedDistance = Math.Min(minDistance / searchRadius, 1.0);
                            double heightAtPoint = maxHeight - (normalizedDistance * (maxHeight - minHeight));
                            values[x, y, z] = heightAtPoint;
                        }
                        else
                        {
                            values[x, y, z] = 0.0;
                        }
                    }
                }
            }
        }

        public void CreateFromControlPointsBlended(Dictionary<Point3d, (double minH, double maxH, double radius)> controlPoints)
        {
            if (controlPoints == null || controlPoints.Count == 0) return;

            // for each cell, accumulate contributions from all nearby points
            for (int x = 0; x < res_x; x++)
            {
                for (int y = 0; y < res_y; y++)
                {
                    for (int z = 0; z < res_z; z++)
                    {
                        Point3d fieldPoint = fieldPoints[x, y, z];
                        double totalWeight = 0.0;
                        double weightedHeight = 0.0;

                        foreach (var kvp in controlPoints)
                        {
                            Point3d refPoint = kvp.Key;
                            var (minH, maxH, radius) = kvp.Value;

                            // XY distance only
                            double dist = Math.Sqrt(
                                Math.Pow(fieldPoint.X - refPoint.X, 2) +
                                Math.Pow(fieldPoint.Y - refPoint.Y, 2));

                            if (dist <= radius)
                            {
                                // exponent weighting: cell right below the line gets maxHeight,
                                // cells at edge of radius approach minHeight
                                double weight = 1.0 - (dist / radius);
                                weight = Math.Pow(weight, 2);

                                double normalized = dist / radius;
                                double heightAtPoint = maxH - (normalized * (maxH - minH));

                                weightedHeight += heightAtPoint * weight;
                                totalWeight += weight;
                            }
                        }

                        if (totalWeight > 0)
                        {
                            values[x, y, z] = weightedHeight / totalWeight;
                        }
                        else
                        {
                            // outside all radii: use minimum height
                            double minOfAll = controlPoints.Values.Min(v => v.minH);
                            values[x, y, z] = minOfAll;
                        }
                    }
                }
            }
        }

        public void CreateFromCurveSamples(IList<Point3d> sampledPoints, double minHeight, double maxHeight, double influenceRadius)
        {
            if (sampledPoints == null || sampledPoints.Count == 0)
            {
                for (int x = 0; x < res_x; x++)
                {
                    for (int y = 0; y < res_y; y++)
                    {
                        for (int z = 0; z < res_z; z++)
                        {
                            values[x, y, z] = 0.0;
                        }
                    }
                }
                return;
            }

            for (int x = 0; x < res_x; x++)
            {
                for (int y = 0; y < res_y; y++)
                {
                    // Use the bottom grid point of each column
                    Point3d voxel = fieldPoints[x, y, 0];
                    double minDist = double.MaxValue;

                    foreach (Point3d cp in sampledPoints)
                    {
                        double dx = voxel.X - cp.X;
                        double dy = voxel.Y - cp.Y;
                        double dist = Math.Sqrt(dx * dx + dy * dy);
                        if (dist < minDist) minDist = dist;
                    }

                    double normalized = Math.Min(minDist / influenceRadius, 1.0);
                    double heightAtPoint = maxHeight - (normalized * (maxHeight - minHeight));

                    // Vertical extrusion
                    for (int z = 0; z < res_z; z++)
                    {
                        values[x, y, z] = heightAtPoint;
                    }
                }
            }
        }

        public void CreateFromHeightSamples(double[,] heights)
        {
        int heightsX = heights.GetLength(0);
        int heightsY = heights.GetLength(1);

        for (int x = 0; x < res_x; x++)
        {
            for (int y = 0; y < res_y; y++)
            {
                int sampleX = res_x > 1 ? Math.Min((int)Math.Round((double)x / (res_x - 1) * (heightsX - 1)), heightsX - 1) : 0;
                int sampleY = res_y > 1 ? Math.Min((int)Math.Round((double)y / (res_y - 1) * (heightsY - 1)), heightsY - 1) : 0;
                double heightAtPoint = heights[sampleX, sampleY];
                // Vertical extrusion
                for (int z = 0; z < res_z; z++)
                {
                    values[x, y, z] = heightAtPoint;
                }
            }
        }
        }

        // this function generates a field based on distance from an evaluation point,
        // remapped between the minimum and maximum heights
        public void CreateClosestToPoint(Point3d evalPoint, int minH, int maxH, double radius)
        {
            double minDistance = 1000000;
            double maxDistance = 0;

            // compute distances
            for (int x = 0; x < res_x; x++)
            {
                for (int y = 0; y < res_y; y++)
                {
                    for (int z = 0; z < res_z; z++)
                    {
                        // calculate distance from evaluation point to field point
                        double distance = (evalPoint - fieldPoints[x, y, z]).Length;
                        // if distance exceeds the radius, set to maximum height
                        if (distance > radius)
                        {
                            distance = maxH;
                        }
                        // store distance value
                        values[x, y, z] = distance;
                        // update min and max distances for scaling
                        if (distance < minDistance)
                        {
                            minDistance = distance;
                        }
                        if (distance > maxDistance)
                        {
                            maxDistance = distance;
                        }
                    }
                }
            }

            // remap values between min and max heights
            for (int x = 0; x < res_x; x++)
            {
                for (int y = 0; y < res_y; y++)
                {
                    for (int z = 0; z < res_z; z++)
                    {
                        values[x, y, z] = AMath.RemapValue(values[x, y, z], minDistance, maxDistance, minH, maxH);
                    }
                }
            }
        }

        // static function to retrieve the local bounds of the evaluation grid from a supplied point list
        public static ABounds2D GetBounds(List<Point3d> points)
        {
            double lowestX = 0, highestX = 0, lowestY = 0, highestY = 0;
            double low = 1000000000, high = -1000000000, lowy = 1000000000, highy = -1000000000;

            // iterate over points
            for (int i = 0; i < points.Count; i++)
            {
                // if points x coord exceeds current value, change
                if (points[i].X < low)
                {
                    lowestX = (double)points[i].X;
                    low = points[i].X;
                }
                if (points[i].X > high)
                {
                    highestX = (double)points[i].X;
                    high = points[i].X;
                }
                // if points y coord exceeds current value, change
                if (points[i].Y < lowy)
                {
                    lowestY = (double)points[i].Y;
                    lowy = points[i].Y;
                }

                if (points[i].Y > highy)
                {
                    highestY = (double)points[i].Y;
                    highy = points[i].Y;
                }
            }

            return new ABounds2D(lowestX, highestX, lowestY, highestY);

        }

        // returns a random spread of grid points within a set of bounds
        public static List<Point3d> Populate2D(ABounds2D bounds, int resolution, double density, bool jitter)
        {
            List<Point3d> gridPoints = new List<Point3d>();
            Random r = new Random();

            // iterate through x and y space at resolution
            for (int i = (int)bounds.minX; i < (int)bounds.maxX; i += resolution)
            {
                for (int j = (int)bounds.minY; j < (int)bounds.maxY; j += resolution)
                {
                    // random value from 0->1
                    double num = r.NextDouble();

                    // if that value exceeds density rate, place the point in
                    if (num > density)
                    {
                        // if jitter = true
                        if (jitter)
                        {
                            // get additional random number from 0->1 and add points
                            double num2 = r.NextDouble();
                            gridPoints.Add(new Point3d(i + num2, j + num2, 0));
                        }
                        else
                        {
                            // add without jittering
                            gridPoints.Add(new Point3d((double)i, (double)j, 0));
                        }
                    }
                }
            }

            return gridPoints;
        }
    }
}
