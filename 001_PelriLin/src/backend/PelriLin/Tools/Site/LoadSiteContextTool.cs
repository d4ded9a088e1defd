/*
 * Turns the optional storey count into a bounded integer, awaits the site context's
 * LoadContextAsync, and returns the result both as JSON text and as the raw object. Exceptions
 * become a failed result carrying the exception text.
 */
using System.Text.Json;

namespace PelriLin.Tools.Site;

/// <summary>
/// Builds the surrounding <c>SiteContext</c> (buildings, roads, parks, water,
/// terrain) for the project site from OpenStreetMap + elevation. The result
/// appears in the user's 3D viewer.
/// </summary>
public class LoadSiteContextTool
{
    private readonly ISiteContextToolContext _context;

    public LoadSiteContextTool(ISiteContextToolContext context)
    {
        _context = context;
    }

    public ToolDefinition GetDefinition() => new()
    {
        Name = "load_site_context",
        Description =
            "Fetches and builds the surrounding urban context for the location set with set_site_location: " +
            "neighbouring buildings, roads, parks, water and the terrain, from OpenStreetMap + elevation data, " +
            "placed in model meters around the origin (origin = the geocoded point). The context appears in the " +
            "user's 3D viewer. Slow (several seconds of network + geometry) — call ONCE per location; re-call only " +
            "after the location changes.",
        Parameters = new JsonSchema
        {
            Properties = new Dictionary<string, JsonSchemaProperty>
            {
                ["default_building_levels"] = new()
                {
                    Type = "integer",
                    Description = "Storey count assumed for context buildings whose height OSM does not record (default 2)"
                }
            },
            Required = new List<string>()
        },
        ExecuteAsync = ExecuteAsync
    };

    private async Task<ToolResult> ExecuteAsync(JsonElement args)
    {
        try
        {
            // 2 is used when the property is absent or is not a JSON number; a fractional number
            // makes GetInt32 throw and lands in the catch.
            var levels = args.TryGetProperty("default_building_levels", out var el) && el.ValueKind == JsonValueKind.Number
                ? el.GetInt32() : 2;
            // Zero and negative values are raised to 1, so -3 becomes 1. There is no upper limit.
            if (levels < 1) levels = 1;

            var result = await _context.LoadContextAsync(levels);

            // Content carries the serialized result for the text channel. Data carries the same
            // object for in-process consumers, and Success follows the context's own flag.
            return new ToolResult
            {
                Success = result.Success,
                Content = JsonSerializer.Serialize(result),
                Data = result
            };
        }
        catch (Exception ex)
        {
            return new ToolResult { Success = false, Content = $"Error loading site context: {ex.Message}" };
        }
    }
}
