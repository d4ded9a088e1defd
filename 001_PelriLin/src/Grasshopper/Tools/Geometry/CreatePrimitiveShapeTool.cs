/*
 * Exposes a "create_shape" tool that reads a shape name, a center, an elevation and shape-specific
 * sizes from JSON, then dispatches to one of three geometry context methods. GetDefinition links
 * the schema to the private ExecuteAsync. The helper GetNum supplies 0.0 for any size that is
 * missing or not a number, so this layer never rejects a size itself. An unknown shape, a null
 * result and a thrown exception each become a failure result.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using PelriLin.Schema;

namespace PelriLin.Tools.Geometry
{
    public class CreatePrimitiveShapeTool
    {
        /// <summary>
        /// Performs the document work; injected once and shared by every call.
        /// </summary>
        private readonly IGeometryAuthoringToolContext _context;

        public CreatePrimitiveShapeTool(IGeometryAuthoringToolContext context) => _context = context;

        public ToolDefinition GetDefinition() => new ToolDefinition
        {
            Name = "create_shape",
            Description = "Draw a closed primitive footprint (circle, ellipse, or regular polygon) on the AI sketch layer and return its GUID. Great for round/organic plates and as a base for 'generate_level_stack'. All dimensions in meters.",
            Parameters = new JsonSchema
            {
                Properties = new Dictionary<string, JsonSchemaProperty>
                {
                    ["shape"] = new JsonSchemaProperty
                    {
                        Type = "string",
                        Description = "Which primitive to draw.",
                        Enum = new List<string> { "circle", "ellipse", "polygon" }
                    },
                    ["center_x"] = new JsonSchemaProperty { Type = "number", Description = "Center X (meters)." },
                    ["center_y"] = new JsonSchemaProperty { Type = "number", Description = "Center Y (meters)." },
                    ["z"] = new JsonSchemaProperty { Type = "number", Description = "Elevation (meters). Defaults to 0." },
                    ["radius"] = new JsonSchemaProperty { Type = "number", Description = "Radius for circle/polygon (meters)." },
                    ["radius_x"] = new JsonSchemaProperty { Type = "number", Description = "Ellipse radius along X (meters)." },
                    ["radius_y"] = new JsonSchemaProperty { Type = "number", Description = "Ellipse radius along Y (meters)." },
                    ["sides"] = new JsonSchemaProperty { Type = "integer", Description = "Number of sides for a polygon (>= 3)." },
                    ["rotation_deg"] = new JsonSchemaProperty { Type = "number", Description = "Rotation about Z in degrees. Defaults to 0." }
                },
                Required = new List<string> { "shape", "center_x", "center_y" }
            },
            ExecuteAsync = ExecuteAsync
        };

        private Task<ToolResult> ExecuteAsync(JsonElement args)
        {
            try
            {
                // A JSON null shape gives null here without an exception. That null then falls
                // through to the default arm of the switch below.
                var shape = args.GetProperty("shape").GetString()?.ToLowerInvariant();
                // The center coordinates are required: a missing key or a non-number value throws,
                // and the catch reports it.
                var cx = args.GetProperty("center_x").GetDouble();
                var cy = args.GetProperty("center_y").GetDouble();
                // Elevation and rotation default to 0.0 only when absent or non-numeric, unlike
                // the required center coordinates above.
                var z = args.TryGetProperty("z", out var zEl) && zEl.ValueKind == JsonValueKind.Number ? zEl.GetDouble() : 0.0;
                var rotation = args.TryGetProperty("rotation_deg", out var rotEl) && rotEl.ValueKind == JsonValueKind.Number ? rotEl.GetDouble() : 0.0;
                var center = new Point3d(cx, cy, z);

                // Each arm reads only the parameters its own shape uses. A circle therefore
                // ignores rotation, and the ellipse and polygon arms do not read each other's
                // radius keys.
                AuthoredCurveResult result = shape switch
                {
                    "circle" => _context.CreateCircle(center, GetNum(args, "radius")),
                    "ellipse" => _context.CreateEllipse(center, GetNum(args, "radius_x"), GetNum(args, "radius_y"), rotation),
                    "polygon" => _context.CreateRegularPolygon(center, GetNum(args, "radius"),
                        args.TryGetProperty("sides", out var sEl) && sEl.ValueKind == JsonValueKind.Number ? sEl.GetInt32() : 6,
                        rotation),
                    _ => null
                };

                if (result == null)
                    return Task.FromResult(new ToolResult { Success = false, Content = $"Failed to create shape '{shape}' (check parameters)." });

                return Task.FromResult(new ToolResult
                {
                    Success = true,
                    Content = GeometryToolHelpers.Serialize(result)
                });
            }
            catch (Exception ex)
            {
                return Task.FromResult(new ToolResult { Success = false, Content = "Error creating shape: " + ex.Message });
            }
        }

        /// <summary>
        /// Reads an optional number and returns 0.0 if the key is missing or holds any non-number
        /// JSON kind.
        /// </summary>
        private static double GetNum(JsonElement args, string name)
        {
            return args.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Number ? el.GetDouble() : 0.0;
        }
    }
}
