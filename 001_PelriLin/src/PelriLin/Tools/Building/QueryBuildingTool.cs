/*
 * Exposes the query_building_metrics tool, which takes JSON arguments, looks up one building
 * through the context and returns its development metrics as indented JSON text. GetDefinition
 * bundles the tool name, the argument schema and the ExecuteAsync delegate. The delegate reads the
 * arguments, fetches the building, builds a summary object and serializes it. A missing building,
 * or any exception while parsing arguments or reading data, comes back as a ToolResult with
 * Success false and a message rather than as an exception.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using TelmeLor;

namespace PelriLin.Tools.Building
{
    public class QueryBuildingTool
    {
        /// <summary>
        /// Source of building data, read again on each execution, so results reflect the context's
        /// state at call time.
        /// </summary>
        private readonly IBuildingToolContext _context;

        public QueryBuildingTool(IBuildingToolContext context)
        {
            _context = context;
        }

        public ToolDefinition GetDefinition() => new ToolDefinition
        {
            Name = "query_building_metrics",
            Description = "Retrieves metrics and information about a building including GFA, NSA, efficiency, unit counts, and per-level data.",
            Parameters = new JsonSchema
            {
                Properties = new Dictionary<string, JsonSchemaProperty>
                {
                    ["building_id"] = new JsonSchemaProperty { Type = "integer", Description = "The ID of the building to query" },
                    ["include_level_data"] = new JsonSchemaProperty { Type = "boolean", Description = "Whether to include detailed per-level metrics" }
                },
                Required = new List<string> { "building_id" }
            },
            ExecuteAsync = async (args) =>
            {
                try
                {
                    int buildingId = args.GetProperty("building_id").GetInt32();
                    // An absent flag means false; a present but non-boolean value makes GetBoolean
                    // throw, which the catch below reports as an error result.
                    bool includeLevelData = args.TryGetProperty("include_level_data", out var levelDataElement) 
                        && levelDataElement.GetBoolean();

                    var building = _context.GetCurrentBuilding(buildingId);
                    if (building == null)
                    {
                        return new ToolResult
                        {
                            Success = false,
                            Content = $"Building with ID {buildingId} not found"
                        };
                    }

                    var metrics = building.GetDevelopmentMetrics();
                    
                    // num_levels is one less than the number of entries in building.levels (for
                    // example, 6 entries give 5), or 0 when levels is null; level_data stays null
                    // unless the flag was set.
                    var result = new
                    {
                        building_id = buildingId,
                        building_type = building.buildingType.ToString(),
                        gfa = metrics.gfa,
                        nsa = metrics.nsa,
                        efficiency = metrics.efficiency,
                        total_units = metrics.total_units,
                        roof_area = metrics.roof_area,
                        num_levels = building.levels == null ? 0 : building.levels.Count - 1,
                        level_data = includeLevelData ? metrics.level_data : null
                    };

                    // Data carries the full metrics object even when Content leaves out the
                    // per-level data.
                    return new ToolResult
                    {
                        Success = true,
                        Content = JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }),
                        Data = metrics
                    };
                }
                catch (Exception ex)
                {
                    return new ToolResult
                    {
                        Success = false,
                        Content = $"Error querying building metrics: {ex.Message}"
                    };
                }
            }
        };
    }
}
