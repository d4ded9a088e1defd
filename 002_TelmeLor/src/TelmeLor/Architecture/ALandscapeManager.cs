using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using SpatialSlur.Meshes;

namespace TelmeLor.Architecture
{
    public class ALandscapeManager
    {
        HeGraph3d heGraph;
        Polyline boundary;
        public Mesh pathMesh;
        public List<Point3d> bushes;
        public List<Point3d> trees;

        public ALandscapeManager()
        {
            pathMesh = new Mesh();
            bushes = new List<Point3d>();
            trees = new List<Point3d>();
        }
        /// <summary>
        /// This constructor is for generating pathways from pedestrain road networks, water streams 
        /// </summary>
        /// <param name="roadGraphPolyline"></param>
        /// <param name="boundary_"></param>
        /// <param name="pathOffset"></param>
        public ALandscapeManager(List<Polyline> roadGraphPolyline, Polyline boundary_,double pathOffset)
        {
            heGraph = new HeGraph3d(4, 4);
            AFnGraph graphFn = new AFnGraph(heGraph);
            List<Line> nonOverLappingLines = AFnGraph.GetNonOverlappingSegments(roadGraphPolyline, 1e-6); // the polylines needs to be non overlapping to create a clean graph
            heGraph = graphFn.GraphFromLines(nonOverLappingLines);
            pathMesh = graphFn.OffsetGraph(pathOffset);
            boundary = boundary_;

            bushes = new List<Point3d>();
            trees = new List<Point3d>();
        }

        public void ComputeTrees(int resolution, double density, double boundaryDistance, Mesh footprint = null)
        {

            trees = new List<Point3d>();
            // Create a field of points on the site
            List<Point3d> bdylst = boundary.AsEnumerable<Point3d>().ToList<Point3d>();
            ABounds2D bounds = AField.GetBounds(bdylst);
            var pointsBush = AField.Populate2D(bounds, resolution, density, true);

            // Cull the points that are within the boundary
            List<Point3d> onSiteBush = new List<Point3d>();

            // thin out bushes placed on the edges
            boundaryDistance = AMath.Clamp(boundaryDistance, 0.05, boundaryDistance);

            Random rnd = new Random();
            foreach (Point3d p in pointsBush)
            {
                double rndVal = rnd.NextDouble();
                double closestDist = Math.Abs((boundary.ClosestPoint(p) - p).Length);
                double fadeoutRate = 1.0 - (closestDist / boundaryDistance);

                if (rndVal < fadeoutRate)
                {
                    onSiteBush.Add(p);
                }
            }

            NurbsCurve boundaryNc = boundary.ToNurbsCurve();
            AFnMesh pathFn = new AFnMesh(pathMesh);
            AFnMesh footprintFn = footprint != null ? new AFnMesh(footprint) : null;

            foreach (var p in onSiteBush)
            {
                if (boundaryNc.Contains(p, Plane.WorldXY, 0.1) == PointContainment.Inside
                    && !pathFn.PointOverMesh(p))
                {
                    if (footprintFn != null)
                    {
                        if (!footprintFn.PointOverMesh(p))
                        {
                            trees.Add(p);
                        }
                    }
                    else
                    {
                        trees.Add(p);
                    }
                }
            }
        }
        /// <summary>
        /// Stamps the grid cells covered by a region's perimeter band (every cell the band
        /// could touch within distance `band` of a perimeter segment) into the supplied set,
        /// so the fill iterates only band cells rather than the entire interior bounding box.
        /// </summary>
        static void StampBoundaryBandCells(Polyline poly, double step, double band, System.Collections.Generic.HashSet<Tuple<int, int>> cells)
        {
            if (poly == null || poly.Count < 2) return;
            int stampPad = (int)Math.Ceiling(band / step);
            for (int i = 0; i < poly.Count - 1; i++)
            {
                var a = poly[i];
                var b = poly[i + 1];
                double segLen = a.DistanceTo(b);
                int steps = Math.Max(1, (int)(segLen / (step * 0.5)));
                for (int s = 0; s <= steps; s++)
                {
                    double t = (double)s / steps;
                    double sx = a.X + (b.X - a.X) * t;
                    double sy = a.Y + (b.Y - a.Y) * t;
                    int cx0 = (int)Math.Floor(sx / step);
                    int cy0 = (int)Math.Floor(sy / step);
                    for (int dx = -stampPad; dx <= stampPad; dx++)
                    for (int dy = -stampPad; dy <= stampPad; dy++)
                    {
                        cells.Add(Tuple.Create(cx0 + dx, cy0 + dy));
                    }
                }
            }
        }

