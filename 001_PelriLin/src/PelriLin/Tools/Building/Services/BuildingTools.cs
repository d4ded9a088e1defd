/*
 * Turns JSON arguments from a tool-calling host into building operations. Each class publishes a
 * ToolDefinition (name, description, parameter schema and a bound ExecuteAsync delegate) that the
 * host later invokes with a JsonElement of arguments. CreateBuildingTool only echoes its parsed
 * settings back with an awaiting_geometry status. The five editing tools share one path: parse
 * arguments, confirm the building ID among IBuildingToolContext.GetAllBuildings, call the matching
 * context operation, then turn its result into indented JSON. Every ExecuteAsync catches all
 * exceptions and reports them as a ToolResult with Success false, so parse errors never propagate
 * to the host.
 */
using System.Text.Json;
using TelmeLor.Architecture;

namespace PelriLin.Tools.Building;

/// <summary>
/// Tool for creating new buildings.
/// </summary>
public class CreateBuildingTool
{
    private readonly IBuildingToolContext _context;
    
    public CreateBuildingTool(IBuildingToolContext context)
    {
        _context = context;
    }
    
    /// <summary>
    /// Builds a new definition on every call and binds ExecuteAsync as the delegate the host calls
    /// later. Only building_type, level_count and level_height are required; the three size values
    /// fall back to defaults inside ExecuteAsync.
    /// </summary>
    public ToolDefinition GetDefinition() => new()
    {
        Name = "create_building",
        Description = "Creates a new building from a circulation path or outline. " +
                     "Use 'graph' type for corridor-based buildings (apartments, offices). " +
                     "Use 'outline' type for simple extruded buildings.",
        Parameters = new JsonSchema
        {
            Properties = new Dictionary<string, JsonSchemaProperty>
            {
                ["building_type"] = new()
                {
                    Type = "string",
                    Description = "The type of building generation method",
                    Enum = new List<string> { "graph", "outline", "level_outline" }
                },
                ["level_count"] = new()
                {
                    Type = "integer",
                    Description = "Number of floors (1-100)"
                },
                ["level_height"] = new()
                {
                    Type = "number",
                    Description = "Height per floor in meters (typically 2.8-4.0)"
                },
                ["circulation_width"] = new()
                {
                    Type = "number",
                    Description = "Corridor width in meters (typically 1.5-3.0)"
                },
                ["unit_depth"] = new()
                {
                    Type = "number",
                    Description = "Depth of units from corridor in meters"
                },
                ["min_unit_width"] = new()
                {
                    Type = "number",
                    Description = "Minimum unit frontage width in meters"
                },
                ["building_subtype"] = new()
                {
                    Type = "string",
                    Description = "Corridor configuration for graph buildings",
                    Enum = new List<string> { "double_loaded", "single_loaded", "central_core" }
                }
            },
            Required = new List<string> { "building_type", "level_count", "level_height" }
        },
        ExecuteAsync = ExecuteAsync
    };
    
    /// <summary>
    /// Parses the arguments and returns them as a pending request without calling the context.
    /// Missing required keys or wrong JSON kinds throw inside the try and come back as a failed
    /// result.
    /// </summary>
    private async Task<ToolResult> ExecuteAsync(JsonElement args)
    {
        try
        {
            // GetProperty throws KeyNotFoundException when the key is absent, and GetString throws
            // for a non-string value; the null-forgiving operator only quiets the compiler when
            // the value is a JSON null.
            var buildingType = args.GetProperty("building_type").GetString()!;
            // GetInt32 throws on a fractional or out-of-range number, so a level_count of 3.5
            // fails here instead of being rounded.
            var levelCount = args.GetProperty("level_count").GetInt32();
            var levelHeight = args.GetProperty("level_height").GetDouble();
            
            // Absent optional values take fixed defaults: 2.0 m corridor width, 8.0 m unit depth,
            // 4.0 m minimum unit width. A present but non-numeric value makes GetDouble throw,
            // which is handled differently from absence.
            var circulationWidth = args.TryGetProperty("circulation_width", out var cw) 
                ? cw.GetDouble() : 2.0;
            // Defaults to 8.0 m when unit_depth is missing.
            var unitDepth = args.TryGetProperty("unit_depth", out var ud) 
                ? ud.GetDouble() : 8.0;
            // Defaults to 4.0 m when min_unit_width is missing.
            var minUnitWidth = args.TryGetProperty("min_unit_width", out var muw) 
                ? muw.GetDouble() : 4.0;
            
            // Note: Actual building creation requires geometry selection
            // This tool will inform the user about what's needed
            var result = new
            {
                status = "awaiting_geometry",
                message = $"Ready to create {buildingType} building with {levelCount} levels. " +
                         "Please select the circulation path or outline curve.",
                parameters = new
                {
                    buildingType,
                    levelCount,
                    levelHeight,
                    circulationWidth,
                    unitDepth,
                    minUnitWidth
                }
            };
            
            // Content carries the serialized text, while Data keeps the same anonymous object for
            // in-process readers. Default serializer options leave property names as written, e.g.
            // buildingType and circulationWidth.
            return new ToolResult
            {
                Success = true,
                Content = JsonSerializer.Serialize(result),
                Data = result
            };
        }
        catch (Exception ex)
        {
            // Only the exception message is kept, so the caller cannot tell a missing key from a
            // wrong value type.
            return new ToolResult
            {
                Success = false,
                Content = $"Error creating building: {ex.Message}"
            };
        }
    }
}

