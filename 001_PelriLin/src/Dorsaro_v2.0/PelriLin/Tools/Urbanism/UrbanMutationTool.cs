/*
 * Publishes urban_get_building_context. It returns the context's text summary of the masterplan's
 * buildings together with per-building data, optionally narrowed to one parcel, as indented JSON.
 * Failures in argument parsing or in the context come back through UrbanismSchemas.Fail.
 * UrbanBuildingInfo is a plain record of one building's ids, level count, level height and type.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace PelriLin.Tools.Urbanism
{
    /// <summary>
    /// urban_get_building_context — returns a summary of all urban buildings in the current masterplan.
    /// </summary>
    public class UrbanGetBuildingContextTool
    {
        private readonly IUrbanismToolContext _context;
        public UrbanGetBuildingContextTool(IUrbanismToolContext context) { _context = context; }

        public ToolDefinition GetDefinition() => new ToolDefinition
        {
            Name = "urban_get_building_context",
            Description = "Returns a summary of all urban buildings in the current masterplan: building IDs, parcel IDs, building types (graph/outline), level counts, and level heights. Call this before issuing any urban modifications to understand what buildings and parcels are available.",
            Parameters = new JsonSchema
            {
                Properties = new Dictionary<string, JsonSchemaProperty>
                {
                    {
                        "parcel_id", new JsonSchemaProperty
                        {
                            Type = "integer",
                            Description = "Optional: filter to a specific parcel ID. If omitted, returns all buildings."
                        }
                    }
                }
            },
            ExecuteAsync = ExecuteAsync
        };

        private Task<ToolResult> ExecuteAsync(JsonElement args)
        {
            try
            {
                // A parcel_id that is missing or not a JSON number means no filter. A non-integer
                // number throws in GetInt32 and is reported by the catch.
                int? parcelId = args.TryGetProperty("parcel_id", out var p) && p.ValueKind == JsonValueKind.Number
                    ? p.GetInt32()
                    : (int?)null;

                // The summary call takes no parcel argument, so it describes the whole masterplan
                // even when the building list below is filtered to one parcel.
                string summary = _context.GetUrbanBuildingContextSummary();
                var data = _context.GetUrbanBuildingsData(parcelId);

                var resultObj = new { Summary = summary, Buildings = data };

                return Task.FromResult(new ToolResult
                {
                    Success = true,
                    Content = JsonSerializer.Serialize(resultObj, new JsonSerializerOptions { WriteIndented = true })
                });
            }
            catch (System.Exception ex)
            {
                return UrbanismSchemas.Fail(ex.Message);
            }
        }
    }

    /// <summary>
    /// Summary of a single urban building.
    /// </summary>
    public class UrbanBuildingInfo
    {
        public int BuildingId { get; set; }
        public int ParcelId { get; set; }
        public int LevelCount { get; set; }
        public double LevelHeight { get; set; }
        /// <summary>
        /// BuildingType starts as an empty string rather than null.
        /// </summary>
        public string BuildingType { get; set; } = "";
    }
}
