/*
 * Provides the query_level_curves tool, which validates a building ID against the context and
 * optionally narrows the query to one level. For each level outline it reports elevation, area and
 * a compact description of its polylines instead of their full point lists. Each polyline is
 * reduced to its point count, its first point and a closedness test, and a summary adds total area
 * and the elevation range. Results are returned as indented JSON, and any exception becomes a
 * failed ToolResult with a message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using TelmeLor;
using TelmeLor.Architecture;

namespace PelriLin.Tools.Building
{
    public class QueryLevelCurvesTool
    {
        private readonly IBuildingToolContext _context;

        public QueryLevelCurvesTool(IBuildingToolContext context)
        {
            _context = context;
        }

        public ToolDefinition GetDefinition() => new ToolDefinition
        {
            Name = "query_level_curves",
            Description = "Query level outline curves for a building including elevation, area, and boundary polylines. IMPORTANT: Building IDs start at 0 (not 1). Use query_development_metrics first to see available building IDs.",
            Parameters = new JsonSchema
            {
                Properties = new Dictionary<string, JsonSchemaProperty>
                {
                    ["building_id"] = new JsonSchemaProperty { Type = "integer", Description = "The building ID to query level curves from (IDs start at 0, not 1)." },
                    ["level"] = new JsonSchemaProperty { Type = "integer", Description = "Optional specific level (0 = ground). If not provided, returns all levels." }
                },
                Required = new List<string> { "building_id" }
            },
            ExecuteAsync = async (args) =>
            {
                try
                {
                    int buildingId = args.GetProperty("building_id").GetInt32();
                    // Stays null unless a numeric level argument is given, and is passed to
                    // GetLevelCurves as is, which the schema describes as returning all levels.
                    int? level = null;

                    // Validate building exists
                    var allBuildings = _context.GetAllBuildings().ToList();
                    // An unknown ID returns the sorted list of valid IDs and makes no
                    // GetLevelCurves call.
                    if (!allBuildings.Any(b => b.buildingId == buildingId))
                    {
                        var availableIds = allBuildings.Select(b => b.buildingId).OrderBy(id => id).ToList();
                        return new ToolResult
                        {
                            Success = false,
                            Content = $"Building ID {buildingId} not found. Available building IDs: [{string.Join(", ", availableIds)}]. " +
                                      "Note: Building IDs start at 0, not 1."
                        };
                    }

                    // A level given as a string, null or any other non-number is ignored rather
                    // than rejected, so the query falls back to all levels.
                    if (args.TryGetProperty("level", out var levelElement) && levelElement.ValueKind == JsonValueKind.Number)
                        level = levelElement.GetInt32();

                    var curves = _context.GetLevelCurves(buildingId, level);

                    // is_closed needs more than two points, with the first and last points within
                    // 0.01 of each other in both x and y. For example, a ring starting at (0, 0)
                    // and ending at (0.004, 0.009) counts as closed, while a two-point line never
                    // does. start_point is null for an empty polyline. In the summary, the Any()
                    // guards are needed because Min and Max throw on an empty sequence, so no
                    // curves gives 0 for both elevations, and the Sum of nothing is 0.
                    var result = new
                    {
                        building_id = buildingId,
                        total_levels = curves.Count,
                        level_curves = curves.Select(lc => new
                        {
                            level = lc.Level,
                            elevation = Math.Round(lc.Elevation, 2),
                            area = Math.Round(lc.Area, 2),
                            polyline_count = lc.OutlinePolylines.Count,
                            polylines = lc.OutlinePolylines.Select(poly => new
                            {
                                point_count = poly.Length,
                                start_point = poly.Length > 0 ? new { x = Math.Round(poly[0][0], 2), y = Math.Round(poly[0][1], 2) } : null,
                                is_closed = poly.Length > 2 && Math.Abs(poly[0][0] - poly[poly.Length-1][0]) < 0.01 && Math.Abs(poly[0][1] - poly[poly.Length-1][1]) < 0.01
                            }).ToList()
                        }).ToList(),
                        summary = new
                        {
                            total_area = Math.Round(curves.Sum(lc => lc.Area), 2),
                            min_elevation = curves.Any() ? Math.Round(curves.Min(lc => lc.Elevation), 2) : 0,
                            max_elevation = curves.Any() ? Math.Round(curves.Max(lc => lc.Elevation), 2) : 0
                        }
                    };

                    return new ToolResult
                    {
                        Success = true,
                        Content = JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true })
                    };
                }
                catch (Exception ex)
                {
                    return new ToolResult
                    {
                        Success = false,
                        Content = $"Error querying level curves: {ex.Message}"
                    };
                }
            }
        };
    }
}
