/*
 * Returns urbanism elements such as roads, green areas, podiums and water features, optionally
 * narrowed to one type. ExecuteAsync reads element_type, leaves the filtering to
 * GetUrbanismElements on the shared context, then builds per-element records, per-type counts and
 * areas, a green area total and a road count before serializing to indented JSON. Exceptions
 * become a failed ToolResult.
 */
using System.Text.Json;
using PelriLin;
using TelmeLor.Architecture;

namespace PelriLin.Tools.Building;

/// <summary>
/// Tool for querying urbanism elements including road networks, green areas, and podiums.
/// </summary>
public class QueryUrbanismElementsTool
{
    private readonly IBuildingToolContext _context;

    public QueryUrbanismElementsTool(IBuildingToolContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Gets the tool definition for registration.
    /// </summary>
    public ToolDefinition GetDefinition() => new()
    {
        Name = "query_urbanism_elements",
        Description = "Query urbanism elements including road networks, green areas, podiums, and water features. Use for site context analysis and urban planning queries.",
        Parameters = new JsonSchema
        {
            Properties = new Dictionary<string, JsonSchemaProperty>
            {
                ["element_type"] = new()
                {
                    Type = "string",
                    Description = "Optional filter by element type: 'RoadNetwork', 'GreenArea', 'Podium', 'WaterFeature'. If not provided, returns all element types.",
                    Enum = new List<string> { "RoadNetwork", "GreenArea", "Podium", "WaterFeature" }
                }
            },
            Required = []
        },
        ExecuteAsync = ExecuteAsync
    };

    private Task<ToolResult> ExecuteAsync(JsonElement args)
    {
        try
        {
            string? elementType = null;
            // The schema lists four allowed values, but nothing here enforces them: any string is
            // passed on, and a non-string value is ignored, leaving the request unfiltered.
            if (args.TryGetProperty("element_type", out var typeElement) && typeElement.ValueKind == JsonValueKind.String)
                elementType = typeElement.GetString();

            var elements = _context.GetUrbanismElements(elementType);

            // green_area_total and road_network_count compare ElementType with exact,
            // case-sensitive strings, so when the list was filtered to "Podium" both come out 0.
            // Per-type totals sum raw areas and round once, and Properties is handed to the
            // serializer unchanged.
            var result = new
            {
                element_count = elements.Count,
                urbanism_elements = elements.Select(e => new
                {
                    element_id = e.ElementId,
                    element_type = e.ElementType,
                    parent_masterplan_id = e.ParentMasterplanId,
                    area = Math.Round(e.Area, 2),
                    properties = e.Properties,
                    boundary_points_count = e.Boundaries.Count
                }).ToList(),
                area_by_type = elements.GroupBy(e => e.ElementType)
                    .ToDictionary(g => g.Key, g => new { count = g.Count(), total_area = Math.Round(g.Sum(e => e.Area), 2) }),
                green_area_total = Math.Round(elements.Where(e => e.ElementType == "GreenArea").Sum(e => e.Area), 2),
                road_network_count = elements.Count(e => e.ElementType == "RoadNetwork")
            };

            return Task.FromResult(new ToolResult
            {
                Success = true,
                Content = JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true })
            });
        }
        catch (Exception ex)
        {
            // Failures carry only the exception message after a prefix naming this tool.
            return Task.FromResult(new ToolResult
            {
                Success = false,
                Content = $"Error querying urbanism elements: {ex.Message}"
            });
        }
    }
}
