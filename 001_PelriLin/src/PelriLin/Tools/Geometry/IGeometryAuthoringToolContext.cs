using PelriLin.Schema;

namespace PelriLin.Tools.Geometry;

/// <summary>
/// Elementary NURBS geometry authoring for the assistant: database, literal construction,
/// Grasshopper-style derivations, LLM-driven gap-filling. The base-layer context the
/// Concept-Modeler fallback stands on. Rhino provides the implementation.
/// </summary>
public interface IGeometryAuthoringToolContext
{
    /// <summary>Layer-grouped inventory of drawing curves (es. DATABASE).</summary>
    SceneSummary GetSceneSummary(bool curvesOnly);

    AuthoredCurveResult CreatePolyline(List<Point3d> points, bool closed);
    AuthoredCurveResult CreateRectangle(Point3d corner, double width, double depth, double rotationDeg, double z);
    AuthoredCurveResult CreateCircle(Point3d center, double radius);
    AuthoredCurveResult CreateEllipse(Point3d center, double radiusX, double radiusY, double rotationDeg);
    AuthoredCurveResult CreateRegularPolygon(Point3d center, double radius, int sides, double rotationDeg);
    AuthoredCurveResult CreateCurve(List<Point3d> points, bool closed, int degree, bool controlPoints);
    List<AuthoredCurveResult> CreateLevelOutlines(List<Point3d> basePoints, List<double> elevations, int degree);

    List<AuthoredCurveResult> OffsetCurve(string guid, double distance);
    List<AuthoredCurveResult> FilletCurveCorners(string guid, double radius, bool deleteInput);
    List<AuthoredCurveResult> BooleanCurves(string operation, List<string> guids, bool deleteInputs);
    /// <summary>progressivo: ogni livello scala/ruota/innalza il precedente.</summary>
    List<AuthoredCurveResult> GenerateLevelStack(string baseGuid, int levels, double levelHeight, double scaleTop, double twistDeg);

    /// <summary>Modify: delete source bases / transform curves in place (visual editing on bases).</summary>
    int DeleteGeometry(List<string> guids);
    List<AuthoredCurveResult> TransformCurves(List<string> guids, double dx, double dy, double dz, double rotateDeg, double scale);
}
