/*
 * Exposes development metrics as a tool an agent can call, for one building or for all buildings
 * at once. GetDefinition bundles the tool name, a JSON schema with one optional integer argument
 * and the private ExecuteAsync handler into a ToolDefinition. When invoked, ExecuteAsync reads the
 * argument, asks the shared IBuildingToolContext for metrics and for the building list, and
 * serializes a rounded snapshot as indented JSON. Any exception raised while executing becomes an
 * unsuccessful ToolResult carrying the message.
 */
using System.Text.Json;
using PelriLin;
using TelmeLor.Architecture;

namespace PelriLin.Tools.Building;

/// <summary>
/// Tool for querying development metrics including GFA, NSA, FAR, and housing units.
/// </summary>
public class QueryDevelopmentMetricsTool
{
    /// <summary>
    /// The context is the only data source; the tool holds no state of its own, so each call
    /// reflects whatever the context holds at that moment.
    /// </summary>
    private readonly IBuildingToolContext _context;

    public QueryDevelopmentMetricsTool(IBuildingToolContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Gets the tool definition for registration.
    /// </summary>
    public ToolDefinition GetDefinition() => new()
    {
        Name = "query_development_metrics",
        Description = "Query comprehensive development metrics including GFA, NSA, efficiency, FAR, lot coverage, and area breakdown by use type. Essential for early-stage project analysis. Also returns available_building_ids - use this to discover valid building IDs (they start at 0, not 1).",
        Parameters = new JsonSchema
        {
            Properties = new Dictionary<string, JsonSchemaProperty>
            {
                ["building_id"] = new()
                {
                    Type = "integer",
                    Description = "Optional building ID (IDs start at 0, not 1). If not provided, returns aggregate metrics for all buildings."
                }
            },
            Required = []
        },
        ExecuteAsync = ExecuteAsync
    };

    /// <summary>
    /// Private, so it is reached only through the delegate that GetDefinition places in
    /// ExecuteAsync.
    /// </summary>
    private Task<ToolResult> ExecuteAsync(JsonElement args)
    {
        try
        {
            int? buildingId = null;
            // A missing, null or string building_id leaves buildingId null, which is passed on as
            // the request for aggregate metrics; a number that is not a whole Int32, such as 1.5,
            // makes GetInt32 throw and lands in the catch.
            if (args.TryGetProperty("building_id", out var idElement) && idElement.ValueKind == JsonValueKind.Number)
                buildingId = idElement.GetInt32();

            // No existence check is made here, so how an unknown id is treated is left to the
            // context.
            var metrics = _context.GetDevelopmentMetrics(buildingId);

            // Always provide available building IDs to help users discover valid IDs
            var availableIds = _context.GetAllBuildings().Select(b => b.buildingId).OrderBy(id => id).ToList();
            
            // Percentages are scaled before rounding, so an efficiency of 0.8234 becomes 82.3 and
            // a lot coverage of 0.4 becomes 40; areas and FAR keep two decimals, and unit counts
            // pass through unchanged. The anonymous property names become the JSON keys verbatim.
            var result = new
            {
                available_building_ids = availableIds,
                building_id_note = "Building IDs start at 0, not 1. Use these IDs for other query tools.",
                total_gfa = Math.Round(metrics.TotalGFA, 2),
                total_nsa = Math.Round(metrics.TotalNSA, 2),
                efficiency = Math.Round(metrics.Efficiency * 100, 1),
                efficiency_note = "NSA/GFA ratio as percentage",
                far = Math.Round(metrics.FAR, 2),
                lot_coverage = Math.Round(metrics.LotCoverage * 100, 1),
                total_units = metrics.TotalUnits,
                total_buildings = metrics.TotalBuildings,
                area_by_use_type = metrics.AreaByUseType.ToDictionary(kvp => kvp.Key, kvp => Math.Round(kvp.Value, 2)),
                unit_count_by_type = metrics.UnitCountByType,
                building_metrics = metrics.BuildingMetrics.Select(b => new
                {
                    building_id = b.BuildingId,
                    gfa = Math.Round(b.GFA, 2),
                    nsa = Math.Round(b.NSA, 2),
                    efficiency = Math.Round(b.Efficiency * 100, 1),
                    level_count = b.LevelCount,
                    unit_count = b.UnitCount,
                    roof_area = Math.Round(b.RoofArea, 2)
                }).ToList()
            };

            // The work is synchronous, so the result is wrapped in an already completed task.
            return Task.FromResult(new ToolResult
            {
                Success = true,
                Content = JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true })
            });
        }
        catch (Exception ex)
        {
            // Only the exception message reaches the caller; its type and stack trace are dropped.
            return Task.FromResult(new ToolResult
            {
                Success = false,
                Content = $"Error querying development metrics: {ex.Message}"
            });
        }
    }
}
