/*
 * Exposes urban_create_overhangs, which advertises an outward offset distance and optional level
 * indices. The handler parses these, rejects distances that are not positive, and passes the rest
 * unchanged to IUrbanismToolContext.CreateOverhangs. Its result, or any thrown exception, is
 * wrapped as a ToolResult.
 */
using System.Text.Json;

namespace PelriLin.Tools.Urbanism
{
    public class UrbanCreateOverhangsTool
    {
        private readonly IUrbanismToolContext _context;
        public UrbanCreateOverhangsTool(IUrbanismToolContext context) { _context = context; }

        /// <summary>
        /// Shares its scope, parcel_ids and building_ids schema entries with the other urbanism
        /// tools through UrbanismSchemas. The registry overwrites Category with "urbanism".
        /// </summary>
        public ToolDefinition GetDefinition() => new()
        {
            Name = "urban_create_overhangs",
            Description = "Creates overhangs or cantilevers on urban masterplan buildings by offsetting their outlines outward at specific levels. " +
                "For outline-type buildings the outline curve is offset outward. " +
                "For graph-type buildings the outer boundary offset lines are pushed outward using the halfedge graph perpendicular direction. " +
                "Use this when the user asks for overhangs, cantilevers, or outward projections on upper levels.",
            Parameters = new JsonSchema
            {
                Properties = new()
                {
                    ["scope"]              = UrbanismSchemas.Scope,
                    ["parcel_ids"]         = UrbanismSchemas.ParcelIds,
                    ["building_ids"]       = UrbanismSchemas.BuildingIds,
                    ["overhang_distance"]  = new JsonSchemaProperty
                    {
                        Type = "number",
                        Description = "Overhang distance in metres (positive, outward offset).",
                        Minimum = 0.01
                    },
                    ["levels"] = new JsonSchemaProperty
                    {
                        Type = "array",
                        Description = "0-based level indices to apply the overhang. If omitted, all levels are affected.",
                        Items = new JsonSchema { Type = "integer" }
                    }
                },
                Required = new() { "scope", "overhang_distance" }
            },
            ExecuteAsync = ExecuteAsync
        };

        /// <summary>
        /// All parsing sits inside the try. A missing overhang_distance throws KeyNotFoundException
        /// and a quoted number throws InvalidOperationException; either becomes a failed result
        /// carrying the exception message.
        /// </summary>
        private Task<ToolResult> ExecuteAsync(JsonElement args)
        {
            try
            {
                // A JSON null scope falls back to "all". A non-string scope, such as 3, throws and
                // fails the whole call.
                var scope    = args.GetProperty("scope").GetString() ?? "all";
                var distance = args.GetProperty("overhang_distance").GetDouble();
                var parcelIds = UrbanismSchemas.ParseIntArray(args, "parcel_ids");
                var bldIds    = UrbanismSchemas.ParseIntArray(args, "building_ids");
                // Levels are read the same way as the ID lists. The schema tells the model that
                // omitting them affects every level.
                var levels    = UrbanismSchemas.ParseIntArray(args, "levels");

                // Only the sign is checked here. Values of 0 or -2.5 are rejected before the
                // context is touched; any positive distance is forwarded.
                if (distance <= 0)
                    return UrbanismSchemas.Fail("overhang_distance must be positive.");

                var result = _context.CreateOverhangs(scope, parcelIds, bldIds, distance, levels);
                return UrbanismSchemas.ToToolResult(result);
            }
            catch (Exception ex) { return UrbanismSchemas.Fail(ex.Message); }
        }
    }
}
