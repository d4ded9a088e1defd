/*
 * Exposes the "get_layout_schema" discovery tool. It reads an optional building ID and returns the
 * query context's summary of unit types, room types, the bedroom-count distribution and the unit
 * and room totals. A missing or empty schema is reported as success with totalUnits 0 and a hint
 * message, not as an error.
 */
using System.Text.Json;

namespace PelriLin.Tools.Layout;

public class GetLayoutSchemaTool
{
    private readonly ILayoutQueryToolContext _context;

    public GetLayoutSchemaTool(ILayoutQueryToolContext context)
    {
        _context = context;
    }

    public ToolDefinition GetDefinition() => new()
    {
        Name = "get_layout_schema",
        Description = "Returns available unit types, room types, bedroom count distribution, and total counts for building layouts. " +
                      "Use this first to discover what data is available before filtering or aggregating. " +
                      "Bedroom classification: studios have 0 bedrooms, 1-bed flats have 1 bedroom, etc.",
        Parameters = new JsonSchema
        {
            Properties = new Dictionary<string, JsonSchemaProperty>
            {
                ["building_id"] = new() { Type = "integer", Description = "Optional building ID. If not provided, returns schema across all buildings." }
            },
            Required = new List<string>()
        },
        ExecuteAsync = ExecuteAsync
    };

    /// <summary>
    /// The method is async with no await and runs synchronously. With no try/catch, an exception
    /// from GetLayoutSchema surfaces through the task.
    /// </summary>
    private async Task<ToolResult> ExecuteAsync(JsonElement args)
    {
        int? buildingId = null;
        // A non-numeric building_id is ignored, and null asks for the schema across all buildings.
        if (args.TryGetProperty("building_id", out var bid) && bid.ValueKind == JsonValueKind.Number)
            buildingId = bid.GetInt32();

        var schema = _context.GetLayoutSchema(buildingId);

        // Both null and zero units lead here. Success stays true so the caller reads the message
        // instead of seeing an error.
        if (schema == null || schema.TotalUnits == 0)
        {
            return new ToolResult
            {
                Success = true,
                Content = JsonSerializer.Serialize(new
                {
                    totalUnits = 0,
                    message = "No units with layout data found. Ensure buildings have been created and layouts have been assigned."
                })
            };
        }

        // The full response is indented; the empty-data response above is not.
        return new ToolResult
        {
            Success = true,
            Content = JsonSerializer.Serialize(new
            {
                unitTypes = schema.UnitTypes,
                roomTypes = schema.RoomTypes,
                bedroomCountDistribution = schema.BedroomCountDistribution,
                totalUnits = schema.TotalUnits,
                totalRooms = schema.TotalRooms
            }, options: new JsonSerializerOptions { WriteIndented = true })
        };
    }
}
