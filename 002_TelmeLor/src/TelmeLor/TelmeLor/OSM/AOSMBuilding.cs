using System.Collections.Generic;
using Rhino.Geometry;
using Newtonsoft.Json.Linq;
using Rhino;
using SpatialSlur.Rhino;

namespace TelmeLor.OSM
{
    /// <summary>
    /// Represents a Building from OSM
    /// </summary>
    public class AOSMBuilding
    {
        /// <summary>
        /// The closed polyline derived from the OSM data
        /// </summary>
        public Polyline polyline;

        /// <summary>
        /// A 3d mesh derived by extruding the footprint polyline
        /// </summary>
        public Mesh mesh;
        
        /// <summary>
        /// Number of building levels from OSM
        /// </summary>
        public int levels;

        /// <summary>
        /// Level height for the building
        /// </summary>
        public double levelHeight;

        /// <summary>
        /// Type of use for this building
        /// Learned from OSM key-value pairs
        /// </summary>
        public EOSMBuildingUse use;

        /// <summary>
        /// Complete osm tag queried from overpass API
        /// </summary>
        public JObject tag;

        /// <summary>
        /// Construct a default building
        /// </summary>
        public AOSMBuilding() { }

        /// <summary>
        /// Construct a building from an OSM query
        /// </summary>
        public AOSMBuilding(List<Point3d> nodes, int levels_, double levelHeight_, JObject tag_)
        {
            polyline = new Polyline(nodes);
            levels = levels_;
            levelHeight = levelHeight_;
            tag = tag_;
            ComputeBuildingUse();
        }

