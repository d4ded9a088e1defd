/*
 * Assigns use types, such as residential or commercial, to existing units in one of two modes
 * chosen by ExecuteAsync. When unit_assignments is a non-empty array, each entry names a building,
 * level, unit and type, and the whole list goes to the context as explicit assignments. Otherwise
 * unit_types and ratios are read as parallel arrays, checked for equal length and a sum near 1.0,
 * and sent with optional building IDs and free-text placement rules for the context to distribute.
 * Both paths turn the returned UnitMixResult into the same style of text report, and any exception
 * raised while reading arguments becomes a failed result.
 */
using System.Text;
using System.Text.Json;

namespace PelriLin.Tools.Building;

/// <summary>
/// Tool for computing and applying unit mix within buildings.
/// The AI agent must query building context first to get sufficient information.
/// </summary>
public class ComputeUnitMixTool
{
    private readonly IBuildingToolContext _context;

    public ComputeUnitMixTool(IBuildingToolContext context)
    {
        _context = context;
    }

    /// <summary>
    /// No top-level parameter is required; which mode applies, and what it needs, is decided at run
    /// time. The items of unit_assignments are typed only as objects, so their fields are checked
    /// only when ExecuteWithAssignments reads them.
    /// </summary>
    public ToolDefinition GetDefinition()
    {
        return new ToolDefinition
        {
            Name = "compute_unit_mix",
            Description = "Assigns unit types to buildings. Two modes: (1) Provide unit_types + ratios for automatic distribution, or (2) Provide unit_assignments array for precise control over each unit. Use unit_assignments when you have queried the building context and know exactly which units to assign.",
            Parameters = new JsonSchema
            {
                Properties = new Dictionary<string, JsonSchemaProperty>
                {
                    ["unit_types"] = new JsonSchemaProperty
                    {
                        Type = "array",
                        Description = "Array of unit type names to distribute (e.g., ['residential', 'commercial']). Required if not using unit_assignments.",
                        Items = new JsonSchema { Type = "string" }
                    },
                    ["ratios"] = new JsonSchemaProperty
                    {
                        Type = "array",
                        Description = "Array of ratio values corresponding to each unit type (must sum to 1.0). Required if not using unit_assignments.",
                        Items = new JsonSchema { Type = "number" }
                    },
                    ["building_ids"] = new JsonSchemaProperty
                    {
                        Type = "array",
                        Description = "Optional array of specific building IDs to target. If not provided, applies to all buildings.",
                        Items = new JsonSchema { Type = "integer" }
                    },
                    ["placement_rules"] = new JsonSchemaProperty
                    {
                        Type = "string",
                        Description = "Optional placement rules for ratio-based distribution (e.g., 'commercial on ground floor')"
                    },
                    ["unit_assignments"] = new JsonSchemaProperty
                    {
                        Type = "array",
                        Description = "Array of specific unit assignments. Each object: {building_id: int, level: int, unit_id: int, type: string}. Use this for precise control after querying building context.",
                        Items = new JsonSchema { Type = "object" }
                    }
                },
                Required = new List<string>()
            },
            ExecuteAsync = ExecuteAsync
        };
    }

    /// <summary>
    /// Assignment mode takes precedence. An absent, non-array or empty unit_assignments falls back
    /// to ratio mode, which then needs unit_types and ratios.
    /// </summary>
    private async Task<ToolResult> ExecuteAsync(JsonElement args)
    {
        try
        {
            // Check if using direct assignments mode
            if (args.TryGetProperty("unit_assignments", out var assignmentsJson) && 
                assignmentsJson.ValueKind == JsonValueKind.Array &&
                assignmentsJson.GetArrayLength() > 0)
            {
                return await ExecuteWithAssignments(assignmentsJson);
            }

            // Otherwise use ratio-based distribution
            return await ExecuteWithRatios(args);
        }
        catch (Exception ex)
        {
            // In either mode, missing fields or wrong JSON kinds surface here as exceptions from
            // GetProperty, GetInt32, GetDouble, GetString or EnumerateArray. The agent receives
            // the exception message as a failed result.
            return new ToolResult
            {
                Success = false,
                Content = $"Error computing unit mix: {ex.Message}"
            };
        }
    }

