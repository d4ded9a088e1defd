/*
 * Exposes a "fillet_corners" tool that reads a curve GUID, a radius and an optional delete flag
 * from JSON, then asks the geometry context to round the curve's corners. GetDefinition links the
 * schema to the private ExecuteAsync. The only check done locally is that the radius is positive;
 * everything else is left to the context. On success the content lists the count, the GUIDs and
 * the curve records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using PelriLin.Schema;

namespace PelriLin.Tools.Geometry
{
    public class FilletCurveCornersTool
    {
        /// <summary>
        /// Performs the document work; injected once and shared by every call.
        /// </summary>
        private readonly IGeometryAuthoringToolContext _context;

        public FilletCurveCornersTool(IGeometryAuthoringToolContext context) => _context = context;

        public ToolDefinition GetDefinition() => new ToolDefinition
        {
            Name = "fillet_corners",
            Description = "Round EVERY corner of a polyline / rectangle / polygon (or boolean-compound) footprint with a clean tangent ARC of the given radius, and return the new curve. This is the PREFERRED way to produce rounded / curved footprints — derive curvature from arcs on a clean primitive (e.g. fillet a rectangle into a rounded rectangle / stadium, or a polygon into a soft-cornered plate) instead of drawing a freeform NURBS with create_curve. Radius in meters; it is clamped to what the shortest adjacent edge allows. By default the sharp input curve is deleted.",
            Parameters = new JsonSchema
            {
                Properties = new Dictionary<string, JsonSchemaProperty>
                {
                    ["guid"] = new JsonSchemaProperty { Type = "string", Description = "GUID of the curve whose corners to round (a polyline/rectangle/polygon, ideally closed)." },
                    ["radius"] = new JsonSchemaProperty { Type = "number", Description = "Fillet radius in meters (applied to all corners)." },
                    ["delete_input"] = new JsonSchemaProperty { Type = "boolean", Description = "Delete the original sharp-cornered curve after filleting. Defaults to true." }
                },
                Required = new List<string> { "guid", "radius" }
            },
            ExecuteAsync = ExecuteAsync
        };

        /// <summary>
        /// Returns completed tasks and catches every exception, so bad input always yields a
        /// failure ToolResult.
        /// </summary>
        private Task<ToolResult> ExecuteAsync(JsonElement args)
        {
            try
            {
                // Both "guid" and "radius" are required. A missing key or the wrong JSON kind
                // throws, and the catch reports it.
                var guid = args.GetProperty("guid").GetString();
                var radius = args.GetProperty("radius").GetDouble();
                // A zero or negative radius is rejected before any document call, so nothing is
                // deleted.
                if (radius <= 0) return Task.FromResult(new ToolResult { Success = false, Content = "radius must be positive." });
                // Deletion stays on unless the flag is literally JSON false; a missing flag or the
                // string "false" both delete.
                var deleteInput = !(args.TryGetProperty("delete_input", out var di) && di.ValueKind == JsonValueKind.False);

                var results = _context.FilletCurveCorners(guid, radius, deleteInput);
                // A null list and an empty list from the context are both treated as failure.
                if (results == null || results.Count == 0)
                    return Task.FromResult(new ToolResult { Success = false, Content = "Fillet produced no curve (curve not found, has no corners, or radius too large for its edges)." });

                return Task.FromResult(new ToolResult
                {
                    Success = true,
                    Content = GeometryToolHelpers.Serialize(new { count = results.Count, guids = results.Select(r => r.Guid).ToList(), curves = results })
                });
            }
            catch (Exception ex)
            {
                return Task.FromResult(new ToolResult { Success = false, Content = "Error filleting corners: " + ex.Message });
            }
        }
    }
}
