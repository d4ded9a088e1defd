/*
 * Exposes a "create_level_outlines" tool that reads base footprint points and a list of elevations
 * from JSON, checks their counts, and asks the geometry context for one outline per elevation.
 * GetDefinition links the schema to the private ExecuteAsync delegate. Validation runs in a fixed
 * order: presence of the points, point count, elevations, then degree. The first failed check
 * returns at once. On success the content lists the count, the GUIDs and the curve records.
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
    /// Draws one closed outline per level from a single base footprint at a set of
    /// elevations. Feeds level_outline, where the floor count is derived from the curve elevations.
    /// </summary>
    public class CreateLevelOutlinesTool
    {
        /// <summary>
        /// Performs the document work; injected once and shared by every call.
        /// </summary>
        private readonly IGeometryAuthoringToolContext _context;

        public CreateLevelOutlinesTool(IGeometryAuthoringToolContext context) => _context = context;

        public ToolDefinition GetDefinition() => new ToolDefinition
        {
            Name = "create_level_outlines",
            Description = "Draw one closed outline per level by stacking a base footprint (its X/Y) at each given elevation, and return the GUIDs. Feeds the 'level_outline' building flow, where the number of floors is derived from the curve elevations. Use this for buildings whose footprint is the same per floor but defined explicitly per level; for varying footprints, call this once per distinct shape or use 'create_polyline' per level. Elevations and coordinates in meters.",
            Parameters = new JsonSchema
            {
                Properties = new Dictionary<string, JsonSchemaProperty>
                {
                    ["base_points"] = GeometryToolHelpers.PointsProperty("Vertices of the base footprint (X/Y used; Z ignored)."),
                    ["elevations"] = new JsonSchemaProperty
                    {
                        Type = "array",
                        Description = "Z elevation of each level outline in meters, e.g. [0, 3, 6, 9] for a 3-storey building (4 plates incl. roof).",
                        Items = new JsonSchema { Type = "number" }
                    },
                    ["degree"] = new JsonSchemaProperty
                    {
                        Type = "integer",
                        Description = "Outline degree: 3 (default) = SMOOTH closed periodic curve through the points (rounded/organic plates); 1 = straight polygon (orthogonal footprints)."
                    }
                },
                Required = new List<string> { "base_points", "elevations" }
            },
            ExecuteAsync = ExecuteAsync
        };

        /// <summary>
        /// Returns completed tasks and catches every exception, so a malformed request always
        /// yields a ToolResult rather than a faulted task.
        /// </summary>
        private Task<ToolResult> ExecuteAsync(JsonElement args)
        {
            try
            {
                if (!args.TryGetProperty("base_points", out var pointsEl))
                    return Task.FromResult(new ToolResult { Success = false, Content = "Missing 'base_points'." });

                // Points are parsed before the count check, so the minimum applies only to entries
                // the shared parser accepted.
                var basePoints = GeometryToolHelpers.ParsePoints(pointsEl);
                // Three is the smallest vertex count that can enclose an area, the minimum for a
                // footprint.
                if (basePoints.Count < 3)
                    return Task.FromResult(new ToolResult { Success = false, Content = "A footprint needs at least 3 points." });

                var elevations = new List<double>();
                // Non-number entries are skipped, so ["0", 3] leaves a single elevation and fails
                // the check below. Order and duplicates are passed through as given.
                if (args.TryGetProperty("elevations", out var elevEl) && elevEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var v in elevEl.EnumerateArray())
                        if (v.ValueKind == JsonValueKind.Number) elevations.Add(v.GetDouble());
                }

                // At least two are required because the downstream level_outline flow counts
                // floors from these elevations; with [0, 3, 6, 9] it gets four outlines.
                if (elevations.Count < 2)
                    return Task.FromResult(new ToolResult { Success = false, Content = "Provide at least 2 elevations (level_outline derives floors from them)." });

                // Defaults to 3 when absent or non-numeric. A fractional number throws in GetInt32
                // and is reported by the catch.
                var degree = args.TryGetProperty("degree", out var degEl) && degEl.ValueKind == JsonValueKind.Number ? degEl.GetInt32() : 3;

                var results = _context.CreateLevelOutlines(basePoints, elevations, degree);
                // Both null and an empty list count as failure. The message text gives one
                // possible cause only.
                if (results == null || results.Count == 0)
                    return Task.FromResult(new ToolResult { Success = false, Content = "Failed to create level outlines (no active document)." });

                return Task.FromResult(new ToolResult
                {
                    Success = true,
                    Content = GeometryToolHelpers.Serialize(new { count = results.Count, guids = results.Select(r => r.Guid).ToList(), curves = results })
                });
            }
            catch (Exception ex)
            {
                return Task.FromResult(new ToolResult { Success = false, Content = "Error creating level outlines: " + ex.Message });
            }
        }
    }
}
