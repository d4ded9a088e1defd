/*
 * Creates, changes and reads curves in the active Rhino document. Inputs arrive as schema points
 * and are converted by ToRhino. Every new curve goes through Add, which places it on the sketch
 * layer and returns Describe's summary of it. TransformCurves instead replaces existing objects
 * under their own ids and describes them directly. Doc and Tolerance are read again from the
 * active document on every access, so each call works on whichever document is active at that
 * moment.
 */
using PelriLin.Tools.Geometry;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using SchemaPoint = PelriLin.Schema.Point3d;

namespace PelriLin.Host
{
    /// <summary>
    /// Geometry authoring on the active Rhino document: every call makes, changes or reads curves
    /// in the document's objects table and describes them from their geometry.
    /// Unknown GUIDs and empty input give null or an empty list, which the tools report.
    /// </summary>
    public class GeometryAuthoringToolContext : IGeometryAuthoringToolContext
    {
        /// <summary>
        /// Add finds this layer by exact name on every call and creates it the first time it is
        /// missing.
        /// </summary>
        private const string SketchLayer = "AI Sketch";

        private static RhinoDoc Doc => RhinoDoc.ActiveDoc;
        private static double Tolerance => Doc.ModelAbsoluteTolerance;

        /// <summary>
        /// With curvesOnly set, objects that are not curves are skipped entirely, so they add
        /// nothing to the list, the count or the scene box. For objects that are not curves,
        /// IsClosed, PointCount and Length stay null.
        /// </summary>
        public SceneSummary GetSceneSummary(bool curvesOnly)
        {
            var summary = new SceneSummary { Units = Doc.ModelUnitSystem.ToString() };
            // The box starts empty, so the first Union takes the first object's box. If no object
            // is counted, the box stays invalid and the scene-level bbox fields are left unset.
            var sceneBox = BoundingBox.Empty;
            foreach (var obj in Doc.Objects)
            {
                var curve = obj.Geometry as Curve;
                if (curvesOnly && curve == null) continue;
                var box = obj.Geometry.GetBoundingBox(true);
                sceneBox.Union(box);
                summary.Objects.Add(new SceneObjectInfo
                {
                    Guid = obj.Id.ToString(),
                    Kind = obj.ObjectType.ToString(),
                    Layer = Doc.Layers[obj.Attributes.LayerIndex].Name,
                    BboxMin = ToArray(box.Min),
                    BboxMax = ToArray(box.Max),
                    IsSelected = obj.IsSelected(false) > 0,
                    IsClosed = curve?.IsClosed,
                    PointCount = curve == null ? null : PointCount(curve),
                    Length = curve?.GetLength()
                });
            }
            // This is the count after filtering, so with curvesOnly it counts curves only.
            summary.ObjectCount = summary.Objects.Count;
            if (sceneBox.IsValid)
            {
                summary.BboxMin = ToArray(sceneBox.Min);
                summary.BboxMax = ToArray(sceneBox.Max);
            }
            return summary;
        }

        public AuthoredCurveResult CreatePolyline(List<SchemaPoint> points, bool closed) =>
            points.Count < 2 ? null : Add(PolylineThrough(points.Select(ToRhino).ToList(), closed));

        /// <summary>
        /// The rectangle is built on the XY plane at height z with its corner at the plane origin,
        /// then rotated about that corner. Example: width 4, depth 2 and 90° give edges running 4
        /// along +Y and 2 along −X from the corner.
        /// </summary>
        public AuthoredCurveResult CreateRectangle(SchemaPoint corner, double width, double depth, double rotationDeg, double z)
        {
            // A zero or negative size adds nothing and returns null.
            if (width <= 0 || depth <= 0) return null;
            var plane = Plane.WorldXY;
            plane.Origin = new Point3d(corner.X, corner.Y, z);
            // The result is a polyline curve, so PointCount reads its vertices rather than NURBS
            // control points.
            var curve = new Rectangle3d(plane, width, depth).ToPolyline().ToPolylineCurve();
            curve.Transform(Transform.Rotation(RhinoMath.ToRadians(rotationDeg), plane.Origin));
            return Add(curve);
        }

        public AuthoredCurveResult CreateCircle(SchemaPoint center, double radius) =>
            radius <= 0 ? null : Add(new Circle(ToRhino(center), radius).ToNurbsCurve());

        /// <summary>
        /// radiusX lies along world X before the rotation, which turns the ellipse about its
        /// center.
        /// </summary>
        public AuthoredCurveResult CreateEllipse(SchemaPoint center, double radiusX, double radiusY, double rotationDeg)
        {
            if (radiusX <= 0 || radiusY <= 0) return null;
            var plane = Plane.WorldXY;
            plane.Origin = ToRhino(center);
            Curve curve = new Ellipse(plane, radiusX, radiusY).ToNurbsCurve();
            curve.Transform(Transform.Rotation(RhinoMath.ToRadians(rotationDeg), plane.Origin));
            return Add(curve);
        }

