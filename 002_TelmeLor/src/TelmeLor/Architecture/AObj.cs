/*
 * Base for architectural objects defined by a closed boundary polyline and an extrusion height,
 * built on RhinoCommon geometry. Area and centroid come from AreaMassProperties on the boundary,
 * falling back to 0 or Point3d.Unset when the boundary is missing or invalid. The display methods
 * build a flat or extruded mesh from the boundary and give every vertex the same color.
 */
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace TelmeLor.Architecture
{
    public abstract class AObj
    {
        public Guid guid { get; set; }
        public string name { get; set; }
        public Polyline boundary;
        public double height;

        public virtual double GetArea()
        {
            if (boundary == null || !boundary.IsValid) return 0;
            AreaMassProperties amp = AreaMassProperties.Compute(boundary.ToNurbsCurve(), 0.001);
            if (amp == null) return 0;
            else return amp.Area;

        }

        public virtual Point3d GetCenter()
        {
            if (boundary == null || !boundary.IsValid) return Point3d.Unset;
            AreaMassProperties amp = AreaMassProperties.Compute(boundary.ToNurbsCurve(), 0.001);
            if (amp == null) return Point3d.Unset;
            else return amp.Centroid;

        }

        private Mesh CreateFloorMesh()
        {
            return Mesh.CreateFromClosedPolyline(boundary);
        }

        private Mesh CreateBoxMesh()
        {
            // Extrudes along world Z by height, whatever plane the boundary lies in.
            return AFnMesh.PolyExtrude(boundary, new Vector3d(0, 0, height));
        }

        public Mesh DisplayFloorMesh(Color color)
        {
            Mesh m = CreateFloorMesh();
            if (m == null) return null;
            List<Color> vcolors = new List<Color>();
            // One entry per vertex, so the color array length matches the mesh's vertex count.
            foreach(var pt in m.Vertices)
            {
                vcolors.Add(color);
            }
            m.VertexColors.SetColors(vcolors.ToArray());
            return m;
        }

        public Mesh DisplayBoxMesh( Color color)
        {
            Mesh m = CreateBoxMesh();
            if (m == null) return null;

            var area = AreaMassProperties.Compute(m);
            // Pulls every vertex 3% toward the centroid, so a box 10 m wide displays 9.7 m wide.
            var trans = Transform.Scale(area.Centroid, 0.97);
            m.Transform(trans);

            List<Color> vcolors = new List<Color>();
            foreach (var pt in m.Vertices)
            {
                vcolors.Add(color);
            }
            m.VertexColors.SetColors(vcolors.ToArray());
            return m;
        }


    }
}