/// <summary>
/// Tool for applying fillet to building corners.
/// </summary>
public class FilletCornersTool
{
    /// <summary>
    /// The only route by which this tool reads the building list or changes geometry.
    /// </summary>
    private readonly IBuildingToolContext _context;
    
    public FilletCornersTool(IBuildingToolContext context)
    {
        _context = context;
    }
    
    /// <summary>
    /// building_id and radius are required and levels is optional. The descriptions stress 0-based
    /// IDs because the lookup below compares the raw integer with each building's buildingId.
    /// </summary>
    public ToolDefinition GetDefinition() => new()
    {
        Name = "fillet_building_corners",
        Description = "Apply fillet (rounded corners) to a building's level outlines. " +
                     "Use this to soften sharp corners of building footprints. " +
                     "IMPORTANT: Building IDs start at 0 (not 1). Use query_development_metrics first to see available building IDs.",
        Parameters = new JsonSchema
        {
            Properties = new Dictionary<string, JsonSchemaProperty>
            {
                ["building_id"] = new()
                {
                    Type = "integer",
                    Description = "Building ID to modify (IDs start at 0, not 1)."
                },
                ["radius"] = new()
                {
                    Type = "number",
                    Description = "Fillet radius in meters. Larger values create more rounded corners."
                },
                ["levels"] = new()
                {
                    Type = "array",
                    Description = "Optional: 0-based story indices to fillet (0 = ground floor, level_count-1 = top floor). Only the listed stories change; a story between two unlisted ones shares its outlines with them and cannot change alone. Do NOT use level_count — valid range is 0 to level_count-1. If omitted, all levels are filleted. For 'fillet from level N upwards', pass [N, N+1, …, level_count-1].",
                    Items = new JsonSchema { Type = "integer" }
                }
            },
            Required = new List<string> { "building_id", "radius" }
        },
        ExecuteAsync = ExecuteAsync
    };
    