        /// <summary>
        /// The corners lie on a circle around center at the height center.Z, and the first corner
        /// sits at rotationDeg from +X. Example: 4 sides, radius 1, 0° give (1,0), (0,1), (−1,0),
        /// (0,−1), a diamond; 45° gives an axis-aligned square.
        /// </summary>
        public AuthoredCurveResult CreateRegularPolygon(SchemaPoint center, double radius, int sides, double rotationDeg)
        {
            if (radius <= 0 || sides < 3) return null;
            var c = ToRhino(center);
            var corners = Enumerable.Range(0, sides)
                .Select(i => RhinoMath.ToRadians(rotationDeg) + 2 * Math.PI * i / sides)
                .Select(a => new Point3d(c.X + radius * Math.Cos(a), c.Y + radius * Math.Sin(a), c.Z))
                .ToList();
            return Add(PolylineThrough(corners, true));
        }

        /// <summary>
        /// A degree of 1 or less gives a polyline. With controlPoints set, the points become NURBS
        /// control points, so the curve only follows them. Otherwise the curve is interpolated
        /// through the points with chord-length knots, periodic when closed. If Rhino returns null,
        /// so does this method.
        /// </summary>
        public AuthoredCurveResult CreateCurve(List<SchemaPoint> points, bool closed, int degree, bool controlPoints)
        {
            if (points.Count < 2) return null;
            var rhinoPoints = points.Select(ToRhino).ToList();
            if (degree <= 1) return Add(PolylineThrough(rhinoPoints, closed));
            Curve curve = controlPoints
                ? NurbsCurve.Create(closed, degree, rhinoPoints)
                : Curve.CreateInterpolatedCurve(rhinoPoints, degree, closed ? CurveKnotStyle.ChordPeriodic : CurveKnotStyle.Chord);
            return curve == null ? null : Add(curve);
        }

        /// <summary>
        /// The X and Y of the base points are reused at each elevation and their Z is ignored. Each
        /// level is a closed interpolated curve built by CreateCurve. A level whose curve fails is
        /// dropped, so the list can be shorter than elevations.
        /// </summary>
        public List<AuthoredCurveResult> CreateLevelOutlines(List<SchemaPoint> basePoints, List<double> elevations, int degree)
        {
            var results = new List<AuthoredCurveResult>();
            if (basePoints.Count < 3) return results;
            foreach (var z in elevations)
            {
                var levelPoints = basePoints.Select(p => new SchemaPoint(p.X, p.Y, z)).ToList();
                var result = CreateCurve(levelPoints, true, degree, false);
                if (result != null) results.Add(result);
            }
            return results;
        }

        /// <summary>
        /// The input curve stays in the document; only the offsets are added.
        /// </summary>
        public List<AuthoredCurveResult> OffsetCurve(string guid, double distance)
        {
            var curve = FindCurve(guid, out _);
            if (curve == null || distance == 0) return new List<AuthoredCurveResult>();
            // For a closed curve, the area of the first offset is compared with the area of the
            // original. If the area grew while the distance is negative, or shrank while it is
            // positive, the offset is redone with the opposite sign.
            var offsets = Offset(curve, distance);
            // Which side a positive distance goes depends on the curve's direction: negative means inward.
            if (curve.IsClosed && offsets.Length > 0 && Area(offsets[0]) > Area(curve) != distance > 0)
                offsets = Offset(curve, -distance);
            return offsets.Select(Add).Where(r => r != null).ToList();
        }

        /// <summary>
        /// Only curves that read as polylines get their radius clamped; other curves are filleted
        /// with the radius as given.
        /// </summary>
        public List<AuthoredCurveResult> FilletCurveCorners(string guid, double radius, bool deleteInput)
        {
            var curve = FindCurve(guid, out var id);
            if (curve != null && curve.TryGetPolyline(out var polyline))
            {
                // The radius is clamped to what the edges next to each corner allow: an arc takes at most half of an edge.
                var edges = polyline.GetSegments().Where(s => s.Length > Tolerance).ToList();
                // Each edge is paired with the next one; on a closed curve the last edge also
                // pairs with the first.
                foreach (var (a, b) in edges.Zip(edges.Skip(1).Concat(curve.IsClosed ? edges.Take(1) : Enumerable.Empty<Line>())))
                {
                    // half is half the turning angle. An arc of radius r uses r·tan(half) of each
                    // edge, so r is capped at (shorter edge / 2) / tan(half). Example: a 10-unit
                    // square turns 90°, half is 45°, tan is 1, so the cap is just under 5.
                    double half = Vector3d.VectorAngle(a.Direction, b.Direction) / 2;
                    // Corners that are nearly straight or nearly reversed are skipped, so they
                    // cannot shrink the radius; a reversal would drive it toward zero.
                    if (half > Doc.ModelAngleToleranceRadians / 2 && half < (Math.PI - Doc.ModelAngleToleranceRadians) / 2)
                        radius = Math.Min(radius, Math.Min(a.Length, b.Length) / 2 / Math.Tan(half) * (1 - 1e-9));
                }
            }
            // A missing curve or a failed fillet returns an empty list and leaves the input in
            // place.
            var filleted = curve == null ? null : Curve.CreateFilletCornersCurve(curve, radius, Tolerance, Doc.ModelAngleToleranceRadians);
            if (filleted == null) return new List<AuthoredCurveResult>();
            if (deleteInput) Doc.Objects.Delete(id, true);
            return new List<AuthoredCurveResult> { Add(filleted) };
        }