        static bool PointInPolygon2D(Polyline poly, double x, double y)
        {
            bool inside = false;
            int n = poly.Count;
            for (int i = 0; i < n - 1; i++)
            {
                double xi = poly[i].X, yi = poly[i].Y;
                double xj = poly[i + 1].X, yj = poly[i + 1].Y;
                if ((yi > y) != (yj > y) &&
                    x < (xj - xi) * (y - yi) / (yj - yi) + xi)
                    inside = !inside;
            }
            if (n > 2 && poly[0].DistanceToSquared(poly[n - 1]) > 1e-18)
            {
                double xi = poly[n - 1].X, yi = poly[n - 1].Y;
                double xj = poly[0].X, yj = poly[0].Y;
                if ((yi > y) != (yj > y) &&
                    x < (xj - xi) * (y - yi) / (yj - yi) + xi)
                    inside = !inside;
            }
            return inside;
        }

        static double DistanceToPolyline2D(Polyline poly, double x, double y)
        {
            double minDist = double.MaxValue;
            for (int i = 0; i < poly.Count - 1; i++)
            {
                double ax = poly[i].X, ay = poly[i].Y;
                double bx = poly[i + 1].X, by = poly[i + 1].Y;
                double dx = bx - ax, dy = by - ay;
                double tx = x - ax, ty = y - ay;
                double lenSq = dx * dx + dy * dy;
                double t = lenSq > 1e-12 ? (tx * dx + ty * dy) / lenSq : 0;
                if (t < 0) t = 0; else if (t > 1) t = 1;
                double px = tx - t * dx, py = ty - t * dy;
                double d = px * px + py * py;
                if (d < minDist) minDist = d;
            }
            return Math.Sqrt(minDist);
        }

        /// <summary>
        /// Fills a region with bushes scattered along the inside of its boundary. Works on
        /// planar closed curves by flattening them to a polyline and sampling the perimeter band.
        /// </summary>
        public static List<Point3d> FillBushesInRegion(Curve region, int resolution = 1, double density = 0.25, double boundaryDistance = 20.0)
        {
            if (region == null || !region.IsValid || !region.IsClosed)
                return null;

            Plane rgPlane;
            if (!region.TryGetPlane(out rgPlane))
                return null;

            boundaryDistance = Math.Max(0.05, boundaryDistance);

            // Flatten to XY plane for 2D computation
            var rgPlanarCrv = region.DuplicateCurve();
            var toXY = Transform.PlaneToPlane(rgPlane, Plane.WorldXY);
            rgPlanarCrv.Transform(toXY);

            // Convert curve to polyline
            Polyline borderPoly;
            if (!rgPlanarCrv.TryGetPolyline(out borderPoly))
            {
                var polyCrv = rgPlanarCrv.ToPolyline(0.01, 0.1, 0.1, 1e6);
                if (polyCrv == null || !polyCrv.TryGetPolyline(out borderPoly))
                    return null;
            }

            // Perimeter-band sampling. Iterate only grid cells within `boundaryDistance`
            // of at least one perimeter segment + their neighborhood. Each cell gets
            // one candidate point inside it.
            var rnd = new Random();
            var list = new List<Point3d>();
            double step = Math.Max(1, resolution);
            var cellSet = new System.Collections.Generic.HashSet<Tuple<int, int>>();
            StampBoundaryBandCells(borderPoly, step, boundaryDistance, cellSet);

            foreach (var cell in cellSet)
            {
                int cx = cell.Item1;
                int cy = cell.Item2;

                if (rnd.NextDouble() <= density)
                    continue;

                double x = cx * step + rnd.NextDouble() * step;
                double y = cy * step + rnd.NextDouble() * step;

                if (!PointInPolygon2D(borderPoly, x, y))
                    continue;

                double dist = DistanceToPolyline2D(borderPoly, x, y);
                if (dist > boundaryDistance)
                    continue;

                double fade = 1.0 - dist / boundaryDistance;
                if (rnd.NextDouble() >= fade)
                    continue;

                var p = rgPlane.PointAt(x, y);
                list.Add(p);
            }

            return list;
        }



