/*
 * Line-geometry helpers for RhinoCommon: tolerance-based equality comparers for points and lines,
 * plus an AFnLine class that intersects, projects onto, tests, divides and extends lines. The
 * static methods take the lines they work on as arguments, while Divide, DivideByLength, Extend
 * and PointAt act on the Line held in the instance. LineComparer builds its hash from
 * Point3dComparer, so removing duplicate segments goes through both comparers. The two Compute
 * methods read the model tolerance from the active Rhino document.
 */
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System;

namespace TelmeLor
{
    /// <summary>
    /// Treats two points as equal when each coordinate differs by no more than the tolerance given
    /// at construction.
    /// </summary>
    public class Point3dComparer : IEqualityComparer<Point3d>
    {
        private readonly double _tolerance;
        
        public Point3dComparer(double tolerance)
        {
            _tolerance = tolerance;
        }

        public bool Equals(Point3d a, Point3d b) => a.EpsilonEquals(b, _tolerance);

        /// <summary>
        /// Scales each coordinate by 1/tolerance and rounds it, so points inside the same rounded
        /// cell hash alike; for example, with tolerance 0.01, X values 1.001 and 1.004 both become
        /// 100.
        /// </summary>
        public int GetHashCode(Point3d obj)
        {
            unchecked
            {
                int hash = 17;
                hash = hash * 23 + Math.Round(obj.X / _tolerance).GetHashCode();
                hash = hash * 23 + Math.Round(obj.Y / _tolerance).GetHashCode();
                hash = hash * 23 + Math.Round(obj.Z / _tolerance).GetHashCode();
                return hash;
            }
        }
    }

    public class LineComparer : IEqualityComparer<Line>
    {
        private readonly double _tolerance;

        public LineComparer(double tolerance)
        {
            _tolerance = tolerance;
        }

        /// <summary>
        /// Direction is ignored: a segment and its reverse compare equal.
        /// </summary>
        public bool Equals(Line a, Line b)
        {
            bool directionMatch = a.From.EpsilonEquals(b.From, _tolerance) && 
                                 a.To.EpsilonEquals(b.To, _tolerance);
            bool reverseMatch = a.From.EpsilonEquals(b.To, _tolerance) && 
                               a.To.EpsilonEquals(b.From, _tolerance);
            return directionMatch || reverseMatch;
        }

        public int GetHashCode(Line obj)
        {
            // Sorts the two endpoints by X, then Y, then Z, so that a line and its reverse feed
            // their endpoints to the hash in the same order.
            var points = new[] { obj.From, obj.To }
                .OrderBy(p => p.X)
                .ThenBy(p => p.Y)
                .ThenBy(p => p.Z)
                .ToArray();

            unchecked
            {
                int hash = 17;
                hash = hash * 23 + new Point3dComparer(_tolerance).GetHashCode(points[0]);
                hash = hash * 23 + new Point3dComparer(_tolerance).GetHashCode(points[1]);
                return hash;
            }
        }
    }

    public class AFnLine
    {
        /// <summary>
        /// The segment the instance methods work on; the parameterless constructor leaves it as the
        /// default struct, with both endpoints at the origin.
        /// </summary>
        private Line line;
        public AFnLine() { }
        public AFnLine(Line line_)
        {
            line = line_;
        }