        /// <summary>
        /// Any GUID that does not resolve to a curve aborts the whole operation with an empty list
        /// before anything is deleted. At least two curves are needed. The operation name must
        /// match one of the lowercase cases exactly; anything else yields null.
        /// </summary>
        public List<AuthoredCurveResult> BooleanCurves(string operation, List<string> guids, bool deleteInputs)
        {
            var ids = new List<Guid>();
            var curves = new List<Curve>();
            foreach (var guid in guids)
            {
                var curve = FindCurve(guid, out var id);
                if (curve == null) return new List<AuthoredCurveResult>();
                ids.Add(id);
                curves.Add(curve);
            }
            if (curves.Count < 2) return new List<AuthoredCurveResult>();

            // Difference subtracts all later curves from the first. Intersection folds over the
            // list: every piece of the running result is intersected with the next curve, so only
            // the region common to all survives.
            Curve[] combined = operation switch
            {
                "union" => Curve.CreateBooleanUnion(curves, Tolerance),
                "difference" => Curve.CreateBooleanDifference(curves[0], curves.Skip(1), Tolerance),
                "intersection" => curves.Skip(1).Aggregate(new[] { curves[0] },
                    (overlap, next) => overlap.SelectMany(c => Curve.CreateBooleanIntersection(c, next, Tolerance)).ToArray()),
                _ => null
            };
            if (combined == null || combined.Length == 0) return new List<AuthoredCurveResult>();
            // The inputs are deleted only after a non-empty result.
            if (deleteInputs)
                foreach (var id in ids) Doc.Objects.Delete(id, true);
            return combined.Select(Add).ToList();
        }

        /// <summary>
        /// Only a closed base curve is used, and it stays in the document; level 0 is a new copy on
        /// top of it. With t = i/(levels−1), copy i is scaled by 1+(scaleTop−1)·t and twisted by
        /// twistDeg·t about the base center, then raised by i·levelHeight. Example: 3 levels,
        /// height 3, scaleTop 0.5, twist 90 give (z+0, 1, 0°), (z+3, 0.75, 45°) and (z+6, 0.5,
        /// 90°).
        /// </summary>
        public List<AuthoredCurveResult> GenerateLevelStack(string baseGuid, int levels, double levelHeight, double scaleTop, double twistDeg)
        {
            var results = new List<AuthoredCurveResult>();
            var baseCurve = FindCurve(baseGuid, out _);
            if (baseCurve == null || !baseCurve.IsClosed) return results;
            // The area centroid is used as the pivot; when that computation returns null, the
            // bounding-box center is used instead.
            var center = AreaMassProperties.Compute(baseCurve)?.Centroid ?? baseCurve.GetBoundingBox(true).Center;
            for (int i = 0; i < levels; i++)
            {
                double t = levels > 1 ? (double)i / (levels - 1) : 0;
                var level = baseCurve.DuplicateCurve();
                // In this product the rightmost transform acts first, so scale and twist happen
                // about the center before the lift.
                level.Transform(Transform.Translation(0, 0, i * levelHeight)
                    * Transform.Rotation(RhinoMath.ToRadians(twistDeg * t), Vector3d.ZAxis, center)
                    * Transform.Scale(center, 1 + (scaleTop - 1) * t));
                results.Add(Add(level));
            }
            return results;
        }

        /// <summary>
        /// Counts only ids that parse and that the document reports as deleted; other entries are
        /// passed over without error.
        /// </summary>
        public int DeleteGeometry(List<string> guids) =>
            guids.Count(guid => Guid.TryParse(guid, out var id) && Doc.Objects.Delete(id, true));

