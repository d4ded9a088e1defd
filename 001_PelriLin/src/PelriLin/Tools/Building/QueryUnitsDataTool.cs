/*
 * Provides the query_units_data tool, which fetches units from the context, filtered by an
 * optional building and level. It returns each unit's identity, type, area, corner flag, facade
 * data and boundary centre, followed by totals grouped by type and by level and a count of corner
 * units, as indented JSON. It takes no required argument and does no building existence check, so
 * an unknown ID simply yields whatever GetUnitsData returns. Exceptions become a failed
 * ToolResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using TelmeLor;
using TelmeLor.Architecture;

namespace PelriLin.Tools.Building
{
    public class QueryUnitsDataTool
    {
        private readonly IBuildingToolContext _context;

        public QueryUnitsDataTool(IBuildingToolContext context)
        {
            _context = context;
        }

        public ToolDefinition GetDefinition() => new ToolDefinition
        {
            Name = "query_units_data",
            Description = "Query detailed unit information including area, type, level, corner status, and facade orientation. Use this to analyze unit distribution, find corner units, or calculate areas by type. Note: Building IDs start at 0, not 1.",
            Parameters = new JsonSchema
            {
                Properties = new Dictionary<string, JsonSchemaProperty>
                {
                    ["building_id"] = new JsonSchemaProperty { Type = "integer", Description = "Optional building ID (IDs start at 0, not 1). If not provided, returns units from all buildings." },
                    ["level"] = new JsonSchemaProperty { Type = "integer", Description = "Optional level filter (0 = ground floor). If not provided, returns units from all levels." }
                },
                Required = new List<string>()
            },
            ExecuteAsync = (args) =>
            {
                // The delegate is not async, so both result paths wrap the ToolResult in
                // Task.FromResult.
                try
                {
                    int? buildingId = null;
                    int? level = null;

                    // Each filter is used only when it is given as a JSON number; otherwise it
                    // stays null and is passed to GetUnitsData as null.
                    if (args.TryGetProperty("building_id", out var bidElement) && bidElement.ValueKind == JsonValueKind.Number)
                        buildingId = bidElement.GetInt32();

                    if (args.TryGetProperty("level", out var levelElement) && levelElement.ValueKind == JsonValueKind.Number)
                        level = levelElement.GetInt32();

                    var units = _context.GetUnitsData(buildingId, level);

                    // Group totals add up the unrounded areas and round once, so they can differ
                    // slightly from adding the rounded per-unit figures: areas 50.124 and 60.204
                    // show as 50.12 and 60.2 but total 110.33. BoundaryCenter needs at least two
                    // entries. Level keys become strings such as "0". A null Type would make
                    // ToDictionary throw into the catch.
                    var result = new
                    {
                        total_units = units.Count,
                        units = units.Select(u => new
                        {
                            building_id = u.BuildingId,
                            level = u.Level,
                            unit_id = u.UnitId,
                            type = u.Type,
                            area = Math.Round(u.Area, 2),
                            is_corner = u.IsCorner,
                            facade_orientation = u.FacadeOrientation,
                            facade_length = Math.Round(u.FacadeLength, 2),
                            boundary_center = new
                            {
                                x = Math.Round(u.BoundaryCenter[0], 2),
                                y = Math.Round(u.BoundaryCenter[1], 2)
                            }
                        }).ToList(),
                        summary = new
                        {
                            by_type = units.GroupBy(u => u.Type).ToDictionary(g => g.Key, g => new { count = g.Count(), total_area = Math.Round(g.Sum(u => u.Area), 2) }),
                            by_level = units.GroupBy(u => u.Level).ToDictionary(g => g.Key.ToString(), g => new { count = g.Count(), total_area = Math.Round(g.Sum(u => u.Area), 2) }),
                            corner_units = units.Count(u => u.IsCorner)
                        }
                    };

                    return Task.FromResult(new ToolResult
                    {
                        Success = true,
                        Content = JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true })
                    });
                }
                catch (Exception ex)
                {
                    return Task.FromResult(new ToolResult
                    {
                        Success = false,
                        Content = $"Error querying units data: {ex.Message}"
                    });
                }
            }
        };
    }
}
