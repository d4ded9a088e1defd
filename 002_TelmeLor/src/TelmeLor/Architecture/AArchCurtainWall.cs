/*
 * Turns a curtain wall into three meshes: framing, glass and spandrel. When the inherited boundary
 * is a valid polyline, its lower band up to one panel height is split into equal columns, and any
 * leftover height becomes a spandrel. Otherwise the bottom and top curves are divided by arc
 * length and paired into quads. In both paths each quad is offset by half a mullion width. The
 * ring between the two loops becomes framing, the offset loop becomes glass, and both are then
 * extruded to their depths.
 */
using System;
using System.Collections.Generic;

using Rhino.Geometry;
using Rhino.Collections;

using SpatialSlur.Rhino;

namespace TelmeLor.Architecture
{
    public class AArchCurtainWall : AArchComponent
    {
        /// <summary>
        /// panelHeight is set only by the profile constructor and read only by the planar path.
        /// </summary>
        private double panelHeight;
        private double panelMaxWidth;
        private double mullionWidth;
        private double mullionDepth;
        private double glazingDepth;
        /// <summary>
        /// Set only by the curve constructor. The curve path returns empty meshes when either curve
        /// is null.
        /// </summary>
        private Curve _bottomCurve;
        private Curve _topCurve;

        public AArchCurtainWall(string category_, Polyline profile_,
           double depth_, double panelHeight_, double panelMaxWidth_,
           double mullionWidth, double mullionDepth, double glazingDepth) : base(profile_, depth_)
        {
            panelHeight = panelHeight_;
            panelMaxWidth = panelMaxWidth_;
            this.mullionWidth = mullionWidth;
            this.mullionDepth = mullionDepth;
            this.glazingDepth = glazingDepth;
        }

        /// <summary>
        /// Passes null to the base in place of a profile. The curves stored here are read only when
        /// the inherited boundary is null or invalid.
        /// </summary>
        public AArchCurtainWall(
            string category_,
            Curve bottomCurve, Curve topCurve, double depth_, double panelMaxWidth_,
            double mullionWidth, 
            double mullionDepth,
            double glazingDepth) : base(null, depth_)
        {
            _bottomCurve = bottomCurve;
            _topCurve = topCurve;
            panelMaxWidth = panelMaxWidth_;
            this.mullionWidth = mullionWidth;
            this.mullionDepth = mullionDepth;
            this.glazingDepth = glazingDepth;
        }

        public void GetCurtainWallComponents(out Mesh glazing, out Mesh mullions, out Mesh spandrel)
        {
            if (boundary != null && boundary.IsValid)
            {
                GetCurtainWallComponents_Planar(out glazing, out mullions, out spandrel);
                return;
            }

            glazing = new Mesh();
            mullions = new Mesh();
            spandrel = new Mesh();
            if (_bottomCurve == null || _topCurve == null)
                return;

            // The bottom curve's parameters are reused on the top curve, so each top edge follows
            // the top curve's own parameterization and not its arc length. An invalid bottom curve
            // yields an empty array, which skips the loop.
            double[] bottomDivs = DivideByModule(_bottomCurve, panelMaxWidth);
            for (int d = 0; d < bottomDivs.Length - 1; d++)
            {
                double t0 = bottomDivs[d];
                double t1 = bottomDivs[d + 1];

                Point3d p0 = _bottomCurve.PointAt(t0);
                Point3d p1 = _bottomCurve.PointAt(t1);
                Point3d p2 = _topCurve.PointAt(t0);
                Point3d p3 = _topCurve.PointAt(t1);

                // The points run bottom start, bottom end, top end, top start and back to bottom
                // start, which gives each quad the same winding before it is offset.
                Polyline outerPoly = new Polyline(new[] { p0, p1, p3, p2, p0 });
                Polyline innerPoly = AFnPolyline.OffsetClosedConvex(outerPoly, mullionWidth * 0.5);

                Mesh framing = RhinoFactory.Mesh.CreateLoft(outerPoly, innerPoly);
                if (framing != null)
                {
                    framing.RebuildNormals();
                    framing.UnifyNormals();
                    mullions.Append(framing);
                }

                Mesh glass = AFnMesh.CreateQuadMeshFromPolyline(innerPoly);
                if (glass != null)
                    glazing.Append(glass);
            }

            // A single horizontal direction, perpendicular to the bottom curve's start tangent,
            // extrudes every panel, even on a curved wall.
            Vector3d tangent = _bottomCurve.TangentAt(_bottomCurve.Domain.T0);
            tangent.Unitize();
            Vector3d normal = Vector3d.CrossProduct(tangent, Vector3d.ZAxis);
            normal.Unitize();

            AFnMesh aMullions = new AFnMesh(mullions);
            Mesh extrudedMullions = aMullions.Extrude(normal * mullionDepth, true);
            if (extrudedMullions != null) { mullions = extrudedMullions; mullions.RebuildNormals(); mullions.UnifyNormals(); }

            AFnMesh aGlazing = new AFnMesh(glazing);
            Mesh extrudedGlazing = aGlazing.Extrude(normal * glazingDepth, true);
            if (extrudedGlazing != null) { glazing = extrudedGlazing; glazing.RebuildNormals(); glazing.UnifyNormals(); }
        }