        /// <summary>
        /// GUIDs that are not curves are skipped. The pivot is the center of the group's combined
        /// box. Scaling is in X and Y only, followed by rotation about Z, then the move. Example:
        /// group center (0,0), scale 2, rotate 90, dx 10 take (1,0) to (2,0), then (0,2), then
        /// (10,2).
        /// </summary>
        public List<AuthoredCurveResult> TransformCurves(List<string> guids, double dx, double dy, double dz, double rotateDeg, double scale)
        {
            var found = new List<(Guid Id, Curve Curve)>();
            foreach (var guid in guids)
            {
                var curve = FindCurve(guid, out var id);
                // The curve is duplicated so the document geometry stays unchanged until Replace.
                if (curve != null) found.Add((id, curve.DuplicateCurve()));
            }
            var results = new List<AuthoredCurveResult>();
            if (found.Count == 0) return results;

            var groupBox = BoundingBox.Empty;
            foreach (var item in found) groupBox.Union(item.Curve.GetBoundingBox(true));
            var plane = Plane.WorldXY;
            plane.Origin = groupBox.Center;
            var xform = Transform.Translation(dx, dy, dz)
                * Transform.Rotation(RhinoMath.ToRadians(rotateDeg), Vector3d.ZAxis, groupBox.Center)
                * Transform.Scale(plane, scale, scale, 1);
            foreach (var (id, curve) in found)
            {
                curve.Transform(xform);
                // Replace keeps each object's id; curves it rejects are left out of the results.
                if (Doc.Objects.Replace(id, curve)) results.Add(Describe(id, curve));
            }
            return results;
        }

        /// <summary>
        /// When closed is requested and the last point is not already within tolerance of the
        /// first, the first point is appended. Input that already repeats its start therefore gets
        /// no second copy.
        /// </summary>
        private static Curve PolylineThrough(List<Point3d> points, bool closed)
        {
            var polyline = new Polyline(points);
            if (closed && polyline[0].DistanceTo(polyline[polyline.Count - 1]) > Tolerance) polyline.Add(polyline[0]);
            return polyline.ToPolylineCurve();
        }

        private static Curve[] Offset(Curve curve, double distance)
        {
            // A non-planar curve is offset in world XY.
            if (!curve.TryGetPlane(out var plane)) plane = Plane.WorldXY;
            // A null result from Rhino becomes an empty array, so callers can test Length.
            return curve.Offset(plane, distance, Tolerance, CurveOffsetCornerStyle.Sharp) ?? Array.Empty<Curve>();
        }

        /// <summary>
        /// id is Guid.Empty when parsing fails. An id that parses but belongs to a missing or
        /// non-curve object gives null.
        /// </summary>
        private static Curve FindCurve(string guid, out Guid id) =>
            Guid.TryParse(guid, out id) ? Doc.Objects.FindId(id)?.Geometry as Curve : null;

        private static AuthoredCurveResult Add(Curve curve)
        {
            var layer = Doc.Layers.FirstOrDefault(l => l.Name == SketchLayer);
            var attributes = new ObjectAttributes { LayerIndex = layer?.Index ?? Doc.Layers.Add(new Layer { Name = SketchLayer }) };
            var id = Doc.Objects.AddCurve(curve, attributes);
            // Guid.Empty means the document did not add the curve, and the result is null.
            return id == Guid.Empty ? null : Describe(id, curve);
        }

        private static AuthoredCurveResult Describe(Guid id, Curve curve)
        {
            var box = curve.GetBoundingBox(true);
            var result = new AuthoredCurveResult
            {
                Guid = id.ToString(),
                PointCount = PointCount(curve),
                IsClosed = curve.IsClosed,
                Length = curve.GetLength(),
                BboxMin = ToArray(box.Min),
                BboxMax = ToArray(box.Max)
            };
            // Area and centroid are filled only for closed curves whose area computation succeeds;
            // otherwise they keep their defaults.
            var mass = curve.IsClosed ? AreaMassProperties.Compute(curve) : null;
            if (mass != null)
            {
                result.Area = mass.Area;
                result.Centroid = ToArray(mass.Centroid);
            }
            return result;
        }

        /// <summary>
        /// Returns 0 when the area computation fails; OffsetCurve uses this for its side test.
        /// </summary>
        private static double Area(Curve curve) => AreaMassProperties.Compute(curve)?.Area ?? 0;

        /// <summary>
        /// For a polyline this is its vertex count, which for a closed one includes the repeated
        /// end point; for any other curve it is the NURBS control point count.
        /// </summary>
        private static int PointCount(Curve curve) =>
            curve.TryGetPolyline(out var polyline) ? polyline.Count : curve.ToNurbsCurve().Points.Count;

        private static Point3d ToRhino(SchemaPoint p) => new Point3d(p.X, p.Y, p.Z);

        private static double[] ToArray(Point3d p) => new[] { p.X, p.Y, p.Z };
    }
}
