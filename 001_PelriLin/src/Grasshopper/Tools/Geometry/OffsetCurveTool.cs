/*
 * Exposes an "offset_curve" tool that reads a curve GUID and a signed distance from JSON and
 * passes both straight to the geometry context. GetDefinition links the schema to the private
 * ExecuteAsync. No local range checks run, and a null or empty result becomes a failure. On
 * success the content lists the count, the GUIDs and the curve records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using PelriLin.Schema;

namespace PelriLin.Tools.Geometry
{
    public class OffsetCurveTool
    {
        /// <summary>
        /// Performs the document work; injected once and shared by every call.
        /// </summary>
        private readonly IGeometryAuthoringToolContext _context;

        public OffsetCurveTool(IGeometryAuthoringToolContext context) => _context = context;

        public ToolDefinition GetDefinition() => new ToolDefinition
        {
            Name = "offset_curve",
            Description = "Offset a closed planar curve by a distance and return the new curve(s). Negative distance = inward (inset, e.g. a setback footprint); positive = outward. Distance in meters.",
            Parameters = new JsonSchema
            {
                Properties = new Dictionary<string, JsonSchemaProperty>
                {
                    ["guid"] = new JsonSchemaProperty { Type = "string", Description = "GUID of the curve to offset." },
                    ["distance"] = new JsonSchemaProperty { Type = "number", Description = "Offset distance in meters; negative = inward." }
                },
                Required = new List<string> { "guid", "distance" }
            },
            ExecuteAsync = ExecuteAsync
        };

        /// <summary>
        /// Returns completed tasks and catches every exception, so every request ends in a
        /// ToolResult.
        /// </summary>
        private Task<ToolResult> ExecuteAsync(JsonElement args)
        {
            try
            {
                var guid = args.GetProperty("guid").GetString();
                // The sign is passed unchanged, negative for inward and positive for outward. Zero
                // is not rejected at this layer.
                var distance = args.GetProperty("distance").GetDouble();

                var results = _context.OffsetCurve(guid, distance);
                // The context may return several curves, so the result is always reported as a
                // list even when it holds one entry.
                if (results == null || results.Count == 0)
                    return Task.FromResult(new ToolResult { Success = false, Content = "Offset produced no curve (curve not found, not closed/planar, or distance too large)." });

                return Task.FromResult(new ToolResult
                {
                    Success = true,
                    Content = GeometryToolHelpers.Serialize(new { count = results.Count, guids = results.Select(r => r.Guid).ToList(), curves = results })
                });
            }
            catch (Exception ex)
            {
                return Task.FromResult(new ToolResult { Success = false, Content = "Error offsetting curve: " + ex.Message });
            }
        }
    }
}
