/*
 * Provides the query_doors_data tool, which checks that a requested building ID exists among all
 * buildings in the context. It then lists that building's doors with rounded positions and sizes,
 * plus counts per level and per door type, returned as indented JSON. The existence check runs
 * before GetDoorsData, so an unknown ID gets a message listing the valid IDs instead of a data
 * call. Exceptions, including a missing building_id argument, are caught and turned into a failed
 * ToolResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using TelmeLor;
using TelmeLor.Architecture;

namespace PelriLin.Tools.Building
{
    public class QueryDoorsDataTool
    {
        private readonly IBuildingToolContext _context;

        public QueryDoorsDataTool(IBuildingToolContext context)
        {
            _context = context;
        }

        public ToolDefinition GetDefinition() => new ToolDefinition
        {
            Name = "query_doors_data",
            Description = "Query door information for a building including positions, dimensions, and door types. IMPORTANT: Building IDs start at 0 (not 1). Use query_development_metrics first to see available building IDs.",
            Parameters = new JsonSchema
            {
                Properties = new Dictionary<string, JsonSchemaProperty>
                {
                    ["building_id"] = new JsonSchemaProperty { Type = "integer", Description = "The building ID to query doors from (IDs start at 0, not 1)." }
                },
                Required = new List<string> { "building_id" }
            },
            ExecuteAsync = async (args) =>
            {
                try
                {
                    // GetProperty throws when building_id is absent and GetInt32 throws for a
                    // non-integer value; both end up in the catch.
                    int buildingId = args.GetProperty("building_id").GetInt32();

                    // Validate building exists
                    var allBuildings = _context.GetAllBuildings().ToList();
                    if (!allBuildings.Any(b => b.buildingId == buildingId))
                    {
                        // IDs are sorted ascending so the error message lists them in order, for
                        // example [0, 1, 2].
                        var availableIds = allBuildings.Select(b => b.buildingId).OrderBy(id => id).ToList();
                        return new ToolResult
                        {
                            Success = false,
                            Content = $"Building ID {buildingId} not found. Available building IDs: [{string.Join(", ", availableIds)}]. " +
                                      "Note: Building IDs start at 0, not 1."
                        };
                    }

                    var doors = _context.GetDoorsData(buildingId);

                    // Coordinates and sizes are rounded to two decimals using Math.Round's default
                    // to-even midpoint rule. Position needs at least three entries or the indexing
                    // throws into the catch. In by_level, level keys become strings such as "2". A
                    // null DoorType would make ToDictionary throw, which the catch reports.
                    var result = new
                    {
                        building_id = buildingId,
                        total_doors = doors.Count,
                        doors = doors.Select(d => new
                        {
                            level = d.Level,
                            unit_id = d.UnitId,
                            position = new { x = Math.Round(d.Position[0], 2), y = Math.Round(d.Position[1], 2), z = Math.Round(d.Position[2], 2) },
                            width = Math.Round(d.Width, 2),
                            height = Math.Round(d.Height, 2),
                            door_type = d.DoorType
                        }).ToList(),
                        summary = new
                        {
                            by_level = doors.GroupBy(d => d.Level).ToDictionary(g => g.Key.ToString(), g => g.Count()),
                            by_type = doors.GroupBy(d => d.DoorType).ToDictionary(g => g.Key, g => g.Count())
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
                        Content = $"Error querying doors data: {ex.Message}"
                    };
                }
            }
        };
    }
}
