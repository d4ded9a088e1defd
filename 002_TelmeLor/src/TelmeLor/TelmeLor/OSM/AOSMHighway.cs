using System.Collections.Generic;
using Rhino.Geometry;

namespace TelmeLor.OSM
{
    /// <summary>
    /// Represents a Highway from OSM
    /// </summary>
    public class AOSMHighway
    {
        /// <summary>
        /// The open polyline from OSM
        /// </summary>
        public Polyline polyline;
        /// <summary>
        /// 3d Mesh generated from the polyline and a predefined cross section
        /// </summary>
        public Mesh mesh;
        /// <summary>
        /// Highway type querried from OSM
        /// </summary>
        public EHighwayType type;

        /// <summary>
        /// Construct a default highway
        /// </summary>
        public AOSMHighway() { }

        /// <summary>
        /// Construct a highway using a list of nodes from OSM
        /// </summary>
        public AOSMHighway(List<Point3d> nodes, string tag)
        {
            polyline = new Polyline(nodes);
            ComputeType(tag);
        }

        /// <summary>
        /// Project the highway mesh on the topography surface
        /// </summary>
        public Mesh ProjectToTopography(Mesh topo)
        {
            if (topo == null)
                return mesh;

            // project the ourtpu 3d mesh on the topograhpy.
            // Do not project the polyline. Because this polyline is just for ref should not break from the crosssection
            var fnMesh = new AFnMesh(mesh);
            var projected = fnMesh.ProjectOnMesh(topo, Vector3d.ZAxis);
            return projected;
        }

        /// <summary>
        /// Compute highway type from the OSM string dictionary (not necessary since the class deals with the needs only)
        /// </summary>
        void ComputeType(string tag)
        {
            if (tag == "primary")
                type = EHighwayType.primary;
            else if (tag == "secondary")
                type = EHighwayType.secondary;
            else if (tag == "tertiary")
                type = EHighwayType.tertiary;
            else if (tag == "residential")
                type = EHighwayType.residential;
            else if (tag == "trunk")
                type = EHighwayType.trunk;
            else if (tag == "motorway")
                type = EHighwayType.motorway;
            else if (tag == "footway")
                type = EHighwayType.footway;
            else if (tag == "service")
                type = EHighwayType.service;
            else if (tag == "unclassified")
                type = EHighwayType.unclassified;
            else
                type = EHighwayType.other;
        }
    }
}
