/*
 * Geometry helpers for Rhino polylines, all static and stateless. Area and centroid use the
 * shoelace sum in world XY and ignore Z. Offsets either wrap Rhino's Curve.Offset, converting the
 * result back to a polyline and simplifying it, or build new vertices directly from unit edge
 * directions. Region Booleans project polylines onto a plane, call Rhino's planar curve Booleans
 * at a fixed 0.01 tolerance, and convert the resulting curves back to polylines. The remaining
 * methods clean, measure, sample and compare polylines, and several of them read the active
 * document's absolute tolerance, using 0.001 when no document is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace TelmeLor
{
    /// <summary>
    /// Holds no fields, so calls can run in any order and share nothing except the active Rhino
    /// document's tolerance.
    /// </summary>
    public class AFnPolyline
    {
        /// <summary>
        /// Signed area in XY (Shoelace formula). CCW positive, CW negative.
        /// Ignores Z (projects to XY). Treats an explicitly closed polyline (first==last)
        /// by dropping the duplicate closing vertex.
        /// </summary>
        public static double SignedAreaXY(Polyline poly)
        {
            // Fewer than three vertices cannot enclose an area, so a null or degenerate input
            // yields zero instead of throwing.
            if (poly == null || poly.Count < 3) return 0.0;

            int n = poly.Count;

            // If explicitly closed (first == last), remove duplicate end for the shoelace sum
            if (poly[0].DistanceToSquared(poly[n - 1]) < 1e-18) n -= 1;

            if (n < 3) return 0.0;

            double sum = 0.0;
            for (int i = 0; i < n; i++)
            {
                var p0 = poly[i];
                var p1 = poly[(i + 1) % n];
                // Each edge adds twice the signed area of the triangle it forms with the origin.
                // For the unit square (0,0),(1,0),(1,1),(0,1),(0,0) the terms are 0, 1, 1 and 0,
                // so the sum is 2 and the area is 1. The same square traversed clockwise gives -1.
                sum += (p0.X * p1.Y - p1.X * p0.Y);
            }
            return sum * 0.5;
        }

        /// <summary>
        /// Absolute area in XY (just |SignedAreaXY|).
        /// </summary>
        public static double AreaXY(Polyline poly)
        {
            return Math.Abs(SignedAreaXY(poly));
        }

        /// <summary>
        /// Optional: area-weighted centroid in XY. Z = average input Z.
        /// Returns false if area ~0 or invalid polygon.
        /// </summary>
        public static bool TryGetAreaCentroidXY(Polyline poly, out double area, out Point3d centroid)
        {
            area = 0.0;
            centroid = Point3d.Unset;

            if (poly == null || poly.Count < 3) return false;

            int n = poly.Count;
            // Applies the same closing-duplicate rule as SignedAreaXY. This keeps the closing
            // vertex from being counted twice in the Z average.
            if (poly[0].DistanceToSquared(poly[n - 1]) < 1e-18) n -= 1;
            if (n < 3) return false;

            double a = 0.0, cx = 0.0, cy = 0.0, zAvg = 0.0;

            for (int i = 0; i < n; i++)
            {
                var p0 = poly[i];
                var p1 = poly[(i + 1) % n];

                double cross = (p0.X * p1.Y - p1.X * p0.Y);
                a += cross;

                // These are the standard polygon centroid moments, with each edge weighted by its
                // cross term. For the unit square cx accumulates 2+1=3, and 3/(6*1) gives X=0.5. Y
                // works out to 0.5 the same way.
                cx += (p0.X + p1.X) * cross;
                cy += (p0.Y + p1.Y) * cross;

                zAvg += p0.Z;
            }

            a *= 0.5;

            // A near-zero area would make the division by 6a below blow up. The outputs stay 0 and
            // Point3d.Unset in that case.
            if (Math.Abs(a) < 1e-12) return false; // degenerate

            // Dividing by the signed area cancels the orientation sign, so clockwise input gives
            // the same centroid as counter-clockwise input. Z is the plain vertex average, not an
            // area-weighted one.
            centroid = new Point3d(cx / (6.0 * a), cy / (6.0 * a), zAvg / n);
            area = Math.Abs(a);
            return true;
        }
        /// <summary>
        /// Expects an explicitly closed polyline with its last point equal to its first. The loop
        /// skips that last point and re-closes the result with the first new vertex. Each vertex
        /// moves by t along both adjacent edges toward their far ends, that is, into the angle they
        /// form. At a 90° corner this puts the new vertex at distance t from both edges.
        /// </summary>
        public static Polyline OffsetClosedConvex(Polyline inPoly, double t)
        {
            List<Point3d> offPts = new List<Point3d>();

            for (int i = 0; i < inPoly.Count - 1; i++)
            {
                // For the first vertex the previous neighbour is Count-2, because Count-1 is the
                // duplicate of vertex 0.
                Vector3d dir0 = i == 0 ? (inPoly[inPoly.Count - 2] - inPoly[i]) : (inPoly[i - 1] - inPoly[i]);
                Vector3d dir1 = inPoly[i + 1] - inPoly[i];
                dir0.Unitize();
                dir1.Unitize();
                dir0 *= t;
                dir1 *= t;
                offPts.Add(inPoly[i] + dir0 + dir1);
            }
            offPts.Add(offPts[0]);
            return new Polyline(offPts);
        }

        public static List<Polyline> OffsetLoops(Polyline inPoly, Vector3d normal, double t, bool simplify = true)
        {
            List<Polyline> loops = new List<Polyline>();
            // An invalid or missing input returns an empty list, not null, so callers can always
            // iterate the result.
            if (inPoly == null || !inPoly.IsValid) return loops;

            // Simplify input to reduce vertex noise (important for dart/egde offsets)
            if (simplify)
            {
                inPoly = SimplifyPolyline(inPoly);
            }

            if (inPoly == null || inPoly.Count < 2) return loops;

            var doc = Rhino.RhinoDoc.ActiveDoc;
            // The offset and the curve-to-polyline conversion both use the model's absolute
            // tolerance. Without an open document the fallback is 0.001.
            double tol = doc != null ? doc.ModelAbsoluteTolerance : 0.001;

            var crv = inPoly.ToNurbsCurve();
            if (crv == null) return loops;

            // Rhino offset can produce multiple outcomes; we keep ALL valid closed loops
            var axis = new Plane(Point3d.Origin, normal);
            var offsetCurves = crv.Offset(axis, t, tol, CurveOffsetCornerStyle.Sharp);
            if (offsetCurves == null || offsetCurves.Length == 0) return loops;

            foreach (var c in offsetCurves)
            {
                if (c == null) continue;

                var pl = c.ToPolyline(tol, 0.01, 0.1, 1000000)?.ToPolyline();
                if (pl == null) continue;

                // Offsetting can leave nearly straight vertices behind, so each loop is simplified
                // before it is checked.
                pl = SimplifyPolyline(pl);

                // Open, invalid, too-short (under four points, the minimum for a closed triangle)
                // and zero-area results are discarded. Only real closed loops reach the list.
                if (pl == null || !pl.IsValid || !pl.IsClosed || pl.Count < 4)
                    continue;

                double area = Math.Abs(SignedAreaXY(pl));
                if (area <= 1e-12) continue;
                loops.Add(pl);
            }
            // Sorts by descending absolute XY area, so index 0 is the largest loop, usually the
            // outer one when Rhino splits the offset.
            loops.Sort((a, b) => Math.Abs(SignedAreaXY(b)).CompareTo(Math.Abs(SignedAreaXY(a))));
            return loops;
        }
        /// <summary>
        /// Unlike OffsetLoops, this returns a single polyline or null, and does not require the
        /// offset to be closed. With forceClosed the input and the offset are stitched into one
        /// band outline.
        /// </summary>
        public static Polyline Offset(Polyline inPoly, Vector3d normal, double t, bool forceClosed = false, bool simplify = true)
        {
            // Simplify input to reduce vertex noise (important for dart/egde offsets)
            if (simplify)
            {
                inPoly = SimplifyPolyline(inPoly);
            }

            var doc = Rhino.RhinoDoc.ActiveDoc;
            double tol = doc != null ? doc.ModelAbsoluteTolerance : 0.001;

            var crv = inPoly.ToNurbsCurve();
            var offsetCurves = crv.Offset(new Plane(Point3d.Origin, normal), t, tol, CurveOffsetCornerStyle.Sharp);
            if (offsetCurves == null || offsetCurves.Length == 0) return null;

            // Prefer the outer loop (largest |area|) if Rhino returns multiple curves
            Curve best = offsetCurves[0];
            if (offsetCurves.Length > 1)
            {
                // Starting at MinValue lets even a zero-area candidate win. On ties the earlier
                // curve stays selected because the comparison is strict.
                double bestArea = double.MinValue;
                foreach (var c in offsetCurves)
                {
                    if (c == null) continue;
                    var pl = c.ToPolyline(tol, 0.01, 0.1, 1000000)?.ToPolyline();
                    if (pl == null) continue;
                    double a = Math.Abs(SignedAreaXY(pl));
                    if (a > bestArea)
                    {
                        bestArea = a;
                        best = c;
                    }
                }
            }

            var offsetPoly = best.ToPolyline(tol, 0.01, 0.1, 1000000)?.ToPolyline();
            if (offsetPoly == null) return null;

            // Simplify again because offset can introduce nearly-collinear vertices
            offsetPoly = SimplifyPolyline(offsetPoly);

            if (!forceClosed)
            {
                return offsetPoly;
            }

            // Forced-closed stitching (only when caller wants it)
            offsetPoly.Reverse();

            List<Point3d> newPoints = new List<Point3d>();
            foreach (var p in inPoly) newPoints.Add(p);
            foreach (var p in offsetPoly) newPoints.Add(p);
            newPoints.Add(newPoints[0]);

            return new Polyline(newPoints);
        }

        /// <summary>
        /// Offsets each vertex sideways within the plane given by the normal. Positive distance
        /// goes toward CrossProduct(direction, normal), which is -Y for travel along +X with a +Z
        /// normal. Interior corners use a miter so both adjacent edges end up exactly
        /// offsetDistance away.
        /// </summary>
        public static Polyline OffsetPolylineMitered(Polyline polyline, double offsetDistance, Vector3d planeNormal)
        {
            if (polyline == null || polyline.Count < 2) {
                return null;
            }
            
            int numPoints = polyline.Count;
            Point3d[] offsetPoints = new Point3d[numPoints];
            
            // Ensure plane normal is normalized
            planeNormal.Unitize();
            
            // Check if polyline is closed
            bool isClosed = polyline.IsClosed;
            
            for (int i = 0; i < numPoints; i++) {
                Point3d vertex = polyline[i];
                
                // For the first point
                if (i == 0) {
                    if (!isClosed) {
                        // For open curves, use the direction to the next point
                        Vector3d direction = polyline[1] - vertex;
                        Vector3d perpendicular = Vector3d.CrossProduct(direction, planeNormal);
                        perpendicular.Unitize();
                        offsetPoints[i] = vertex + perpendicular * offsetDistance;
                    } else {
                        // For closed curves, compute mitered offset with the last and second points
                        Point3d prevPt = polyline[numPoints - 2]; // Previous to last (last is same as first)
                        Point3d nextPt = polyline[1];
                        
                        Vector3d dir1 = (vertex - prevPt);
                        dir1.Unitize();
                        Vector3d dir2 = (nextPt - vertex);
                        dir2.Unitize();
                        
                        Vector3d perp1 = Vector3d.CrossProduct(dir1, planeNormal);
                        perp1.Unitize();
                        Vector3d perp2 = Vector3d.CrossProduct(dir2, planeNormal);
                        perp2.Unitize();
                        
                        Vector3d miterDir = perp1 + perp2;
                        miterDir.Unitize();
                        
                        double dotProduct = perp1 * miterDir;
                        // A zero dot product would mean perp1 and perp2 cancel, as on a full
                        // reversal of direction. In that case the plain edge normal is used
                        // instead of dividing by zero.
                        if (Math.Abs(dotProduct) < 1e-10) {
                            offsetPoints[i] = vertex + perp1 * offsetDistance;
                        } else {
                            // Dividing by the cosine of the half-angle stretches the offset along
                            // the bisector. At a 90° corner the dot product is about 0.7071, so
                            // the vertex moves about 1.414 times offsetDistance.
                            double miterLength = offsetDistance / dotProduct;
                            offsetPoints[i] = vertex + miterDir * miterLength;
                        }
                    }
                }
                // For the last point
                else if (i == numPoints - 1) {
                    if (!isClosed) {
                        // For open curves, use the direction from the previous point
                        Vector3d direction = vertex - polyline[i - 1];
                        Vector3d perpendicular = Vector3d.CrossProduct(direction, planeNormal);
                        perpendicular.Unitize();
                        offsetPoints[i] = vertex + perpendicular * offsetDistance;
                    } else {
                        // For closed curves, last point will be set same as first after processing
                        offsetPoints[i] = offsetPoints[0];
                    }
                }
                // For interior points
                else {
                    Point3d prevPoint = polyline[i - 1];
                    Point3d nextPoint = polyline[i + 1];
                    
                    Vector3d dir1 = vertex - prevPoint;
                    dir1.Unitize();
                    Vector3d dir2 = nextPoint - vertex;
                    dir2.Unitize();
                    
                    Vector3d perp1 = Vector3d.CrossProduct(dir1, planeNormal);
                    perp1.Unitize();
                    Vector3d perp2 = Vector3d.CrossProduct(dir2, planeNormal);
                    perp2.Unitize();
                    
                    Vector3d miterDir = perp1 + perp2;
                    miterDir.Unitize();
                    
                    double dotProduct = perp1 * miterDir;
                    if (Math.Abs(dotProduct) < 1e-10) {
                        offsetPoints[i] = vertex + perp1 * offsetDistance;
                    } else {
                        double miterLength = offsetDistance / dotProduct;
                        offsetPoints[i] = vertex + miterDir * miterLength;
                    }
                }
            }
            
            return new Polyline(offsetPoints);
        }

        public static List<Polyline> RegionDifference(Polyline polyline1, Polyline substractors, Plane plane)
        {
           Polyline polyline1dup = polyline1.Duplicate();
           Polyline subdup = substractors.Duplicate();

            // Both regions are projected onto the plane first, because Rhino's planar Booleans
            // need coplanar curves.
            Curve polyCurve1 = Curve.ProjectToPlane(polyline1dup.ToPolylineCurve(), plane);
            Curve polyCurve2 = Curve.ProjectToPlane(subdup.ToPolylineCurve(), plane);
                // A null here, from a failed projection, makes the method return null rather than
                // an empty list.
                if (polyCurve1 == null || polyCurve2 == null) return null;

                List<Polyline> results = new List<Polyline>();
                Curve[] diffResults = Curve.CreateBooleanDifference(polyCurve1, polyCurve2, 0.01);
                foreach( Curve c in diffResults)
                {
                    if (c == null) continue;
                    // Each difference result is moved onto a parallel plane through the first
                    // vertex of polyline1. This puts the output back at the height of the original
                    // region rather than on the working plane.
                    Plane aa = new Plane(polyline1[0], plane.ZAxis);
                    Curve ss = Curve.ProjectToPlane(c, aa);
                    // Converts at a fixed 0.01 tolerance, independent of the model tolerance.
                    Polyline p = ss.ToPolyline(0.01, 0.01, 0.01, 1000000).ToPolyline();
                    results.Add(p);
                }
                
                
            
            return results;
        }
        /// <summary>
        /// Projects every input region and every subtractor onto the plane, then collects the
        /// difference pieces for each input region into one flat list.
        /// </summary>
        public static List<Polyline> RegionDifferences(List<Polyline> polyline1, List<Polyline> substractors, Plane plane)
        {

            List<Curve> polyline1_Curves = new List<Curve>(); 
            List<Curve> substrators_Curves = new List<Curve>();
             foreach (Polyline p in polyline1)
            {
                polyline1_Curves.Add(Curve.ProjectToPlane(p.ToPolylineCurve(), plane));
            }
                foreach (Polyline p in substractors)
                {
                    substrators_Curves.Add(Curve.ProjectToPlane(p.ToPolylineCurve(), plane));
                }
                
            
                List<Polyline> results = new List<Polyline>();
                // index follows the outer loop, so each result is re-projected to the plane
                // through the first vertex of the input polyline it came from.
                int index = 0;
                foreach( Curve pol in polyline1_Curves)
                {
                    foreach (Curve sub in substrators_Curves)
                    {
                        
                        Curve[] diffResults = Curve.CreateBooleanDifference(pol, substrators_Curves, 0.01);

                        
                        foreach(Curve c in diffResults)
                        {
                            if (c == null) continue;
                            Plane aa = new Plane(polyline1[index][0], plane.ZAxis);
                            Curve ss = Curve.ProjectToPlane(c, aa);
                            Polyline p = ss.ToPolyline(0.01, 0.01, 0.01, 1000000).ToPolyline();
                            results.Add(p);
                        }
                    }
                    index++;
                }
                return results;
        }

        /// <summary>
        /// Unions all projected regions in one call. Unlike the difference and intersection
        /// methods, the pieces are left on the working plane instead of being moved back to the
        /// input height.
        /// </summary>
        public static List<Polyline> RegionUnion(List<Polyline> polylines, Plane plane)
        {
            List<Curve> polycurves = new List<Curve>();
            foreach(Polyline pol in polylines)
            {
                Polyline dup = pol.Duplicate();
                Curve dupCurve = Curve.ProjectToPlane(dup.ToPolylineCurve(), plane);
                polycurves.Add(dupCurve);
            }
            
                
                Curve[] diffResults = Curve.CreateBooleanUnion(polycurves, 0.01);
                List<Polyline> results = new List<Polyline>();
                    foreach (Curve c in diffResults)
                    {
                        if (c == null) continue;
                        Polyline p = c.ToPolyline(0.01, 0.01, 0.01, 1000000).ToPolyline();
                        results.Add(p);
                    }

                
                return results;
        }



        /// <summary>
        /// Same projection and re-projection scheme as RegionDifference, but keeps the overlap of
        /// the two regions instead of the remainder.
        /// </summary>
        public static List<Polyline> RegionIntersection(Polyline polyline1, Polyline substractors, Plane plane)
        {
           Polyline polyline1dup = polyline1.Duplicate();
            Polyline subdup = substractors.Duplicate();

            Curve polyCurve1 = Curve.ProjectToPlane(polyline1dup.ToPolylineCurve(), plane);
            Curve polyCurve2 = Curve.ProjectToPlane(subdup.ToPolylineCurve(), plane);

                List<Polyline> results = new List<Polyline>();
                Curve[] interSectionResults  = Curve.CreateBooleanIntersection(polyCurve1, polyCurve2, 0.01);
                foreach (Curve c in interSectionResults)
                {
                    if (c == null) continue;
                    Plane aa = new Plane(polyline1[0], plane.ZAxis);
                    Curve ss = Curve.ProjectToPlane(c, aa);
                    Polyline p = ss.ToPolyline(0.01, 0.01, 0.01, 1000000).ToPolyline();
                    results.Add(p);
                }

                return results;
        }

        /// <summary>
        /// Apply variable offset to a polyline with different offset values for each segment
        /// </summary>
        /// <param name="polyline">The input polyline to offset</param>
        /// <param name="offsetValues">List of offset values for each segment (must match number of segments)</param>
        /// <returns>A new polyline with applied variable offsets</returns>
        public static Polyline VariableOffset(Polyline polyline, List<double> offsetValues)
        {
            if (polyline == null)
                throw new ArgumentNullException("polyline");
            if (offsetValues == null)
                throw new ArgumentNullException("offsetValues");

            // Requires one offset value per segment, Count-1 values. For a closed polyline this
            // includes the closing segment.
            int pointCount = polyline.Count;
            bool isClosed = polyline.IsClosed;
            
            // Validate input
            int expectedSegments = pointCount - 1;
            if (offsetValues.Count != expectedSegments)
                throw new ArgumentException("Number of offset values must match the number of segments.");
            
            // Offsets are always computed against world XY, regardless of the polyline's own
            // plane. The Z values of the segment endpoints are kept as they are.
            Plane plane = Plane.WorldXY;

            // Create offset lines for each segment
            List<Line> offsetLines = new List<Line>();
            for (int i = 0; i < expectedSegments; i++)
            {
                Line segment = new Line(polyline[i], polyline[i + 1]);
                offsetLines.Add(segment);
            }

            // Apply offset to each line
            List<Line> offsettedLines = new List<Line>();
            for (int i = 0; i < offsetLines.Count; i++)
            {
                Line line = offsetLines[i];
                Vector3d direction = line.Direction;
                direction.Unitize();
                
                // Get the normal to the plane and cross with direction for consistent offset
                Vector3d normal = Vector3d.CrossProduct(plane.Normal, direction);
                normal.Unitize();
                normal *= offsetValues[i];
                
                // Create new offset line
                Line offsetLine = new Line(line.From + normal, line.To + normal);
                offsettedLines.Add(offsetLine);
            }

            // Find intersection points to create the final polyline
            List<Point3d> resultPoints = new List<Point3d>();

            // Add first point
            if (!isClosed)
            {
                resultPoints.Add(offsettedLines[0].From);
            }
            else
            {
                // For closed polyline, first point is intersection of first and last offset lines
                Point3d firstIntersection;
                // For closed input the start vertex is rebuilt as the corner between the last and
                // first offset segments, so the seam gets the same treatment as the other corners.
                if (AFnLine.ComputeIntersectionPointInfinite(offsettedLines[0], offsettedLines[offsettedLines.Count - 1], out firstIntersection))
                {
                    resultPoints.Add(firstIntersection);
                }
                else
                {
                    resultPoints.Add(offsettedLines[0].From);
                }
            }

            // Add intersection points between consecutive offset lines
            for (int i = 0; i < offsettedLines.Count - 1; i++)
            {
                Line currentLine = offsettedLines[i];
                Line nextLine = offsettedLines[i + 1];
                
                Point3d intersection;
                if (AFnLine.ComputeIntersectionPointInfinite(currentLine, nextLine, out intersection))
                {
                    resultPoints.Add(intersection);
                }
                else
                {
                    // If lines are parallel, use endpoints
                    resultPoints.Add(currentLine.To);
                    // Parallel neighbours with different offsets leave a gap, so both ends are
                    // kept to bridge it with a step. The second point is skipped only when they
                    // coincide.
                    if (currentLine.To.DistanceTo(nextLine.From) > 1e-9)
                        resultPoints.Add(nextLine.From);
                }
            }
            
            // Add final point
            if (isClosed)
            {
                // Repeating the rebuilt first point closes the loop at the seam corner, not at the
                // original first vertex.
                resultPoints.Add(resultPoints[0]); // Close the polyline
            }
            else
            {
                resultPoints.Add(offsettedLines[offsettedLines.Count - 1].To);
            }
            
            return new Polyline(resultPoints);


        }

        /// <summary>
        /// Tests each pair of non-adjacent segments, with j starting at i+2, and collects their
        /// crossing points. A pair that produces more than one hit adds more than one point.
        /// </summary>
        public static List<Point3d> FindSelfIntersections(Polyline polyline)
        {
            List<Point3d> intersections = new List<Point3d>();
            int segmentCount = polyline.SegmentCount;
            for (int i = 0; i < segmentCount; i++)
            {
                Line line1 = new Line(polyline[i], polyline[i + 1]);
                for (int j = i + 2; j < segmentCount; j++)
                {
                    // On a closed polyline the first and last segments share the seam vertex, so
                    // they are treated as adjacent and skipped.
                    if (polyline.IsClosed && i == 0 && j == segmentCount - 1) continue; // skip adjacent segments at closure
                    Line line2 = new Line(polyline[j], polyline[j + 1]);
                    Point3d intersection;
                    if (AFnLine.ComputeIntersectionPoint(line1, line2, out intersection))
                    {
                        var doc = Rhino.RhinoDoc.ActiveDoc;
                        double tol = doc != null ? doc.ModelAbsoluteTolerance : 0.001;

                        // Don't treat the intersection at the shared vertex as a self-cross
                        if (polyline[i + 1].DistanceTo(intersection) > tol)
                            intersections.Add(intersection);
                    }
                }
            }
            return intersections;
        }

        /// <summary>
        /// Returns each point paired with its distance along the polyline, sorted ascending. Points
        /// farther than model tolerance from every segment are left out of the result.
        /// </summary>
        public static List<Tuple<double, Point3d>> SortPointsAlongPolyline(Polyline polyline, List<Point3d> points)
        {
            List<Tuple<double, Point3d>> sortedPoints = new List<Tuple<double, Point3d>>();
            foreach (var pt in points)
            {
                double distAlongPolyline = 0.0;
                for (int i = 0; i < polyline.SegmentCount; i++)
                {
                    Line segment = new Line(polyline[i], polyline[i + 1]);
                    double t = segment.ClosestParameter(pt);
                    var doc = Rhino.RhinoDoc.ActiveDoc;
                    double tol = doc != null ? doc.ModelAbsoluteTolerance : 0.001;
                    // The first segment within tolerance claims the point. A point on a shared
                    // vertex gets the same distance from either segment anyway.
                    if (segment.PointAt(t).DistanceTo(pt) < tol)
                    {
                        // Found the segment where the point lies
                        for (int j = 0; j < i; j++)
                        {
                            // The distance is the summed length of all earlier segments plus the
                            // fraction along this one. For (0,0),(10,0),(10,10), point (10,4) lies
                            // on segment 1 at t=0.4, so its distance is 10+4=14.
                            distAlongPolyline += polyline[j].DistanceTo(polyline[j + 1]);
                        }
                        distAlongPolyline += t * segment.Length;
                        sortedPoints.Add(new Tuple<double, Point3d>(distAlongPolyline, pt));
                        break;
                    }
                }
            }
            // Sort points by distance along the polyline
            sortedPoints.Sort((a, b) => a.Item1.CompareTo(b.Item1));
            return sortedPoints;
        }

        public static Polyline GetPolylineSectionInRange(Polyline polyline, double t0, double t1)
        {
            if (polyline == null || polyline.Count < 2)
                return null;

            // Parameters can be given in either order. The section is built low-to-high and
            // reversed at the end so it runs from t0 to t1 as passed.
            bool reverse = t0 > t1;
            if (reverse)
            {
                var temp = t0;
                t0 = t1;
                t1 = temp;
            }

            Polyline section = new Polyline();
            var nurbsCurve = polyline.ToNurbsCurve();
            Point3d p0 = nurbsCurve.PointAt(t0);
            section.Add(p0);
            for (int i = 0; i < polyline.Count; i++)
            {
                double ti;
                // The parameter of each original vertex is recovered by a closest-point search.
                // Only vertices strictly inside the range become corners between the two end
                // points.
                nurbsCurve.ClosestPoint(polyline[i], out ti);
                if (ti > t0 && ti < t1)
                    section.Add(nurbsCurve.PointAt(ti));
            }
            Point3d p1 = nurbsCurve.PointAt(t1);
            section.Add(p1);
            if (reverse)
                section.Reverse();
            return section;
        }




        /// <summary>
        /// Removes interior vertices where the path keeps the same direction.
        /// (0,0),(1,0),(2,0),(2,1) becomes (0,0),(2,0),(2,1). The end points are always kept, and
        /// inputs with fewer than three points are returned unchanged.
        /// </summary>
        public static Polyline SimplifyPolyline(Polyline polyline, double tolerance = 1e-12)
{
    if (polyline == null || polyline.Count < 3)
        return polyline;
    
    Polyline result = new Polyline();
    result.Add(polyline[0]); // Always add the first point
    
    // For each interior vertex
    for (int i = 1; i < polyline.Count - 1; i++)
    {
        Point3d p1 = polyline[i - 1];
        Point3d p2 = polyline[i];
        Point3d p3 = polyline[i + 1];
        
        // Check if the three points are collinear
        if (!AreCollinear(p1, p2, p3, tolerance))
        {
            // If not collinear, add the vertex to our result
            result.Add(p2);
        }
    }
    
    result.Add(polyline[polyline.Count - 1]); // Always add the last point
    
    // Handle closed polylines specially
    if (polyline.IsClosed && result.Count >= 4)
    {
        // Check if the first-to-last connection requires a vertex
        Point3d p1 = result[result.Count - 2]; // Second to last
        Point3d p2 = result[0];                // First
        Point3d p3 = result[1];                // Second
        
        // If the seam vertex sits on a straight run, it is dropped and the loop is re-closed at
        // the old second point. The closed shape keeps one fewer vertex.
        if (AreCollinear(p1, p2, p3, tolerance))
        {
            // If collinear, remove the first and last points
            // and add the second point at the end to close the loop
            result.RemoveAt(result.Count - 1);
            result.RemoveAt(0);
            result.Add(result[0]);
        }
    }
    
    return result;
}


        /// <summary>
        /// Checks for NaN/Infinite coordinates, removes consecutive duplicate points, and returns a valid Polyline or null.
        /// </summary>
        public static Polyline SanitizePolyline(Polyline polyline, double tolerance = 0.001)
        {
            // Remove points with NaN or Infinite coordinates
            List<Point3d> cleaned = new List<Point3d>();
            for (int i = 0; i < polyline.Count; i++)
            {
                Point3d pt = polyline[i];

                if (double.IsNaN(pt.X) || double.IsNaN(pt.Y) || double.IsNaN(pt.Z) ||
                    double.IsInfinity(pt.X) || double.IsInfinity(pt.Y) || double.IsInfinity(pt.Z))
                {
                    continue;
                }

                // Points within tolerance of the last kept point are dropped. This only compares
                // consecutive points, so a path that revisits a location later keeps that revisit.
                if (cleaned.Count > 0 && pt.DistanceTo(cleaned.Last()) < tolerance)
                {
                    continue;
                }

                cleaned.Add(pt);
            }

            // A single surviving point, or none, cannot form a polyline, so null is returned
            // instead of an empty polyline.
            if (cleaned.Count < 2) return null; // Not enough points for a polyline

            // If the polyline is not closed and first/last are not the same, do nothing extra.
            // If it is closed but not explicitly, ensure last == first.
            if ((polyline.IsClosed || cleaned.First().DistanceTo(cleaned.Last()) < tolerance) && cleaned.First() != cleaned.Last())
            {
                cleaned.Add(cleaned.First());
            }

            return new Polyline(cleaned);
        }

        /// <summary>
        /// Checks that the turn at p2 is a continuation in the same direction, not only that the
        /// points lie on one line. A full reversal gives a dot product of -1 and does not count.
        /// With unit vectors, 1 - cos θ ≈ θ²/2, so the default 1e-12 allows a turn of about 1.4e-6
        /// radians.
        /// </summary>
        public static bool AreCollinear(Point3d p1, Point3d p2, Point3d p3, double tolerance = 1e-12)
        {
            Vector3d v1 = p2 - p1;
            Vector3d v2 = p3 - p2;
            
            // If vectors are not unit, normalize first
            v1.Unitize();
            v2.Unitize();
            
            // Check if dot product is close to 1.0 (points are in same direction)
            return Math.Abs(v1 * v2 - 1.0) < tolerance;
        }

        

        public static double DistanceTo(Polyline poly, Point3d pt)
        {
            // A null or empty polyline returns 0, the same value as a point lying on the curve.
            if (poly == null || poly.Count == 0)
                return 0.0;

            Curve nurbsCurve = poly.ToNurbsCurve();
            double t;
            nurbsCurve.ClosestPoint(pt, out t);
            // Distance is measured to the closest point on the curve, not to the nearest vertex.
            return Math.Abs(nurbsCurve.PointAt(t).DistanceTo(pt));
        }

        public static Point3d PointAt(Polyline poly, double param)
        {
            if (poly == null || !poly.IsValid)
                return Point3d.Unset;

            Polyline a = poly.Duplicate();
            NurbsCurve nurbsCurve = a.ToNurbsCurve();
            // Resetting the domain to 0..1 lets callers pass a normalized parameter, where 0 is
            // the start and 1 is the end. Working on a duplicate keeps the caller's polyline
            // untouched.
            nurbsCurve.Domain = new Interval(0, 1);
            return nurbsCurve.PointAt(param);
        }



        public static bool PolylineIsInsidePolyline(Polyline inner, Polyline outer, Plane plane, double tolerance)
        {
            if (!inner.IsClosed || !outer.IsClosed)
                return false;

            // The temporary PolylineCurve wrappers are disposed when the block ends.
            using (var innerCurve = new PolylineCurve(inner))
            using (var outerCurve = new PolylineCurve(outer))
            {
                // Non-planar curves return false before the containment test, which needs planar
                // closed curves in the given plane.
                if (!innerCurve.IsPlanar(tolerance) || !outerCurve.IsPlanar(tolerance))
                    return false;

                RegionContainment relationship = Curve.PlanarClosedCurveRelationship(innerCurve, outerCurve, plane, tolerance);
                // Only full containment of inner in outer returns true. Crossing, disjoint or
                // reversed containment all give false.
                return relationship == RegionContainment.AInsideB;
            }
        }

        public static Line GetLongestSegment(Polyline poly)
        {
            if (poly == null || poly.Count < 2)
                return Line.Unset;

            Line longest = Line.Unset;
            // Starting at MinValue means the first segment always becomes the initial candidate.
            // Equal lengths keep the earliest segment because the comparison is strict.
            double maxLength = double.MinValue;

            for (int i = 0; i < poly.SegmentCount; i++)
            {
                Line segment = poly.SegmentAt(i);
                double len = segment.Length;
                if (len > maxLength)
                {
                    maxLength = len;
                    longest = segment;
                }
            }
            return longest;
        }

        

    }
}
