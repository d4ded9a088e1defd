using System;
using System.Collections.Generic;

using Rhino.Geometry;

namespace TelmeLor.Architecture
{
    public class AStructuralGrid
    {
        // --- Public State ---
        public List<Curve> XLines { get; private set; }
        public List<Curve> YLines { get; private set; }
        public double SpacingX { get; private set; }
        public double SpacingY { get; private set; }
        public BoundingBox Extents { get; private set; }

        // --- Constructor ---

        // The "Smart" Constructor: Auto-generates lines from a box
        public AStructuralGrid(BoundingBox extents, double spacingX, double spacingY)
        {
            if (spacingX <= 0 || spacingY <= 0) throw new ArgumentException("Grid spacings must be positive.");

            this.Extents = extents;
            this.SpacingX = spacingX;
            this.SpacingY = spacingY;

            // Generate using the static method (DRY principle)
            this.XLines = GenerateLines(extents, spacingY, alongX: true);
            this.YLines = GenerateLines(extents, spacingX, alongX: false);
        }

        // The "Passthrough" Constructor: Manually uses existing lines
        public AStructuralGrid(List<Curve> xLines, List<Curve> yLines, double spacingX, double spacingY)
        {
            this.XLines = xLines ?? new List<Curve>();
            this.YLines = yLines ?? new List<Curve>();
            this.SpacingX = spacingX;
            this.SpacingY = spacingY;

            // Calculate extents from the input lines for safety
            BoundingBox tempBB = BoundingBox.Empty;
            foreach (var c in XLines) tempBB.Union(c.GetBoundingBox(true));
            foreach (var c in YLines) tempBB.Union(c.GetBoundingBox(true));
            this.Extents = tempBB;
        }

        // --- Static Generators ---

        /// <summary>
        /// High-Performance Array Generation. No Geometry intersection, pure math.
        /// </summary>
        public static List<Curve> GenerateLines(BoundingBox bb, double spacing, bool alongX)
        {
            var crvs = new List<Curve>();
            if (!bb.IsValid || spacing <= 0) return crvs;

            double z = bb.Min.Z; // Grid lives on the base plane

            if (alongX)
            {
                // Iterate Y, draw lines along X
                double xMin = bb.Min.X;
                double xMax = bb.Max.X;

                for (double y = bb.Min.Y; y <= bb.Max.Y + 1e-9; y += spacing)
                {
                    var ln = new LineCurve(new Point3d(xMin, y, z), new Point3d(xMax, y, z));
                    crvs.Add(ln);
                }
            }
            else
            {
                // Iterate X, draw lines along Y
                double yMin = bb.Min.Y;
                double yMax = bb.Max.Y;

                for (double x = bb.Min.X; x <= bb.Max.X + 1e-9; x += spacing)
                {
                    var ln = new LineCurve(new Point3d(x, yMin, z), new Point3d(x, yMax, z));
                    crvs.Add(ln);
                }
            }
            return crvs;
        }

        // --- Logic ---

        /// <summary>
        /// Finds intersection points at a specific Z height.
        /// </summary>
        public List<Point3d> GetIntersectionsAtZ(double z)
        {
            var pts = new List<Point3d>();

            // 1. Project lines to Z-plane (Intersection requires same Z)
            var projX = ProjectToZ(XLines, z);
            var projY = ProjectToZ(YLines, z);

            // 2. Intersect
            foreach (var x in projX)
            {
                foreach (var y in projY)
                {
                    // Allow small tolerance
                    Rhino.Geometry.Intersect.CurveIntersections events =
                        Rhino.Geometry.Intersect.Intersection.CurveCurve(x, y, 0.0001, 0.0001);

                    if (events == null) continue;
                    foreach (var e in events)
                    {
                        if (e.IsPoint)
                            pts.Add(e.PointA);
                    }
                }
            }
            return pts;
        }

        /// <summary>
        /// Returns the environment-space X and Y basis from the grid (first usable line direction per axis),
        /// with Z locked to 0 so axes match a level grid regardless of sloping geometry.
        /// </summary>
        public bool TryGetOrientation(out Vector3d gridX, out Vector3d gridY)
        {
            gridX = Vector3d.XAxis;
            gridY = Vector3d.YAxis;

            Vector3d? tx = FirstFlatTangent(XLines);
            if (tx.HasValue)
            {
                gridX = tx.Value;
                gridY = Vector3d.CrossProduct(Vector3d.ZAxis, gridX);
                gridY.Unitize();
                return true;
            }

            Vector3d? ty = FirstFlatTangent(YLines);
            if (ty.HasValue)
            {
                gridY = ty.Value;
                gridX = Vector3d.CrossProduct(gridY, Vector3d.ZAxis);
                gridX.Unitize();
                return true;
            }

            return false;
        }

        static Vector3d? FirstFlatTangent(List<Curve> curves)
        {
            if (curves == null) return null;
            for (int i = 0; i < curves.Count; i++)
            {
                Curve c = curves[i];
                if (c == null || !c.IsValid) continue;
                Vector3d t = c.TangentAt(c.Domain.Mid);
                t.Z = 0;
                if (t.Unitize()) return t;
            }
            return null;
        }

        private static List<Curve> ProjectToZ(List<Curve> curves, double z)
        {
            var projected = new List<Curve>();

            // Create a plane at the target Z
            Plane targetPlane = new Plane(new Point3d(0, 0, z), Vector3d.ZAxis);
            Transform xform = Transform.PlanarProjection(targetPlane);

            foreach (var c in curves)
            {
                if (c == null) continue;
                var dup = c.DuplicateCurve();
                // Make sure we are operating on a fresh duplicate!
                dup.Transform(xform);
                projected.Add(dup);
            }
            return projected;
        }
    }
}
