/*
 * Exposes the "apply_furniture_placement" tool, which commits chosen placements to the building
 * model. GetDefinition returns a JSON schema plus ExecuteAsync as the handler. ExecuteAsync reads
 * the building, level and unit indices and turns every entry of "placements" into a
 * SelectedPlacement. It then passes the whole list to the layout context in a single
 * ApplyFurniturePlacement call and serializes the context's result back to the caller. Any
 * exception, such as a missing required property or a value of the wrong JSON kind, becomes a
 * failed ToolResult carrying the exception text.
 */
using System.Text.Json;

namespace PelriLin.Tools.Layout;

public class ApplyPlacementTool
{
    private readonly ILayoutToolContext _context;

    public ApplyPlacementTool(ILayoutToolContext context)
    {
        _context = context;
    }

    /// <summary>
    /// The Required lists mirror the properties ExecuteAsync reads with GetProperty, which throws
    /// when a property is absent. Loosening the schema without changing the parsing would turn
    /// those calls into caught errors.
    /// </summary>
    public ToolDefinition GetDefinition() => new()
    {
        Name = "apply_furniture_placement",
        Description = "Apply the selected furniture placements to the building model. " +
                      "Inserts furniture block instances at the chosen poses. " +
                      "Call this after reviewing scored placements to commit your choices.",
        Parameters = new JsonSchema
        {
            Properties = new Dictionary<string, JsonSchemaProperty>
            {
                ["building_id"] = new() { Type = "integer", Description = "Building ID (starts at 0)" },
                ["level"] = new() { Type = "integer", Description = "Level index (0 = ground floor)" },
                ["unit_id"] = new() { Type = "integer", Description = "Unit index within the level" },
                ["placements"] = new()
                {
                    Type = "array",
                    Description = "Array of placement selections: each with candidate_id and pose_index from scored results",
                    Items = new JsonSchema
                    {
                        Type = "object",
                        Properties = new Dictionary<string, JsonSchemaProperty>
                        {
                            ["candidate_id"] = new() { Type = "string", Description = "Furniture block ID" },
                            ["pose_index"] = new() { Type = "integer", Description = "Index of the chosen pose from generate_placement_poses results" },
                            ["room_index"] = new() { Type = "integer", Description = "Optional room index. Strongly recommended when the unit has multiple rooms of the same type." },
                            ["room_type"] = new() { Type = "string", Description = "Optional room type, for diagnostics." }
                        },
                        Required = new List<string> { "candidate_id", "pose_index" }
                    }
                }
            },
            Required = new List<string> { "building_id", "level", "unit_id", "placements" }
        },
        ExecuteAsync = ExecuteAsync
    };

    /// <summary>
    /// The method is synchronous and wraps its result in Task.FromResult. Every selection is parsed
    /// before the context is called, so one malformed item aborts the request before anything is
    /// applied.
    /// </summary>
    private Task<ToolResult> ExecuteAsync(JsonElement args)
    {
        try
        {
            var buildingId = args.GetProperty("building_id").GetInt32();
            var level = args.GetProperty("level").GetInt32();
            var unitId = args.GetProperty("unit_id").GetInt32();

            // Parse placements
            var placementsList = new List<SelectedPlacement>();
            foreach (var pElem in args.GetProperty("placements").EnumerateArray())
            {
                // -1 marks "no room index". Only a JSON number sets it, so a value sent as the
                // string "2" is ignored and stays -1. room_type below works the same way: any
                // non-string leaves it null.
                int roomIndex = -1;
                if (pElem.TryGetProperty("room_index", out var riEl) && riEl.ValueKind == JsonValueKind.Number)
                    roomIndex = riEl.GetInt32();
                string? roomType = null;
                if (pElem.TryGetProperty("room_type", out var rtEl) && rtEl.ValueKind == JsonValueKind.String)
                    roomType = rtEl.GetString();

                // candidate_id and pose_index are read with GetProperty, so an item missing either
                // one throws and fails the whole batch.
                placementsList.Add(new SelectedPlacement
                {
                    RoomIndex = roomIndex,
                    RoomType = roomType,
                    CandidateId = pElem.GetProperty("candidate_id").GetString()!,
                    PoseIndex = pElem.GetProperty("pose_index").GetInt32()
                });
            }

            var result = _context.ApplyFurniturePlacement(buildingId, level, unitId, placementsList);

            // The default serializer options keep the anonymous members' names, giving the keys
            // Success, PlacedCount, Message and Items.
            return Task.FromResult(new ToolResult
            {
                Success = result.Success,
                Content = JsonSerializer.Serialize(new
                {
                    result.Success,
                    result.PlacedCount,
                    result.Message,
                    Items = result.PlacedItems
                })
            });
        }
        catch (Exception ex)
        {
            // The error Content is plain text, not JSON, unlike the success path.
            return Task.FromResult(new ToolResult
            {
                Success = false,
                Content = $"Error applying furniture placement: {ex.Message}"
            });
        }
    }
}
