/*
 * Exposes a "transform_curves" tool that reads a group of curve GUIDs and optional translation,
 * rotation and plan-scale values from JSON, then asks the geometry context to move the group in
 * place. GetDefinition links the schema to the private ExecuteAsync. Parsing collects the GUIDs
 * first. It then rejects a non-positive scale and then a request where every value equals its
 * default. Unlike the other curve tools, the success content carries only the count and the curve
 * records, with no separate GUID list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using PelriLin.Schema;

namespace PelriLin.Tools.Geometry
{
    /// <summary>
    /// Transforms existing sketch curves in place (plan scale and rotation about the group's
    /// shared center, then translation), so the same curve GUIDs are re-placed or resized
    /// instead of being redrawn.
    /// </summary>
    public class TransformCurvesTool
    {
        /// <summary>
        /// Performs the document work; injected once and shared by every call.
        /// </summary>
        private readonly IGeometryAuthoringToolContext _context;

        public TransformCurvesTool(IGeometryAuthoringToolContext context) => _context = context;

        public ToolDefinition GetDefinition() => new ToolDefinition
        {
            Name = "transform_curves",
            Description = "ADJUST existing sketch curves IN PLACE (same GUIDs): scale about the group's center, then rotate about Z, then translate. Use this to APPLY REVISION FIXES to curves you already authored ('make the footprint 20% longer', 'move the tower 5 m east', 'rotate the bar 15°') instead of re-drawing them from scratch — the adjusted curves keep their GUIDs, so you can rebuild with the same GUID lists. Pass ALL curves that must move together in ONE call so they keep their relative positions. Returns the updated measurements (bbox, area, centroid) so you can verify the adjustment numerically.",
            Parameters = new JsonSchema
            {
                Properties = new Dictionary<string, JsonSchemaProperty>
                {
                    ["guids"] = new JsonSchemaProperty
                    {
                        Type = "array",
                        Description = "GUIDs of the curves to transform together (one rigid group).",
                        Items = new JsonSchema { Type = "string" }
                    },
                    ["translate_x"] = new JsonSchemaProperty { Type = "number", Description = "Translation along X in meters. Defaults to 0." },
                    ["translate_y"] = new JsonSchemaProperty { Type = "number", Description = "Translation along Y in meters. Defaults to 0." },
                    ["translate_z"] = new JsonSchemaProperty { Type = "number", Description = "Translation along Z in meters (use to move curves onto a level elevation). Defaults to 0." },
                    ["rotate_deg"] = new JsonSchemaProperty { Type = "number", Description = "Rotation about the vertical axis through the group's center, in degrees. Defaults to 0." },
                    ["scale"] = new JsonSchemaProperty { Type = "number", Description = "PLAN (XY) scale factor about the group's center (1.2 = 20% larger footprint). Elevations are preserved — a stack of level outlines keeps its level heights. Defaults to 1.0." }
                },
                Required = new List<string> { "guids" }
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
                var guids = new List<string>();
                // Non-string entries are skipped silently; an array holding only numbers ends up
                // empty and is rejected below.
                if (args.TryGetProperty("guids", out var gEl) && gEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var g in gEl.EnumerateArray())
                        if (g.ValueKind == JsonValueKind.String) guids.Add(g.GetString());
                }
                if (guids.Count == 0)
                    return Task.FromResult(new ToolResult { Success = false, Content = "No GUIDs provided." });

                // A local helper that captures args; it returns the default when the key is absent
                // or not a JSON number.
                double Opt(string name, double dflt) =>
                    (args.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Number) ? el.GetDouble() : dflt;

                var tx = Opt("translate_x", 0.0);
                var ty = Opt("translate_y", 0.0);
                var tz = Opt("translate_z", 0.0);
                var rot = Opt("rotate_deg", 0.0);
                // Scale defaults to 1.0 while the translation and rotation values default to 0.0,
                // so leaving everything out means no change.
                var scale = Opt("scale", 1.0);
                // Runs before the identity check, so a scale of 0 gets this message rather than
                // the no-transform one.
                if (scale <= 0) return Task.FromResult(new ToolResult { Success = false, Content = "scale must be positive." });
                // Exact comparisons: a scale of 1.0000001 or a 1e-9 translation counts as a real
                // transform and goes through.
                if (tx == 0 && ty == 0 && tz == 0 && rot == 0 && scale == 1.0)
                    return Task.FromResult(new ToolResult { Success = false, Content = "No transform given (all parameters at identity)." });

                var results = _context.TransformCurves(guids, tx, ty, tz, rot, scale);
                // A null list and an empty list from the context are both reported as failure.
                if (results == null || results.Count == 0)
                    return Task.FromResult(new ToolResult { Success = false, Content = "No curves were transformed (GUIDs not found or not curves)." });

                // The GUIDs stay the same after a transform, so only the count and the curve
                // records are returned.
                return Task.FromResult(new ToolResult
                {
                    Success = true,
                    Content = GeometryToolHelpers.Serialize(new { count = results.Count, curves = results })
                });
            }
            catch (Exception ex)
            {
                return Task.FromResult(new ToolResult { Success = false, Content = "Error transforming curves: " + ex.Message });
            }
        }
    }
}
