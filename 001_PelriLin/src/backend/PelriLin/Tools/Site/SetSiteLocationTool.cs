/*
 * Exposes the "set_site_location" tool. It chooses between geocoding an address and using explicit
 * latitude and longitude, calls the matching method on the site context and returns the result as
 * JSON text and as the raw object. If neither input is usable it fails without touching the
 * context. Exceptions become a failed result carrying the exception text.
 */
using System.Text.Json;

namespace PelriLin.Tools.Site;

/// <summary>
/// Sets the project site's real-world location (geocoded address or explicit
/// coordinates).
/// </summary>
public class SetSiteLocationTool
{
    private readonly ISiteContextToolContext _context;

    public SetSiteLocationTool(ISiteContextToolContext context)
    {
        _context = context;
    }

    public ToolDefinition GetDefinition() => new()
    {
        Name = "set_site_location",
        Description =
            "Sets the project site's real-world location, either by geocoding a street address or from " +
            "explicit WGS84 coordinates. Returns the resolved formatted address and coordinates. Does NOT " +
            "fetch the surrounding context — call load_site_context afterwards. Provide 'address' OR " +
            "'latitude'+'longitude'.",
        Parameters = new JsonSchema
        {
            Properties = new Dictionary<string, JsonSchemaProperty>
            {
                ["address"] = new()
                {
                    Type = "string",
                    Description = "Street address / place to geocode (e.g. '10 Downing Street, London')"
                },
                ["latitude"] = new()
                {
                    Type = "number",
                    Description = "WGS84 latitude in decimal degrees (use with 'longitude' instead of 'address')"
                },
                ["longitude"] = new()
                {
                    Type = "number",
                    Description = "WGS84 longitude in decimal degrees (use with 'latitude' instead of 'address')"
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
            // An address counts only as a non-blank JSON string. Whitespace-only text falls
            // through to the coordinate check.
            var hasAddress = args.TryGetProperty("address", out var addrEl)
                             && addrEl.ValueKind == JsonValueKind.String
                             && !string.IsNullOrWhiteSpace(addrEl.GetString());

            // Both coordinates must be JSON numbers. If either is missing or is a string, the
            // coordinate path is not taken.
            var hasCoords = args.TryGetProperty("latitude", out var latEl) && latEl.ValueKind == JsonValueKind.Number
                            && args.TryGetProperty("longitude", out var lonEl) && lonEl.ValueKind == JsonValueKind.Number;

            SiteLocationResult result;
            // The address takes priority: when both an address and coordinates are sent, the
            // coordinates are ignored.
            if (hasAddress)
            {
                // The address is trimmed before geocoding.
                result = await _context.SetLocationFromAddressAsync(addrEl.GetString()!.Trim());
            }
            else if (hasCoords)
            {
                // The coordinates are read again by name and passed on with no range check here,
                // so values outside ±90 or ±180 go straight to the context.
                result = await _context.SetLocationFromCoordinatesAsync(
                    args.GetProperty("latitude").GetDouble(),
                    args.GetProperty("longitude").GetDouble());
            }
            else
            {
                // This is reached when neither input is usable, including a blank address with
                // only one coordinate.
                return new ToolResult { Success = false, Content = "Provide either 'address' or both 'latitude' and 'longitude'." };
            }

            // Success follows the context's result, so a geocoding miss reports failure while
            // still returning the serialized result.
            return new ToolResult
            {
                Success = result.Success,
                Content = JsonSerializer.Serialize(result),
                Data = result
            };
        }
        catch (Exception ex)
        {
            // Exceptions from either context call are caught here; the message prefixes the
            // exception text.
            return new ToolResult { Success = false, Content = $"Error setting site location: {ex.Message}" };
        }
    }
}