        /// <summary>
        /// Fills a mesh region with bushes. Extracts naked edge polylines from the mesh,
        /// samples grid cells along the boundary band, then projects each point onto the
        /// mesh surface.
        /// </summary>
        public static List<Point3d> FillBushesInRegion(Mesh regionMesh, int resolution = 1, double density = 0.25, double boundaryDistance = 20.0)
        {
            if (regionMesh == null || !regionMesh.IsValid)
                return new List<Point3d>();

            var boundaries = regionMesh.GetNakedEdges();
            if (boundaries == null || boundaries.Length == 0)
                return new List<Point3d>();

            var meshBounds = regionMesh.GetBoundingBox(true);

            var rnd = new Random();
            var list = new List<Point3d>();

            // Bush placement samples in the XY plane regardless of mesh Z, iterating only
            // grid cells within boundaryDistance of at least one boundary segment, one
            // candidate per cell.
            double boundaryDist = Math.Max(0.05, boundaryDistance);
            double step = Math.Max(1, resolution);

            var cellSet = new System.Collections.Generic.HashSet<Tuple<int, int>>();
            foreach (var poly in boundaries)
                StampBoundaryBandCells(poly, step, boundaryDist, cellSet);

            foreach (var cell in cellSet)
            {
                int cx = cell.Item1;
                int cy = cell.Item2;

                if (rnd.NextDouble() <= density)
                    continue;

                double x = cx * step + rnd.NextDouble() * step;
                double y = cy * step + rnd.NextDouble() * step;

                double minDistSq = double.MaxValue;
                foreach (var poly in boundaries)
                {
                    double d = DistanceToPolyline2D(poly, x, y);
                    if (d < minDistSq) minDistSq = d;
                }
                if (minDistSq > boundaryDist)
                    continue;

                var p = new Point3d(x, y, meshBounds.Center.Z);
                var projected = AFnMesh.ProjectOnMesh(p, regionMesh, Vector3d.ZAxis);

                if (projected.DistanceTo(p) < 1e-9)
                    continue;

                double closestDist = GetClosestDistanceToBoundary(projected, boundaries);
                if (closestDist > boundaryDist)
                    continue;

                double fadeout = 1.0 - closestDist / boundaryDist;
                if (rnd.NextDouble() >= fadeout)
                    continue;

                list.Add(projected);
            }
            return list;
        }

        /// <summary>
        /// Returns the minimum distance from a point to any boundary polyline segment.
        /// </summary>
        static double GetClosestDistanceToBoundary(Point3d p, Polyline[] boundaries)
        {
            double minDist = double.MaxValue;
            foreach (var poly in boundaries)
            {
                var pt = poly.ClosestPoint(p);
                double dist = p.DistanceToSquared(pt);
                if (dist < minDist)
                {
                    minDist = dist;
                }
            }
            return Math.Sqrt(minDist);
        }


        /// <summary>
        /// This method creates the road networks on the terrain 
        /// </summary>
        public Mesh ComputeRoadNetwork()
        {
            AFnMesh onSitePathMeshfn = new AFnMesh(pathMesh);
            Mesh quadSplitted = onSitePathMeshfn.QuadSplit(2);
            quadSplitted.Weld(0.001);

            onSitePathMeshfn = new AFnMesh(quadSplitted);
            var smoothSite = onSitePathMeshfn.Smooth(2);

            return smoothSite;
        }


