/*
 * Exposes urban_add_remove_levels to the agent. GetDefinition packs the name, description,
 * parameter schema and a bound handler into a ToolDefinition. The handler reads the model's JSON
 * arguments, rejects a zero delta and passes everything to IUrbanismToolContext.AddRemoveLevels.
 * The tool keeps no state beyond the injected context, so one instance can serve repeated calls.
 */
using System.Text.Json;

namespace PelriLin.Tools.Urbanism
{
    public class UrbanAddRemoveLevelsTool
    {
        private readonly IUrbanismToolContext _context;
        public UrbanAddRemoveLevelsTool(IUrbanismToolContext context) { _context = context; }

        /// <summary>
        /// Builds a new definition on every call. ToolRegistry.RegisterUrbanismTools then sets
        /// Category to "urbanism", replacing the "general" default from ToolDefinition.
        /// </summary>
        public ToolDefinition GetDefinition() => new()
        {
            Name = "urban_add_remove_levels",
            Description = "Adds or removes floor levels from urban masterplan buildings. " +
                "Positive level_delta adds floors (duplicating geometry from the top floor). " +
                "Negative level_delta removes floors from the top. " +
                "Works for all urban building types (graph and outline). " +
                "Call urban_get_building_context first to see available building/parcel IDs.",
            Parameters = new JsonSchema
            {
                Properties = new()
                {
                    ["scope"]     = UrbanismSchemas.Scope,
                    ["parcel_ids"]  = UrbanismSchemas.ParcelIds,
                    ["building_ids"] = UrbanismSchemas.BuildingIds,
                    ["level_delta"] = new JsonSchemaProperty
                    {
                        Type = "integer",
                        Description = "Number of levels to add (positive) or remove (negative). " +
                            "E.g. 2 adds two floors; -1 removes the top floor."
                    },
                    ["level_height"] = new JsonSchemaProperty
                    {
                        Type = "number",
                        Description = "Height in metres for each new level when adding. " +
                            "If omitted, the existing building level height is reused.",
                        Minimum = 0.1
                    }
                },
                Required = new() { "scope", "level_delta" }
            },
            ExecuteAsync = ExecuteAsync
        };

        /// <summary>
        /// Runs synchronously and returns a finished task. Any JSON access error, such as a missing
        /// scope or level_delta key or a value of the wrong kind, is raised inside the try and
        /// comes back as a failed result.
        /// </summary>
        private Task<ToolResult> ExecuteAsync(JsonElement args)
        {
            try
            {
                var scope      = args.GetProperty("scope").GetString() ?? "all";
                // GetInt32 throws for a non-integer such as 1.5 or a value outside the Int32
                // range, and the catch reports that as a failure.
                var levelDelta = args.GetProperty("level_delta").GetInt32();
                var parcelIds  = UrbanismSchemas.ParseIntArray(args, "parcel_ids");
                var bldIds     = UrbanismSchemas.ParseIntArray(args, "building_ids");
                // Only a JSON number is read. "level_height": 3.5 gives 3.5, while an absent key,
                // null or a quoted "3.5" all give null, which the description tells the model
                // means reusing the existing height.
                double? levelH = args.TryGetProperty("level_height", out var lh) && lh.ValueKind == JsonValueKind.Number
                    ? lh.GetDouble() : null;

                // The delta is checked after parsing, so a malformed argument reports its parse
                // error first. A delta of 0 never reaches the context.
                if (levelDelta == 0)
                    return UrbanismSchemas.Fail("level_delta must be non-zero.");

                var result = _context.AddRemoveLevels(scope, parcelIds, bldIds, levelDelta, levelH);
                return UrbanismSchemas.ToToolResult(result);
            }
            catch (Exception ex) { return UrbanismSchemas.Fail(ex.Message); }
        }
    }
}