    /// <summary>
    /// Parses arguments, confirms the building exists, delegates to FilletBuildingCorners and
    /// formats the outcome. The work is synchronous, so each result is wrapped in an already
    /// completed task.
    /// </summary>
    private Task<ToolResult> ExecuteAsync(JsonElement args)
    {
        try
        {
            var buildingId = args.GetProperty("building_id").GetInt32();
            var radius = args.GetProperty("radius").GetDouble();
            
            // levels stays null when the key is missing or holds a non-array value; null is how
            // the context receives the omitted case.
            int[]? levels = null;
            if (args.TryGetProperty("levels", out var levelsProp) && levelsProp.ValueKind == JsonValueKind.Array)
            {
                var levelsList = new List<int>();
                foreach (var level in levelsProp.EnumerateArray())
                {
                    // Non-numeric entries are skipped, so [1, "x", 3] yields {1, 3}; a numeric
                    // entry with a fraction still throws in GetInt32.
                    if (level.ValueKind == JsonValueKind.Number)
                        levelsList.Add(level.GetInt32());
                }
                // An array without numeric entries becomes an empty int[] rather than null, so it
                // reaches the context as an explicit empty selection.
                levels = levelsList.ToArray();
            }
            
            // Validate building exists
            var buildings = _context.GetAllBuildings().ToList();
            
            // The list is materialized so Any and the later Select enumerate it without querying
            // the context twice. The check runs before FilletBuildingCorners, so an unknown ID
            // never reaches the geometry call.
            if (!buildings.Any(b => b.buildingId == buildingId))
            {
                // IDs are sorted for the message: buildings with IDs 2, 0, 1 give "[0, 1, 2]", and
                // an empty model gives "[]".
                var availableIds = buildings.Select(b => b.buildingId).OrderBy(id => id).ToList();
                return Task.FromResult(new ToolResult
                {
                    Success = false,
                    Content = $"Building ID {buildingId} not found. Available building IDs: [{string.Join(", ", availableIds)}]. " +
                              $"Note: Building IDs start at 0, not 1."
                });
            }
            
            // levels is forwarded as parsed; checks against the building's level count, and how
            // null is treated, are up to the context.
            var geometryResult = _context.FilletBuildingCorners(buildingId, radius, levels);
            
            // Metrics are copied out only on success; otherwise ErrorDetails becomes the failure
            // text.
            if (geometryResult.Success)
            {
                // GFA and NSA are rounded to two decimals with Math.Round's default
                // midpoint-to-even rule, e.g. 1234.5678 becomes 1234.57.
                var result = new
                {
                    success = true,
                    message = geometryResult.Message,
                    affectedLevels = geometryResult.AffectedLevels,
                    newLevelCount = geometryResult.NewLevelCount,
                    newTotalGFA = Math.Round(geometryResult.NewTotalGFA, 2),
                    newTotalNSA = Math.Round(geometryResult.NewTotalNSA, 2)
                };
                
                // Indented JSON keeps the anonymous names as written (success, message,
                // affectedLevels and so on); only Content is filled, Data stays unset.
                return Task.FromResult(new ToolResult
                {
                    Success = true,
                    Content = JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true })
                });
            }
            
            // A failure reported by the context does not throw, so it is returned here as a normal
            // result.
            return Task.FromResult(new ToolResult
            {
                Success = false,
                Content = $"Failed to apply fillet: {geometryResult.ErrorDetails}"
            });
        }
        catch (Exception ex)
        {
            // Catches missing required keys, wrong JSON kinds and anything thrown by the context
            // itself.
            return Task.FromResult(new ToolResult
            {
                Success = false,
                Content = $"Error applying fillet: {ex.Message}"
            });
        }
    }
}

/// <summary>
/// Tool for creating setbacks (offset outlines inward).
/// </summary>
public class CreateSetbackTool
{
    /// <summary>
    /// Shared context used both for the ID check and for the setback operation.
    /// </summary>
    private readonly IBuildingToolContext _context;
    
    public CreateSetbackTool(IBuildingToolContext context)
    {
        _context = context;
    }
    
    /// <summary>
    /// levels is required here, unlike the fillet and chamfer tools. direction is optional and the
    /// schema limits it to four compass values or all.
    /// </summary>
    public ToolDefinition GetDefinition() => new()
    {
        Name = "create_setback",
        Description = "Create a setback by offsetting building outlines inward on specific levels. " +
                     "Common for tower designs where upper floors step back from lower floors. " +
                     "Use 'direction' to set back only one boundary (e.g. a 4m setback on the north face); " +
                     "omit it (or pass 'all') to step the whole footprint in uniformly. " +
                     "IMPORTANT: Building IDs start at 0 (not 1). Use query_development_metrics first to see available building IDs.",
        Parameters = new JsonSchema
        {
            Properties = new Dictionary<string, JsonSchemaProperty>
            {
                ["building_id"] = new()
                {
                    Type = "integer",
                    Description = "Building ID to modify (IDs start at 0, not 1)."
                },
                ["setback_distance"] = new()
                {
                    Type = "number",
                    Description = "Setback distance in meters (positive value for inward offset)."
                },
                ["levels"] = new()
                {
                    Type = "array",
                    Description = "Array of 0-based story indices to apply setback (0 = ground floor, level_count-1 = top floor). Do NOT use level_count itself — valid range is 0 to level_count-1.",
                    Items = new JsonSchema { Type = "integer" }
                },
                ["direction"] = new()
                {
                    Type = "string",
                    Description = "Which boundary to set back. 'north' = +Y, 'south' = -Y, 'east' = +X, 'west' = -X " +
                                  "affect only the outline segments facing that direction (within 45°). " +
                                  "'all' (default) offsets the entire footprint inward.",
                    Enum = new List<string> { "north", "south", "east", "west", "all" }
                }
            },
            Required = new List<string> { "building_id", "setback_distance", "levels" }
        },
        ExecuteAsync = ExecuteAsync
    };
    
