using System.Text.Json.Serialization;

namespace PelriLin.Schema;

/// <summary>
/// Represents a 3D point with X, Y, Z coordinates.
/// Similar to Rhino's Point3d but serializable and framework-agnostic.
/// </summary>
public struct Point3d
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }

    public Point3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public static Point3d Origin => new(0, 0, 0);

    /// <summary>
    /// Calculates distance to another point.
    /// </summary>
    public double DistanceTo(Point3d other)
    {
        var dx = X - other.X;
        var dy = Y - other.Y;
        var dz = Z - other.Z;
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    public override string ToString() => $"({X:F3}, {Y:F3}, {Z:F3})";
    
    public static Point3d operator +(Point3d a, Point3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Point3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Point3d operator *(Point3d p, double s) => new(p.X * s, p.Y * s, p.Z * s);
    
    /// <summary>
    /// Converts from a double array to Point3d.
    /// </summary>
    public static Point3d FromArray(double[] arr) => new(arr[0], arr.Length > 1 ? arr[1] : 0, arr.Length > 2 ? arr[2] : 0);
    
    /// <summary>
    /// Converts to a double array.
    /// </summary>
    public double[] ToArray() => [X, Y, Z];
}

/// <summary>
/// A simple polyline represented as a list of 3D points.
/// This is a lightweight alternative to Rhino's Polyline that can be
/// serialized to/from JSON and used in tool argument schemas.
/// </summary>
public class SimplePolyline
{
    /// <summary>
    /// The points that make up this polyline.
    /// </summary>
    [JsonPropertyName("points")]
    public List<Point3d> Points { get; set; } = new();

    /// <summary>
    /// Whether the polyline is closed (first and last points are the same).
    /// </summary>
    [JsonIgnore]
    public bool IsClosed => Points.Count >= 3 && Points[0].DistanceTo(Points[^1]) < 0.001;

    /// <summary>
    /// Number of points in the polyline.
    /// </summary>
    [JsonIgnore]
    public int Count => Points.Count;

    public SimplePolyline() { }

    public SimplePolyline(IEnumerable<Point3d> points)
    {
        Points = points.ToList();
    }

    /// <summary>
    /// Creates a polyline from a flat array of coordinates [x1, y1, z1, x2, y2, z2, ...].
    /// This is useful when deserializing from LLM output.
    /// </summary>
    public static SimplePolyline FromFlatArray(double[] coords)
    {
        var polyline = new SimplePolyline();
        for (int i = 0; i + 2 < coords.Length; i += 3)
        {
            polyline.Points.Add(new Point3d(coords[i], coords[i + 1], coords[i + 2]));
        }
        return polyline;
    }

    /// <summary>
    /// Creates a polyline from nested arrays [[x, y, z], [x, y, z], ...].
    /// </summary>
    public static SimplePolyline FromNestedArray(double[][] coords)
    {
        return new SimplePolyline(coords.Select(Point3d.FromArray));
    }

    /// <summary>
    /// Converts to a flat array of coordinates.
    /// </summary>
    public double[] ToFlatArray()
    {
        var result = new double[Points.Count * 3];
        for (int i = 0; i < Points.Count; i++)
        {
            result[i * 3] = Points[i].X;
            result[i * 3 + 1] = Points[i].Y;
            result[i * 3 + 2] = Points[i].Z;
        }
        return result;
    }

    /// <summary>
    /// Converts to nested arrays.
    /// </summary>
    public double[][] ToNestedArray() => Points.Select(p => p.ToArray()).ToArray();

    /// <summary>
    /// Gets the length of the polyline (total distance along all segments).
    /// </summary>
    public double Length
    {
        get
        {
            double length = 0;
            for (int i = 1; i < Points.Count; i++)
            {
                length += Points[i - 1].DistanceTo(Points[i]);
            }
            return length;
        }
    }

    /// <summary>
    /// Gets a specific point at the given index.
    /// </summary>
    public Point3d this[int index] => Points[index];
}