    private async Task<ToolResult> ExecuteWithAssignments(JsonElement assignmentsJson)
    {
        var assignments = new List<UnitAssignment>();
        
        foreach (var item in assignmentsJson.EnumerateArray())
        {
            // Every entry must be an object holding all four properties. A missing property or a
            // non-integer ID throws and aborts the whole batch before anything is applied. A JSON
            // null type becomes "residential".
            var assignment = new UnitAssignment
            {
                BuildingId = item.GetProperty("building_id").GetInt32(),
                Level = item.GetProperty("level").GetInt32(),
                UnitId = item.GetProperty("unit_id").GetInt32(),
                Type = item.GetProperty("type").GetString() ?? "residential"
            };
            assignments.Add(assignment);
        }

        if (assignments.Count == 0)
        {
            return new ToolResult
            {
                Success = false,
                Content = "Error: unit_assignments array is empty"
            };
        }

        // The whole list goes to the context in a single call.
        var result = await _context.ApplyUnitAssignmentsAsync(assignments);

        if (result.Success)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Unit assignments applied successfully:");
            sb.AppendLine($"- Buildings processed: {result.BuildingsProcessed}");
            sb.AppendLine($"- Units updated: {result.UnitsUpdated}");
            sb.AppendLine("- Distribution:");
            // Distribution values are fractions printed with P1, so 0.25 shows as 25.0 %.
            foreach (var kvp in result.ActualDistribution)
            {
                sb.AppendLine($"  {kvp.Key}: {kvp.Value:P1}");
            }
            
            return new ToolResult
            {
                Success = true,
                Content = sb.ToString(),
                Data = result
            };
        }
        else
        {
            return new ToolResult
            {
                Success = false,
                Content = result.ErrorMessage ?? "Unknown error applying unit assignments"
            };
        }
    }

    /// <summary>
    /// Ratio mode pairs unit_types[i] with ratios[i], for example ['residential', 'commercial']
    /// with [0.8, 0.2].
    /// </summary>
    private async Task<ToolResult> ExecuteWithRatios(JsonElement args)
    {
        // Parse unit types
        if (!args.TryGetProperty("unit_types", out var typesJson))
        {
            return new ToolResult { Success = false, Content = "Error: unit_types is required when not using unit_assignments" };
        }

        // A JSON null entry becomes "residential", while a non-array unit_types throws in
        // EnumerateArray.
        var unitTypesArray = typesJson.EnumerateArray()
            .Select(e => e.GetString() ?? "residential")
            .ToArray();

        // Parse ratios
        if (!args.TryGetProperty("ratios", out var ratiosJson))
        {
            return new ToolResult { Success = false, Content = "Error: ratios is required when not using unit_assignments" };
        }

        var ratiosArray = ratiosJson.EnumerateArray()
            .Select(e => e.GetDouble())
            .ToArray();

        // The lengths must match because the two arrays reach the context as parallel lists.
        if (unitTypesArray.Length != ratiosArray.Length)
        {
            return new ToolResult { Success = false, Content = "Error: unit_types and ratios arrays must have the same length" };
        }

        // Same 0.05 tolerance as the size-mix tool: [0.8, 0.2] passes, while [0.8, 0.1], which
        // sums to 0.90, fails.
        var ratioSum = ratiosArray.Sum();
        if (Math.Abs(ratioSum - 1.0) > 0.05)
        {
            return new ToolResult { Success = false, Content = $"Error: Ratios must sum to 1.0 (current sum: {ratioSum:F2})" };
        }

        int[]? buildingIds = null;
        // Unlike in the size-mix tool, building_ids entries are read as integers without
        // filtering, so any non-integer entry throws.
        if (args.TryGetProperty("building_ids", out var bIds))
            buildingIds = bIds.EnumerateArray().Select(e => e.GetInt32()).ToArray();

        string? placementRules = null;
        // placement_rules is passed through as free text; this tool does not interpret it.
        if (args.TryGetProperty("placement_rules", out var rules))
        {
            placementRules = rules.GetString();
        }

        var result = await _context.ComputeUnitMixAsync(unitTypesArray, ratiosArray, buildingIds, placementRules);

        if (result.Success)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Unit mix computed successfully:");
            sb.AppendLine($"- Buildings processed: {result.BuildingsProcessed}");
            sb.AppendLine($"- Units updated: {result.UnitsUpdated}");
            sb.AppendLine("- Distribution:");
            foreach (var kvp in result.ActualDistribution)
            {
                sb.AppendLine($"  {kvp.Key}: {kvp.Value:P1}");
            }
            
            return new ToolResult
            {
                Success = true,
                Content = sb.ToString(),
                Data = result
            };
        }
        else
        {
            return new ToolResult
            {
                Success = false,
                Content = result.ErrorMessage ?? "Unknown error computing unit mix"
            };
        }
    }
}

/// <summary>
/// One explicit type assignment, identifying a unit by building, level and unit ID.
/// </summary>
public class UnitAssignment
{
    public int BuildingId { get; set; }
    public int Level { get; set; }
    public int UnitId { get; set; }
    public string Type { get; set; } = "residential";
}

/// <summary>
/// The context's report for either mode. ActualDistribution maps a type name to its achieved share,
/// which is printed as a percentage.
/// </summary>
public class UnitMixResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public int BuildingsProcessed { get; set; }
    public int UnitsUpdated { get; set; }
    public Dictionary<string, double> ActualDistribution { get; set; } = new();
}
