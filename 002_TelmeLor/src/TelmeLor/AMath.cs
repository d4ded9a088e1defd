/*
 * Static numeric helpers for clamping, remapping ranges, linear interpolation of numbers, points
 * and colors, and measuring the angle between two vectors around a normal vector.
 */
using Rhino.Geometry;
using Rhino.UI;
using System;
using System.Drawing;

namespace TelmeLor
{
    public class AMath
    {
        public static double Clamp(double val, double min, double max)
        {
            if (val < min) return min;
            else if (val > max) return max;
            else return val;
        }
        public static double RemapValue(double value, double sourceMin, double sourceMax, double targetMin, double targetMax)
        {
            if (value <= sourceMin)
                return targetMin;
            else if (value >= sourceMax)
                return targetMax;

            // For value 5 mapped from 0..10 to 100..200, this gives 0.5 and then 150. Values at or
            // past either source end return the target end directly.
            double normalizedValue = (value - sourceMin) / (sourceMax - sourceMin);
            double remappedValue = normalizedValue * (targetMax - targetMin) + targetMin;

            return remappedValue;
        }
        public static double Lerp(double firstFloat, double secondFloat, double by)
        {
            return firstFloat * (1 - by) + secondFloat * by;
        }
        public static Point3d Lerp(Point3d a, Point3d b, double t)
        {
            return a + (b - a) * t;
        }
        public static Color Lerp(Color a, Color b, double t)
        {
            
            Vector3d A = new Vector3d(a.R, a.G, a.B);
            Vector3d B = new Vector3d(b.R, b.G, b.B);
            // The int casts truncate, and alpha comes out opaque. A t outside 0..1 can push a
            // channel outside 0..255, which Color.FromArgb rejects with an exception.
            Vector3d lerped = A + (B - A) * t;
            Color ACILerp = Color.FromArgb((int)lerped.X, (int)lerped.Y, (int)lerped.Z);
            return ACILerp;
        }

        public static double clockwiseAngle(Vector3d V01, Vector3d V02, Vector3d normal)
        {
            double angle = SignedAngle(V01, V02, normal);

            // A negative signed angle of -π/2 becomes 3π/2, and the return gives π/2. Vectors that
            // point the same way give 2π, not 0.
            if (angle < 0)
            {
                angle = Math.PI + (Math.PI + angle);
            }

            return (2.0 * Math.PI) - angle;
        }

        public static double SignedAngle(Vector3d v0, Vector3d v1, Vector3d up)
        {
            var v2 = Vector3d.CrossProduct(v0, v1);
            // The sign of the cross product's projection on up sets the sign of the result, which
            // ranges from -π to π.
            return Math.Atan2(v2.Length * Math.Sign(Vector3d.Multiply(v2, up)), Vector3d.Multiply(v0, v1));
        }
    }
}