        /// <summary>
        /// This methods computes the water streams
        /// </summary>
        /// <param name="polyline"></param> This method takes a list of random curves and uses it to create a water streams
        /// <param name="width"></param> Width of the water streams in Meters
        /// <returns></returns>
        public static Mesh ComputeWaterStreams(List<Polyline> polyline, double width)
        {
            // create the Graphs from the curve network
            HeGraph3d heGraph = new HeGraph3d(4, 4);
            AFnGraph graphFn = new AFnGraph(heGraph);

            List<Line> roadNetwork = AFnGraph.GetNonOverlappingSegments(polyline, 1e-6); // you need to create a non coliding set of lines to create a proper graph
            heGraph = graphFn.GraphFromLines(roadNetwork);


            Mesh original = graphFn.OffsetGraph(width);
            if (original == null) return null;
            AFnMesh rd = new AFnMesh(original);

            var smoothSite = rd.Smooth(3);
            return smoothSite;
        }


        /// <summary>
        /// This method creates a row of trees around the edge of a reference, otherwise it  just considers the edge of the planar road graphs
        /// for generating the tres
        /// 
        /// </summary>
        /// <param name="offset"></param> A reference value to create a strip of pathways. if you create trees from a mesh then its better to use it and make this value zero
        /// <param name="density"></param>chance for trees to be thinned out, so that trees dont appear to be too perfectly placed
        /// <returns></returns>
        public List<Point3d> CreateRoadTrees(double offset, double density = 0.7, int thinningSeed = -1)
        {
            List<Point3d> treeLocations = new List<Point3d>();

            if (heGraph == null) return treeLocations;

            Mesh divisionMesh = pathMesh;
            if (divisionMesh == null || !divisionMesh.IsValid)
            {
                AFnGraph graphFn2 = new AFnGraph(heGraph);
                divisionMesh = graphFn2.OffsetGraph(offset);
            }

            if (divisionMesh == null || !divisionMesh.IsValid) return treeLocations;

            Polyline[] boundaries = divisionMesh.GetNakedEdges();
            if (boundaries == null) return treeLocations;

            Random random = (thinningSeed >= 0) ? new Random(thinningSeed) : new Random();

            foreach (Polyline poly in boundaries)
            {
                if (poly == null || poly.Count < 2) continue;

                double accumulatedDist = 0.0;
                double nextTarget = 1.0;

                for (int i = 0; i < poly.Count - 1; i++)
                {
                    Point3d a = poly[i];
                    Point3d b = poly[i + 1];
                    double segLen = a.DistanceTo(b);

                    if (segLen < 1e-9) continue;

                    while (nextTarget <= accumulatedDist + segLen)
                    {
                        double t = (nextTarget - accumulatedDist) / segLen;
                        Point3d pt = a + (b - a) * t;

                        if (random.NextDouble() > density)
                            treeLocations.Add(pt);

                        nextTarget += 2.0;
                    }

                    accumulatedDist += segLen;
                }
            }

            return treeLocations;
        }


        /// <summary>
        /// Generates garden boundaries from a parcel.
        /// </summary>
        /// <param name="parcel"></param>
        /// <returns></returns>
        public static List<Polyline> CreateGardenBoundariesFromParcel(AParcel parcel)
        {
            var gardenBoundaryPolylines = new List<Polyline>();
            if (parcel == null) return gardenBoundaryPolylines;

            // Use the parcel's open interior ring when it has one; otherwise fall back to
            // offsetting the closed boundary by the parcel's setback.
            var interior = parcel.GetOpenInteriorRing();
            if (interior != null)
            {
                gardenBoundaryPolylines.Add(interior);
                return gardenBoundaryPolylines;
            }

            var setback = parcel.Setback;
            var results = AFnPolyline.Offset(parcel.Boundary, Vector3d.ZAxis, setback, false, true);
            if (results != null && results.IsClosed)
            {
                gardenBoundaryPolylines.Add(results);
            }

            return gardenBoundaryPolylines;
        }

    }
}
