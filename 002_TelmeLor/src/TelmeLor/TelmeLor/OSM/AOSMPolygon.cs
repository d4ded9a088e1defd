using System;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Rhino.Geometry;

namespace TelmeLor.OSM
{
    /// <summary>
    /// Represents an Polygon from OSM (not used for buildings)
    /// </summary>
    public class AOSMPolygon
    {
        /// <summary>
        /// The closed Polyline from OSM
        /// </summary>
        public Polyline polyline;

        /// <summary>
        /// 3d Mesh generated from the polyline
        /// </summary>
        public Mesh mesh;

        protected Mesh topography;

        /// <summary>
        /// Construct a default polygon
        /// </summary>
        public AOSMPolygon() { }

        /// <summary>
        /// Construct a Polygon using a list of nodes from OSM
        /// </summary>
        public AOSMPolygon(List<Point3d> nodes)
        {
            polyline = new Polyline(nodes);
        }

        /// <summary>
        /// Set a filter topography
        /// </summary>
        public void SetTopography(Mesh topography)
        {
            this.topography = topography;
        }

        /// <summary>
        /// Simple 2d mesh generation from the polyline
        /// This implicitly does project it on the topography
        /// </summary>
        public virtual Mesh ComputeMesh()
        {
            // create a mesh on the extreme hugh of the topograhy
            if (polyline != null && topography != null)
            {
                var bbox = topography.GetBoundingBox(false);

                var minZ = bbox.Min.Z -0.2;
                var maxZ = bbox.Max.Z +0.2;
                var lowerPoly = polyline.Duplicate();
                var higherPoly = polyline.Duplicate();
                var lowerTransform = Transform.PlanarProjection(new Plane(new Point3d(0, 0, minZ), Vector3d.ZAxis));
                var higherTransform = Transform.PlanarProjection(new Plane(new Point3d(0, 0, maxZ), Vector3d.ZAxis));

                lowerPoly.Transform(lowerTransform);
                higherPoly.Transform(higherTransform);

                var loft = AFnMesh.CreateLoft(new Polyline[] { lowerPoly, higherPoly });
                if (loft == null) return null;

                Mesh topographyDup = topography.DuplicateMesh();
                Mesh[] pieces = topographyDup.Split(loft);
                if (pieces == null || pieces.Length == 0) return null;

                double tolerance = OSMManager.SafeModelTolerance;

                var sitePoly = polyline.Duplicate();
                for (int i = 0; i < sitePoly.Count; i++) sitePoly[i] = new Point3d(sitePoly[i].X, sitePoly[i].Y, 0);
                NurbsCurve siteNurbs = sitePoly.ToNurbsCurve();

                mesh = new Mesh();
                foreach (Mesh piece in pieces)
                {
                    if (piece == null || !piece.IsValid) continue;

                    var center = piece.GetBoundingBox(true).Center;
                    Point3d flat = new Point3d(center.X, center.Y, 0);
                    if (siteNurbs.Contains(flat, Plane.WorldXY, tolerance) != PointContainment.Inside)
                        continue;

                    piece.RebuildNormals();
                    piece.Compact();
                    mesh.Append(piece);
                }
            }
            else if (polyline != null && polyline.IsClosed)
                mesh = Mesh.CreateFromClosedPolyline(polyline);

            return mesh;
        }

        /// <summary>
        /// Compute closed polylines from a list of open polylines if possible with a given tolerance
        /// </summary>
        public static List<AOSMPolygon> JoinPolygons(List<AOSMPolygon> openPolygons, double tolerance)
        {
            var closedPolylines = new List<AOSMPolygon>();

            return closedPolylines;
        }
    }
}