        /// <summary>
        /// Determine wether a building is in the site boundary or not
        /// </summary>
        public bool IsInSiteBoundary(Polyline site)
        {
            var curve = site.ToNurbsCurve();
            foreach(var p in polyline)
            {
                if (curve.Contains(p, Plane.WorldXY, 0.001) == PointContainment.Inside)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Simple 3d mesh generation from the polyline and number of levels 
        /// </summary>
        public Mesh ComputeMesh(Mesh topo = null)
        {
            if (polyline == null || !polyline.IsValid)
                return null;

            var buildingHeight = levels * levelHeight;
            if (RhinoMath.EpsilonEquals(buildingHeight, 0, 0.001))
                return null;

            // tranform building footprint to lie on the topography
            var footprint = topo != null ? ProjectToTopography(topo) : polyline.Duplicate();
            if (footprint == null || !footprint.IsClosed)
                return null;
            int pointCount = footprint.Count;
            int edgeCount = footprint.IsClosed ? pointCount - 1 : pointCount;

            // Compute average z-value
            double sum = 0;
            double avgZ;
            for (int i = 0; i < edgeCount; i++)
            {
                sum += footprint[i].Z;
            }

            avgZ = sum / edgeCount;

            // set all footprint points to average z-height
            for (int i = 0; i < pointCount; i++)
            {
                footprint[i] = new Point3d(footprint[i].X, footprint[i].Y, avgZ);
            }

            // extrude footprint by buildingHeight to generate the 3d mesh
            mesh = AFnMesh.PolyExtrude(footprint, new Vector3d(0, 0, buildingHeight));

            if (mesh == null)
                return null;

            mesh.RebuildNormals();
            return mesh;
        }

        public Polyline ProjectToTopography(Mesh topo)
        {
            if (topo == null)
                return polyline;

            // project the building polyline on the topograhpy.
            // Project only in the z-direction
            var projected = AFnMesh.ProjectOnMesh(polyline, topo, Vector3d.ZAxis);
            return projected;
        }

        /// <summary>
        /// Create a list of closed polylines representing each slab at each level.
        /// The prefered method to display buildings in OSM is in 2D, so this method is invoked for in 3D
        /// </summary>
        public List<Polyline> GetSlabs()
        {
            var slabs = new List<Polyline>();
            for(int i = 0; i < levels; i++)
            {
                var slab = polyline.Duplicate();
                var T = Transform.Translation(new Vector3d(0, 0, i * levelHeight));
                slab.Transform(T);
                slabs.Add(slab);
            }
            return slabs;
        }

        /// <summary>
        /// This method generates the building mesh with more details (facade sections, slabs and roofs)
        /// </summary>
        public Mesh GetDetailedBuilding()
        {
            var mesh = new Mesh();
            // create slabs from levels and height
            var slabs = GetSlabs();
            if (slabs.Count < 2)
                return mesh;

            // to create details with inconsistency, determine 2 randon numbers
            var random = new System.Random();

            // minimum length of the sections along the facade
            int min = random.Next(2, 5);

            // set the scale of the stepped sections along the facade
            var random2 = new System.Random();
            double rand2 = random2.NextDouble();
            double f_Size = AMath.RemapValue(rand2, 0, 1, 0.3, 0.95);

            // generate facade slabs
            for (int s = 1; s < slabs.Count; s++)
            {
                if (slabs[s].Count < 4) // some of the slabs except level 0, happens to be less than a plane with its control points. so continue
                    continue;

                // To create inconsistency in the facades, generate sections with a random length 
                // recuresively divide the edge until the last segment is less than a predefined value
                for (int i = 0; i < slabs[s].Count - 2; i++)
                {
                    var span = new Line(slabs[s][i], slabs[s][i + 1]);
                    if (span.Length > min)
                    {
                        List < Line> cuts = AFnLine.RecursiveDivideLine(span, min);
                        foreach(Line cut in cuts)
                        {
                            var line = new Line(cut.From, cut.To);
                            var T = Transform.Translation(new Vector3d(0, 0, levelHeight));
                            line.Transform(T);

                            var plane = new Polyline(new List<Point3d>() { cut.From, cut.To, line.To, line.From, cut.From});

                            // generate stepped facade
                            var midPt = (cut.From + line.To) * 0.5;
                            var T2 = Transform.Scale(midPt, f_Size);

                            var plane2 = plane.Duplicate();
                            plane2.Transform(T2);

                            var loft = RhinoFactory.Mesh.CreateLoft(new List<Polyline>() { plane, plane2 });
                            if (loft != null && loft.IsValid)
                            {
                                mesh.Append(loft);
                            }
                        }

                        continue;
                    }
                    var segment = new Line(span.From, span.To);
                    var transform = Transform.Translation(new Vector3d(0, 0, levelHeight));

                    segment.Transform(transform);

                    // generate a quad mesh from the span and its translated segment
                    var box = Mesh.CreateFromClosedPolyline(new Polyline(new List<Point3d>() { span.From, span.To, segment.To, segment.From, span.From }));

                    // append mesh to building
                    if (box != null && box.IsValid)
                    {
                        mesh.Append(box);
                    }

                }

            }

            foreach(var slab in slabs)
            {
                var buildingSlab = AFnMesh.PolyExtrude(slab, new Vector3d(0,0,0.1));
                if(buildingSlab != null && buildingSlab.IsValid)
                {
                    mesh.Append(buildingSlab);
                }
            }

            // compute Flat roof
            var roof = ComputeMesh();

            if (roof != null)
            {
                var roofBox = AreaMassProperties.Compute(roof);
                var Tr = Transform.Scale(roofBox.Centroid, 0.98);
                roof.Transform(Tr);

                if(roof.IsValid)
                {
                    mesh.Append(roof);
                }
            }

            // compute pitched roof with slope based on the shorter half width of the building
            var pitchedRoof = ComputePitchedRoof();
            if (pitchedRoof != null)
            {
                mesh.Append(pitchedRoof);
            }

            return mesh;
        }

        public Mesh ComputePitchedRoof()
        {
            if(polyline.Length > 100)
                return null;
            Mesh roof = new Mesh();

            // get randon number and compute pitching
            var random = new System.Random();
            double rand = random.NextDouble();
            double maxRoofHeight = AMath.RemapValue(rand, 0, 1, 0.3, 2);

            // get height
            var height = levels * levelHeight;

            // get 2D polyline on topmost level
            var roofFootprint = new List<Point3d>();
            foreach (var pt in polyline)
            {
                roofFootprint.Add(new Point3d(pt.X, pt.Y, pt.Z + height));
            }

            var upper = new Polyline(roofFootprint);
            var crv = upper.ToNurbsCurve();

            var orientation = crv.ClosedCurveOrientation();
            if (orientation == CurveOrientation.Undefined)
                return null;

            maxRoofHeight = orientation == CurveOrientation.Clockwise ? maxRoofHeight : -maxRoofHeight;
            var lower = crv.Offset(Plane.WorldXY, maxRoofHeight, 0.001, CurveOffsetCornerStyle.Sharp);

            if(lower != null && lower.Length > 0)
            {
                // randomly deviate pitch slope
                var random2 = new System.Random();
                double rand2 = random2.NextDouble();
                double f_Size = AMath.RemapValue(rand2, 0, 1, 0.3, 2.5);

                var T = Transform.Translation(new Vector3d(0, 0, f_Size));
                Curve lower2 =(Curve) lower[0].Duplicate();
                lower2.Transform(T);
                // create loft profiles
                var t1 = crv.DivideByCount(30, true);
                var t2 = lower2.DivideByCount(30, true);

                // get upper points and create a loft with individual polylines
                var upperPts = new List<Point3d>();
                foreach(var t in t1)
                {
                    upperPts.Add(crv.PointAt(t));
                }
                upperPts.Add(upperPts[0]);
                var upperPl = new Polyline(upperPts);

                // get lower points and create a loft with individual polylines
                var lowerPts = new List<Point3d>();
                foreach (var t in t2)
                {
                    lowerPts.Add(lower2.PointAt(t));
                }
                lowerPts.Add(lowerPts[0]);
                var lowerPl = new Polyline(lowerPts);

                roof = RhinoFactory.Mesh.CreateLoft(new List<Polyline>() { upperPl, lowerPl });

                // get lower points and create a planar mesh
                var cap = Mesh.CreateFromPlanarBoundary(lower2, MeshingParameters.Minimal, 0.01);

                if(cap != null && cap.IsValid)
                {
                    roof.Append(cap);
                }

            }
            return roof;
        }

        /// <summary>
        /// Use JSON to compute the building use
        /// </summary>
        void ComputeBuildingUse()
        {
            use = EOSMBuildingUse.other;

            foreach (var tag in this.tag)
            {
                // Explicitly set building use from OSM data
                if(tag.Key == "building")
                {
                    if (((string)tag.Value == "residential") || ((string)tag.Value == "apartments") || (string)tag.Value == "house")
                        use = EOSMBuildingUse.residential;
                    if (((string)tag.Value == "temple") || ((string)tag.Value == "government") || ((string)tag.Value == "college") || ((string)tag.Value == "civic") || ((string)tag.Value == "hospital") || ((string)tag.Value == "university"))
                        use = EOSMBuildingUse.cultural;
                    if (((string)tag.Value == "cathedral") || ((string)tag.Value == "chapel") || ((string)tag.Value == "church") || ((string)tag.Value == "monastery") || ((string)tag.Value == "mosque") || ((string)tag.Value == "religious"))
                        use = EOSMBuildingUse.religious;
                    if (((string)tag.Value == "hotel") || ((string)tag.Value == "stadium") || ((string)tag.Value == "pavilion"))
                        use = EOSMBuildingUse.leisure;
                    if (((string)tag.Value == "retail") || ((string)tag.Value == "commercial") || ((string)tag.Value == "office") || ((string)tag.Value == "supermarket"))
                        use = EOSMBuildingUse.commercial;
                }

                // if building use is not explicitly set, guess from building amenities
                if(tag.Key == "amenity")
                {
                    
                    if ((string)tag.Value == "place_of_worship")
                        use = EOSMBuildingUse.religious;
                    if (((string)tag.Value == "restaurant") || ((string)tag.Value == "bar") || ((string)tag.Value == "pub") || ((string)tag.Value == "cafe") || ((string)tag.Value == "food_court") || ((string)tag.Value == "fast_food"))
                        use = EOSMBuildingUse.commercial;
                }

                // limited type just using leasure and tourism tags
                if(tag.Key == "leisure" || tag.Key == "tourism")
                {
                    use = EOSMBuildingUse.leisure;
                }
            }


        }
    }
}