        /// <summary>
        /// Takes v0×v1 as the common normal and projects ((p1−p0)×v1) onto it to get the parameter
        /// dp along l0. For l0 (0,0,0)→(2,0,0) and l1 (1,−1,0)→(1,1,0), this gives 8/16 = 0.5 and
        /// the point (1,0,0). Segment ends are not checked, and for skew lines the result is the
        /// point on l0 nearest l1.
        /// </summary>
        public static bool Intersection(Line l0, Line l1, out Point3d? interPoint)
        {
            Point3d p0 = l0.From;
            Vector3d v0 = l0.To - l0.From;
            Point3d p1 = l1.From;
            Vector3d v1 = l1.To - l1.From;

            var nln = Vector3d.CrossProduct(v0, v1);

            // if parallel
            if (v0.IsParallelTo(v1) != 0)
            {
                interPoint = null;
                return false;
            }

            var pdif = Vector3d.CrossProduct(p1 - p0, v1);
            var dp = Vector3d.Multiply(pdif, nln) / nln.SquareLength;
            var pt = p0 + v0 * dp;
            interPoint = pt;
            return true;
        }
        /// <summary>
        /// 현재 좌표의 Line위에 가장 가까운 위치의 좌표값을 반환함 
        /// </summary>
        public static Point3d ClosestPoint(Line l, Point3d p, bool capEnd = false)
        {
            // t is measured in model units because d is unitized, so capEnd compares it directly
            // with the segment length.
            Vector3d d = l.To - l.From;
            double length = d.Length;
            if (length == 0) return l.From;

            d.Unitize();
            Vector3d v = p - l.From;
            double t = Vector3d.Multiply(v, d);
            Point3d cpt = l.From + t * d;

            if (capEnd)
            {
                if (t < 0) cpt = l.From;
                else if (t > length) cpt = l.To;
            }

            return cpt;


        }
        /// <summary>
        /// Uses the triangle inequality: the two distances to the ends add up to the length only
        /// for points on the segment. The tolerance bounds that sum's excess, not the perpendicular
        /// distance. For a 10-long line, a point 1 off the midpoint gives an excess of about 0.198,
        /// so the method returns false.
        /// </summary>
        public static bool IsPointInLine(Line l, Point3d p, double tolerance = 0.01)
        {
            var lengthOld = l.Length;
            var length0 = (p - l.From).Length;
            var length1 = (p - l.To).Length;
            var ld = Math.Abs(lengthOld - (length0 + length1));
            if (ld < tolerance)
            {
                return true;
            }
            else
            {
                return false;
            }

        }

        public static List<Line> RecursiveDivideLine(Line line, double length)
        {
            List<Line> lines = new List<Line>();

            double lineLength = Math.Abs(line.Length);

            if (lineLength <= length)
            {
                lines.Add(line);
                return lines;
            }

            Vector3d dir = line.To - line.From;
            Point3d currentFrom = line.From;

            // Floor keeps every piece at least as long as length: a 10-long line with length 3
            // gives 3 pieces of about 3.33.
            int segmentCount = (int)Math.Floor((double)(Math.Abs(line.Length) / length));

            for (int i = 1; i <= segmentCount; i++)
            {
                double t = i / (double)segmentCount;
                Vector3d offset = dir * t;
                // Each end is computed from line.From rather than from the previous end, so
                // rounding does not build up, and t = 1 lands on line.To.
                Point3d currentTo = line.From + offset;

                lines.Add(new Line(currentFrom, currentTo));
                currentFrom = currentTo;
            }

            return lines;

        }

        public static List<Line> DivideLineByMaxLength(Line line, double maxLength)
        {
            var subLines = new List<Line>();

            // A non-positive maxLength returns the line whole, which keeps the division below from
            // being by zero or negative.
            if (maxLength <= 0 || Math.Abs(line.Length) <= maxLength)
            {
                subLines.Add(line);
                return subLines;
            }

            Vector3d dir = line.To - line.From;
            Point3d currentFrom = line.From;

            // Ceiling keeps every piece at most maxLength: 10 with maxLength 3 gives 4 pieces of
            // 2.5.
            int segmentCount = (int)Math.Ceiling(Math.Abs(line.Length) / maxLength);

            for (int i = 1; i <= segmentCount; i++)
            {
                double t = i / (double)segmentCount;
                Vector3d offset = dir * t;
                Point3d currentTo = line.From + offset;

                subLines.Add(new Line(currentFrom, currentTo));
                currentFrom = currentTo;
            }

            return subLines;
        }

        public List<Point3d> Divide(double length, bool includeEnds)
        {
            /* Returns a list of uniformly-spaced divisions of a line
             * @param length - maximum interval length for division
            */
            List<Point3d> pts = new List<Point3d>();

            //simply add two points
            if (line.Length <= length)
            {
                if (includeEnds)
                {
                    pts.Add(line.From);
                    pts.Add(line.To);
                }
                return pts;
            }

            Vector3d dif = line.To - line.From;
            Point3d curPt = line.From;

            // Gives division − 1 evenly spaced interior points; a 10-long line with length 3 has
            // division 4 and points at 2.5, 5 and 7.5, with the ends added only when includeEnds
            // is set. A line no longer than length yields either both ends or an empty list.
            int division = (int)Math.Ceiling(line.Length / length);

            if (includeEnds) pts.Add(line.From);

            for (int i = 1; i <= division - 1; i++)
            {
                double t = (double)i / (double)division;
                Vector3d movVec = dif * t;
                Point3d movedPt = line.From + movVec;
                curPt = movedPt;
                pts.Add(curPt);
            }

            if (includeEnds) pts.Add(line.To);

            return pts;
        }