    /// <summary>
    /// Follows the same parse, check, call, format sequence as the fillet tool, but reads levels
    /// and direction under different rules, noted below.
    /// </summary>
    private Task<ToolResult> ExecuteAsync(JsonElement args)
    {
        try
        {
            var buildingId = args.GetProperty("building_id").GetInt32();
            var setbackDistance = args.GetProperty("setback_distance").GetDouble();
            // GetProperty throws when levels is absent, and EnumerateArray throws
            // InvalidOperationException when the value is not an array; both end in the catch.
            var levelsArray = args.GetProperty("levels");
            var levelsList = new List<int>();
            
            foreach (var level in levelsArray.EnumerateArray())
            {
                // Each element goes through GetInt32 without a kind check, so one non-numeric
                // entry fails the whole call, whereas fillet and chamfer skip such entries. An
                // empty array passes through as an empty selection.
                levelsList.Add(level.GetInt32());
            }
            
            // direction becomes "all" when absent or not a JSON string. Any other string, such as
            // "up", is passed to CreateSetback unchanged because only the schema lists the allowed
            // values.
            var direction = args.TryGetProperty("direction", out var dirProp) && dirProp.ValueKind == JsonValueKind.String
                ? dirProp.GetString() ?? "all" : "all";
            
            // Validate building exists
            var buildings = _context.GetAllBuildings().ToList();
            
            // Same existence check as the other editing tools, done before any geometry is
            // touched.
            if (!buildings.Any(b => b.buildingId == buildingId))
            {
                // Sorted ascending so the caller can pick a valid ID from the message.
                var availableIds = buildings.Select(b => b.buildingId).OrderBy(id => id).ToList();
                return Task.FromResult(new ToolResult
                {
                    Success = false,
                    Content = $"Building ID {buildingId} not found. Available building IDs: [{string.Join(", ", availableIds)}]. " +
                              $"Note: Building IDs start at 0, not 1."
                });
            }
            
            // Distance sign, direction handling and level range checks all happen in the context;
            // this method forwards the values as read.
            var geometryResult = _context.CreateSetback(buildingId, setbackDistance, levelsList.ToArray(), direction);
            
            if (geometryResult.Success)
            {
                // Same response shape as the other editing tools, so a caller can read every
                // result the same way.
                var result = new
                {
                    success = true,
                    message = geometryResult.Message,
                    affectedLevels = geometryResult.AffectedLevels,
                    newLevelCount = geometryResult.NewLevelCount,
                    newTotalGFA = Math.Round(geometryResult.NewTotalGFA, 2),
                    newTotalNSA = Math.Round(geometryResult.NewTotalNSA, 2)
                };
                
                // Indented JSON with the anonymous property names unchanged.
                return Task.FromResult(new ToolResult
                {
                    Success = true,
                    Content = JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true })
                });
            }
            
            // Context-reported failures are returned with their ErrorDetails text.
            return Task.FromResult(new ToolResult
            {
                Success = false,
                Content = $"Failed to create setback: {geometryResult.ErrorDetails}"
            });
        }
        catch (Exception ex)
        {
            // Any exception while parsing or during the context call ends here.
            return Task.FromResult(new ToolResult
            {
                Success = false,
                Content = $"Error creating setback: {ex.Message}"
            });
        }
    }
}

/// <summary>
/// Tool for adding levels to an existing building.
/// </summary>
public class AddLevelsTool
{
    /// <summary>
    /// Shared context for lookup and for adding levels.
    /// </summary>
    private readonly IBuildingToolContext _context;
    
    public AddLevelsTool(IBuildingToolContext context)
    {
        _context = context;
    }
    
