/*
 * Exposes three tools that let an agent inspect the active document and draw sketch curves in it.
 * Each tool class builds a ToolDefinition whose ExecuteAsync delegate reads JSON arguments, passes
 * them to the shared IGeometryAuthoringToolContext, and wraps the outcome in a ToolResult.
 * GeometryToolHelpers supplies the shared pieces: indented serialization of results, lenient
 * parsing of point arrays, and the schema for a point array. Every executor runs synchronously
 * inside a try block and returns an already-completed task, so a thrown exception comes back as a
 * failed result carrying its message.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using PelriLin.Schema;

namespace PelriLin.Tools.Geometry
{
    internal static class GeometryToolHelpers
    {
        /// <summary>
        /// One options instance is shared by every Serialize call, so all geometry tool output is
        /// pretty-printed the same way.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { WriteIndented = true };

        /// <summary>
        /// Because the parameter is typed object, System.Text.Json writes the public properties of
        /// the runtime type, so scene summaries and creation results of any shape pass through the
        /// same helper.
        /// </summary>
        public static string Serialize(object value) => JsonSerializer.Serialize(value, Json);

        /// <summary>
        /// Parsing is lenient and never throws on shape: a non-array input gives an empty list,
        /// non-object elements are skipped, and a missing or non-numeric coordinate becomes 0.
        /// Example: [{"x":3,"y":"4"}, 5, {"x":1,"y":2,"z":7}] yields (3,0,0) and (1,2,7), and the 5
        /// is dropped. Callers must check the resulting count themselves.
        /// </summary>
        public static List<Point3d> ParsePoints(JsonElement arr)
        {
            var points = new List<Point3d>();
            if (arr.ValueKind != JsonValueKind.Array) return points;
            foreach (var e in arr.EnumerateArray())
            {
                if (e.ValueKind != JsonValueKind.Object) continue;
                // The schema marks x and y as required, but parsing treats all three coordinates
                // the same way: each falls back to 0.0 on its own, independently of the others.
                var x = e.TryGetProperty("x", out var xe) && xe.ValueKind == JsonValueKind.Number ? xe.GetDouble() : 0.0;
                var y = e.TryGetProperty("y", out var ye) && ye.ValueKind == JsonValueKind.Number ? ye.GetDouble() : 0.0;
                var z = e.TryGetProperty("z", out var ze) && ze.ValueKind == JsonValueKind.Number ? ze.GetDouble() : 0.0;
                points.Add(new Point3d(x, y, z));
            }
            return points;
        }

        /// <summary>
        /// Builds the schema for an array of {x, y, z} objects in meters, with x and y required.
        /// Only the description text changes between callers, so every tool that takes points
        /// shares one coordinate convention.
        /// </summary>
        public static JsonSchemaProperty PointsProperty(string description) => new JsonSchemaProperty
        {
            Type = "array",
            Description = description,
            Items = new JsonSchema
            {
                Type = "object",
                Properties = new Dictionary<string, JsonSchemaProperty>
                {
                    ["x"] = new JsonSchemaProperty { Type = "number", Description = "X coordinate in meters" },
                    ["y"] = new JsonSchemaProperty { Type = "number", Description = "Y coordinate in meters" },
                    ["z"] = new JsonSchemaProperty { Type = "number", Description = "Z elevation in meters (optional, defaults to 0)" }
                },
                Required = new List<string> { "x", "y" }
            }
        };
    }

    /// <summary>
    /// Read-only tool. It forwards a single curves-only flag to GetSceneSummary and returns the
    /// serialized summary without changing it.
    /// </summary>
    public class QuerySceneTool
    {
        private readonly IGeometryAuthoringToolContext _context;

        public QuerySceneTool(IGeometryAuthoringToolContext context) => _context = context;

        public ToolDefinition GetDefinition() => new ToolDefinition
        {
            Name = "query_scene",
            Description = "Inspect the current Rhino document before authoring geometry. Returns the document units, overall " +
                "bounding box, and a list of existing objects (curves/points/solids) with their extents and whether they are " +
                "selected. Call this FIRST when the user references existing geometry (\"along this street\", \"inside this boundary\") " +
                "so you can place new curves relative to what already exists.",
            Parameters = new JsonSchema
            {
                Properties = new Dictionary<string, JsonSchemaProperty>
                {
                    ["curves_only"] = new JsonSchemaProperty
                    {
                        Type = "boolean",
                        Description = "If true, only list curve objects (omit points/solids/meshes). Defaults to false."
                    }
                },
                Required = new List<string>()
            },
            ExecuteAsync = ExecuteAsync
        };

        private Task<ToolResult> ExecuteAsync(JsonElement args)
        {
            try
            {
                // Only a JSON literal true turns the filter on. A missing key, false, or the
                // string "true" all leave curvesOnly false.
                var curvesOnly = args.TryGetProperty("curves_only", out var c) && c.ValueKind == JsonValueKind.True;
                var summary = _context.GetSceneSummary(curvesOnly);
                return Task.FromResult(new ToolResult
                {
                    Success = true,
                    Content = GeometryToolHelpers.Serialize(summary)
                });
            }
            catch (Exception ex)
            {
                // Any exception raised by the context becomes a failed result that holds only
                // ex.Message, not the stack trace.
                return Task.FromResult(new ToolResult { Success = false, Content = "Error querying scene: " + ex.Message });
            }
        }
    }

    /// <summary>
    /// Draws an open or closed polyline through the given vertices. It requires at least two
    /// vertices after lenient parsing.
    /// </summary>
    public class CreatePolylineTool
    {
        private readonly IGeometryAuthoringToolContext _context;

        public CreatePolylineTool(IGeometryAuthoringToolContext context) => _context = context;

        public ToolDefinition GetDefinition() => new ToolDefinition
        {
            Name = "create_polyline",
            Description = "Draw a polyline in the document on the AI sketch layer and return its GUID. Use closed=false for a " +
                "circulation SPINE to feed a 'graph' building, or closed=true for a single-level footprint OUTLINE to feed an " +
                "'outline' building. Coordinates are in meters. Pass the returned GUID to 'execute_building_creation' via " +
                "'geometry_guids'.",
            Parameters = new JsonSchema
            {
                Properties = new Dictionary<string, JsonSchemaProperty>
                {
                    ["points"] = GeometryToolHelpers.PointsProperty("Ordered vertices of the polyline (meters)."),
                    ["closed"] = new JsonSchemaProperty
                    {
                        Type = "boolean",
                        Description = "True to close the polyline into a loop (footprints); false for an open path (spines). Defaults to false."
                    }
                },
                Required = new List<string> { "points" }
            },
            ExecuteAsync = ExecuteAsync
        };

        private Task<ToolResult> ExecuteAsync(JsonElement args)
        {
            try
            {
                // A missing key gets its own message. A key that is present but not an array
                // parses to an empty list and is then rejected by the count check below.
                if (!args.TryGetProperty("points", out var pointsEl))
                    return Task.FromResult(new ToolResult { Success = false, Content = "Missing 'points'." });
                var points = GeometryToolHelpers.ParsePoints(pointsEl);
                // The count is taken after parsing, so input like [{"x":0,"y":0}, "bad"] sends two
                // elements but yields one point and is rejected.
                if (points.Count < 2)
                    return Task.FromResult(new ToolResult { Success = false, Content = "A polyline needs at least 2 points." });

                // Same rule as curves_only: only a JSON true closes the loop.
                var closed = args.TryGetProperty("closed", out var c) && c.ValueKind == JsonValueKind.True;
                var result = _context.CreatePolyline(points, closed);
                // The context signals failure by returning null, and this message lists the
                // possible causes without knowing which one occurred.
                if (result == null)
                    return Task.FromResult(new ToolResult { Success = false, Content = "Failed to create polyline (no active document or invalid geometry)." });
                return Task.FromResult(new ToolResult { Success = true, Content = GeometryToolHelpers.Serialize(result) });
            }
            catch (Exception ex)
            {
                return Task.FromResult(new ToolResult { Success = false, Content = "Error creating polyline: " + ex.Message });
            }
        }
    }

    /// <summary>
    /// Draws a rectangle from a start corner, width, depth, optional rotation in degrees and
    /// optional elevation.
    /// </summary>
    public class CreateRectangleTool
    {
        private readonly IGeometryAuthoringToolContext _context;

        public CreateRectangleTool(IGeometryAuthoringToolContext context) => _context = context;

        public ToolDefinition GetDefinition() => new ToolDefinition
        {
            Name = "create_rectangle",
            Description = "Draw a closed rectangular footprint on the AI sketch layer and return its GUID. Convenient for " +
                "simple slab/tower outlines. Pass the GUID to 'execute_building_creation' with building_type 'outline'. " +
                "All dimensions in meters.",
            Parameters = new JsonSchema
            {
                Properties = new Dictionary<string, JsonSchemaProperty>
                {
                    ["corner_x"] = new JsonSchemaProperty { Type = "number", Description = "X of the start corner (meters)." },
                    ["corner_y"] = new JsonSchemaProperty { Type = "number", Description = "Y of the start corner (meters)." },
                    ["width"] = new JsonSchemaProperty { Type = "number", Description = "Extent along the rectangle's X axis (meters)." },
                    ["depth"] = new JsonSchemaProperty { Type = "number", Description = "Extent along the rectangle's Y axis (meters)." },
                    ["rotation_deg"] = new JsonSchemaProperty { Type = "number", Description = "Rotation about the corner in degrees. Defaults to 0." },
                    ["z"] = new JsonSchemaProperty { Type = "number", Description = "Elevation of the footprint (meters). Defaults to 0." }
                },
                Required = new List<string> { "corner_x", "corner_y", "width", "depth" }
            },
            ExecuteAsync = ExecuteAsync
        };

        private Task<ToolResult> ExecuteAsync(JsonElement args)
        {
            try
            {
                // The four required values use GetProperty and GetDouble, which throw if a key is
                // missing or its value is not a number. Such errors reach the catch below as
                // "Error creating rectangle: ...", unlike the optional rotation_deg and z, which
                // fall back to 0.
                var cx = args.GetProperty("corner_x").GetDouble();
                var cy = args.GetProperty("corner_y").GetDouble();
                var w = args.GetProperty("width").GetDouble();
                var d = args.GetProperty("depth").GetDouble();
                var rot = args.TryGetProperty("rotation_deg", out var r) && r.ValueKind == JsonValueKind.Number ? r.GetDouble() : 0.0;
                var z = args.TryGetProperty("z", out var zz) && zz.ValueKind == JsonValueKind.Number ? zz.GetDouble() : 0.0;

                // This check runs only after parsing succeeds, so zero or negative sizes get this
                // specific message, while missing sizes get the generic error instead.
                if (w <= 0 || d <= 0)
                    return Task.FromResult(new ToolResult { Success = false, Content = "width and depth must be positive." });

                // z is used twice: as the corner point's Z and as the separate elevation argument.
                // The rotation is passed on in degrees, unconverted.
                var result = _context.CreateRectangle(new Point3d(cx, cy, z), w, d, rot, z);
                if (result == null)
                    return Task.FromResult(new ToolResult { Success = false, Content = "Failed to create rectangle (no active document)." });
                return Task.FromResult(new ToolResult { Success = true, Content = GeometryToolHelpers.Serialize(result) });
            }
            catch (Exception ex)
            {
                return Task.FromResult(new ToolResult { Success = false, Content = "Error creating rectangle: " + ex.Message });
            }
        }
    }
}
