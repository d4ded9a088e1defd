/*
 * Provides the query_walls_data tool, which confirms a building ID exists in the context and then
 * lists that building's walls with rounded endpoints, height, width and type. It adds per-type
 * counts and a total wall length, returned as indented JSON. The existence check comes first, so
 * an unknown ID gets back the sorted list of valid IDs. Any exception, such as a missing or
 * non-integer building_id, becomes a failed ToolResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using TelmeLor;
using TelmeLor.Architecture;

namespace PelriLin.Tools.Building
{
    public class QueryWallsDataTool
    {
        private readonly IBuildingToolContext _context;

        public QueryWallsDataTool(IBuildingToolContext context)
        {
            _context = context;
        }

        public ToolDefinition GetDefinition() => new ToolDefinition
        {
            Name = "query_walls_data",
            Description = "Query wall information for a building including positions, heights, widths, and wall types (interior/exterior). IMPORTANT: Building IDs start at 0 (not 1). Use query_development_metrics first to see available building IDs.",
            Parameters = new JsonSchema
            {
                Properties = new Dictionary<string, JsonSchemaProperty>
                {
                    ["building_id"] = new JsonSchemaProperty { Type = "integer", Description = "The building ID to query walls from (IDs start at 0, not 1)." }
                },
                Required = new List<string> { "building_id" }
            },
            ExecuteAsync = async (args) =>
            {
                try
                {
                    int buildingId = args.GetProperty("building_id").GetInt32();

                    // Validate building exists
                    var allBuildings = _context.GetAllBuildings().ToList();
                    // The buildings are materialized into a list once, so the existence check and
                    // the ID listing work on the same enumeration.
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

                    var walls = _context.GetWallsData(buildingId);

                    // Width keeps three decimals while coordinates and height keep two, so a width
                    // of 0.2254 shows as 0.225. Start and End need at least three entries.
                    // total_wall_length adds each wall's plan length from x and y only, ignoring
                    // z, and rounds the sum: walls from (0,0) to (3,4) and from (3,4) to (3,10)
                    // give 5 + 6 = 11. A null WallType would make ToDictionary throw into the
                    // catch.
                    var result = new
                    {
                        building_id = buildingId,
                        total_walls = walls.Count,
                        walls = walls.Select(w => new
                        {
                            level = w.Level,
                            start = new { x = Math.Round(w.Start[0], 2), y = Math.Round(w.Start[1], 2), z = Math.Round(w.Start[2], 2) },
                            end = new { x = Math.Round(w.End[0], 2), y = Math.Round(w.End[1], 2), z = Math.Round(w.End[2], 2) },
                            height = Math.Round(w.Height, 2),
                            width = Math.Round(w.Width, 3),
                            wall_type = w.WallType
                        }).ToList(),
                        summary = new
                        {
                            by_type = walls.GroupBy(w => w.WallType).ToDictionary(g => g.Key, g => g.Count()),
                            total_wall_length = Math.Round(walls.Sum(w => Math.Sqrt(Math.Pow(w.End[0] - w.Start[0], 2) + Math.Pow(w.End[1] - w.Start[1], 2))), 2)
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
                        Content = $"Error querying walls data: {ex.Message}"
                    };
                }
            }
        };
    }
}
