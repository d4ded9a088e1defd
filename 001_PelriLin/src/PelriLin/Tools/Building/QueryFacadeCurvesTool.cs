/*
 * Reports the per-level facade curves of one building, each with a derived area, plus totals
 * grouped by orientation. ExecuteAsync reads the required building_id and checks it against the
 * context's building list before fetching curves, so an unknown id yields a failure that lists the
 * valid ids instead of reaching GetFacadeCurves. The summary is built as an anonymous object and
 * serialized to indented JSON. Any exception becomes a failed ToolResult with the message.
 */
using System.Text.Json;
using PelriLin;
using TelmeLor.Architecture;

namespace PelriLin.Tools.Building;

/// <summary>
/// Tool for querying facade curve data for a building.
/// </summary>
public class QueryFacadeCurvesTool
{
    private readonly IBuildingToolContext _context;

    public QueryFacadeCurvesTool(IBuildingToolContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Gets the tool definition for registration.
    /// </summary>
    public ToolDefinition GetDefinition() => new()
    {
        Name = "query_facade_curves",
        Description = "Query facade curves for a building including orientation, length, and height per level. IMPORTANT: Building IDs start at 0 (not 1). Use query_development_metrics first to see available building IDs.",
        Parameters = new JsonSchema
        {
            Properties = new Dictionary<string, JsonSchemaProperty>
            {
                ["building_id"] = new()
                {
                    Type = "integer",
                    Description = "The building ID to query facade curves from (IDs start at 0, not 1)."
                }
            },
            Required = ["building_id"]
        },
        ExecuteAsync = ExecuteAsync
    };

    private Task<ToolResult> ExecuteAsync(JsonElement args)
    {
        try
        {
            // The schema marks building_id required, but a missing property makes GetProperty
            // throw and a non-integer value makes GetInt32 throw; both end in the catch with the
            // generic error text.
            var buildingId = args.GetProperty("building_id").GetInt32();
            
            // Get all buildings to find which ones exist
            var availableBuildings = _context.GetAllBuildings().ToList();
            // The building list is materialized once, so the existence check and the error listing
            // read the same snapshot.
            var buildingExists = availableBuildings.Any(b => b.buildingId == buildingId);
            
            if (!buildingExists)
            {
                // Ids are sorted so the message reads, for buildings with ids 2, 0 and 1,
                // "Available building IDs: [0, 1, 2]".
                var availableIds = availableBuildings.Select(b => b.buildingId).OrderBy(id => id).ToList();
                return Task.FromResult(new ToolResult
                {
                    Success = false,
                    Content = $"Building ID {buildingId} not found. Available building IDs: [{string.Join(", ", availableIds)}]. " +
                              $"Note: Building IDs start at 0, not 1."
                });
            }
            
            // Reached only for an id the context listed, so the curve lookup never sees an unknown
            // building.
            var facadeCurves = _context.GetFacadeCurves(buildingId);

            // Area is length times height rounded only at the end: a 12.345 by 3.2 curve gives
            // 39.504, shown as 39.5. Orientation totals and total_facade_area sum the unrounded
            // products, so they can differ slightly from adding the rounded per-curve areas. An
            // empty curve list gives count 0, empty collections and a total of 0.
            var result = new
            {
                building_id = buildingId,
                facade_curve_count = facadeCurves.Count,
                facade_curves = facadeCurves.Select(f => new
                {
                    level = f.Level,
                    orientation = f.Orientation,
                    length = Math.Round(f.Length, 2),
                    height = Math.Round(f.Height, 2),
                    area = Math.Round(f.Length * f.Height, 2)
                }).ToList(),
                orientation_summary = facadeCurves.GroupBy(f => f.Orientation)
                    .ToDictionary(
                        g => g.Key,
                        g => new
                        {
                            count = g.Count(),
                            total_length = Math.Round(g.Sum(f => f.Length), 2),
                            total_area = Math.Round(g.Sum(f => f.Length * f.Height), 2)
                        }
                    ),
                total_facade_area = Math.Round(facadeCurves.Sum(f => f.Length * f.Height), 2)
            };

            return Task.FromResult(new ToolResult
            {
                Success = true,
                Content = JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true })
            });
        }
        catch (Exception ex)
        {
            return Task.FromResult(new ToolResult
            {
                Success = false,
                Content = $"Error querying facade curves: {ex.Message}"
            });
        }
    }
}
