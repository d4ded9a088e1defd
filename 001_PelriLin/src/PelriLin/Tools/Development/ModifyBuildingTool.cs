/*
 * Exposes the modify_building tool: its handler looks up the building by id and, by operation
 * name, updates a graph building's corridor width, unit depth and minimum unit width, regenerates
 * the units, or resets the layouts. Each operation calls the engine's building methods directly
 * and reports a short message. Exceptions thrown inside the operation become failed results.
 */
using System.Text.Json;
using TelmeLor.Architecture;

namespace PelriLin.Tools.Building
{
    /// <summary>
    /// Tool for modifying an existing building, such as changing summary attributes or regenerating units.
    /// </summary>
    public class ModifyBuildingTool
    {
        private readonly IBuildingToolContext _context;

        public ModifyBuildingTool(IBuildingToolContext context)
        {
            _context = context;
        }

        public ToolDefinition GetDefinition() => new ToolDefinition
        {
            Name = "modify_building",
            Description = "Modifies building parameters such as circulation width, unit depth, or regenerates units. Can target specific levels.",
            Parameters = new JsonSchema
            {
                Properties = new Dictionary<string, JsonSchemaProperty>
                {
                    ["building_id"] = new JsonSchemaProperty
                    {
                        Type = "integer",
                        Description = "The ID of the building to modify"
                    },
                    ["operation"] = new JsonSchemaProperty
                    {
                        Type = "string",
                        Description = "The modification operation to perform",
                        Enum = new List<string> 
                        { 
                            "update_attributes", 
                            "regenerate_units",
                            "update_layouts",
                            "reset_layouts"
                        }
                    },
                    ["target_levels"] = new JsonSchemaProperty
                    {
                        Type = "array",
                        Description = "Specific level indices to modify (null = all levels)",
                        Items = new JsonSchema { Type = "integer" }
                    },
                    ["circulation_width"] = new JsonSchemaProperty
                    {
                        Type = "number",
                        Description = "New corridor width in meters"
                    },
                    ["unit_depth"] = new JsonSchemaProperty
                    {
                        Type = "number",
                        Description = "New unit depth in meters"
                    },
                    ["min_unit_width"] = new JsonSchemaProperty
                    {
                        Type = "number",
                        Description = "New minimum unit width in meters"
                    }
                },
                Required = new List<string> { "building_id", "operation" }
            },
            ExecuteAsync = ExecuteAsync
        };

        private async Task<ToolResult> ExecuteAsync(JsonElement args)
        {
            // These reads come before the try, so a missing or wrongly typed property escapes as
            // an exception instead of a failed result.
            int buildingId = args.GetProperty("building_id").GetInt32();
            // The operation is matched exactly, so case matters.
            string operation = args.GetProperty("operation").GetString()!;
            
            var building = _context.GetCurrentBuilding(buildingId);
            if (building == null)
            {
                return new ToolResult
                {
                    Success = false,
                    Content = $"Building with ID {buildingId} not found"
                };
            }

            int[]? targetLevels = null;
            // Each entry must be an integer, since GetInt32 runs on every element, and this
            // conversion also runs before the try.
            if (args.TryGetProperty("target_levels", out var levels) &&
                levels.ValueKind == JsonValueKind.Array)
                targetLevels = levels.EnumerateArray().Select(e => e.GetInt32()).ToArray();

            try
            {
                switch (operation)
                {
                    case "update_attributes":
                        // A value not given falls back to the building's level 0 value, so the
                        // three figures are always passed together.
                        if (building is ABuildingGraph graphBuilding)
                        {
                            var circWidth = args.TryGetProperty("circulation_width", out var cw)
                                ? cw.GetDouble()
                                : graphBuilding.circulationWidth[0];
                            var depth = args.TryGetProperty("unit_depth", out var d)
                                ? d.GetDouble()
                                : graphBuilding.depth[0];
                            var minWidth = args.TryGetProperty("min_unit_width", out var mw)
                                ? mw.GetDouble()
                                : graphBuilding.minWidthUnit[0];

                            graphBuilding.UpdateBuildingAttributes(circWidth, depth, minWidth, targetLevels);
                            return new ToolResult
                            {
                                Success = true,
                                Content = $"Updated building attributes: circulation={circWidth}m, depth={depth}m, min_width={minWidth}m"
                            };
                        }
                        break;

                    case "regenerate_units":
                        // Units are recreated as AUnit on the whole building; target_levels is not
                        // used by this operation.
                        building.CreateUnits<AUnit>();
                        // The metrics are read after regeneration so that the reply shows the new
                        // unit count and efficiency.
                        var metrics = building.GetDevelopmentMetrics();
                        return new ToolResult
                        {
                            Success = true,
                            Content = $"Regenerated units. New count: {metrics.total_units}, Efficiency: {metrics.efficiency:P1}"
                        };

                    case "reset_layouts":
                        building.ResetLayouts();
                        return new ToolResult
                        {
                            Success = true,
                            Content = "Reset all unit layouts"
                        };
                }

                // Any operation string without a matching case ends here as a failure.
                return new ToolResult
                {
                    Success = false,
                    Content = $"Unknown operation: {operation}"
                };
            }
            catch (Exception ex)
            {
                return new ToolResult
                {
                    Success = false,
                    Content = $"Error modifying building: {ex.Message}"
                };
            }
        }
    }
}
