/*
 * Exposes urban_create_setbacks, the inward counterpart of the overhang tool. The handler parses
 * scope, the parcel and building ID filters, a setback distance and optional level indices. It
 * rejects distances that are not positive and delegates to IUrbanismToolContext.CreateSetbacks,
 * turning the outcome or any thrown exception into a ToolResult.
 */
using System.Text.Json;

namespace PelriLin.Tools.Urbanism
{
    public class UrbanCreateSetbacksTool
    {
        private readonly IUrbanismToolContext _context;
        public UrbanCreateSetbacksTool(IUrbanismToolContext context) { _context = context; }

        /// <summary>
        /// The description tells the model how outline-type and graph-type buildings are treated.
        /// The registry then sets Category to "urbanism".
        /// </summary>
        public ToolDefinition GetDefinition() => new()
        {
            Name = "urban_create_setbacks",
            Description = "Creates setbacks on urban masterplan buildings by offsetting their outlines inward at specific levels. " +
                "For outline-type buildings the outline curve is offset directly. " +
                "For graph-type buildings the outer boundary halfedge endpoints are projected inward onto the offset boundary curve; " +
                "the interior corridor is untouched. " +
                "Commonly used to create stepped towers or top-floor terraces.",
            Parameters = new JsonSchema
            {
                Properties = new()
                {
                    ["scope"]            = UrbanismSchemas.Scope,
                    ["parcel_ids"]       = UrbanismSchemas.ParcelIds,
                    ["building_ids"]     = UrbanismSchemas.BuildingIds,
                    ["setback_distance"] = new JsonSchemaProperty
                    {
                        Type = "number",
                        Description = "Setback distance in metres (positive, inward offset).",
                        Minimum = 0.01
                    },
                    ["levels"] = new JsonSchemaProperty
                    {
                        Type = "array",
                        Description = "0-based level indices to apply the setback. If omitted, all levels are affected.",
                        Items = new JsonSchema { Type = "integer" }
                    }
                },
                Required = new() { "scope", "setback_distance" }
            },
            ExecuteAsync = ExecuteAsync
        };

        /// <summary>
        /// Returns a completed task. Parsing and the context call share one try, so an exception
        /// thrown inside CreateSetbacks is also reported as a failure message instead of
        /// propagating.
        /// </summary>
        private Task<ToolResult> ExecuteAsync(JsonElement args)
        {
            try
            {
                var scope    = args.GetProperty("scope").GetString() ?? "all";
                // GetDouble accepts JSON integers, so "setback_distance": 2 reads as 2.0. A quoted
                // "2" throws and becomes a failure.
                var setback  = args.GetProperty("setback_distance").GetDouble();
                var parcelIds = UrbanismSchemas.ParseIntArray(args, "parcel_ids");
                var bldIds    = UrbanismSchemas.ParseIntArray(args, "building_ids");
                var levels    = UrbanismSchemas.ParseIntArray(args, "levels");

                // Both this tool and the overhang tool pass a positive distance. Inward versus
                // outward is therefore carried by which context method is called, not by the sign.
                if (setback <= 0)
                    return UrbanismSchemas.Fail("setback_distance must be positive.");

                var result = _context.CreateSetbacks(scope, parcelIds, bldIds, setback, levels);
                return UrbanismSchemas.ToToolResult(result);
            }
            catch (Exception ex) { return UrbanismSchemas.Fail(ex.Message); }
        }
    }
}