        private void GetCurtainWallComponents_Planar(out Mesh glazing, out Mesh mullions, out Mesh spandrel)
        {
            mullions = new Mesh();
            glazing = new Mesh();
            spandrel = new Mesh();

            // boundary is read as a quad: corners 0 to 1 form the base edge and corners 0 to 3
            // give the height direction. Corners 2 and 3 of the copy are moved to panelH above
            // corners 1 and 0, which caps the panel band.
            double curtainHeight = (boundary[3] - boundary[0]).Length;
            double panelH = Math.Min(panelHeight, curtainHeight);

            Polyline thisBoundary = boundary.Duplicate();
            Vector3d heightExtrude = boundary[3] - boundary[0];
            heightExtrude.Unitize();
            heightExtrude *= panelH;
            thisBoundary[2] = thisBoundary[1] + heightExtrude;
            thisBoundary[3] = thisBoundary[0] + heightExtrude;

            // Columns are equal and no wider than panelMaxWidth. A base 5 long with panelMaxWidth
            // 1.5 gives ceil(3.33) = 4 columns of 1.25, and colT of 0.25 steps the interpolation
            // along both edges.
            int cols = (int)Math.Ceiling((thisBoundary[0] - thisBoundary[1]).Length / panelMaxWidth);
            double colT = 1.0 / cols;
            double t0 = 0.0;
            for (int i = 0; i < cols; i++)
            {
                Point3d a = AMath.Lerp(thisBoundary[0], thisBoundary[1], t0);
                Point3d b = AMath.Lerp(thisBoundary[3], thisBoundary[2], t0);
                t0 += colT;
                Point3d c = AMath.Lerp(thisBoundary[0], thisBoundary[1], t0);
                Point3d d = AMath.Lerp(thisBoundary[3], thisBoundary[2], t0);
                Polyline outerPoly = new Polyline(new[] { a, c, d, b, a });
                Polyline innerPoly = AFnPolyline.OffsetClosedConvex(outerPoly, mullionWidth * 0.5);
                Mesh framing = RhinoFactory.Mesh.CreateLoft(outerPoly, innerPoly);
                if (framing != null)
                {
                    framing.RebuildNormals();
                    framing.UnifyNormals();
                    mullions.Append(framing);
                }

                Mesh glass = AFnMesh.CreateQuadMeshFromPolyline(innerPoly);
                if (glass != null)
                    glazing.Append(glass);
            }

            // The leftover height becomes a spandrel only if it exceeds one mullion width. For
            // example, height 4, panelHeight 3 and mullionWidth 0.1 leave 1, so a spandrel spans
            // from the band's top edge to the original top corners.
            double spandrelHeight = curtainHeight - panelH;
            bool remainderValid = spandrelHeight > (mullionWidth + 1e-12);
            if (remainderValid)
            {
                Polyline remainderPoly = boundary.Duplicate();
                remainderPoly[0] = thisBoundary[3];
                remainderPoly[1] = thisBoundary[2];
                Polyline spanOffset = AFnPolyline.OffsetClosedConvex(remainderPoly, mullionWidth * 0.5);
                if (spanOffset != null)
                {
                    Mesh spanFrame = RhinoFactory.Mesh.CreateLoft(remainderPoly, spanOffset);
                    if (spanFrame != null)
                    {
                        spanFrame.RebuildNormals();
                        spanFrame.UnifyNormals();
                        mullions.Append(spanFrame);
                    }
                    Mesh spanMesh = AFnMesh.CreateQuadMeshFromPolyline(spanOffset);
                    if (spanMesh != null) spandrel.Append(spanMesh);
                }
            }

            AFnMesh mullionAFN = new AFnMesh(mullions);
            // The extrusion direction comes from the first mullion face normal, so at least one
            // framing face must have been appended. The same vector, rescaled to glazingDepth,
            // then extrudes both glazing and spandrel.
            Vector3d mullionExtrude = (Vector3d)mullions.FaceNormals[0];
            mullionExtrude.Unitize();
            mullionExtrude *= mullionDepth;
            Mesh extrudedMullions = mullionAFN.Extrude(mullionExtrude, true);
            if (extrudedMullions != null) { mullions = extrudedMullions; mullions.RebuildNormals(); mullions.UnifyNormals(); }

            AFnMesh glazingAFN = new AFnMesh(glazing);
            mullionExtrude.Unitize();
            mullionExtrude *= glazingDepth;
            Mesh extrudedGlazing = glazingAFN.Extrude(mullionExtrude, true);
            if (extrudedGlazing != null) { glazing = extrudedGlazing; glazing.RebuildNormals(); glazing.UnifyNormals(); }

            if (spandrel.Faces.Count > 0)
            {
                AFnMesh spanThickAFN = new AFnMesh(spandrel);
                Mesh extrudedSpandrel = spanThickAFN.Extrude(mullionExtrude, true);
                if (extrudedSpandrel != null) { spandrel = extrudedSpandrel; spandrel.RebuildNormals(); }
            }
        }

        /// <summary>
        /// Returns curve parameters at equal arc-length steps, start and end included. A null or
        /// invalid curve gives an empty array, and a zero length or module gives only the two
        /// domain ends. Example: length 10 and module 3 give ceil(3.33) = 4 segments, split at
        /// lengths 2.5, 5 and 7.5. If LengthParameter fails for a point, that point is dropped and
        /// its neighbours form one longer segment.
        /// </summary>
        static double[] DivideByModule(Curve c, double module, int minSegments = 1)
        {
            List<double> parameters = new List<double>();
            if (c == null || !c.IsValid)
                return parameters.ToArray();

            double arcLength = c.GetLength();
            if (arcLength <= 1e-12 || module <= 1e-12)
            {
                parameters.Add(c.Domain.T0);
                parameters.Add(c.Domain.T1);
                return parameters.ToArray();
            }

            int segments = Math.Max(minSegments, (int)Math.Ceiling(arcLength / module));
            parameters.Add(c.Domain.T0);
            for (int i = 1; i < segments; i++)
            {
                double s = arcLength * i / segments;
                if (c.LengthParameter(s, out double t))
                    parameters.Add(t);
            }
            parameters.Add(c.Domain.T1);
            return parameters.ToArray();
        }
    }
}
