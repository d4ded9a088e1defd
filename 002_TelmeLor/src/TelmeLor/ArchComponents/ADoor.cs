using System;
using System.Collections.Generic;

using Rhino.Geometry;

namespace TelmeLor.ArchComponents
{
    [System.Serializable]
    public class ADoor
    {
        public Plane transform;
        public double width;
        public double wallWidth;
        public double height;
        public double thickness;
        public double frameWidth;

        // canonicalizes a 2d direction vector by fixing its driection
        // prevents vector from pointing away from prefered axis
        public static Vector3d CanonicalDirection(Vector3d direction)
        {
            Vector3d d = direction;
            d.Z = 0;
            if (!d.Unitize()) return Vector3d.XAxis;

            // if X distance is greater than Y distance
            // flip if going in negative X direction
            // else flip if going in negative Y direction
            if (Math.Abs(d.X) >= Math.Abs(d.Y) ? d.X < 0.0 : d.Y < 0.0) d = -d;
            return d;
        }

        // arbitrary rawDirection and circulationTangent vectors are passed in
        // the direction vectors get canonicalized to flip if they need to
        // the xAxis and yAxis get computed from those dirtaction vectors
        // and their signs to be in a local 3d corodinate system
        // the function adds support for non-orthogonal direction vectors
        public static void CanonicalFrame(Vector3d rawDirection, Vector3d circulationTangent,
                                          Vector3d interiorPerp, out Vector3d xAxis, out Vector3d yAxis)
        {
            Vector3d tangent = circulationTangent;
            tangent.Z = 0;
            Vector3d perp = interiorPerp;
            perp.Z = 0;
            if (!tangent.Unitize() || !perp.Unitize())
            {
                tangent = Vector3d.XAxis;
                perp = Vector3d.YAxis;
            }

            Vector3d d = rawDirection;
            d.Z = 0;
            if (!d.Unitize()) d = tangent;

            double dx = d * tangent;
            double dy = d * perp;
            bool flip = Math.Abs(dx) >= Math.Abs(dy) ? dx < 0.0 : dy < 0.0;
            if (flip) { d = -d; dx = -dx; dy = -dy; }

            xAxis = d;
            yAxis = tangent * -dy + perp * dx;
            if (!yAxis.Unitize()) yAxis = -Vector3d.CrossProduct(d, Vector3d.ZAxis);
        }

        public ADoor()
        {

        }

        public ADoor(Plane transform, double width, double wall_width, double thickness, double frameWidth)
        {
            this.transform = transform;
            this.width = width;
            wallWidth = wall_width;
            height = height;
            this.thickness = thickness;
            this.frameWidth = frameWidth;
        }

        public void GetGeometry(out List<Polyline> linework, out Arc arc, bool flip)
        {
            GetGeometry(out linework, out arc, flip, false);
        }

        public void GetGeometry(out List<Polyline> linework, out Arc arc, bool flip, bool reverse)
        {
            linework = new List<Polyline>();
            arc = new Arc();

            Vector3d xAxis = transform.XAxis;
            Vector3d yAxis = transform.YAxis;
            double halfWall = wallWidth * 0.5;

            // left frame
            Plane p = new Plane(transform.Origin + xAxis * width * -0.5, xAxis, yAxis);
            Interval ix = new Interval(0, frameWidth);
            Interval iy = new Interval(-halfWall, halfWall);
            Rectangle3d rect = new Rectangle3d(p, ix, iy);

            Polyline l1 = rect.ToPolyline();
            linework.Add(l1);

            // right frame
            Plane p2 = new Plane(transform.Origin + xAxis * width * 0.5, xAxis, yAxis);
            Interval ix2 = new Interval(-frameWidth, 0);
            Interval iy2 = new Interval(-halfWall, halfWall);
            Rectangle3d rect2 = new Rectangle3d(p2, ix2, iy2);

            Polyline l2 = rect2.ToPolyline();
            linework.Add(l2);

            // hinge point on left or right frame
            Vector3d normal = flip ? -yAxis : yAxis;
            Plane hinge;
            if (!reverse) hinge = new Plane(l1[2], xAxis, normal);
            else hinge = new Plane(l2[3], -xAxis, normal);

            // hinge door
            Interval ix3 = new Interval(0, frameWidth);
            Interval iy3 = new Interval(0, width - frameWidth * 2);
            Rectangle3d rect3 = new Rectangle3d(hinge, ix3, iy3);

            Polyline l3 = rect3.ToPolyline();
            linework.Add(l3);

            // rotated door
            Plane p4 = new Plane(hinge.Origin, hinge.XAxis, hinge.YAxis);
            Interval ix4 = new Interval(0, width - frameWidth * 2);
            Interval iy4 = new Interval(-frameWidth, 0);
            Rectangle3d rect4 = new Rectangle3d(p4, ix4, iy4);

            Polyline l4 = rect4.ToPolyline();
            linework.Add(l4);

            // door swing radius arc
            arc = new Arc(hinge, hinge.Origin, width - frameWidth * 2, Math.PI * 0.5);
        }
    }
}