    /// <summary>
    /// Only building_id and count are required; height and source level are optional and left to
    /// the context when omitted.
    /// </summary>
    public ToolDefinition GetDefinition() => new()
    {
        Name = "add_building_levels",
        Description = "Add levels to an existing building by duplicating floor plates. " +
                     "New levels are added at the top by default. " +
                     "IMPORTANT: Building IDs start at 0 (not 1). Use query_development_metrics first to see available building IDs.",
        Parameters = new JsonSchema
        {
            Properties = new Dictionary<string, JsonSchemaProperty>
            {
                ["building_id"] = new()
                {
                    Type = "integer",
                    Description = "Building ID to modify (IDs start at 0, not 1)."
                },
                ["count"] = new()
                {
                    Type = "integer",
                    Description = "Number of levels to add."
                },
                ["level_height"] = new()
                {
                    Type = "number",
                    Description = "Optional: height of each new level in meters. Defaults to existing level height."
                },
                ["source_level"] = new()
                {
                    Type = "integer",
                    Description = "Optional: level index to duplicate (0 = ground floor). Defaults to top level."
                }
            },
            Required = new List<string> { "building_id", "count" }
        },
        ExecuteAsync = ExecuteAsync
    };
    
    /// <summary>
    /// Reads the count and the two optional settings, confirms the building, then calls AddLevels
    /// and formats its result like the other editing tools.
    /// </summary>
    private Task<ToolResult> ExecuteAsync(JsonElement args)
    {
        try
        {
            var buildingId = args.GetProperty("building_id").GetInt32();
            // Any integer count, including zero or a negative value, is forwarded to AddLevels
            // unchanged.
            var count = args.GetProperty("count").GetInt32();
            
            // Nullable so an omitted option reaches AddLevels as null and the context chooses the
            // value.
            double? levelHeight = null;
            int? sourceLevel = null;
            
            // A present but non-numeric value, such as the string "3.2" or a JSON null, leaves the
            // option null instead of failing, unlike the required fields.
            if (args.TryGetProperty("level_height", out var heightProp) && heightProp.ValueKind == JsonValueKind.Number)
                levelHeight = heightProp.GetDouble();
            // A numeric source_level with a fraction, e.g. 2.5, still throws in GetInt32 and fails
            // the call.
            if (args.TryGetProperty("source_level", out var levelProp) && levelProp.ValueKind == JsonValueKind.Number)
                sourceLevel = levelProp.GetInt32();
            
            // Validate building exists
            var buildings = _context.GetAllBuildings().ToList();
            
            if (!buildings.Any(b => b.buildingId == buildingId))
            {
                var availableIds = buildings.Select(b => b.buildingId).OrderBy(id => id).ToList();
                return Task.FromResult(new ToolResult
                {
                    Success = false,
                    Content = $"Building ID {buildingId} not found. Available building IDs: [{string.Join(", ", availableIds)}]. " +
                              $"Note: Building IDs start at 0, not 1."
                });
            }
            
            // Arguments go to AddLevels in the order building ID, count, height, source level.
            var geometryResult = _context.AddLevels(buildingId, count, levelHeight, sourceLevel);
            
            if (geometryResult.Success)
            {
                // Rounded metrics let the caller see the new level count and areas after the
                // addition.
                var result = new
                {
                    success = true,
                    message = geometryResult.Message,
                    affectedLevels = geometryResult.AffectedLevels,
                    newLevelCount = geometryResult.NewLevelCount,
                    newTotalGFA = Math.Round(geometryResult.NewTotalGFA, 2),
                    newTotalNSA = Math.Round(geometryResult.NewTotalNSA, 2)
                };
                
                // Indented JSON with the anonymous names as written.
                return Task.FromResult(new ToolResult
                {
                    Success = true,
                    Content = JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true })
                });
            }
            
            // A context failure is reported with its ErrorDetails.
            return Task.FromResult(new ToolResult
            {
                Success = false,
                Content = $"Failed to add levels: {geometryResult.ErrorDetails}"
            });
        }
        catch (Exception ex)
        {
            // Exceptions from parsing or from AddLevels are returned as failures.
            return Task.FromResult(new ToolResult
            {
                Success = false,
                Content = $"Error adding levels: {ex.Message}"
            });
        }
    }
}

/// <summary>
/// Tool for removing levels from a building.
/// </summary>
public class RemoveLevelsTool
{
    /// <summary>
    /// Shared context for lookup and for removing levels.
    /// </summary>
    private readonly IBuildingToolContext _context;
    