        public List<Point3d> DivideByLength(double length, bool includeEnds)
        {
            /* Returns a list of divisions of a line spaced by the given length
             * @param length - interval length for division
            */
            List<Point3d> pts = new List<Point3d>();

            //simply add two points
            if (line.Length <= length)
            {
                if (includeEnds)
                {
                    pts.Add(line.From);
                    pts.Add(line.To);
                }
                return pts;
            }

            // The step vector has the requested length, so the points keep exact spacing and the
            // leftover gap goes at the end.
            Vector3d dir = line.To - line.From;
            dir.Unitize();
            dir *= length;

            Point3d cur = line.From;
            if (includeEnds) pts.Add(line.From);

            bool b = true;
            while (b)
            {
                cur = cur + dir;
                // Stops at the first step that reaches or passes the line length. For a 10-long
                // line with step 3 the points are 3, 6 and 9, leaving a final gap of 1 to line.To.
                // A step landing exactly on the end is not added, so line.To is not listed twice.
                if (Math.Abs((cur - line.From).Length) < line.Length)
                {
                    pts.Add(cur);
                }
                else
                {
                    b = false;
                }
            }

            if (includeEnds) pts.Add(line.To);

            return pts;
        }

        public Line Extend(double extStart, double extEnd)
        {
            // Extends a line on both ends
            // @params extStart, extEnd - Distance to extend line from both ends

            Vector3d dir = line.To - line.From;
            dir.Unitize();

            // The offsets are in model units along the unit direction; negative values pull that
            // end inward instead of extending it.
            Vector3d offF = dir * (-extStart);
            Vector3d offT = dir * extEnd;

            Line extLine = new Line(line.From + offF, line.To + offT);

            return extLine;
        }

        public Point3d PointAt(double param)
        {
            // Returns the point on the line at the parameter.
            // The parameter should be between 0-1 (0 being the start, 1 being the end).
            // For values outside this range, method will extrapolate the point 
            return AMath.Lerp(line.From, line.To, param);
        }

        public static bool ComputeIntersectionPoint(Line line1, Line line2, out Point3d intersectionPt)
        {
            intersectionPt = Point3d.Unset;
            double a, b;
            // The last argument limits LineLine to the finite segments, and the tolerance is read
            // from the active document, so a document must be open.
            bool rc = Rhino.Geometry.Intersect.Intersection.LineLine(line1, line2, out a, out b, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, true);
            // Both parameters must lie in [0,1], so the point lies on both segments; it is then
            // taken on line1.
            if (rc && a >= 0.0 && a <= 1.0 && b >= 0.0 && b <= 1.0)
            {
                intersectionPt = line1.PointAt(a);
                return true;
            }
            return false;
        }


        public static bool ComputeIntersectionPointInfinite(Line line1, Line line2, out Point3d intersectionPt)
        {
            intersectionPt = Point3d.Unset;
            double a, b;
            // Here the lines are treated as infinite, and the point on line1 at parameter a may
            // lie beyond either segment's ends.
            bool rc = Rhino.Geometry.Intersect.Intersection.LineLine(line1, line2, out a, out b, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, false);
            if (rc)
            {
                intersectionPt = line1.PointAt(a);
                return true;
            }
            return false;
        }
        public static List<Line> RemoveDuplicateSegments(List<Line> segments, double tolerance)
        {
            // The set uses LineComparer, so a reversed copy or a copy within tolerance counts as a
            // duplicate, and the first segment added from each matching group is the one kept.
            HashSet<Line> uniqueSegments = new HashSet<Line>(new LineComparer(tolerance));

            foreach (var seg in segments)
            {
                uniqueSegments.Add(seg);
            }

            return uniqueSegments.ToList();
        }


    }
}
