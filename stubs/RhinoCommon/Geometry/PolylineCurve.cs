// Stand-in for RhinoCommon (the CAD host's SDK): a curve through a polyline's vertices, one parameter per vertex.
namespace Rhino.Geometry
{
    public class PolylineCurve : Curve
    {
        readonly List<Point3d> _points;
        readonly List<double> _t;

        public PolylineCurve() : this(Array.Empty<Point3d>()) { }
        public PolylineCurve(IEnumerable<Point3d> points)
        {
            _points = points.ToList();
            _t = Enumerable.Range(0, _points.Count).Select(i => (double)i).ToList();
        }
        internal PolylineCurve(IEnumerable<Point3d> points, IEnumerable<double> parameters)
        {
            _points = points.ToList();
            _t = parameters.ToList();
        }
        public PolylineCurve(PolylineCurve other) : this(other._points, other._t) { }

        public int PointCount => _points.Count;
        public Point3d Point(int index) => _points[index];
        public void SetPoint(int index, Point3d point) => _points[index] = point;
        public Polyline ToPolyline() => new Polyline(_points);

        public override Interval Domain
        {
            get => _t.Count > 0 ? new Interval(_t[0], _t[_t.Count - 1]) : new Interval(0, 0);
            set
            {
                Interval old = Domain;
                for (int i = 0; i < _t.Count; i++) _t[i] = value.ParameterAt(old.NormalizedParameterAt(_t[i]));
            }
        }
        public override bool IsValid => new Polyline(_points).IsValid;
        internal override List<double> SampleParameters() => new List<double>(_t);
        internal override bool IsPolylineExact => true;

        int SpanIndex(double t)
        {
            int i = _t.BinarySearch(t);
            if (i < 0) i = ~i - 1;
            return Math.Max(0, Math.Min(_t.Count - 2, i));
        }
        public override Point3d PointAt(double t)
        {
            if (_points.Count == 0) return Point3d.Unset;
            if (_points.Count == 1) return _points[0];
            int i = SpanIndex(t);
            double s = (t - _t[i]) / (_t[i + 1] - _t[i]);
            return _points[i] + (_points[i + 1] - _points[i]) * s;
        }
        public override Vector3d TangentAt(double t)
        {
            int i = SpanIndex(t);
            Vector3d d = _points[i + 1] - _points[i];
            d.Unitize();
            return d;
        }
        public override bool Reverse()
        {
            Interval domain = Domain;
            _points.Reverse();
            _t.Reverse();
            for (int i = 0; i < _t.Count; i++) _t[i] = domain.T0 + domain.T1 - _t[i];
            return true;
        }
        internal override Curve TrimIncreasing(double t0, double t1)
        {
            var points = new List<Point3d> { PointAt(t0) };
            var ts = new List<double> { t0 };
            var end = PointAt(t1);
            // A vertex that a trim parameter lands on (up to rounding) is already the piece's start or end.
            for (int i = 0; i < _t.Count; i++)
                if (_t[i] > t0 && _t[i] < t1 && _points[i].DistanceTo(points[^1]) > 1e-10 && _points[i].DistanceTo(end) > 1e-10) { points.Add(_points[i]); ts.Add(_t[i]); }
            points.Add(end);
            ts.Add(t1);
            return new PolylineCurve(points, ts);
        }
        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < _points.Count; i++) _points[i] = xform * _points[i];
            return true;
        }
        public override GeometryBase Duplicate() => new PolylineCurve(this);
        public override NurbsCurve ToNurbsCurve()
        {
            var knots = new List<double> { _t[0] };
            knots.AddRange(_t);
            knots.Add(_t[_t.Count - 1]);
            return new NurbsCurve(1, _points, null, knots);
        }
    }
}
