/*
 * Stores a column's base plane, vertical extent and section size, and builds a vertical mesh from
 * them: a cylinder for circular columns, and an extruded rectangle oriented by the plane's axes
 * otherwise.
 */
using System;
using Rhino.Geometry;

namespace TelmeLor.Architecture
{
    /// <summary>Vertical column geometry.</summary>
    public class AColumn
    {
        /// <summary>Base plane; origin is column center at <see cref="BottomZ"/>. XAxis/YAxis define column orientation.</summary>
        public Plane Plane { get; private set; }

        /// <summary>
        /// These are absolute Z values. GetMesh uses BottomZ in place of the Z of the plane origin.
        /// </summary>
        public double BottomZ { get; private set; }
        public double TopZ { get; private set; }

        /// <summary>Width along plane X for rectangular sections; diameter for circular.</summary>
        public double DimX { get; private set; }

        /// <summary>Depth along plane Y for rectangular sections; ignored for circular.</summary>
        public double DimY { get; private set; }

        public EColumnType Type { get; private set; }

        public AColumn(Plane plane, double bottomZ, double topZ, double dimX, double dimY, EColumnType type)
        {
            Plane = plane;
            BottomZ = bottomZ;
            TopZ = topZ;
            DimX = dimX;
            DimY = dimY;
            Type = type;
        }

        public double Height => TopZ - BottomZ;

        /// <summary>
        /// Builds a column mesh on <see cref="Plane"/>.
        /// </summary>
        public Mesh GetMesh()
        {
            // A zero or negative height, or a section size that is not positive, returns null
            // instead of a mesh.
            double height = Height;
            if (height <= 0.0) return null;

            if (Type == EColumnType.circular)
            {
                double diameter = DimX;
                if (diameter <= 0.0) return null;

                // The circle lies on a world-Z plane, so a circular column ignores the plane's X
                // and Y axes. Its mesh has one vertical segment and 24 around.
                Plane centerPlane = new Plane(
                    new Point3d(Plane.Origin.X, Plane.Origin.Y, BottomZ),
                    Vector3d.ZAxis);
                Circle circle = new Circle(centerPlane, diameter * 0.5);
                Cylinder cylinder = new Cylinder(circle, height);
                return Mesh.CreateFromCylinder(cylinder, 1, 24);
            }

            if (DimX <= 0.0 || DimY <= 0.0) return null;

            double halfX = DimX * 0.5;
            double halfY = DimY * 0.5;

            // Unitizing the axes makes DimX and DimY true lengths, whatever length the plane's
            // axes have.
            Vector3d x = Plane.XAxis;
            Vector3d y = Plane.YAxis;
            x.Unitize();
            y.Unitize();

            Point3d center = new Point3d(Plane.Origin.X, Plane.Origin.Y, BottomZ);
            Point3d p0 = center - x * halfX - y * halfY;
            Point3d p1 = center + x * halfX - y * halfY;
            Point3d p2 = center + x * halfX + y * halfY;
            Point3d p3 = center - x * halfX + y * halfY;

            // The footprint is closed by repeating p0 and is extruded straight up by height, not
            // along the plane's normal.
            Polyline footprint = new Polyline(new[] { p0, p1, p2, p3, p0 });
            return AFnMesh.PolyExtrude(footprint, Vector3d.ZAxis * height);
        }
    }
}