    public RemoveLevelsTool(IBuildingToolContext context)
    {
        _context = context;
    }
    
    /// <summary>
    /// This class does not count levels itself, so any minimum on what remains rests with the
    /// context.
    /// </summary>
    public ToolDefinition GetDefinition() => new()
    {
        Name = "remove_building_levels",
        Description = "Remove levels from an existing building. Levels are removed from the top by default. " +
                     "Building must retain at least 2 levels. " +
                     "IMPORTANT: Building IDs start at 0 (not 1). Use query_development_metrics first to see available building IDs.",
        Parameters = new JsonSchema
        {
            Properties = new Dictionary<string, JsonSchemaProperty>
            {
                ["building_id"] = new()
                {
                    Type = "integer",
                    Description = "Building ID to modify (IDs start at 0, not 1)."
                },
                ["count"] = new()
                {
                    Type = "integer",
                    Description = "Number of levels to remove."
                },
                ["from_top"] = new()
                {
                    Type = "boolean",
                    Description = "Optional: if true (default), removes from top. If false, removes from bottom."
                }
            },
            Required = new List<string> { "building_id", "count" }
        },
        ExecuteAsync = ExecuteAsync
    };
    
    /// <summary>
    /// Reads count and direction, confirms the building, then calls RemoveLevels and formats its
    /// result like the other editing tools.
    /// </summary>
    private Task<ToolResult> ExecuteAsync(JsonElement args)
    {
        try
        {
            var buildingId = args.GetProperty("building_id").GetInt32();
            var count = args.GetProperty("count").GetInt32();
            // Defaults to removing from the top.
            var fromTop = true;
            
            // Only a literal JSON false switches to the bottom: true, null, 0 or the string
            // "false" all keep fromTop true.
            if (args.TryGetProperty("from_top", out var fromTopProp) && fromTopProp.ValueKind == JsonValueKind.False)
                fromTop = false;
            
            // Validate building exists
            var buildings = _context.GetAllBuildings().ToList();
            
            if (!buildings.Any(b => b.buildingId == buildingId))
            {
                var availableIds = buildings.Select(b => b.buildingId).OrderBy(id => id).ToList();
                return Task.FromResult(new ToolResult
                {
                    Success = false,
                    Content = $"Building ID {buildingId} not found. Available building IDs: [{string.Join(", ", availableIds)}]. " +
                              $"Note: Building IDs start at 0, not 1."
                });
            }
            
            // count is forwarded as read; the context decides whether it fits the building's
            // levels.
            var geometryResult = _context.RemoveLevels(buildingId, count, fromTop);
            
            if (geometryResult.Success)
            {
                // Same response shape as the other editing tools.
                var result = new
                {
                    success = true,
                    message = geometryResult.Message,
                    affectedLevels = geometryResult.AffectedLevels,
                    newLevelCount = geometryResult.NewLevelCount,
                    newTotalGFA = Math.Round(geometryResult.NewTotalGFA, 2),
                    newTotalNSA = Math.Round(geometryResult.NewTotalNSA, 2)
                };
                
                // Indented JSON with the anonymous names unchanged.
                return Task.FromResult(new ToolResult
                {
                    Success = true,
                    Content = JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true })
                });
            }
            
            // A context failure is returned with its ErrorDetails.
            return Task.FromResult(new ToolResult
            {
                Success = false,
                Content = $"Failed to remove levels: {geometryResult.ErrorDetails}"
            });
        }
        catch (Exception ex)
        {
            // Exceptions from parsing or from RemoveLevels are returned as failures.
            return Task.FromResult(new ToolResult
            {
                Success = false,
                Content = $"Error removing levels: {ex.Message}"
            });
        }
    }
}

/// <summary>
/// Tool for applying chamfer to building corners.
/// </summary>
public class ChamferCornersTool
{
    /// <summary>
    /// Shared context for lookup and for chamfering.
    /// </summary>
    private readonly IBuildingToolContext _context;
    
    public ChamferCornersTool(IBuildingToolContext context)
    {
        _context = context;
    }
    
