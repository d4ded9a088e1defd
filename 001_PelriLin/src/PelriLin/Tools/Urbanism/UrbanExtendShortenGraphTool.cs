/*
 * Exposes urban_extend_shorten_graph, which moves the corridor ends of graph-type buildings.
 * Unlike the level, setback and overhang tools, the handler makes no value check of its own. It
 * reads scope, the ID filters, a signed amount, optional levels, a pattern string and a direction
 * string, and fills a default only for pattern. All seven values go to
 * IUrbanismToolContext.ExtendShortenGraph, and any exception becomes a failed ToolResult.
 */
using System.Text.Json;

namespace PelriLin.Tools.Urbanism
{
    public class UrbanExtendShortenGraphTool
    {
        private readonly IUrbanismToolContext _context;
        public UrbanExtendShortenGraphTool(IUrbanismToolContext context) { _context = context; }

        /// <summary>
        /// The pattern and direction vocabularies are spelled out only in these description
        /// strings. The handler forwards both strings verbatim, so changing the accepted syntax
        /// means changing this text together with whatever consumes the strings behind
        /// ExtendShortenGraph.
        /// </summary>
        public ToolDefinition GetDefinition() => new()
        {
            Name = "urban_extend_shorten_graph",
            Description =
                "Extends or shortens graph-type urban buildings (row, courtyard, corner typologies) " +
                "by translating their corridor terminus vertices outward or inward. " +
                "Both circulation and offset (envelope) lines are moved together. " +
                "Use 'stepped' pattern with negative amount to create stepped/terraced towers " +
                "where each higher floor is progressively shorter. " +
                "Only applies to ABuildingGraph buildings — outline-type buildings are skipped.",
            Parameters = new JsonSchema
            {
                Properties = new()
                {
                    ["scope"]          = UrbanismSchemas.Scope,
                    ["parcel_ids"]     = UrbanismSchemas.ParcelIds,
                    ["building_ids"]   = UrbanismSchemas.BuildingIds,
                    ["amount_meters"]  = new JsonSchemaProperty
                    {
                        Type = "number",
                        Description =
                            "Base extension amount in metres. " +
                            "Positive = extend outward; negative = shorten inward."
                    },
                    ["levels"] = new JsonSchemaProperty
                    {
                        Type = "array",
                        Description = "0-based level indices to affect. " +
                            "If omitted, all levels are affected equally.",
                        Items = new JsonSchema { Type = "integer" }
                    },
                    ["pattern"] = new JsonSchemaProperty
                    {
                        Type = "string",
                        Description =
                            "How the amount varies across levels. " +
                            "'uniform': same amount on all specified levels (default). " +
                            "'linear:{step}': e.g. 'linear:0.5' — each successive level adds step to the base amount " +
                            "(manual control, can go either direction). " +
                            "'stepped:{step}': progressive escalation — each higher level accumulates step further " +
                            "in the direction of the base amount. " +
                            "E.g. amount_meters=-1 with 'stepped:0.5' → level 0: -1m, level 1: -1.5m, level 2: -2m " +
                            "(ideal for terraced/stepped towers). " +
                            "When a user asks for a 'stepped building', use negative amount_meters with 'stepped:{step}'.",
                        Default = "uniform"
                    },
                    ["direction"] = new JsonSchemaProperty
                    {
                        Type = "string",
                        Description =
                            "Which building terminus ends to affect based on their outward direction. " +
                            "'+x'/'-x'/'+y'/'-y': only the end pointing in that direction. " +
                            "'x'/'y': both ends along that axis. " +
                            "'all' or omit: all ends (default, symmetric). " +
                            "Use when the user specifies a side, e.g. 'shorten from the north side' → '-y' or '+y' depending on orientation, " +
                            "'extend only to the east' → '+x', 'step back on the Y axis' → 'y'."
                    }
                },
                Required = new() { "scope", "amount_meters" }
            },
            ExecuteAsync = ExecuteAsync
        };

        /// <summary>
        /// Synchronous despite the Task return type. A missing scope or amount_meters, or a value
        /// of the wrong JSON kind, is caught and reported as a failure with the exception message.
        /// </summary>
        private Task<ToolResult> ExecuteAsync(JsonElement args)
        {
            try
            {
                var scope   = args.GetProperty("scope").GetString() ?? "all";
                // The sign carries meaning here, so negatives and 0 are both forwarded as read.
                // GetDouble accepts -1 as well as -1.0.
                var amount  = args.GetProperty("amount_meters").GetDouble();
                var parcelIds = UrbanismSchemas.ParseIntArray(args, "parcel_ids");
                var bldIds    = UrbanismSchemas.ParseIntArray(args, "building_ids");
                var levels    = UrbanismSchemas.ParseIntArray(args, "levels");
                // Falls back to "uniform" when pattern is absent, null or not a string (for
                // example 1). A string such as "stepped:0.5" or "linear:0.5" is passed exactly as
                // written, with no check of its prefix or step.
                var pattern   = args.TryGetProperty("pattern", out var patEl) &&
                                patEl.ValueKind == JsonValueKind.String
                                ? patEl.GetString() ?? "uniform" : "uniform";
                // Unlike pattern, direction gets no default string. An omitted or non-string
                // direction reaches the context as null, which the description tells the model is
                // equivalent to "all".
                string? direction = args.TryGetProperty("direction", out var dirEl) &&
                                    dirEl.ValueKind == JsonValueKind.String
                                    ? dirEl.GetString() : null;

                // Levels and pattern are separate arguments, so how a pattern steps across a
                // subset such as [2, 4] is settled downstream, not here. The description's example
                // of amount_meters -1 with "stepped:0.5" asks for -1, -1.5 and -2 m on levels 0 to
                // 2.
                var result = _context.ExtendShortenGraph(scope, parcelIds, bldIds, amount, levels, pattern, direction);
                return UrbanismSchemas.ToToolResult(result);
            }
            catch (Exception ex) { return UrbanismSchemas.Fail(ex.Message); }
        }
    }
}
