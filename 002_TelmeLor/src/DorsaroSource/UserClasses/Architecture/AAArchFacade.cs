/*
 * Builds facade parts as Rhino meshes over a host curve that is raised vertically to a stored
 * height. The parts are solid panels, windows with spandrels, curtain walls, pilasters, string
 * courses, louvers and railings. Each instance builder first checks whether the host is straight:
 * a straight host becomes a four-corner rectangle from TryBuildPlanarBoundaryFromLine, and a
 * curved host becomes a bottom/top curve pair from BuildGappedRibbon, both shrunk by an optional
 * four-value gaps array. Parts are lofted between polylines, thickened or extruded through the
 * AFnMesh helpers, appended to out meshes, and finished with RebuildNormals and UnifyNormals.
 * Static helpers offset or extend host curves, build continuous beams and louvers straight from a
 * polyline or curve, and sweep rail profiles into Breps that are then meshed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Collections;
using SpatialSlur;
using Vector3d = Rhino.Geometry.Vector3d;
using SpatialSlur.SlurCore;
using SpatialSlur.SlurField;
using SpatialSlur.SlurMesh;
using SpatialSlur.SlurRhino;
using SpatialSlur.SlurData;


namespace TelmeLor.Architecture
{
    /// <summary>
    /// Facade generator
    /// </summary>
    public class AFacade
    {
        /// <summary>
        /// Base curve of the facade. Every instance builder returns its empty result when this is
        /// null, and its straightness decides which of the two geometry paths a builder takes.
        /// </summary>
        private readonly Curve? _host;
        /// <summary>
        /// Vertical extent used by the wall, window, curtain wall, pilaster, string course and
        /// louver builders, before gaps are removed; the railing builders take their own height
        /// argument instead.
        /// </summary>
        private readonly double _hostHeight;
        /// <summary>
        /// Initializes a new instance of the AFacade class.
        /// </summary>
        public AFacade(Curve hostCurve, double hostHeight)
        {
            _host = hostCurve;
            _hostHeight = hostHeight;
        }

        /// <summary>
        /// Moves a host curve sideways in the plane given by planeNormal. Several-segment
        /// polycurves try a mitered polyline offset, closed curves go through a polyline offset,
        /// open curved curves use Rhino's Curve.Offset, and anything else is translated rigidly.
        /// The side is tangent × planeNormal: for a host running along +X with planeNormal +Z, side
        /// = (1,0,0)×(0,0,1) = (0,−1,0), so a positive offset moves the curve toward −Y.
        /// </summary>
        public static Curve OffsetHostCurve(Curve host, double offsetMeters, Vector3d planeNormal)
        {
            // The input itself, not a copy, comes back for a null or invalid host or for an offset
            // below ZeroTolerance, so callers must not assume they own the result.
            if (host == null || !host.IsValid || Math.Abs(offsetMeters) < RhinoMath.ZeroTolerance) return host;

            var curve = host.DuplicateCurve();
            if (curve == null || !curve.IsValid) return host;

            // Only polycurves with more than one segment try the mitered route; a null from it,
            // which happens when any segment is curved, falls through to the general handling
            // below.
            if (curve is PolyCurve poly && poly.SegmentCount > 1)
            {
                var segmented = OffsetSegmentedHostCurve(poly, offsetMeters, planeNormal);
                if (segmented != null) return segmented;
            }

            // Closed curves never reach the translation fallback: when the polyline offset fails,
            // the original host is returned unchanged.
            if (curve.IsClosed) return OffsetClosedHostCurve(curve, offsetMeters, planeNormal) ?? host;

            // The side direction is taken at the arc-length midpoint; if that parameter cannot be
            // found, the midpoint of the parameter domain is used instead.
            if (!curve.NormalizedLengthParameter(0.5, out double tMid)) tMid = curve.Domain.Mid;
            var tangent = curve.TangentAt(tMid);
            // Dropping Z keeps the side vector horizontal for a sloped host, so the offset does
            // not tilt when planeNormal is +Z.
            tangent.Z = 0.0;
            if (!tangent.IsValid || tangent.IsTiny()) return host;
            tangent.Unitize();

            var side = Vector3d.CrossProduct(tangent, planeNormal);
            if (!side.IsValid || side.IsTiny()) return host;
            side.Unitize();

            // A curved open host is offset with a direction point placed on the chosen side of its
            // midpoint. The result is accepted only when exactly one valid piece comes back;
            // otherwise the code falls to the rigid move below.
            if (!curve.IsLinear(RhinoMath.SqrtEpsilon))
            {
                var offsets = curve.Offset(curve.PointAt(tMid) + side * offsetMeters, planeNormal,
                    Math.Abs(offsetMeters), 0.001, CurveOffsetCornerStyle.Sharp);
                if (offsets != null && offsets.Length == 1 && offsets[0] != null && offsets[0].IsValid) return offsets[0];
            }

            // For a straight host, a translation along the side vector gives the same result as a
            // true offset; a curved host whose Offset failed is only shifted, keeping its shape.
            curve.Transform(Transform.Translation(side * offsetMeters));
            return curve;
        }

        /// <summary>
        /// Works only on polycurves made entirely of straight segments: any invalid or curved
        /// segment returns null so that OffsetHostCurve uses its other routes.
        /// </summary>
        private static Curve OffsetSegmentedHostCurve(PolyCurve host, double offsetMeters, Vector3d planeNormal)
        {
            var points = new List<Point3d>();
            for (int i = 0; i < host.SegmentCount; i++)
            {
                var seg = host.SegmentCurve(i);
                if (seg == null || !seg.IsValid) return null;
                if (!seg.IsLinear(RhinoMath.SqrtEpsilon)) return null;
                // The first segment adds its start and every segment adds its end, so n segments
                // give n+1 vertices; three segments give four points.
                if (i == 0) points.Add(seg.PointAtStart);
                points.Add(seg.PointAtEnd);
            }

            if (points.Count < 2) return null;
            var source = new Polyline(points);
            if (!source.IsValid) return null;

            var offset = AFnPolyline.OffsetPolylineMitered(source, offsetMeters, planeNormal);
            // The offset must keep the same vertex count as the source, so each offset corner
            // still matches one source corner; a mismatch is treated as failure.
            if (offset == null || !offset.IsValid || offset.Count != source.Count) return null;

            var result = new PolyCurve();
            for (int i = 0; i < offset.Count - 1; i++)
            {
                var pFrom = offset[i];
                var pTo = offset[i + 1];
                // Offset edges that collapse to zero length at a sharp miter are skipped rather
                // than appended as degenerate line segments.
                if (pFrom.DistanceTo(pTo) <= RhinoMath.ZeroTolerance) continue;
                result.Append(new LineCurve(pFrom, pTo));
            }
            // Returns null when every offset edge collapsed, so the caller never gets an empty
            // PolyCurve.
            return result.SegmentCount > 0 ? result : null;
        }

        /// <summary>
        /// Offsets a closed outline by turning it into a polyline, offsetting that with mitered
        /// corners and returning the result as a NURBS curve, or null on any failure.
        /// </summary>
        private static Curve OffsetClosedHostCurve(Curve outline, double offsetMeters, Vector3d planeNormal)
        {
            // TryGetPolyline succeeds only when the curve already is a polyline. Other curves are
            // approximated with a 0.001 tolerance, the document angle tolerance (0.01 rad without
            // an active document), a 0.01 minimum edge and an effectively unlimited maximum edge.
            if (!outline.TryGetPolyline(out Polyline polyline))
            {
                double angleTol = RhinoDoc.ActiveDoc != null ? RhinoDoc.ActiveDoc.ModelAngleToleranceRadians : 0.01;
                var polylineCurve = outline.ToPolyline(0.001, angleTol, 0.01, 1e9);
                polyline = polylineCurve != null ? polylineCurve.ToPolyline() : null;
            }
            // A closed outline needs at least three points to enclose an area; fewer, or an
            // invalid polyline, gives null.
            if (polyline == null || !polyline.IsValid || polyline.Count < 3) return null;

            var offset = AFnPolyline.OffsetPolylineMitered(polyline, offsetMeters, planeNormal);
            if (offset == null || !offset.IsValid) return null;

            var result = offset.ToNurbsCurve();
            return result != null && result.IsValid ? result : null;
        }

        /// <summary>
        /// Changes an open host's length at both ends: a positive amount extends the curve, a
        /// negative amount trims it. Closed curves, invalid input and two near-zero amounts return
        /// the input reference unchanged.
        /// </summary>
        public static Curve ExtendHostCurveEnds(Curve host, double startExtension, double endExtension)
        {
            if (host == null || !host.IsValid) return host;
            if (Math.Abs(startExtension) < RhinoMath.ZeroTolerance && Math.Abs(endExtension) < RhinoMath.ZeroTolerance) return host;
            if (host.IsClosed) return host;

            var curve = host.DuplicateCurve();
            if (curve == null || !curve.IsValid) return host;

            // The start is adjusted before the end. Because each step measures from its own end,
            // the end trim still removes exactly its amount after the start has grown or shrunk.
            curve = AdjustHostCurveEnd(curve, CurveEnd.Start, startExtension);
            curve = AdjustHostCurveEnd(curve, CurveEnd.End, endExtension);
            // If an adjustment produced an invalid curve, the untouched host is returned instead
            // of a partial result.
            return curve != null && curve.IsValid ? curve : host;
        }

        /// <summary>
        /// Extends or trims one end of the curve by a signed arc length and returns the curve
        /// unchanged whenever a step fails.
        /// </summary>
        private static Curve AdjustHostCurveEnd(Curve curve, CurveEnd end, double amount)
        {
            if (curve == null || !curve.IsValid) return curve;
            if (Math.Abs(amount) < RhinoMath.ZeroTolerance) return curve;

            if (amount > 0.0)
            {
                // CurveExtensionStyle.Line continues the end as a straight segment along its
                // tangent, so a curved host gets straight extensions.
                var extended = curve.Extend(end, amount, CurveExtensionStyle.Line);
                return extended != null && extended.IsValid ? extended : curve;
            }

            double trimLength = -amount;
            double length = curve.GetLength();
            // A trim equal to or longer than the whole curve is ignored: for a 5 m curve, an
            // amount of −5 leaves all 5 m in place.
            if (trimLength >= length - RhinoMath.ZeroTolerance) return curve;

            double t0 = curve.Domain.T0;
            double t1 = curve.Domain.T1;
            if (end == CurveEnd.Start)
            {
                // Trimming the start moves t0 to the parameter at arc length trimLength from the
                // start and keeps t1 at the domain end.
                if (!curve.LengthParameter(trimLength, out t0)) return curve;
            }
            else
            {
                // Trimming the end keeps the part up to arc length length − trimLength: a 10 m
                // curve trimmed by 2 keeps 0 to 8 m.
                if (!curve.LengthParameter(length - trimLength, out t1)) return curve;
            }

            var trimmed = curve.Trim(t0, t1);
            return trimmed != null && trimmed.IsValid ? trimmed : curve;
        }

        /// <summary>
        /// Horizontal normal at the host's start, computed as start tangent × Z; a host running
        /// along +X gives −Y. The curved paths of several builders extrude along this single vector
        /// for the whole curve. Unset is returned when there is no host.
        /// </summary>
        public Vector3d GetReferenceNormal()
        {
            if (_host == null) return Vector3d.Unset;
            double t = _host.Domain.T0;
            var tangent = _host.TangentAt(t);
            tangent.Unitize();
            var normal = Vector3d.CrossProduct(tangent, Vector3d.ZAxis);
            normal.Unitize();
            return normal;
        }

        /// <summary>
        /// Samples horizontal normals (tangent × Z) evenly in parameter space, not arc length. For
        /// samples = 5 on domain [0, 4], the tangents are taken at t = 0, 1, 2, 3, 4. The result is
        /// null when there is no host.
        /// </summary>
        public Vector3d[] GetNormals(int samples = 10)
        {
            if (_host == null) return null;
            var normals = new List<Vector3d>();
            // At least two samples are forced, which also keeps the divisor samples − 1 above
            // zero.
            if (samples < 2) samples = 2;
            for (int i = 0; i < samples; i++)
            {
                double t = _host.Domain.T0 + _host.Domain.Length * ((double)i / (double)(samples - 1));
                // Guards against a parameter that falls just outside the domain through rounding;
                // such a sample is taken at the domain midpoint.
                if (!_host.Domain.IncludesParameter(t)) t = _host.Domain.Mid;
                var tangent = _host.TangentAt(t);
                tangent.Unitize();
                var normal = Vector3d.CrossProduct(tangent, Vector3d.ZAxis);
                normal.Unitize();
                normals.Add(normal);
            }
            return normals.ToArray();
        }

        /// <summary>
        /// Straightness test behind every builder's branch choice, with a tight default tolerance
        /// of 1e-8; false for a missing host.
        /// </summary>
        private bool IsLinear(double tol = 1e-8)
        {
            if (_host == null) return false;
            return _host.IsLinear(tol);
        }

        /// <summary>
        /// Builds the closed rectangle of a straight host shrunk by the gaps. Corners are ordered
        /// start-bottom, end-bottom, end-top, start-top and then closed, and callers index them as
        /// boundary[0] to boundary[3] by that order. Fails for a curved or invalid host or a height
        /// not above ZeroTolerance.
        /// </summary>
        private bool TryBuildPlanarBoundaryFromLine(double effectiveHeight, double[] gaps, out Polyline boundary)
        {
            boundary = null;
            if (!IsLinear()) return false;
            if (_host == null || !_host.IsValid || effectiveHeight <= RhinoMath.ZeroTolerance) return false;

            var p0 = _host!.PointAtStart;
            var p1 = _host!.PointAtEnd;
            var hVec = Vector3d.ZAxis * effectiveHeight;

            var p0b = p0;
            var p1b = p1;
            var p1t = p1 + hVec;
            var p0t = p0 + hVec;

            var lineDir = p1b - p0b; lineDir.Unitize();
            var heightDir = hVec; heightDir.Unitize();

            // Gaps are read as {bottom, top, left, right} only when exactly four values are given;
            // any other array, or null, means no shrinking.
            double bottomShift = gaps != null && gaps.Length == 4 ? gaps[0] : 0.0;
            double topShift = gaps != null && gaps.Length == 4 ? gaps[1] : 0.0;
            double leftShift = gaps != null && gaps.Length == 4 ? gaps[2] : 0.0;
            double rightShift = gaps != null && gaps.Length == 4 ? gaps[3] : 0.0;

            // vertical: both vertical sides together by same amount (light approximation)
            p1t -= heightDir * bottomShift; p0t -= heightDir * bottomShift;
            // Together with the top-corner line above, which applies gaps[0], this moves the
            // corners in the opposite pair: gaps[0] lowers the top corners and gaps[1] raises the
            // bottom corners. Height 3 with gaps {0.2, 0.1, 0, 0} puts the bottom at 0.1 and the
            // top at 2.8, a face 2.7 tall.
            p0b += heightDir * topShift; p1b += heightDir * topShift;

            // horizontal: both horizontal sides together by same amount
            p1b -= lineDir * leftShift; p1t -= lineDir * leftShift;
            // gaps[2] pulls the end corners back toward the start, and gaps[3] pushes the start
            // corners forward; on a 10 m host with left 0.5 and right 1, the face spans 1 to 9.5
            // along the line.
            p0b += lineDir * rightShift; p0t += lineDir * rightShift;

            // The corner order here fixes the index convention used for window, pilaster, string
            // course and louver placement.
            boundary = new Polyline(new[] { p0b, p1b, p1t, p0t, p0b });
            return boundary.IsValid;
        }

        /// <summary>
        /// Builds a thick panel between two roughly parallel curves. Both curves are turned into
        /// 12-segment polylines, lofted together and thickened by −depth. The out mesh starts
        /// empty, so callers get a non-null mesh even when the loft fails and false is returned.
        /// </summary>
        private bool TryBuildCurvedPanelGeometry(Curve cBottom, Curve cTop, double depth,
            out Mesh geom)
        {
            geom = new Mesh();

            // The division points include both ends; the curve end point is then added to the list
            // as well, and the list passes through SanitizePolyline before the loft.
            var bottomParams = cBottom.DivideByCount(12, true, out Point3d[] pointsB);
            List<Point3d> list = pointsB.ToList();
            list.Add(cBottom.PointAtEnd);
            Polyline polyB = new Polyline(list);
            polyB = AFnPolyline.SanitizePolyline(polyB);

            var topParams = cTop.DivideByCount(12, true, out Point3d[] pointsT);
            List<Point3d> list2 = pointsT.ToList();
            list2.Add(cTop.PointAtEnd);
            Polyline polyT = new Polyline(list2);
            polyT = AFnPolyline.SanitizePolyline(polyT);

            Mesh loftMesh = AFnMesh.CreateLoft(new[] { polyB, polyT });
            if (loftMesh == null)
            {
                RhinoApp.WriteLine("TelmeLor: Failed to Create curved Facade Panel");
                return false;
            }

            // The thickness is passed negated, so the depth argument is applied to the side
            // opposite the mesh's own direction.
            geom = AFnMesh.ThickenMesh(loftMesh, -depth, false);
            return true;
        }

        /// <summary>
        /// Produces the bottom and top curves of a curved host after the gaps: the host is trimmed
        /// along its length by the side gaps, raised by the top gap, and copied upward by the
        /// height left over. Both outs stay null when this returns false.
        /// </summary>
        private bool BuildGappedRibbon(double height, double[] gaps, out Curve cBottom, out Curve cTop)
        {
            cBottom = null; cTop = null;
            if (_host == null) return false;
            var baseCurve = _host.DuplicateCurve();
            if (baseCurve == null || !baseCurve.IsValid) return false;
            if (height <= RhinoMath.ZeroTolerance) return false;

            double bottom = 0, top = 0, left = 0, right = 0;
            // Same four-value convention as the straight path: {bottom, top, left, right}, used
            // only when the array has exactly four entries.
            if (gaps != null && gaps.Length == 4) { bottom = gaps[0]; top = gaps[1]; left = gaps[2]; right = gaps[3]; }

            var total = baseCurve.GetLength();

            // gaps[3] is cut from the start and gaps[2] from the end, measured in arc length:
            // total 20 with right 1 and left 2 keeps the piece from 1 to 18. The success flags of
            // LengthParameter are not checked.
            baseCurve.LengthParameter(right, out double tL);
            baseCurve.LengthParameter(Math.Max(0, total - left), out double tR);

            // When the trim fails, the whole untrimmed host is used as the ribbon base.
            var core = baseCurve.Trim(tL, tR) ?? baseCurve;
            core = core ?? baseCurve;

            var up = Vector3d.ZAxis * top;
            // Continuing the straight-path example, height 3 with bottom 0.2 and top 0.1 gives
            // effH 2.7. cBottom sits 0.1 above the host and cTop 2.8 above it, the same levels as
            // the straight rectangle.
            var effH = Math.Max(0.0, height - (bottom + top));

            // Gaps that use up the whole height stop the build, and the outs stay null.
            if (effH <= RhinoMath.ZeroTolerance) return false;

            cBottom = core.DuplicateCurve(); cBottom.Transform(Transform.Translation(up));
            cTop = cBottom.DuplicateCurve(); cTop.Transform(Transform.Translation(Vector3d.ZAxis * effH));

            return cBottom != null && cTop != null && cBottom.IsValid && cTop.IsValid;
        }

        /// <summary>
        /// Splits a curve into equal arc-length pieces no longer than module and returns the
        /// parameters of their ends, endpoints included. The count is max(minSegments, ceil(len /
        /// module)): a 10 m curve with module 3 gives 4 pieces of 2.5 m. An invalid curve gives an
        /// empty array.
        /// </summary>
        private static double[] DivideByModule(Curve c, double module, int minSegments = 1)
        {
            var list = new List<double>();
            if (c == null || !c.IsValid) return list.ToArray();
            double len = c.GetLength();
            // A near-zero length or module gives just the two domain ends, meaning one piece,
            // whatever minSegments is.
            if (len <= 1e-12 || module <= 1e-12)
            {
                list.Add(c.Domain.T0); list.Add(c.Domain.T1);
                return list.ToArray();
            }

            int count = Math.Max(minSegments, (int)Math.Ceiling(len / module));
            c.LengthParameter(len / count, out double _);

            list.Add(c.Domain.T0);
            // Interior division points whose length parameter cannot be found are skipped, so that
            // piece merges with its neighbour.
            for (int i = 1; i < count; i++)
            {
                double s = len * i / count;
                if (c.LengthParameter(s, out double t)) list.Add(t);
            }
            list.Add(c.Domain.T1);

            // Forces the parameters to increase strictly by nudging a repeated or backward value
            // 1e-9 past its predecessor, capped at the domain end, so that every consecutive pair
            // can be trimmed.
            for (int i = 1; i < list.Count; i++)
                if (list[i] <= list[i - 1]) list[i] = Math.Min(c.Domain.T1, list[i - 1] + 1e-9);

            return list.ToArray();
        }

        /// <summary>
        /// Builds one solid wall panel over the gapped face: a straight host gives a depth-thick
        /// AArchComponent over the rectangle, and a curved host gives the lofted, thickened ribbon.
        /// panelComponents starts empty, so any failure returns an empty mesh.
        /// </summary>
        public void CreateSolidFacadeGeometry(double depth, double[] gaps,
            out Mesh panelComponents)
        {
            panelComponents = new Mesh();
            if (_host == null) return;

            if (IsLinear())
            {
                if (TryBuildPlanarBoundaryFromLine(_hostHeight, gaps, out Polyline boundary))
                {
                    AArchComponent comp = new AArchComponent(boundary, depth);
                    panelComponents.Append(comp.GetGeometry());
                    panelComponents.RebuildNormals(); panelComponents.UnifyNormals();
                }
            }
            else
            {
                // Both checks on a curved host return quietly; only a loft that succeeds but
                // yields an invalid mesh writes a console message below.
                if (!BuildGappedRibbon(_hostHeight, gaps, out var cBottom, out var cTop)) return;
                if (!TryBuildCurvedPanelGeometry(cBottom, cTop,
                        depth, out Mesh loftMesh)) return;
                if (loftMesh != null && loftMesh.IsValid)
                {
                    loftMesh.RebuildNormals(); loftMesh.UnifyNormals();
                    panelComponents.Append(loftMesh);
                }
                else
                {
                    RhinoApp.WriteLine("TelmeLor: Failed to Extrude Panel");
                }
            }
        }

        /// <summary>
        /// Cuts the gapped face into a window (frame and glazing), a spandrel below and one above
        /// it, and full-height side panels left and right. window_param_ places the window along
        /// the face, height_offset_ sets the sill above the face bottom, and the two depth values
        /// set the spandrel and side panel thickness. Everything is written to the four meshes of
        /// the out components object.
        /// </summary>
        public void CreateWindowPanelWithSpandrels(double window_param_, double height_offset_, 
            double window_width_, double window_height_, double spandrel_depth, double panel_depth, 
            double panelMaxWidth, double mullionWidth, double mullionDepth, double[] gaps,
            EWindowType windowType, out AFacadeWindowStandardComponents facadeWindowComponents)
        {
            facadeWindowComponents = new AFacadeWindowStandardComponents();
            if (_host == null) return;

            if (IsLinear())
            {
                if (!TryBuildPlanarBoundaryFromLine(_hostHeight, gaps, out Polyline boundary)) return;

                // dir runs along the bottom edge of the rectangle, from its start corner toward
                // its end corner.
                var dir = boundary[1] - boundary[0]; dir.Unitize();
                // window span and location from parameters
                var ptLoc = AMath.Lerp(boundary[0] + dir * window_width_ * 0.5, boundary[1] + dir * window_width_ * -0.5, window_param_);
                var vWidth = dir * window_width_;
                var vHeight = Vector3d.ZAxis * window_height_;

                // The bottom-left corner sits half a width back from the centre and height_offset_
                // above the gapped bottom edge, so the sill height is measured from the face, not
                // from the host.
                Point3d p0 = ptLoc + -dir * window_width_ * 0.5; p0 += Vector3d.ZAxis * height_offset_;
                Point3d p1 = p0 + vWidth;
                Point3d p2 = p1 + vHeight;
                Point3d p3 = p0 + vHeight;
                
                // The window rectangle uses the same corner order as the boundary, so
                // polyWindow[0..3] are bottom-left, bottom-right, top-right and top-left.
                Polyline polyWindow = new Polyline(new[] { p0, p1, p2, p3, p0 });

                // The window frame gets a fixed 0.02 value along with the window type, and the
                // mullion arguments go to GetWindowComponents.
                AArchWindowFrame windowFrame = new AArchWindowFrame(polyWindow, 0.02, windowType);
                windowFrame.GetWindowComponents(out Mesh windowFrameComponent, out Mesh glazingComponent,
                    panelMaxWidth, mullionWidth, mullionDepth);
                facadeWindowComponents.glazingComponents.Append(glazingComponent);
                facadeWindowComponents.windowframesComponents.Append(windowFrameComponent);

                Point3d winBottomLeft = polyWindow[0];
                Point3d winBottomRight = polyWindow[1];
                Line bottomEdge = new Line(boundary[0], boundary[1]);
                // The lower spandrel spans from the window's bottom edge down to where its corners
                // project onto the face's bottom edge.
                Point3d bottomRight = AFnLine.ClosestPoint(bottomEdge, winBottomRight, false);
                Point3d bottomLeft = AFnLine.ClosestPoint(bottomEdge, winBottomLeft, false);
                var polyTopA = new Polyline(new[] { bottomLeft, bottomRight, winBottomRight, winBottomLeft, bottomLeft });

                Point3d winTopLeft = polyWindow[3];
                Point3d winTopRight = polyWindow[2];
                Line topEdge = new Line(boundary[3], boundary[2]);
                // The upper spandrel spans from the window head up to the face's top edge, using
                // corner projections onto that edge.
                Point3d topRight = AFnLine.ClosestPoint(topEdge, winTopRight, false);
                Point3d topLeft = AFnLine.ClosestPoint(topEdge, winBottomLeft, false);
                var polyTopB = new Polyline(new[] { winTopLeft, winTopRight, topRight, topLeft, winTopLeft });

                AArchComponent component = new AArchComponent(polyTopA, spandrel_depth);
                facadeWindowComponents.spandrelComponents.Append(component.GetGeometry());
                component = new AArchComponent(polyTopB, spandrel_depth);
                facadeWindowComponents.spandrelComponents.Append(component.GetGeometry());

                Point3d boundaryBottomRight = boundary[1];
                Point3d boundaryTopRight = boundary[2];
                Line windowRightEdge = new Line(polyWindow[1], polyWindow[2]);
                // The panel past the window's right side runs from the window's right edge to the
                // face's end edge over the full face height, with its inner corners found by
                // projecting the face corners onto the window edge.
                Point3d rightTop = AFnLine.ClosestPoint(windowRightEdge, boundaryTopRight, false);
                Point3d rightBottom = AFnLine.ClosestPoint(windowRightEdge, boundaryBottomRight, false);
                var polyLeftA = new Polyline(new[] { rightBottom, boundaryBottomRight, boundaryTopRight, rightTop, rightBottom });

                Point3d boundaryTopLeft = boundary[3];
                Point3d boundaryBottomLeft = boundary[0];
                Line windowLeftEdge = new Line(polyWindow[3], polyWindow[0]);
                // The panel before the window's left side mirrors the previous one, reaching from
                // the face's start edge to the window's left edge.
                Point3d leftBottom = AFnLine.ClosestPoint(windowLeftEdge, boundaryBottomLeft, false);
                Point3d leftTop = AFnLine.ClosestPoint(windowLeftEdge, boundaryTopLeft, false);
                var polyLeftB = new Polyline(new[] { boundaryBottomLeft, leftBottom, leftTop, boundaryTopLeft, boundaryBottomLeft });

                // The side panels take panel_depth while both spandrels above used spandrel_depth,
                // so the two kinds can project differently.
                component = new AArchComponent(polyLeftA, panel_depth);
                facadeWindowComponents.panelComponents.Append(component.GetGeometry());
                component = new AArchComponent(polyLeftB, panel_depth);
                facadeWindowComponents.panelComponents.Append(component.GetGeometry());
            }
            else
            {
                if (!BuildGappedRibbon(_hostHeight, gaps, out var cBottom, out var cTop)) return;

                double total = cBottom.GetLength();
                if (total <= RhinoMath.ZeroTolerance) return;
                // On the curved path the window is placed by arc length along cBottom, with the
                // position clamped to the range 0 to 1.
                double param = Math.Max(0.0, Math.Min(1.0, window_param_));
                double center = total * param;
                double half = window_width_ * 0.5;

                // A window as wide as the ribbon or wider is narrowed to just under the full
                // length so the trim below still has two distinct parameters.
                if (window_width_ >= total)
                {
                    half = total * .5 - 1e-9;
                }
                else
                {
                    half = Math.Max(0.0, Math.Min(half, total * 0.5 - 1e-9));
                }

                // The span is clipped to the ribbon ends without moving the centre: total 10,
                // param 0.9 and width 4 give centre 9 and a span of 7 to 10, so the window is only
                // 3 wide.
                double startLen = Math.Max(0.0, center - half);
                double endLen = Math.Min(total, center + half);

                if (!cBottom.LengthParameter(startLen, out double t0)) return;
                if (!cBottom.LengthParameter(endLen, out double t1)) return;
                // A reversed or empty parameter pair means no usable window span, and nothing is
                // built.
                if (t1 <= t0) return; // must be positive

                var cWinBottom = cBottom.Trim(t0, t1);
                if (cWinBottom == null || !cWinBottom.IsValid) return;

                // cWinTop is the sill: the window's base curve raised by height_offset_.
                // cWinTopTop is the head, window_height_ higher still.
                var cWinTop = cWinBottom.DuplicateCurve();
                cWinTop.Transform(Transform.Translation(Vector3d.ZAxis * height_offset_));

                var cWinTopTop = cWinTop.DuplicateCurve();
                cWinTopTop.Transform(Transform.Translation(Vector3d.ZAxis * window_height_));

                AArchWindowFrame windowFrame = new AArchWindowFrame(cWinTop, cWinTopTop, 0.02, windowType);
                windowFrame.GetWindowComponents(out Mesh windowFrameComponent, out Mesh glazingComponent,
                    panelMaxWidth, mullionWidth, mullionDepth);
                facadeWindowComponents.glazingComponents.Append(glazingComponent);
                facadeWindowComponents.windowframesComponents.Append(windowFrameComponent);

                // cTop is a translated copy of cBottom, so the same t0 and t1 cut the matching
                // piece from both curves.
                var spandrelBottom = cBottom.Trim(t0, t1);
                var spandrelTop = cTop.Trim(t0, t1);

                // spandrel below the window
                if (spandrelBottom != null)
                {
                    // The lower spandrel is lofted from the ribbon bottom up to the sill curve, so
                    // its height equals height_offset_.
                    if (TryBuildCurvedPanelGeometry(spandrelBottom, cWinTop, spandrel_depth, out Mesh component))
                    {
                        if (component != null && component.IsValid)
                        {
                            component.RebuildNormals(); component.UnifyNormals();
                            facadeWindowComponents.spandrelComponents.Append(component);
                        }
                    }
                }

                // spandrel above the window
                if (spandrelTop != null)
                {
                    // The upper spandrel is lofted between the ribbon top and the window head,
                    // spanning the part of the face above the window.
                    if (TryBuildCurvedPanelGeometry(spandrelTop, cWinTopTop, spandrel_depth, out Mesh innerTopComponent))
                    {
                        if (innerTopComponent != null && innerTopComponent.IsValid)
                        {
                            innerTopComponent.RebuildNormals(); innerTopComponent.UnifyNormals();
                            facadeWindowComponents.spandrelComponents.Append(innerTopComponent);
                        }
                    }
                }

                // The ribbon pieces before and after the window become the side panels. A window
                // touching either end makes that Trim return null, and the matching panel is
                // skipped.
                var bA_nose = cBottom.Trim(cBottom.Domain.T0, t0);
                var bA_tail = cBottom.Trim(t1, cBottom.Domain.T1);
                var tA_nose = cTop.Trim(cTop.Domain.T0, t0);
                var tA_tail = cTop.Trim(t1, cTop.Domain.T1);

                // side panels (outer left, outer right)
                if (bA_nose != null && tA_nose != null)
                {
                    if (TryBuildCurvedPanelGeometry(bA_nose, tA_nose, panel_depth, out Mesh component))
                    {
                        if (component != null && component.IsValid)
                        {
                            component.RebuildNormals(); component.UnifyNormals();
                            facadeWindowComponents.panelComponents.Append(component);
                        }
                    }
                }
                if (bA_tail != null && tA_tail != null)
                {
                    if (TryBuildCurvedPanelGeometry(bA_tail, tA_tail, panel_depth, out Mesh panelComponent))
                    {
                        if (panelComponent != null && panelComponent.IsValid)
                        {
                            panelComponent.RebuildNormals(); panelComponent.UnifyNormals();
                            facadeWindowComponents.panelComponents.Append(panelComponent);
                        }
                    }
                }

                // On the curved path the normals of all four collections are rebuilt and unified
                // once more after every part has been appended.
                facadeWindowComponents.glazingComponents.RebuildNormals();
                facadeWindowComponents.glazingComponents.UnifyNormals();
                facadeWindowComponents.windowframesComponents.RebuildNormals();
                facadeWindowComponents.windowframesComponents.UnifyNormals();
                facadeWindowComponents.spandrelComponents.RebuildNormals();
                facadeWindowComponents.spandrelComponents.UnifyNormals();
                facadeWindowComponents.panelComponents.RebuildNormals();
                facadeWindowComponents.panelComponents.UnifyNormals();
            }
        }

        /// <summary>
        /// Builds a curtain wall over the gapped face with AArchCurtainWall, writing straight into
        /// the glazing, frame and spandrel meshes of the out object. A straight host passes the
        /// rectangle and panelHeight_; a curved host passes the ribbon bottom and a copy raised by
        /// panelHeight_. Both paths use a fixed 0.2 value.
        /// </summary>
        public void CreateCurtainWall(double panelHeight_, double panelMaxWidth_, double mullionWidth,
            double mullionDepth, double glazingDepth, double[] gaps,
            out AFacadeCurtainWallComponents curtainWallComponent)
        {
            curtainWallComponent = new AFacadeCurtainWallComponents();

            if (_host == null) return;

            if (IsLinear())
            {
                if (!TryBuildPlanarBoundaryFromLine(_hostHeight, gaps, out Polyline boundary)) return;

                AArchCurtainWall curtainWall = new AArchCurtainWall("curtain_wall", boundary,
                    0.2, panelHeight_, panelMaxWidth_, mullionWidth, mullionDepth, glazingDepth);
                curtainWall.GetCurtainWallComponents(out curtainWallComponent.glazingComponents,
                    out curtainWallComponent.windowframesComponents, out curtainWallComponent.spandrelComponents);

            }
            else
            {
                if (!BuildGappedRibbon(_hostHeight, gaps, out var cBottom, out var cTop)) return;

                var bottomCurve = cBottom;
                Curve topCurve = bottomCurve.DuplicateCurve();
                // On the curved path the wall's top comes from panelHeight_ above the ribbon
                // bottom, not from the ribbon top, so the band between them is filled separately
                // below.
                topCurve.Transform(Transform.Translation(Vector3d.ZAxis * (panelHeight_)));

                AArchCurtainWall curtainWall = new AArchCurtainWall("curtain_wall", bottomCurve, topCurve,
                    0.2, panelMaxWidth_, mullionWidth, mullionDepth, glazingDepth);
                curtainWall.GetCurtainWallComponents(out curtainWallComponent.glazingComponents,
                    out curtainWallComponent.windowframesComponents, out curtainWallComponent.spandrelComponents);

                Mesh mullionMesh = new Mesh();
                // The band between that panel top and the ribbon top is cut into modules no wider
                // than panelMaxWidth_. Parameters from topCurve are used on cTop because both are
                // translated copies of cBottom.
                var modSplit = DivideByModule(topCurve, panelMaxWidth_, 1);
                for (int i = 0; i < modSplit.Length - 1; i++)
                {
                    double tA = modSplit[i];
                    double tB = modSplit[i + 1];
                    var ptTopA = topCurve.PointAt(tA);
                    var ptTopB = topCurve.PointAt(tB);
                    var ptBotA = cTop.PointAt(tA);
                    var ptBotB = cTop.PointAt(tB);
                    var poly = new Polyline(new[] { ptTopA, ptTopB, ptBotB, ptBotA, ptTopA });

                    Mesh quadMesh = AFnMesh.CreateQuadMeshFromPolyline(poly);
                    if (quadMesh != null)
                        mullionMesh.Append(quadMesh);
                }
                // Every band module is extruded along one normal taken at the start of the bottom
                // curve, with no per-module direction.
                var xDir = bottomCurve.TangentAt(bottomCurve.Domain.T0); xDir.Unitize();
                var normal = Vector3d.CrossProduct(xDir, Vector3d.ZAxis);
                normal.Unitize();

                AFnMesh m = new AFnMesh(mullionMesh);
                Mesh extrudedAndCapped = m.Extrude(normal * mullionDepth, true);
                if (extrudedAndCapped != null)
                {
                    extrudedAndCapped.RebuildNormals();
                    extrudedAndCapped.UnifyNormals();
                    // When the extrusion succeeds, the spandrel mesh returned by the curtain wall
                    // is replaced by this extruded band.
                    curtainWallComponent.spandrelComponents = extrudedAndCapped;
                }
            }
        }

        /// <summary>
        /// Adds pilasters at the face's start, end or both ends. A straight host gets a chamfered,
        /// nosed profile from CreatePilaster; a curved host gets a plain piece of wall, one module
        /// wide, extruded outward. PilasterSide.Left means the start only and Right the end only.
        /// </summary>
        public void CreatePilasters(double width, double depth, double nose_param, double nose_width,
            double chamfer_depth, double[] gaps, out Mesh pilastersGeometry, PilasterSide side = PilasterSide.Both)
        {
            pilastersGeometry = new Mesh();
            if (_host == null) return;

            if (IsLinear())
            {
                if (!TryBuildPlanarBoundaryFromLine(_hostHeight, gaps, out Polyline boundary)) return;

                var xDir = boundary[1] - boundary[0]; xDir.Unitize();
                // The normal is the edge direction × the face's vertical side; for a face running
                // along +X this is −Y, the same side GetReferenceNormal gives.
                var normal = Vector3d.CrossProduct(xDir, boundary[3] - boundary[0]); normal.Unitize();


                if (side != PilasterSide.Right)
                {
                    Line startBorder0 = new Line(boundary[0], boundary[3]);
                    var p0 = CreatePilaster(startBorder0, width, depth, nose_param, nose_width,
                        chamfer_depth, xDir, normal);
                    pilastersGeometry.Append(p0);
                }

                if (side != PilasterSide.Left)
                {
                    Line startBorder1 = new Line(boundary[1], boundary[2]);
                    // The end pilaster is built with −xDir so that its width grows back onto the
                    // face instead of past the end corner.
                    var p1 = CreatePilaster(startBorder1, width, depth, nose_param, nose_width,
                        chamfer_depth, -xDir, normal);
                    pilastersGeometry.Append(p1);
                }

                pilastersGeometry.RebuildNormals();
                pilastersGeometry.UnifyNormals();
            }
            else
            {
                if (!BuildGappedRibbon(_hostHeight, gaps, out var cBottom, out var cTop)) return;

                // The curved path needs at least two modules of roughly the pilaster width: a 10 m
                // ribbon with width 0.6 gives ceil(16.67) = 17 pieces of about 0.588 m. The first
                // and last pieces become the bases.
                var pilasterParams = DivideByModule(cBottom, Math.Max(0.001, width), 2);

                if (pilasterParams.Length < 2) return;
                Curve startBorder0 = cBottom.Trim(cBottom.Domain.T0, pilasterParams[Math.Min(1, pilasterParams.Length - 1)]);
                Curve startBorder1 = cBottom.Trim(pilasterParams[Math.Max(0, pilasterParams.Length - 2)], cBottom.Domain.T1);

                var basesToEmit = new List<Curve>();
                if (side != PilasterSide.Right) basesToEmit.Add(startBorder0);
                if (side != PilasterSide.Left) basesToEmit.Add(startBorder1);

                foreach (var bTemp in basesToEmit)
                {
                    if (bTemp == null) continue;

                    var b = bTemp.DuplicateCurve();
                    // The top copy is raised by the full _hostHeight, not by the gapped ribbon
                    // height, so curved pilasters run from the ribbon bottom to _hostHeight above
                    // it.
                    b.Transform(Transform.Translation(Vector3d.ZAxis * _hostHeight));

                    // Both edges become polylines with 0.01 absolute tolerance, the document angle
                    // tolerance and edge lengths from 1 to 1024, then are lofted into the pilaster
                    // face.
                    var bA = bTemp.ToPolyline(0.01, RhinoDoc.ActiveDoc.ModelAngleToleranceRadians,
                        1.0, 1024.0).ToPolyline();
                    var bB = b.ToPolyline(0.01, RhinoDoc.ActiveDoc.ModelAngleToleranceRadians,
                        1.0, 1024.0).ToPolyline();
                    var pilasterMesh = AFnMesh.CreateLoft(new[] { bA, bB });
                    if (pilasterMesh == null || !pilasterMesh.IsValid)
                    {
                        continue;
                    }
                    // Each curved pilaster is extruded along the host's start normal, not a normal
                    // local to its own base.
                    var normal = GetReferenceNormal();
                    AFnMesh mesh = new AFnMesh(pilasterMesh);
                    Mesh extrudedAndCapped = mesh.Extrude(normal * depth, true);
                    if (extrudedAndCapped != null && extrudedAndCapped.IsValid)
                    {
                        extrudedAndCapped.RebuildNormals(); extrudedAndCapped.UnifyNormals();
                        // Unwelding at 0.01 rad splits vertices across almost every crease, so
                        // each face of the box shades flat.
                        extrudedAndCapped.Unweld(0.01, true);
                        pilastersGeometry.Append(extrudedAndCapped);
                    }
                }
                pilastersGeometry.RebuildNormals(); pilastersGeometry.UnifyNormals();
                pilastersGeometry.Unweld(0.01, true);
            }
        }

        /// <summary>
        /// Builds one straight pilaster as a closed mesh: a six-point cross-section is built at
        /// each end of startBorder, the two sections are lofted, and both are capped. xDir gives
        /// the pilaster's width direction along the face and normal gives its depth direction away
        /// from it.
        /// </summary>
        private Mesh CreatePilaster(Line startBorder, double width, double depth, double nose_param,
            double nose_width, double chamfer_depth, Vector3d xDir, Vector3d normal)
        {
            Mesh c = new Mesh();
            xDir.Unitize();
            var zVec = xDir * width;
            Line topBorder = startBorder;
            Transform offsetHeightT = Transform.Translation(zVec);
            topBorder.Transform(offsetHeightT);
            Point3d p0 = startBorder.From;
            Point3d p1 = topBorder.From;

            // The nose centre is interpolated between points inset by half the nose width from
            // each side of the pilaster. With width 0.6, nose 0.2 and param 0.5, the nose runs
            // from 0.2 to 0.4 across the width.
            Point3d noseFrom = AMath.Lerp(p0 + xDir * nose_width * (0.5),
                p1 + xDir * nose_width * (-0.5), nose_param);
            Point3d noseA = noseFrom + xDir * nose_width * (-0.5);
            Point3d noseB = noseFrom + xDir * nose_width * (0.5);

            normal.Unitize();

            Transform extrudeT = Transform.Translation(normal * depth);
            // Corners outside the nose stand at depth − chamfer_depth and the nose reaches the
            // full depth: depth 0.3 with chamfer 0.05 puts the corners at 0.25.
            Transform chamferT = Transform.Translation(normal * (depth - chamfer_depth));

            Line chamfer0 = startBorder;
            chamfer0.Transform(chamferT);

            Line chamfer1 = topBorder;
            chamfer1.Transform(chamferT);

            Line nose0 = startBorder;
            Transform translate0 = Transform.Translation(noseA - p0);
            nose0.Transform(translate0);
            nose0.Transform(extrudeT);

            Line nose1 = startBorder;
            Transform translate1 = Transform.Translation(noseB - p0);
            nose1.Transform(translate1);
            nose1.Transform(extrudeT);

            // The section runs from the wall edge to the chamfered corner, across the nose, back
            // to the other chamfered corner and the other wall edge, then closes. pB is the same
            // section at the far end of the edge.
            var pA = new Polyline(new Point3d[] { startBorder.From, chamfer0.From, nose0.From, nose1.From ,
                chamfer1.From, topBorder.From ,startBorder.From });
            var pB = new Polyline(new Point3d[] { startBorder.To, chamfer0.To, nose0.To, nose1.To ,
                chamfer1.To , topBorder.To, startBorder.To });

            // Loft and caps are combined into one mesh. A mesh that is null or invalid after
            // capping is still returned, with a console message.
            c = AFnMesh.CreateLoft(new[] { pA, pB });
            var p0Mesh = Mesh.CreateFromClosedPolyline(pA);
            if (p0Mesh != null && p0Mesh.IsValid) c.Append(p0Mesh);
            var p1Mesh = Mesh.CreateFromClosedPolyline(pB);

            if (p1Mesh != null && p1Mesh.IsValid) c.Append(p1Mesh);
            if (c != null && c.IsValid)
            {
                c.RebuildNormals(); c.UnifyNormals(); c.Unweld(0.01, true);
            }
            else
            {
                RhinoApp.WriteLine("TelmeLor: pilaster mesh failed to generate");
            }
            return c;
        }


        /// <summary>
        /// Adds a horizontal string course below the face's top. A straight host gets CreateBeam's
        /// chamfered, nosed profile hanging down from the top edge. A curved host gets the band
        /// between the ribbon top and a copy lowered by height, extruded along the start normal by
        /// depth.
        /// </summary>
        public void CreateTopStringCourse(double height, double depth, double nose_param,
            double nose_height, double chamfer_depth, double[] gaps, out Mesh beamsComponents)
        {
            beamsComponents = new Mesh();
            if (_host == null) return;

            if (IsLinear())
            {
                if (!TryBuildPlanarBoundaryFromLine(_hostHeight, gaps, out Polyline boundary)) return;

                var dir = boundary[1] - boundary[0]; dir.Unitize();
                var normal = Vector3d.CrossProduct(dir, boundary[3] - boundary[0]); normal.Unitize();

                Line startBorder = new Line(boundary[3], boundary[2]);
                // lineDir points from the top edge down toward the bottom corner, so CreateBeam's
                // height grows downward into the face.
                Vector3d lineDir = boundary[0] - boundary[3]; lineDir.Unitize();
                var b = CreateBeam(startBorder, height, depth, nose_param, nose_height, chamfer_depth, lineDir, normal);
                beamsComponents.Append(b);
                beamsComponents.RebuildNormals(); beamsComponents.UnifyNormals();
            }
            else
            {
                if (!BuildGappedRibbon(_hostHeight, gaps, out var cBottom, out var cTop)) return;

                var baseTopCurve = cTop;
                var stringCourseCurve = baseTopCurve.DuplicateCurve();
                stringCourseCurve.Transform(Transform.Translation(-Vector3d.ZAxis * height));

                var pAbs = 0.01;
                var pAng = RhinoDoc.ActiveDoc.ModelAngleToleranceRadians;

                // Both curves become polylines with 0.01 absolute tolerance, the document angle
                // tolerance and edge lengths between 1 and 2048 before the loft.
                var pBase = baseTopCurve.ToPolyline(pAbs, pAng, 1.0, 2048.0).ToPolyline();
                var pString = stringCourseCurve.ToPolyline(pAbs, pAng, 1.0, 2048.0).ToPolyline();
                var beamLoft = AFnMesh.CreateLoft(new[] { pBase, pString });

                if (beamLoft != null && beamLoft.IsValid)
                {
                    // As on the other curved paths, the whole band is extruded along the normal at
                    // the host's start.
                    var normal = GetReferenceNormal() * depth;
                    AFnMesh beamDetail = new AFnMesh(beamLoft);
                    var beamMesh = beamDetail.Extrude(normal, true);
                    if (beamMesh != null) beamsComponents.Append(beamMesh);
                }
                beamsComponents.RebuildNormals(); beamsComponents.UnifyNormals();
            }
        }

        /// <summary>
        /// Mirror of CreateTopStringCourse at the face's bottom: the straight profile grows upward
        /// from the bottom edge, and the curved band rises from the ribbon bottom by height.
        /// </summary>
        public void CreateBottomStringCourse(double height, double depth, double nose_param,
            double nose_height, double chamfer_depth, double[] gaps, out Mesh beamsComponents)
        {
            beamsComponents = new Mesh();
            if (_host == null) return;

            if (IsLinear())
            {
                if (!TryBuildPlanarBoundaryFromLine(_hostHeight, gaps, out Polyline boundary)) return;

                var dir = boundary[1] - boundary[0]; dir.Unitize();
                var normal = Vector3d.CrossProduct(dir, boundary[3] - boundary[0]); normal.Unitize();

                Line startBorder = new Line(boundary[0], boundary[1]);
                // lineDir points from the bottom edge up the face's start side, so the beam's
                // height grows upward.
                Vector3d lineDir = boundary[3] - boundary[0]; lineDir.Unitize();

                var b = CreateBeam(startBorder, height, depth, nose_param, nose_height, chamfer_depth, lineDir, normal);
                beamsComponents.Append(b);
                beamsComponents.RebuildNormals(); beamsComponents.UnifyNormals();
            }
            else
            {
                if (!BuildGappedRibbon(_hostHeight, gaps, out var cBottom, out var cTop)) return;

                var baseTopCurve = cBottom.DuplicateCurve();
                var stringCourseCurve = cBottom.DuplicateCurve();
                stringCourseCurve.Transform(Transform.Translation(Vector3d.ZAxis * height));

                var pAbs = 0.01;
                var pAng = RhinoDoc.ActiveDoc.ModelAngleToleranceRadians;

                var pBase = baseTopCurve.ToPolyline(pAbs, pAng, 1.0, 2048.0).ToPolyline();
                var pString = stringCourseCurve.ToPolyline(pAbs, pAng, 1.0, 2048.0).ToPolyline();
                var beamLoft = AFnMesh.CreateLoft(new[] { pBase, pString });

                if (beamLoft != null && beamLoft.IsValid)
                {
                    var normal = GetReferenceNormal() * depth;
                    AFnMesh beamDetail = new AFnMesh(beamLoft);
                    var beamMesh = beamDetail.Extrude(normal, true);
                    if (beamMesh != null) beamsComponents.Append(beamMesh);
                }
                beamsComponents.RebuildNormals(); beamsComponents.UnifyNormals();
            }
        }

        /// <summary>
        /// Builds a straight horizontal beam with the same chamfered, nosed cross-section as
        /// CreatePilaster. Height is measured along downDir, depth along outDir, and the section is
        /// lofted along startLine and capped at both ends.
        /// </summary>
        private Mesh CreateBeam(Line startLine, double height, double depth, double nose_param,
            double nose_height, double chamfer_depth, Vector3d downDir, Vector3d outDir)
        {
            Mesh c = new Mesh();

            downDir.Unitize();
            var vDown = downDir * height;

            Line otherLine = startLine;
            otherLine.Transform(Transform.Translation(vDown));

            Point3d p0 = startLine.From;
            Point3d p1 = otherLine.From;

            // With height 0.4, nose_height 0.1 and nose_param 0 the nose spans 0 to 0.1 from the
            // start edge; with 1 it spans 0.3 to 0.4.
            Point3d noseBase = AMath.Lerp(p0 + downDir * (0.5 * nose_height),
                                          p1 + downDir * (-0.5 * nose_height), nose_param);
            Point3d noseA = noseBase + downDir * (-0.5 * nose_height);
            Point3d noseB = noseBase + downDir * (0.5 * nose_height);

            outDir.Unitize();

            Transform extrudeT = Transform.Translation(outDir * depth);
            Transform chamferT = Transform.Translation(outDir * (depth - chamfer_depth));

            // chamfered outer borders
            Line chamfer0 = startLine;
            chamfer0.Transform(chamferT);

            Line chamfer1 = otherLine;
            chamfer1.Transform(chamferT);

            // noses are extruded fully to `depth`
            Line nose0 = startLine;
            nose0.Transform(Transform.Translation(noseA - p0)); // height-shift
            nose0.Transform(extrudeT); // depth-extension

            Line nose1 = startLine;
            nose1.Transform(Transform.Translation(noseB - p0)); // height-shift
            nose1.Transform(extrudeT); // depth-extension

            // Same section order as the pilaster: edge, chamfer, nose, nose, chamfer, far edge,
            // closed back to the start.
            var profileA = new Polyline(new[]
            {
        startLine.From, chamfer0.From, nose0.From, nose1.From, chamfer1.From,
        otherLine.From, startLine.From
    });

            var profileB = new Polyline(new[]
            {
        startLine.To, chamfer0.To, nose0.To, nose1.To, chamfer1.To,
        otherLine.To, startLine.To
    });

            c = AFnMesh.CreateLoft(new[] { profileA, profileB });

            var capA = Mesh.CreateFromClosedPolyline(profileA);
            if (capA != null && capA.IsValid) c.Append(capA);

            var capB = Mesh.CreateFromClosedPolyline(profileB);
            if (capB != null && capB.IsValid) c.Append(capB);

            // The result is returned even when it failed to build; the console message is the only
            // sign of the failure.
            if (c != null && c.IsValid)
            {
                c.RebuildNormals();
                c.UnifyNormals();
                c.Unweld(0.01, true);
            }
            else
            {
                RhinoApp.WriteLine("TelmeLor: beam mesh failed to generate");
            }
            return c;
        }


        /// <summary>
        /// Sweeps the chamfered, nosed beam section along a whole planar polyline. Mitered offsets
        /// give the outer outlines, and the layers are lofted in section order into one continuous
        /// mesh. Non-planar or empty input leaves mesh as an empty mesh.
        /// </summary>
        public static void CreateContinuousBeam(Polyline polyIn, double height, double depth,
            double nose_param, double nose_height, double chamfer_depth, double[] padding,
            Vector3d dirHeight, out Mesh mesh)
        {
            mesh = new Mesh();
            Polyline polyLine = AFnPolyline.SanitizePolyline(polyIn);
            polyLine = AFnPolyline.SimplifyPolyline(polyLine);
            if (polyLine == null || !polyLine.ToNurbsCurve().IsPlanar()) return;

            if (padding != null && padding.Length == 4)
            {
                // With four padding values, the path moves vertically by padding[1] − padding[0]:
                // padding {0.3, 0.1, …} lowers it by 0.2.
                Transform paddingRemoveTransform = Transform.Translation(new Vector3d(0.0, 0.0, padding[1] - padding[0]));
                polyLine.Transform(paddingRemoveTransform);
            }
            dirHeight.Unitize();

            Vector3d dirPoly0 = polyLine[1] - polyLine[0];
            dirPoly0.Unitize();
            Vector3d outDirZ = Vector3d.CrossProduct(dirPoly0, Vector3d.ZAxis);
            // polyA is the outline at full depth and polyAc the chamfer outline at depth −
            // chamfer_depth, both offset in the plane with −Z as the normal. A failure of either
            // leaves the empty mesh.
            Polyline polyA = AFnPolyline.OffsetPolylineMitered(polyLine, depth, -Vector3d.ZAxis);
            if (polyA == null || !polyA.IsValid)
            {
                return;
            }
            Polyline polyAc = AFnPolyline.OffsetPolylineMitered(polyLine, depth - chamfer_depth, -Vector3d.ZAxis);
            if (polyAc == null || !polyAc.IsValid)
            {
                return;
            }
            Transform extrudeT = Transform.Translation(dirHeight * height);
            
            Point3d p0 = polyA[0];
            Point3d p1 = p0;
            p1.Transform(extrudeT);
            // Nose heights are found at the first vertex of polyA and then applied as translations
            // to the whole outline, so the nose stays at one height along the path.
            Point3d noseFrom = AMath.Lerp(p0 + dirHeight * nose_height * (0.5),
                                p1 + dirHeight * nose_height * (-0.5), nose_param);
            Point3d noseA = noseFrom + dirHeight * nose_height * (-0.5);
            Point3d noseB = noseFrom + dirHeight * nose_height * (0.5);
            Transform noseAT = Transform.Translation(noseA-p0);
            Transform noseBT = Transform.Translation(noseB-p0);

            Polyline polyTop = polyLine.Duplicate();
            Polyline polyC = polyAc.Duplicate();
            Polyline polyNoseA = polyA.Duplicate();
            polyNoseA.Transform(noseAT);
            Polyline polyNoseB = polyA.Duplicate();
            polyNoseB.Transform(noseBT);
            Polyline polyD = polyAc.Duplicate();
            polyD.Transform(extrudeT);
            Polyline polyBottom = polyLine.Duplicate();
            polyBottom.Transform(extrudeT);
            // Loft order: path, chamfer outline, nose bottom, nose top, raised chamfer outline,
            // raised path. This traces the section from the wall out to the nose and back. The
            // result of CreateLoft replaces the out mesh directly.
            mesh = AFnMesh.CreateLoft(new[] { polyTop, polyC, polyNoseA , polyNoseB, polyD, polyBottom });
            if (mesh == null || mesh.Vertices.Count == 0)
            {
                RhinoApp.WriteLine("TelmeLor: Mesh lofting failed in CreateContinuousBeam.");
            }
            else
            {
                mesh.RebuildNormals();
                mesh.UnifyNormals();
                mesh.Unweld(0.01, true);
            }
        }

        /// <summary>
        /// Curve overload: a planar curve is turned into a polyline (0.001 tolerance, document
        /// angle tolerance, edge lengths from 0.01 upward) and passed to the polyline overload.
        /// Null, non-planar or degenerate input leaves an empty mesh.
        /// </summary>
        public static void CreateContinuousBeam(Curve curveIn, double height, double depth,
            double nose_param, double nose_height, double chamfer_depth, double[] padding,
            Vector3d dirHeight, out Mesh mesh)
        {
            mesh = new Mesh();
            if (curveIn == null) return;
            Curve curveLine = (Curve)curveIn.Duplicate();
            if (!curveLine.IsPlanar())
            {
                return;
            }
            Polyline polyline = curveLine.ToPolyline(0.001,
                RhinoDoc.ActiveDoc.ModelAngleToleranceRadians, 0.01, 1e9)?.ToPolyline();
            if (polyline == null || !polyline.IsValid || polyline.Count < 2)
            {
                return;
            }

            CreateContinuousBeam(polyline, height, depth, nose_param, nose_height,
                chamfer_depth,padding, dirHeight, out mesh);
        }

        /// <summary>
        /// Adds horizontal louver blades across the gapped face. Each blade is an inclined strip
        /// running from the facade out by depth·cos(angle) and up by depth·sin(angle), thickened by
        /// thickness along its face normal. Angle 0 gives a flat blade depth deep; 90 gives a
        /// vertical one.
        /// </summary>
        public void CreateHorizontalLouvers(double separationDistance, double depth, double thickness,
            double angleDeg, double facadeOffset, double[] gaps, out Mesh louvers)
        {
            louvers = new Mesh();
            if (_host == null) return;

            if (IsLinear())
            {
                if (!TryBuildPlanarBoundaryFromLine(_hostHeight, gaps, out Polyline outPerimPts)) return;

                Mesh baseShape = new Mesh();
                Mesh outPerimQuad = AFnMesh.CreateQuadMeshFromPolyline(outPerimPts);
                if (outPerimQuad == null) return;
                baseShape.Append(outPerimQuad);

                // curveLeft is the face's bottom edge and curveRight its top edge; the blade
                // levels are interpolated between these two.
                Line curveLeft = new Line(outPerimPts[0], outPerimPts[1]);
                Line curveRight = new Line(outPerimPts[3], outPerimPts[2]);

                // The facade normal is the bottom edge direction × Z, and every blade is first
                // moved out by facadeOffset along it.
                var facadeNormal = Vector3d.CrossProduct(curveLeft.Direction, Vector3d.ZAxis);
                facadeNormal.Unitize();
                Vector3d vOffsetFacade = facadeNormal * facadeOffset;
                Transform tOffsetFacade = Transform.Translation(vOffsetFacade);

                NurbsCurve cLeft = curveLeft.ToNurbsCurve();
                cLeft.Transform(tOffsetFacade);
                NurbsCurve cRight = curveRight.ToNurbsCurve();
                cRight.Transform(tOffsetFacade);

                var distance = curveLeft.From.DistanceTo(curveRight.From);
                // The number of blades is the face height divided by the spacing, rounded down:
                // height 2.7 with spacing 0.5 gives 5. A face shorter than one spacing gives 0
                // levels, no tween curves, and an early return.
                int numLevels = (int)(distance / separationDistance);
                Curve[] levels = Curve.CreateTweenCurves(cLeft, cRight, numLevels, 0.001);
                if (levels == null || levels.Length == 0) return;

                double angleRad = RhinoMath.ToRadians(angleDeg);
                // With depth 0.3 and angle 45°, both components are about 0.212: one copy of the
                // level line is raised by that much and the other pushed out by that much.
                Vector3d vDepthZ = Vector3d.ZAxis * (depth * Math.Sin(angleRad));
                Vector3d vDepthD = facadeNormal * (depth * Math.Cos(angleRad));

                Transform tDepthZ = Transform.Translation(vDepthZ);
                Transform tDepthD = Transform.Translation(vDepthD);

                foreach (var curve in levels)
                {
                    var pTop = curve.ToPolyline(0.001, 0.1, 0.01, 1e8).ToPolyline();
                    var pLoftTop = pTop.Duplicate();
                    pLoftTop.Transform(tDepthZ);
                    var pLoftBottom = pTop.Duplicate();
                    pLoftBottom.Transform(tDepthD);

                    var g = AFnMesh.CreateLoft(new[] { pLoftBottom, pLoftTop });
                    if (g != null && g.IsValid)
                    {
                        g.RebuildNormals();
                        // The extrusion follows the first face's normal, which for a flat strip is
                        // the normal of the whole blade.
                        var normal = (Vector3d)g.FaceNormals[0];
                        normal.Unitize();
                        normal *= thickness;
                        AFnMesh gDetail = new AFnMesh(g);
                        Mesh g2 = gDetail.Extrude(normal, true);
                        if (g2 != null && g2.IsValid) louvers.Append(g2);
                    }
                }
                louvers.RebuildNormals(); louvers.UnifyNormals(); louvers.Unweld(0.01, true);
            }
            else
            {
                if (!BuildGappedRibbon(_hostHeight, gaps, out var cBottom, out var cTop)) return;

                // The curved path spaces levels over the full _hostHeight, at least one level, and
                // the loop includes both ends. Height 3 with spacing 0.5 gives 6 levels and 7
                // blades, at 0, 0.5, … 3 above the offset ribbon bottom.
                var centerLineHeight = _hostHeight;
                var numLevels = Math.Max(1, (int)(centerLineHeight / separationDistance));
                double angleRad = RhinoMath.ToRadians(angleDeg);
                double depthHorizontalOffset = depth * Math.Cos(angleRad);
                double depthVerticalOffset = depth * Math.Sin(angleRad);

                var normal = GetReferenceNormal();
                var offsetFacade = Transform.Translation(normal * facadeOffset);

                Curve rail0 = cBottom.DuplicateCurve(); rail0.Transform(offsetFacade);
                Curve rail1 = cTop.DuplicateCurve(); rail1.Transform(offsetFacade);

                var pAbs = 0.01;
                var pAng = RhinoDoc.ActiveDoc.ModelAngleToleranceRadians;

                for (int levelIdx = 0; levelIdx <= numLevels; levelIdx++)
                {
                    double param = (double)levelIdx / (double)numLevels;

                    var tempScanCurve = rail0.DuplicateCurve();
                    tempScanCurve.Transform(Transform.Translation(Vector3d.ZAxis * (centerLineHeight * param)));

                    Polyline pTop = tempScanCurve.ToPolyline(pAbs, pAng, 1.0, 4096.0).ToPolyline();

                    Polyline pLoftTop = pTop.Duplicate();
                    pLoftTop.Transform(Transform.Translation(Vector3d.ZAxis * depthVerticalOffset));

                    Polyline pLoftBottom = pTop.Duplicate();
                    pLoftBottom.Transform(Transform.Translation(normal * depthHorizontalOffset));

                    var g = AFnMesh.CreateLoft(new[] { pLoftBottom, pLoftTop });
                    if (g != null && g.IsValid)
                    {
                        g.RebuildNormals();
                        // When the loft has no faces, the reference normal is used for the
                        // thickness direction instead.
                        var n = g.FaceNormals.Count > 0 ? (Vector3d)g.FaceNormals[0] : normal;
                        n.Unitize();
                        n *= thickness;

                        AFnMesh extrudedDetail = new AFnMesh(g);
                        Mesh extrusionOut = extrudedDetail.Extrude(n, true);
                        if (extrusionOut != null && extrusionOut.IsValid) louvers.Append(extrusionOut);
                    }
                }

                louvers.RebuildNormals(); louvers.UnifyNormals(); louvers.Unweld(0.01, true);
            }
        }

        /// <summary>
        /// Adds vertical fins across the gapped face. On a straight host the fins are vertical
        /// lines interpolated between the face's start and end sides, each made into a strip
        /// reaching depth·cos(angle) out from the facade and depth·sin(angle) along the face, then
        /// thickened.
        /// </summary>
        public void CreateVerticalLouvers(double separationDistance, double depth, double thickness,
            double angleDeg, double facadeOffset, double[] gaps, out Mesh louvers)
        {
            louvers = new Mesh();
            if (_host == null) return;

            if (IsLinear())
            {
                if (!TryBuildPlanarBoundaryFromLine(_hostHeight, gaps, out Polyline outPerimPts)) return;

                Line curveLeft = new Line(outPerimPts[0], outPerimPts[3]);
                Line curveRight = new Line(outPerimPts[1], outPerimPts[2]);

                var facadeNormal = Vector3d.CrossProduct(outPerimPts[1] - outPerimPts[0], Vector3d.ZAxis);
                facadeNormal.Unitize();
                Vector3d vOffsetFacade = facadeNormal * facadeOffset;
                Transform tOffsetFacade = Transform.Translation(vOffsetFacade);

                NurbsCurve cLeft = curveLeft.ToNurbsCurve();
                cLeft.Transform(tOffsetFacade);
                NurbsCurve cRight = curveRight.ToNurbsCurve();
                cRight.Transform(tOffsetFacade);

                var distance = curveLeft.From.DistanceTo(curveRight.From);
                // The fin count is the bottom width divided by the spacing, rounded down: a 9 m
                // face with spacing 1 gives 9 fins between the two side edges.
                int numLevels = (int)(distance / separationDistance);
                Curve[] levels = Curve.CreateTweenCurves(cLeft, cRight, numLevels, 0.001);
                if (levels == null || levels.Length == 0) return;

                double angleRad = RhinoMath.ToRadians(angleDeg);
                var vecDir = outPerimPts[1] - outPerimPts[0];
                vecDir.Unitize();
                // Here the sine part runs along the facade direction instead of upward, so the
                // angle turns the fins in plan.
                Vector3d vDepthZ = vecDir * (depth * Math.Sin(angleRad));
                Vector3d vDepthD = facadeNormal * (depth * Math.Cos(angleRad));
                Transform tDepthZ = Transform.Translation(vDepthZ);
                Transform tDepthD = Transform.Translation(vDepthD);

                foreach (var curve in levels)
                {
                    var pTop = curve.ToPolyline(0.001, 0.1, 0.01, 1e8).ToPolyline();
                    var pLoftTop = pTop.Duplicate();
                    pLoftTop.Transform(tDepthZ);
                    var pLoftBottom = pTop.Duplicate();
                    pLoftBottom.Transform(tDepthD);

                    var g = AFnMesh.CreateLoft(new[] { pLoftBottom, pLoftTop });
                    if (g != null && g.IsValid)
                    {
                        g.RebuildNormals();
                        var normal = (Vector3d)g.FaceNormals[0];
                        normal.Unitize();
                        normal *= thickness;
                        AFnMesh gDetail = new AFnMesh(g);
                        Mesh g2 = gDetail.Extrude(normal, true);
                        if (g2 != null && g2.IsValid) louvers.Append(g2);
                    }
                }
                louvers.RebuildNormals(); louvers.UnifyNormals(); louvers.Unweld(0.01, true);
            }
            else
            {
                if (!BuildGappedRibbon(_hostHeight, gaps, out var cBottom, out var cTop)) return;

                // The curved path splits the ribbon bottom into pieces no longer than the spacing,
                // with at least two pieces. It lofts each offset piece against a copy shifted
                // along the piece's mid tangent by depth·sin(angle), then thickens the result.
                var levels = DivideByModule(cBottom, separationDistance, 2);
                double angleRad = RhinoMath.ToRadians(angleDeg);
                double depthHorizontalOffset = depth * Math.Cos(angleRad);
                double depthVerticalOffset = depth * Math.Sin(angleRad);

                var normal = GetReferenceNormal();
                var offsetFacade = Transform.Translation(normal * facadeOffset);

                Curve riserGap = cBottom.DuplicateCurve(); riserGap.Transform(offsetFacade);
                Curve riserHead = cTop.DuplicateCurve(); riserHead.Transform(offsetFacade);

                var pAbs = 0.01;
                var pAng = RhinoDoc.ActiveDoc.ModelAngleToleranceRadians;

                for (int i = 0; i < levels.Length - 1; i++)
                {
                    double a = levels[i];
                    double b = levels[i + 1];

                    Curve sectGap = riserGap.Trim(a, b);
                    Curve sectHead = riserHead.Trim(a, b);
                    // A piece that cannot be trimmed from either offset curve is skipped; the
                    // other pieces are still built.
                    if (sectGap == null || sectHead == null) continue;

                    var tan = riserGap.TangentAt((a + b) * 0.5); tan.Unitize();
                    var vDepthZ = tan * depthVerticalOffset;

                    Polyline pTop = sectGap.ToPolyline(pAbs, pAng, 1.0, 2048.0).ToPolyline();
                    Polyline pLoftBottom = sectHead.ToPolyline(pAbs, pAng, 1.0, 2048.0).ToPolyline();

                    Polyline pLoftTop = pTop.Duplicate();
                    pLoftTop.Transform(Transform.Translation(vDepthZ));

                    Polyline pBottom = pLoftBottom.Duplicate();
                    pBottom.Transform(Transform.Translation(normal * depthHorizontalOffset));

                    var g = AFnMesh.CreateLoft(new[] { pTop, pLoftTop });
                    if (g != null && g.IsValid)
                    {
                        g.RebuildNormals();
                        var n = g.FaceNormals.Count > 0 ? (Vector3d)g.FaceNormals[0] : normal;
                        n.Unitize();
                        n *= thickness;

                        AFnMesh extrudedDetail = new AFnMesh(g);
                        Mesh extrusionOut = extrudedDetail.Extrude(n, true);
                        if (extrusionOut != null && extrusionOut.IsValid) louvers.Append(extrusionOut);
                    }
                }

                louvers.RebuildNormals(); louvers.UnifyNormals(); louvers.Unweld(0.01, true);
            }
        }

        /// <summary>
        /// Builds horizontal louvers along a whole planar polyline through one storey. The path is
        /// raised by padding[1] and offset by facadeOffset. A copy is lifted by levelHeight −
        /// (padding[0] + padding[1]), and blade lines are tweened between the two.
        /// </summary>
        public static void CreateContinuousHorizontalLouvers(Polyline polyIn, double levelHeight,
            double separationDistance, double depth, double thickness, double angleDeg,
            double facadeOffset, double[] padding, out Mesh louvers)
        {
            louvers = new Mesh();

            Polyline polyLine = AFnPolyline.SanitizePolyline(polyIn);
            polyLine = AFnPolyline.SimplifyPolyline(polyLine);
            if (polyLine == null || !polyLine.ToNurbsCurve().IsPlanar()) return;

            if (padding != null && padding.Length == 4)
            {
                Transform paddingNewTransform = Transform.Translation(new Vector3d(0.0, 0.0, padding[1]));
                polyLine.Transform(paddingNewTransform);
            }

            Vector3d dirPoly0 = polyLine[1] - polyLine[0];
            dirPoly0.Unitize();
            Vector3d outDirZ = Vector3d.CrossProduct(dirPoly0, Vector3d.ZAxis);
            outDirZ.Unitize();


            // AFnPolyline.Offset is called with −Z as the plane normal and the flag false; a
            // failed offset ends the build with an empty mesh.
            Polyline polyLine2 = AFnPolyline.Offset(polyLine, -Vector3d.ZAxis, facadeOffset, false);

            if (polyLine2 == null || !polyLine2.IsValid)
            {
                return;
            }

            double paddingInfloor = 0.0;
            if (padding != null && padding.Length == 4)
            {
                paddingInfloor = padding[0] + padding[1];
            }

            Transform tOffsetZ = Transform.Translation(new Vector3d(0.0, 0.0, levelHeight - paddingInfloor));
            Polyline left = polyLine2.Duplicate();
            left.Transform(tOffsetZ);

            NurbsCurve topMost = polyLine2.ToNurbsCurve();
            NurbsCurve cRightMost = left.ToNurbsCurve();
            var distance = polyLine2[0].DistanceTo(left[0]);
            // Blade count is the lift divided by the spacing, rounded down: levelHeight 3.2 with
            // padding {0.3, 0.2, …} lifts 2.7, and spacing 0.5 gives 5. Fewer than two blades
            // builds nothing.
            var levelsInt = (int)(distance / separationDistance);
            if (levelsInt < 2)
            {
                return;
            }
            Curve[] tweenLevels = Curve.CreateTweenCurves(topMost, cRightMost, levelsInt, 0.001);

            if (tweenLevels == null || tweenLevels.Length == 0)
            {
                RhinoApp.WriteLine("TelmeLor: Tween curves creation failed.");
            }
            else
            {
                double angleRad = RhinoMath.ToRadians(angleDeg);
                Vector3d vDepthZ = Vector3d.ZAxis * (depth * Math.Sin(angleRad));
                // Unlike the face-based builders, the outward part of each blade comes from a
                // polyline offset of each level by depth·cos(angle), so it follows corners in the
                // path.
                double vDepthD = depth * Math.Cos(angleRad);

                Transform tDepthZ = Transform.Translation(vDepthZ);

                foreach (var curve in tweenLevels)
                {
                    Polyline curvePoly = curve.ToPolyline(0.001, 0.1, 0.01, 1e8).ToPolyline();
                    if (curvePoly == null || !curvePoly.IsValid) continue;
                    curvePoly = AFnPolyline.SanitizePolyline(curvePoly);
                    curvePoly = AFnPolyline.SimplifyPolyline(curvePoly);
                    Polyline pLoftTop = curvePoly.Duplicate();
                    pLoftTop.Transform(tDepthZ);
                    Polyline pLoftBottom = AFnPolyline.Offset(curvePoly, -Vector3d.ZAxis, vDepthD, false);

                    // A level whose offset outline has a different vertex count from its raised
                    // copy is skipped with a message rather than lofted.
                    if (pLoftBottom.Count != pLoftTop.Count)
                    {
                        RhinoApp.WriteLine("TelmeLor: Louver Mesh Create Loft failed");
                        continue;
                    }

                    var g = AFnMesh.CreateLoft(new[] { pLoftBottom, pLoftTop });
                    if (g != null && g.IsValid)
                    {
                        g.RebuildNormals();
                        var normal = (Vector3d)g.FaceNormals[0];
                        normal.Unitize();
                        normal *= thickness;
                        AFnMesh gDetail = new AFnMesh(g);
                        Mesh extrudedAndCapped = gDetail.Extrude(normal, true);

                        if (extrudedAndCapped != null && extrudedAndCapped.IsValid)
                        {
                            louvers.Append(extrudedAndCapped);
                        }
                    }
                }
                louvers.RebuildNormals();
                louvers.UnifyNormals();
                louvers.Unweld(0.01, true);
            }
        }

        /// <summary>
        /// Curve overload: the planar curve is converted with 0.001 tolerance and the document
        /// angle tolerance, cleaned with SanitizePolyline and SimplifyPolyline, and passed to the
        /// polyline overload.
        /// </summary>
        public static void CreateContinuousHorizontalLouvers(Curve curveIn, double levelHeight,
            double separationDistance, double depth, double thickness, double angleDeg,
            double facadeOffset, double[] padding, out Mesh louvers)
        {
            louvers = new Mesh();
            if (curveIn == null) return;
            Curve curveLine = (Curve)curveIn.Duplicate();
            if (!curveLine.IsPlanar())
            {
                return;
            }
            Polyline polyline = curveLine.ToPolyline(0.001,
                RhinoDoc.ActiveDoc.ModelAngleToleranceRadians, 0.01, 1e9)?.ToPolyline();
            if (polyline == null || !polyline.IsValid || polyline.Count < 2)
            {
                return;
            }

            polyline = AFnPolyline.SanitizePolyline(polyline);
            polyline = AFnPolyline.SimplifyPolyline(polyline);
            CreateContinuousHorizontalLouvers(polyline, levelHeight, separationDistance,
                depth, thickness, angleDeg, facadeOffset, padding, out louvers);
        }

        /// <summary>
        /// Builds vertical fins along a whole planar polyline. Fin stations are spaced by arc
        /// length along the offset lower outline, and each fin is a vertical line from the lower
        /// outline up to its lifted copy. The fin is made into a strip that turns with the local
        /// tangent and then thickened.
        /// </summary>
        public static void CreateContinuousVerticalLouvers(Polyline polyIn, double levelHeight,
            double separationDistance, double depth, double thickness, double angleDeg,
            double facadeOffset, double[] padding, out Mesh louvers)
        {
            louvers = new Mesh();

            Polyline polyLine = AFnPolyline.SanitizePolyline(polyIn);
            polyLine = AFnPolyline.SimplifyPolyline(polyLine);
            if (polyLine == null || !polyLine.ToNurbsCurve().IsPlanar()) return;

            if (padding != null && padding.Length == 4)
            {
                Transform paddingNewTransform = Transform.Translation(new Vector3d(0.0, 0.0, padding[1]));
                polyLine.Transform(paddingNewTransform);
            }

            Polyline polyLine2 = AFnPolyline.Offset(polyLine,-Vector3d.ZAxis,facadeOffset, false);

            if (polyLine2 == null || !polyLine2.IsValid)
            {
                return;
            }

            double paddingInfloor = 0.0;
            if (padding != null && padding.Length == 4)
                paddingInfloor = padding[0] + padding[1];

            Transform tOffsetZ = Transform.Translation(new Vector3d(0.0, 0.0, levelHeight - paddingInfloor));
            Polyline left = polyLine2.Duplicate();
            left.Transform(tOffsetZ);

            NurbsCurve cLeftNC = polyLine2.ToNurbsCurve();
            NurbsCurve cRightNC = left.ToNurbsCurve();

            // DivideByLength with ends included gives the fin parameters; a path shorter than the
            // spacing returns nothing, and the build stops.
            double[] tValues = cLeftNC.DivideByLength(separationDistance, true);
            if (tValues == null || tValues.Length == 0) return;

            double angleRad = RhinoMath.ToRadians(angleDeg);

            foreach (var t in tValues)
            {
                // On a closed path the last division parameter lands on the starting point, so it
                // is skipped to avoid a duplicate fin.
                if (polyLine2.IsClosed && t == tValues[tValues.Length - 1])
                {
                    continue;
                }
                Point3d p0 = polyLine2.PointAt(t);
                Point3d p1 = left.PointAt(t);
                NurbsCurve levelCurve = new Line(p0, p1).ToNurbsCurve();

                double tClosest;
                // The tangent is read at the closest point on the NURBS form, so a fin at a corner
                // takes the direction of the segment the closest point lands on.
                cLeftNC.ClosestPoint(p0, out tClosest);
                Vector3d curveTangent = cLeftNC.TangentAt(tClosest);
                curveTangent.Unitize();
                Vector3d vDepthZ = curveTangent * (depth * Math.Sin(angleRad));

                Vector3d xaxis = Vector3d.CrossProduct(curveTangent, Vector3d.ZAxis);
                xaxis.Unitize();
                // Per fin, depth·sin(angle) runs along the local tangent and depth·cos(angle) runs
                // out along tangent × Z, which is horizontal and perpendicular to the path.
                Vector3d vDepthD = xaxis * (depth * Math.Cos(angleRad));
                Transform tDepthZ = Transform.Translation(vDepthZ);
                Transform tDepthD = Transform.Translation(vDepthD);

                Polyline curvePoly = levelCurve.ToPolyline(0.001, 0.1, 0.01, 1e8).ToPolyline();
                curvePoly = AFnPolyline.SanitizePolyline(curvePoly);
                curvePoly = AFnPolyline.SimplifyPolyline(curvePoly);

                Polyline pLoftTop = curvePoly.Duplicate();
                pLoftTop.Transform(tDepthZ);
                Polyline pLoftBottom = curvePoly.Duplicate();
                pLoftBottom.Transform(tDepthD);

                var g = AFnMesh.CreateLoft(new[] { pLoftBottom, pLoftTop });
                if (g != null && g.IsValid)
                {
                    g.RebuildNormals();
                    var normal = (Vector3d)g.FaceNormals[0];
                    normal.Unitize();
                    normal *= thickness;
                    AFnMesh gDetail = new AFnMesh(g);
                    Mesh extrudedAndCapped = gDetail.Extrude(normal, true);

                    if (extrudedAndCapped != null && extrudedAndCapped.IsValid)
                    {
                        louvers.Append(extrudedAndCapped);
                    }
                }
            }
            louvers.RebuildNormals();
            louvers.UnifyNormals();
            louvers.Unweld(0.01, true);
        }

        /// <summary>
        /// Curve overload with the same conversion and cleaning as the horizontal version, then
        /// passed to the polyline overload for vertical fins.
        /// </summary>
        public static void CreateContinuousVerticalLouvers(Curve curveIn, double levelHeight, 
            double separationDistance, double depth, double thickness, double angleDeg, 
            double facadeOffset, double[] padding, out Mesh louvers)
        {
            louvers = new Mesh();
            if (curveIn == null) return;
            Curve curveLine = (Curve)curveIn.Duplicate();
            if (!curveLine.IsPlanar())
            {
                return;
            }
            Polyline polyline = curveLine.ToPolyline(0.001, 
                RhinoDoc.ActiveDoc.ModelAngleToleranceRadians, 0.01, 1e9)?.ToPolyline();
            if (polyline == null || !polyline.IsValid || polyline.Count < 2)
            {
                return;
            }

            polyline = AFnPolyline.SanitizePolyline(polyline);
            polyline = AFnPolyline.SimplifyPolyline(polyline);
            CreateContinuousVerticalLouvers(polyline, levelHeight, separationDistance, 
                depth, thickness, angleDeg, facadeOffset, padding, out louvers);
        }

        /// <summary>
        /// Builds a solid railing panel along the host, rising by height and thickened toward the
        /// side set by inwardSign. An optional top rail is swept at height + topRailHeightOffset
        /// with a section 2·topRailRadius on each side. A missing or invalid host, or a near-zero
        /// height, leaves both parts null.
        /// </summary>
        public void CreateSolidPanelRailing(double height, double panelThickness, double inwardSign,
            bool includeTopRail, ERailingProfileShape topRailProfile, double topRailRadius,
            double topRailHeightOffset, out AFacadeRailingPanelComponents components)
        {
            components = new AFacadeRailingPanelComponents();
            if (_host == null || !_host.IsValid) return;
            if (height <= RhinoMath.ZeroTolerance) return;

            components.panel = BuildSolidPanelMesh(_host, panelThickness, height, inwardSign);

            if (includeTopRail && topRailRadius > RhinoMath.ZeroTolerance)
            {
                var topRail = _host.DuplicateCurve();
                topRail.Transform(Transform.Translation(Vector3d.ZAxis * (height + topRailHeightOffset)));
                components.topRail = SweepProfileAlongRail(
                    topRail,
                    topRailRadius * 2.0,
                    topRailRadius * 2.0,
                    topRailProfile);
            }

            components.panel?.RebuildNormals();
            components.panel?.UnifyNormals();
            components.topRail?.RebuildNormals();
            components.topRail?.UnifyNormals();
        }

        /// <summary>
        /// Builds a framed railing from swept profiles: a top rail, a secondary rail near the base,
        /// posts, and evenly spaced transoms between the rails. Top rail and posts go into
        /// mainProfile, secondary rail and transoms into secondaryProfile. A part is built only
        /// when both of its section sizes exceed ZeroTolerance.
        /// </summary>
        public void CreateMullionRailing(double height, ERailingProfileShape profileShape,
            double topRailX, double topRailY, double secondaryX, double secondaryY,
            double postX, double postY, int secondaryHorizontalCount,
            out AFacadeRailingMullionComponents components)
        {
            components = new AFacadeRailingMullionComponents();
            if (_host == null || !_host.IsValid) return;
            if (height <= RhinoMath.ZeroTolerance) return;

            bool hasTopRail = topRailX > RhinoMath.ZeroTolerance && topRailY > RhinoMath.ZeroTolerance;
            bool hasSecondary = secondaryX > RhinoMath.ZeroTolerance && secondaryY > RhinoMath.ZeroTolerance;
            bool hasPosts = postX > RhinoMath.ZeroTolerance && postY > RhinoMath.ZeroTolerance;
            double topRailHalf = hasTopRail ? topRailY * 0.5 : 0.0;
            double secondaryHalf = hasSecondary ? secondaryY * 0.5 : 0.0;

            // Top rail follows railing host at upper level.
            if (hasTopRail)
            {
                var topRail = _host.DuplicateCurve();
                // The rail centreline sits half its vertical size below height, so the rail's top
                // face reaches height: height 1.1 with topRailY 0.05 puts the centre at 1.075.
                topRail.Transform(Transform.Translation(Vector3d.ZAxis * (height - topRailHalf)));
                var topMesh = SweepProfileAlongRail(topRail, topRailX, topRailY, profileShape);
                if (topMesh != null) components.mainProfile.Append(topMesh);
            }

            // Secondary rail near base.
            if (hasSecondary)
            {
                var secondaryRail = _host.DuplicateCurve();
                // The secondary rail is raised by half its vertical size so its underside sits on
                // the host.
                secondaryRail.Transform(Transform.Translation(Vector3d.ZAxis * secondaryHalf));
                var secondaryMesh = SweepProfileAlongRail(secondaryRail, secondaryX, secondaryY, profileShape);
                if (secondaryMesh != null) components.secondaryProfile.Append(secondaryMesh);
            }

            // Vertical mullions/posts.
            if (hasPosts)
            {
                // Posts use the host's own vertices, without extra spacing; see GetPostPositions.
                var posts = GetPostPositions(_host);
                foreach (var post in posts)
                {
                    var postMesh = BuildVerticalPostMesh(post.point, height, postX, postY, profileShape, post.tangent);
                    if (postMesh != null) components.mainProfile.Append(postMesh);
                }
            }

            // Optional horizontal mullions between the rails.
            if (secondaryHorizontalCount > 0 && hasSecondary)
            {
                double yFrom = secondaryHalf;
                double yToTop = height - topRailHalf;
                double span = yToTop - yFrom;
                if (span > RhinoMath.ZeroTolerance)
                {
                    for (int i = 1; i <= secondaryHorizontalCount; i++)
                    {
                        // Transoms split the space between the two rail centrelines evenly. With
                        // centres at 0.025 and 1.075 and a count of 2, the span 1.05 puts them at
                        // 0.375 and 0.725.
                        double y = yFrom + span * i / (secondaryHorizontalCount + 1);
                        var transom = _host.DuplicateCurve();
                        transom.Transform(Transform.Translation(Vector3d.ZAxis * y));
                        var transomMesh = SweepProfileAlongRail(transom, secondaryX, secondaryY, profileShape);
                        if (transomMesh != null) components.secondaryProfile.Append(transomMesh);
                    }
                }
            }

            components.mainProfile.RebuildNormals();
            components.mainProfile.UnifyNormals();
            components.secondaryProfile.RebuildNormals();
            components.secondaryProfile.UnifyNormals();
        }


        /// <summary>
        /// Lists post bases with their run tangents. A polycurve gives the start of each non-null
        /// segment plus the end of the whole curve, so three segments give four posts; on a closed
        /// polycurve the last point repeats the first. Any other curve gives only its two ends.
        /// </summary>
        private static List<(Point3d point, Vector3d tangent)> GetPostPositions(Curve host)
        {
            var positions = new List<(Point3d, Vector3d)>();
            if (host is PolyCurve poly && poly.SegmentCount > 0)
            {
                Curve? prev = null;
                for (int i = 0; i < poly.SegmentCount; i++)
                {
                    var seg = poly.SegmentCurve(i);
                    if (seg == null) continue;
                    positions.Add((seg.PointAtStart, seg.TangentAtStart));
                    prev = seg;
                }

                // The final tangent is taken from the last segment read, or from the whole curve
                // when no segment was read.
                positions.Add((poly.PointAtEnd, prev?.TangentAtEnd ?? poly.TangentAtEnd));
                return positions;
            }

            positions.Add((host.PointAtStart, host.TangentAtStart));
            positions.Add((host.PointAtEnd, host.TangentAtEnd));
            return positions;
        }

        /// <summary>
        /// Sweeps a section along a rail and meshes the resulting Breps with default meshing
        /// parameters. Invalid input, a size not above ZeroTolerance, a near-zero rail or a failed
        /// sweep gives an empty mesh, never null.
        /// </summary>
        private static Mesh SweepProfileAlongRail(Curve rail, double sizeX, double sizeY, ERailingProfileShape shape,
            Vector3d? xAxisHint = null)
        {
            var mesh = new Mesh();
            if (rail == null || !rail.IsValid) return mesh;
            if (sizeX <= RhinoMath.ZeroTolerance || sizeY <= RhinoMath.ZeroTolerance) return mesh;
            if (rail.GetLength() <= RhinoMath.ZeroTolerance) return mesh;

            double tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
            double angleTol = RhinoDoc.ActiveDoc?.ModelAngleToleranceRadians ?? 0.01;

            Brep[]? beams = null;
            if (shape == ERailingProfileShape.circular && Math.Abs(sizeX - sizeY) < RhinoMath.ZeroTolerance)
            {
                // A circular section with equal sizes is a pipe of radius sizeX / 2 with flat
                // caps, built directly from the rail.
                beams = Brep.CreatePipe(rail, sizeX * 0.5, false, PipeCapMode.Flat, true, tolerance, angleTol);
            }
            else
            {
                double t = rail.Domain.T0;
                var center = rail.PointAt(t);
                var tangent = rail.TangentAt(t);
                tangent.Unitize();

                bool hasHintX = xAxisHint.HasValue && xAxisHint.Value.IsValid && !xAxisHint.Value.IsTiny();

                Vector3d xAxis;
                if (hasHintX)
                {
                    xAxis = xAxisHint!.Value;
                    xAxis.Unitize();
                }
                else
                {
                    // Without a hint the section's X axis is tangent × up. Up is Z unless the rail
                    // is nearly vertical (|tangent · Z| > 0.99), when X is used to avoid a zero
                    // cross product.
                    var up = Math.Abs(tangent * Vector3d.ZAxis) > 0.99 ? Vector3d.XAxis : Vector3d.ZAxis;
                    xAxis = Vector3d.CrossProduct(tangent, up);
                    xAxis.Unitize();
                }

                // For a rail along +X with no hint, xAxis = −Y and yAxis = X × (−Y) = −Z, so sizeX
                // is the horizontal width and sizeY the vertical height. The rail offsets in
                // CreateMullionRailing depend on this.
                var yAxis = Vector3d.CrossProduct(tangent, xAxis);
                yAxis.Unitize();

                double halfX = sizeX * 0.5;
                double halfY = sizeY * 0.5;

                Curve profile;
                // A circular shape with unequal sizes becomes an ellipse with half-axes sizeX / 2
                // and sizeY / 2; any other shape becomes a rectangle centred on the rail start.
                if (shape == ERailingProfileShape.circular)
                {
                    var profilePlane = new Plane(center, xAxis, yAxis);
                    var ellipse = new Ellipse(profilePlane, halfX, halfY);
                    profile = ellipse.ToNurbsCurve();
                }
                else
                {
                    var c0 = center + xAxis * halfX + yAxis * halfY;
                    var c1 = center - xAxis * halfX + yAxis * halfY;
                    var c2 = center - xAxis * halfX - yAxis * halfY;
                    var c3 = center + xAxis * halfX - yAxis * halfY;
                    profile = new PolylineCurve(new[] { c0, c1, c2, c3, c0 });
                }

                // The section is swept along the single rail, and each piece is capped at its
                // planar open ends where possible, keeping the uncapped Brep when capping fails.
                beams = Brep.CreateFromSweep(rail, profile, false, tolerance);
                if (beams != null)
                {
                    for (int i = 0; i < beams.Length; i++)
                    {
                        if (beams[i] == null) continue;
                        Brep? capped = beams[i].CapPlanarHoles(tolerance);
                        if (capped != null) beams[i] = capped;
                    }
                }
            }

            if (beams == null) return mesh;

            var mp = MeshingParameters.Default;
            foreach (var beam in beams)
            {
                if (beam == null) continue;
                var pieces = Mesh.CreateFromBrep(beam, mp);
                if (pieces == null) continue;
                foreach (var m in pieces) mesh.Append(m);
            }

            return mesh;
        }

        /// <summary>
        /// Builds one vertical post as a swept section along a line of the given height. The
        /// section's X axis is set perpendicular to the run in plan: for a run along +X the hint is
        /// −Y, so postX spans across the run and postY along it.
        /// </summary>
        private static Mesh BuildVerticalPostMesh(Point3d basePoint, double height, double sizeX, double sizeY,
            ERailingProfileShape shape, Vector3d runTangent)
        {
            if (height <= RhinoMath.ZeroTolerance) return new Mesh();
            if (sizeX <= RhinoMath.ZeroTolerance || sizeY <= RhinoMath.ZeroTolerance) return new Mesh();

            var postCurve = new LineCurve(basePoint, basePoint + Vector3d.ZAxis * height);
            Vector3d? xAxisHint = null;
            var tangentXY = new Vector3d(runTangent.X, runTangent.Y, 0.0);
            // A run with almost no horizontal part gives no hint, and the sweep falls back to its
            // default axes for the vertical rail.
            if (tangentXY.IsValid && !tangentXY.IsTiny())
            {
                tangentXY.Unitize();
                var xAxis = Vector3d.CrossProduct(tangentXY, Vector3d.ZAxis);
                if (xAxis.IsValid && !xAxis.IsTiny()) xAxisHint = xAxis;
            }

            return SweepProfileAlongRail(postCurve, sizeX, sizeY, shape, xAxisHint);
        }

        /// <summary>
        /// Builds a solid panel as a chain of boxes, one per straight chord of the host, each
        /// panelThickness thick and height tall. Adjacent boxes are welded by merging identical
        /// vertices. Any input below ZeroTolerance gives an empty mesh.
        /// </summary>
        private static Mesh BuildSolidPanelMesh(Curve hostCurve, double panelThickness, double height, double inwardSign)
        {
            var mesh = new Mesh();
            if (hostCurve == null || !hostCurve.IsValid) return mesh;
            if (panelThickness <= RhinoMath.ZeroTolerance || height <= RhinoMath.ZeroTolerance) return mesh;
            if (Math.Abs(inwardSign) < RhinoMath.ZeroTolerance) return mesh;

            var topParams = new List<double>();
            // For a polycurve, each segment start is mapped back to a parameter of the whole
            // curve, and the domain end is added, so chords follow the segments.
            if (hostCurve is PolyCurve poly && poly.SegmentCount > 0)
            {
                for (int i = 0; i < poly.SegmentCount; i++)
                {
                    var seg = poly.SegmentCurve(i);
                    if (seg == null) continue;
                    if (!poly.ClosestPoint(seg.PointAtStart, out double t)) t = poly.Domain.T0;
                    topParams.Add(t);
                }

                topParams.Add(poly.Domain.T1);
            }
            else
            {
                double length = hostCurve.GetLength();
                if (length <= RhinoMath.ZeroTolerance) return mesh;
                // A straight curve gives a single chord; a curved one gives pieces about 0.5 long
                // with at least two, so a 2.3 long arc gives ceil(4.6) = 5 chords.
                int segCount = hostCurve.IsLinear() ? 1 : Math.Max(2, (int)Math.Ceiling(length / 0.5));
                var divParams = hostCurve.DivideByCount(segCount, true);
                if (divParams == null || divParams.Length < 2) return mesh;
                topParams.AddRange(divParams);
            }

            var up = Vector3d.ZAxis * height;
            for (int i = 0; i < topParams.Count - 1; i++)
            {
                double t0 = topParams[i];
                double t1 = topParams[i + 1];
                // Chords with non-increasing parameters or near-zero length are skipped, leaving a
                // gap in the chain.
                if (t1 <= t0) continue;

                var p0 = hostCurve.PointAt(t0);
                var p1 = hostCurve.PointAt(t1);
                var edge = p1 - p0;
                if (edge.Length < RhinoMath.ZeroTolerance) continue;
                edge.Unitize();

                // Z × edge points left of travel: an edge along +X gives +Y, and a negative
                // inwardSign flips it. The vector is normalised next, so only the sign of
                // inwardSign matters.
                var inward = Vector3d.CrossProduct(Vector3d.ZAxis, edge) * inwardSign;
                if (inward.Length < RhinoMath.ZeroTolerance) continue;
                inward.Unitize();

                var p0d = p0 + inward * panelThickness;
                var p1d = p1 + inward * panelThickness;
                var panelMesh = new Mesh();
                panelMesh.Vertices.Add(p0); panelMesh.Vertices.Add(p1); panelMesh.Vertices.Add(p1d); panelMesh.Vertices.Add(p0d);
                panelMesh.Vertices.Add(p0 + up); panelMesh.Vertices.Add(p1 + up); panelMesh.Vertices.Add(p1d + up); panelMesh.Vertices.Add(p0d + up);

                // Vertices 0–3 are the bottom rectangle and 4–7 the same points raised; the six
                // faces are bottom, top, outer, inner and the two ends.
                panelMesh.Faces.AddFace(0, 3, 2, 1);
                panelMesh.Faces.AddFace(4, 5, 6, 7);
                panelMesh.Faces.AddFace(0, 1, 5, 4);
                panelMesh.Faces.AddFace(2, 3, 7, 6);
                panelMesh.Faces.AddFace(0, 4, 7, 3);
                panelMesh.Faces.AddFace(1, 2, 6, 5);

                mesh.Append(panelMesh);
            }

            // Merging identical vertices joins the shared end faces of neighbouring boxes before
            // the normals are rebuilt for the whole panel.
            mesh.Vertices.CombineIdentical(true, true);
            mesh.RebuildNormals();
            mesh.UnifyNormals();
            return mesh;
        }

    }
}