    /// <summary>
    /// building_id and distance are required; levels is optional and, per its description, means
    /// all levels when omitted.
    /// </summary>
    public ToolDefinition GetDefinition() => new()
    {
        Name = "chamfer_building_corners",
        Description = "Apply chamfer (angled cut) to building corners. Creates beveled corners instead of sharp or rounded ones. " +
                     "IMPORTANT: Building IDs start at 0 (not 1). Use query_development_metrics first to see available building IDs.",
        Parameters = new JsonSchema
        {
            Properties = new Dictionary<string, JsonSchemaProperty>
            {
                ["building_id"] = new()
                {
                    Type = "integer",
                    Description = "Building ID to modify (IDs start at 0, not 1)."
                },
                ["distance"] = new()
                {
                    Type = "number",
                    Description = "Chamfer distance from corner in meters."
                },
                ["levels"] = new()
                {
                    Type = "array",
                    Description = "Optional: 0-based story indices to chamfer (0 = ground floor, level_count-1 = top floor). Only the listed stories change; a story between two unlisted ones shares its outlines with them and cannot change alone. Do NOT use level_count — valid range is 0 to level_count-1. If omitted, all levels are chamfered. For 'chamfer from level N upwards', pass [N, N+1, …, level_count-1].",
                    Items = new JsonSchema { Type = "integer" }
                }
            },
            Required = new List<string> { "building_id", "distance" }
        },
        ExecuteAsync = ExecuteAsync
    };
    
    /// <summary>
    /// Mirrors the fillet tool step for step, with distance in place of radius and
    /// ChamferBuildingCorners as the context call.
    /// </summary>
    private Task<ToolResult> ExecuteAsync(JsonElement args)
    {
        try
        {
            var buildingId = args.GetProperty("building_id").GetInt32();
            var distance = args.GetProperty("distance").GetDouble();
            
            // null stands for the omitted case, reached when levels is missing or not an array.
            int[]? levels = null;
            if (args.TryGetProperty("levels", out var levelsProp) && levelsProp.ValueKind == JsonValueKind.Array)
            {
                var levelsList = new List<int>();
                foreach (var level in levelsProp.EnumerateArray())
                {
                    // Non-numeric entries are dropped, so [0, true, 2] yields {0, 2}; fractional
                    // numbers still throw.
                    if (level.ValueKind == JsonValueKind.Number)
                        levelsList.Add(level.GetInt32());
                }
                // An array with no numeric entries becomes an empty int[], not null.
                levels = levelsList.ToArray();
            }
            
            // Validate building exists
            var buildings = _context.GetAllBuildings().ToList();
            
            // Checked before ChamferBuildingCorners, so an unknown ID never reaches the geometry
            // call.
            if (!buildings.Any(b => b.buildingId == buildingId))
            {
                // Sorted ascending; IDs 3, 1 produce "[1, 3]".
                var availableIds = buildings.Select(b => b.buildingId).OrderBy(id => id).ToList();
                return Task.FromResult(new ToolResult
                {
                    Success = false,
                    Content = $"Building ID {buildingId} not found. Available building IDs: [{string.Join(", ", availableIds)}]. " +
                              $"Note: Building IDs start at 0, not 1."
                });
            }
            
            // levels goes to the context as parsed, including null or an empty array.
            var geometryResult = _context.ChamferBuildingCorners(buildingId, distance, levels);
            
            if (geometryResult.Success)
            {
                // GFA and NSA are rounded to two decimals for display.
                var result = new
                {
                    success = true,
                    message = geometryResult.Message,
                    affectedLevels = geometryResult.AffectedLevels,
                    newLevelCount = geometryResult.NewLevelCount,
                    newTotalGFA = Math.Round(geometryResult.NewTotalGFA, 2),
                    newTotalNSA = Math.Round(geometryResult.NewTotalNSA, 2)
                };
                
                // Indented JSON with the anonymous names as written.
                return Task.FromResult(new ToolResult
                {
                    Success = true,
                    Content = JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true })
                });
            }
            
            // A context failure is reported with its ErrorDetails.
            return Task.FromResult(new ToolResult
            {
                Success = false,
                Content = $"Failed to apply chamfer: {geometryResult.ErrorDetails}"
            });
        }
        catch (Exception ex)
        {
            // Exceptions from parsing or from the context are returned as failures.
            return Task.FromResult(new ToolResult
            {
                Success = false,
                Content = $"Error applying chamfer: {ex.Message}"
            });
        }
    }
}
