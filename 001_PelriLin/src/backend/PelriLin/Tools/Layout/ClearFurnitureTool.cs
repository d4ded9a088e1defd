/*
 * Exposes the "clear_furniture" tool, which removes furniture from a whole unit or from one room
 * type within it. ExecuteAsync reads the unit address and an optional room type, then calls the
 * context's ClearFurniture with them. It reports the returned boolean as JSON, and any exception
 * becomes a failed result carrying the exception text.
 */
using System.Text.Json;

namespace PelriLin.Tools.Layout;

public class ClearFurnitureTool
{
    private readonly ILayoutToolContext _context;

    public ClearFurnitureTool(ILayoutToolContext context)
    {
        _context = context;
    }

    public ToolDefinition GetDefinition() => new()
    {
        Name = "clear_furniture",
        Description = "Remove all furniture from a room or entire unit. " +
                      "Use this to reset furniture before re-furnishing or to remove specific room furniture.",
        Parameters = new JsonSchema
        {
            Properties = new Dictionary<string, JsonSchemaProperty>
            {
                ["building_id"] = new() { Type = "integer", Description = "Building ID (starts at 0)" },
                ["level"] = new() { Type = "integer", Description = "Level index (0 = ground floor)" },
                ["unit_id"] = new() { Type = "integer", Description = "Unit index within the level" },
                ["room_type"] = new()
                {
                    Type = "string",
                    Description = "Optional: specific room type to clear furniture from. If omitted, clears all furniture in the unit."
                }
            },
            Required = new List<string> { "building_id", "level", "unit_id" }
        },
        ExecuteAsync = ExecuteAsync
    };

    private Task<ToolResult> ExecuteAsync(JsonElement args)
    {
        try
        {
            var buildingId = args.GetProperty("building_id").GetInt32();
            var level = args.GetProperty("level").GetInt32();
            var unitId = args.GetProperty("unit_id").GetInt32();

            string? roomType = null;
            // room_type is used only when it is a JSON string. Otherwise null is passed on, which
            // the tool description advertises as clearing the whole unit.
            if (args.TryGetProperty("room_type", out var rtElem) && rtElem.ValueKind == JsonValueKind.String)
                roomType = rtElem.GetString();

            var success = _context.ClearFurniture(buildingId, level, unitId, roomType);

            // The message names the room only when one was given. For example, "kitchen", unit 3,
            // level 1, building 0 gives "Furniture cleared from kitchen in unit 3, level 1,
            // building 0", and without a room it reads "Furniture cleared from unit 3, ...". The
            // keys are lowercase "success" and "message".
            return Task.FromResult(new ToolResult
            {
                Success = success,
                Content = JsonSerializer.Serialize(new
                {
                    success,
                    message = success
                        ? $"Furniture cleared from {(roomType != null ? roomType + " in " : "")}unit {unitId}, level {level}, building {buildingId}"
                        : "Failed to clear furniture"
                })
            });
        }
        catch (Exception ex)
        {
            return Task.FromResult(new ToolResult
            {
                Success = false,
                Content = $"Error clearing furniture: {ex.Message}"
            });
        }
    }
}
