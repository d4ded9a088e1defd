/*
 * Lists parcels with their planning constraints and summarizes parcel area by typology.
 * ExecuteAsync accepts an optional parcel_id and passes it, or null meaning all parcels, to
 * GetParcelsData on the shared context. Each parcel is reshaped into a nested record with a
 * separate constraints block, then the whole result is serialized to indented JSON. No existence
 * check is made, so what an unknown id returns is up to the context; exceptions become a failed
 * ToolResult.
 */
using System.Text.Json;
using PelriLin;
using TelmeLor.Architecture;

namespace PelriLin.Tools.Building;

/// <summary>
/// Tool for querying parcel data including boundaries, constraints, and typology.
/// </summary>
public class QueryParcelsDataTool
{
    private readonly IBuildingToolContext _context;

    public QueryParcelsDataTool(IBuildingToolContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Gets the tool definition for registration.
    /// </summary>
    public ToolDefinition GetDefinition() => new()
    {
        Name = "query_parcels_data",
        Description = "Query parcel information including boundaries, constraints (height limits, setbacks), typology, and street edge indices. Use for site analysis and planning constraints.",
        Parameters = new JsonSchema
        {
            Properties = new Dictionary<string, JsonSchemaProperty>
            {
                ["parcel_id"] = new()
                {
                    Type = "integer",
                    Description = "Optional parcel ID. If not provided, returns all parcels."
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
            int? parcelId = null;
            // Only a JSON number sets the filter; a string such as "3" is ignored and every parcel
            // is requested.
            if (args.TryGetProperty("parcel_id", out var idElement) && idElement.ValueKind == JsonValueKind.Number)
                parcelId = idElement.GetInt32();

            var parcels = _context.GetParcelsData(parcelId);

            // Only areas are rounded, to two decimals; constraint values and street edge indices
            // pass through as stored, and the boundary is reported only as a point count.
            // typology_breakdown sums raw areas before rounding, so two parcels of one typology
            // with areas 100.004 and 50 give count 2 and total 150.
            var result = new
            {
                parcel_count = parcels.Count,
                parcels = parcels.Select(p => new
                {
                    parcel_id = p.ParcelId,
                    masterplan_id = p.MasterplanId,
                    generated_building_id = p.GeneratedBuildingId,
                    area = Math.Round(p.Area, 2),
                    typology = p.Typology,
                    constraints = new
                    {
                        max_height = p.MaxHeight,
                        min_height = p.MinHeight,
                        max_building_length = p.MaxBuildingLength,
                        min_building_length = p.MinBuildingLength,
                        unit_depth = p.UnitDepth,
                        setback = p.Setback,
                        target_building_width = p.TargetBuildingWidth,
                        target_building_depth = p.TargetBuildingDepth
                    },
                    street_edge_indices = p.StreetEdgeIndices,
                    boundary_points_count = p.BoundaryPoints.Length
                }).ToList(),
                total_parcel_area = Math.Round(parcels.Sum(p => p.Area), 2),
                typology_breakdown = parcels.GroupBy(p => p.Typology)
                    .ToDictionary(g => g.Key, g => new { count = g.Count(), total_area = Math.Round(g.Sum(p => p.Area), 2) })
            };

            return Task.FromResult(new ToolResult
            {
                Success = true,
                Content = JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true })
            });
        }
        catch (Exception ex)
        {
            // The exception message alone is returned, with a prefix naming this tool.
            return Task.FromResult(new ToolResult
            {
                Success = false,
                Content = $"Error querying parcels data: {ex.Message}"
            });
        }
    }
}
