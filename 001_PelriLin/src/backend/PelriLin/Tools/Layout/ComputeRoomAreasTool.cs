/*
 * Exposes the "compute_room_areas" tool, which totals room area per group. ExecuteAsync reads the
 * group_by key and the optional building, room-type and unit-type filters. It passes them to
 * ComputeRoomAreasByGroup on the query context, which returns a map from group name to area. The
 * tool adds up a grand total and returns indented JSON with every value rounded to two decimals.
 */
using System.Text.Json;

namespace PelriLin.Tools.Layout;

public class ComputeRoomAreasTool
{
    private readonly ILayoutQueryToolContext _context;

    public ComputeRoomAreasTool(ILayoutQueryToolContext context)
    {
        _context = context;
    }

    public ToolDefinition GetDefinition() => new()
    {
        Name = "compute_room_areas",
        Description = "Computes total room area (m²) grouped by a chosen key. " +
                      "group_by options: 'room_type' (area per room type), 'level' (area per floor), " +
                      "'unit_type' (area per unit use), 'bedroom_count' (area grouped by unit bedroom count). " +
                      "Optionally filter by room type or unit type before grouping. " +
                      "Returns per-group totals and a grand total.",
        Parameters = new JsonSchema
        {
            Properties = new Dictionary<string, JsonSchemaProperty>
            {
                ["building_id"] = new() { Type = "integer", Description = "Optional building ID filter" },
                ["group_by"] = new()
                {
                    Type = "string",
                    Description = "Key to group areas by: 'room_type', 'level', 'unit_type', or 'bedroom_count'",
                    Enum = new List<string> { "room_type", "level", "unit_type", "bedroom_count" }
                },
                ["filter_room_type"] = new()
                {
                    Type = "string",
                    Description = "Optional room type filter (e.g. 'bedroom', 'livingRoom', 'kitchen')"
                },
                ["filter_unit_type"] = new()
                {
                    Type = "string",
                    Description = "Optional unit type filter (e.g. 'residential', 'commercial')"
                }
            },
            Required = new List<string> { "group_by" }
        },
        ExecuteAsync = ExecuteAsync
    };

    /// <summary>
    /// The method is marked async but awaits nothing, so it completes synchronously. It has no
    /// try/catch, so a missing group_by or an exception from the context surfaces through the
    /// returned task instead of as a failed ToolResult.
    /// </summary>
    private async Task<ToolResult> ExecuteAsync(JsonElement args)
    {
        int? buildingId = null;
        // The schema's enum is not checked here; the group_by string goes to the context exactly
        // as received.
        var groupBy = args.GetProperty("group_by").GetString()!;

        string? filterRoomType = null;
        string? filterUnitType = null;

        // Each optional filter is taken only when it has the expected JSON kind; anything else
        // leaves it null, meaning unfiltered.
        if (args.TryGetProperty("building_id", out var bid) && bid.ValueKind == JsonValueKind.Number)
            buildingId = bid.GetInt32();
        if (args.TryGetProperty("filter_room_type", out var frt) && frt.ValueKind == JsonValueKind.String)
            filterRoomType = frt.GetString();
        if (args.TryGetProperty("filter_unit_type", out var fut) && fut.ValueKind == JsonValueKind.String)
            filterUnitType = fut.GetString();

        var areas = _context.ComputeRoomAreasByGroup(buildingId, groupBy, filterRoomType, filterUnitType);
        // The grand total is summed from unrounded values and rounded afterwards. Two groups of
        // 10.004 each display as 10.0 and 10.0, yet the grand total is 20.008, which rounds to
        // 20.01.
        var totalArea = areas.Values.Sum();

        // The result always reports Success true, even when the map is empty. In that case
        // grandTotalM2 is 0.
        return new ToolResult
        {
            Success = true,
            Content = JsonSerializer.Serialize(new
            {
                groupBy,
                grandTotalM2 = Math.Round(totalArea, 2),
                areas = areas.ToDictionary(kvp => kvp.Key, kvp => Math.Round(kvp.Value, 2))
            }, options: new JsonSerializerOptions { WriteIndented = true })
        };
    }
}
