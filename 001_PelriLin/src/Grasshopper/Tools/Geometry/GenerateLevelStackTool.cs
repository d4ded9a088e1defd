/*
 * Exposes a "generate_level_stack" tool that reads a base curve GUID, a level count, a level
 * spacing and optional scale and twist values from JSON, then asks the geometry context for the
 * stacked outlines. GetDefinition links the schema to the private ExecuteAsync. All arguments are
 * parsed first and then validated. A missing required key therefore fails through the catch before
 * the explicit checks run. On success the content lists the count, the GUIDs and the curve
 * records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using PelriLin.Schema;

namespace PelriLin.Tools.Geometry
{
    public class GenerateLevelStackTool
    {
        /// <summary>
        /// Performs the document work; injected once and shared by every call.
        /// </summary>
        private readonly IGeometryAuthoringToolContext _context;

        public GenerateLevelStackTool(IGeometryAuthoringToolContext context) => _context = context;

        public ToolDefinition GetDefinition() => new ToolDefinition
        {
            Name = "generate_level_stack",
            Description = "Generate a stack of per-level outlines from a base footprint curve, scaling and/or twisting linearly across the levels — producing tapering or twisting (fluid) towers. Each outline is placed at base elevation + i * level_height. Pass the returned GUIDs to 'execute_building_creation' with building_type 'level_outline'. For organic curvature use a smooth base (create_shape circle/ellipse or create_curve) and MANY levels (the form is built as stacked plates, so more levels = smoother silhouette).",
            Parameters = new JsonSchema
            {
                Properties = new Dictionary<string, JsonSchemaProperty>
                {
                    ["base_guid"] = new JsonSchemaProperty { Type = "string", Description = "GUID of the closed base footprint curve." },
                    ["levels"] = new JsonSchemaProperty { Type = "integer", Description = "Number of level outlines to generate (>= 2, includes the roof plate)." },
                    ["level_height"] = new JsonSchemaProperty { Type = "number", Description = "Vertical spacing between levels in meters." },
                    ["scale_top"] = new JsonSchemaProperty
                    {
                        Type = "number",
                        Description = "Footprint scale at the top relative to the base (1.0 = no taper, 0.6 = taper in, 1.4 = flare out). Defaults to 1.0."
                    },
                    ["twist_deg"] = new JsonSchemaProperty
                    {
                        Type = "number",
                        Description = "Total rotation in degrees from base to top (0 = no twist). Defaults to 0."
                    }
                },
                Required = new List<string> { "base_guid", "levels", "level_height" }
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
                var baseGuid = args.GetProperty("base_guid").GetString();
                // "levels" must be an integral JSON number; a value such as 3.5 makes GetInt32
                // throw, and the catch reports it.
                var levels = args.GetProperty("levels").GetInt32();
                var levelHeight = args.GetProperty("level_height").GetDouble();
                // Defaults to 1.0, a factor that leaves the size unchanged, when absent or
                // non-numeric.
                var scaleTop = args.TryGetProperty("scale_top", out var scEl) && scEl.ValueKind == JsonValueKind.Number ? scEl.GetDouble() : 1.0;
                // Defaults to 0.0, meaning no rotation, under the same rule.
                var twist = args.TryGetProperty("twist_deg", out var twEl) && twEl.ValueKind == JsonValueKind.Number ? twEl.GetDouble() : 0.0;

                // Only levels and level_height are checked here; scale_top and twist_deg reach the
                // context as parsed.
                if (levels < 2)
                    return Task.FromResult(new ToolResult { Success = false, Content = "Need at least 2 levels." });
                // Zero spacing is rejected together with negative spacing, so every stack handed
                // on has a positive level spacing.
                if (levelHeight <= 0)
                    return Task.FromResult(new ToolResult { Success = false, Content = "level_height must be positive." });

                var results = _context.GenerateLevelStack(baseGuid, levels, levelHeight, scaleTop, twist);
                // A null list and an empty list are both reported as failure, with the message
                // naming likely causes.
                if (results == null || results.Count == 0)
                    return Task.FromResult(new ToolResult { Success = false, Content = "Failed to generate stack (base curve not found or not closed)." });

                return Task.FromResult(new ToolResult
                {
                    Success = true,
                    Content = GeometryToolHelpers.Serialize(new { count = results.Count, guids = results.Select(r => r.Guid).ToList(), curves = results })
                });
            }
            catch (Exception ex)
            {
                return Task.FromResult(new ToolResult { Success = false, Content = "Error generating level stack: " + ex.Message });
            }
        }
    }
}
