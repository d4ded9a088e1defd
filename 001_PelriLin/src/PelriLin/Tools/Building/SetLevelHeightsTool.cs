/*
 * Exposes the set_level_heights tool: its handler turns the level_heights groups into height
 * specs, checks that the building exists, and passes the specs to the context's SetLevelHeights.
 * The context validates the storey indices and heights and restacks the elevations, and the reply
 * reports the new elevations and floor areas as indented JSON. Malformed groups are dropped, not
 * rejected, and any exception becomes a failed result.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TelmeLor.Architecture;

namespace PelriLin.Tools.Building
{
    /// <summary>
    /// Set the floor-to-floor height of individual stories.
    /// Restacks every story above the ones changed.
    /// </summary>
    public class SetLevelHeightsTool
    {
        private readonly IBuildingToolContext _context;

        public SetLevelHeightsTool(IBuildingToolContext context)
        {
            _context = context;
        }

        /// <summary>
        /// The description states heights in meters and 0-based indices because the handler passes
        /// the numbers on unchanged, with no conversion or index shift.
        /// </summary>
        public ToolDefinition GetDefinition() => new ToolDefinition
        {
            Name = "set_level_heights",
            Description =
                "Set the floor-to-floor height of individual stories, restacking everything above them. " +
                "Use this for 'make the ground floor 25 ft', 'office floors should be 14 ft', 'give " +
                "levels 5-10 a taller ceiling'. Heights are in METERS — convert first (1 ft = 0.3048 m). " +
                "Story elevations are cumulative, so raising one story lifts every story above it; the " +
                "base elevation never moves and the building simply gets taller or shorter. Stories you " +
                "do not list keep their current height, so one call can express the whole stack. " +
                "Story indices are 0-based (0 = ground story) and the highest valid index is " +
                "level_count-1. Only works on buildings created from level outlines (building types " +
                "'level_outline' and 'outline'); graph buildings (double_loaded / single_loaded / " +
                "central_core) derive every story from one height and will be refused. " +
                "IMPORTANT: Building IDs start at 0 (not 1). Use query_development_metrics first to " +
                "see available building IDs.",
            Parameters = new JsonSchema
            {
                Properties = new Dictionary<string, JsonSchemaProperty>
                {
                    ["building_id"] = new JsonSchemaProperty
                    {
                        Type = "integer",
                        Description = "Building ID to modify (IDs start at 0, not 1)."
                    },
                    ["level_heights"] = new JsonSchemaProperty
                    {
                        Type = "array",
                        Description =
                            "Groups of stories that share a height. Pass every story you want changed in " +
                            "ONE call — e.g. [{\"levels\":[0],\"height\":7.62},{\"levels\":[1,2,3],\"height\":4.267}]. " +
                            "Stories omitted here keep their current floor-to-floor height.",
                        Items = new JsonSchema
                        {
                            Type = "object",
                            Properties = new Dictionary<string, JsonSchemaProperty>
                            {
                                ["levels"] = new JsonSchemaProperty
                                {
                                    Type = "array",
                                    Description = "0-based story indices sharing this height (0 = ground story).",
                                    Items = new JsonSchema { Type = "integer" }
                                },
                                ["height"] = new JsonSchemaProperty
                                {
                                    Type = "number",
                                    Description = "Floor-to-floor height in meters for those stories."
                                }
                            },
                            Required = new List<string> { "levels", "height" }
                        }
                    }
                },
                Required = new List<string> { "building_id", "level_heights" }
            },
            ExecuteAsync = ExecuteAsync
        };

        private Task<ToolResult> ExecuteAsync(JsonElement args)
        {
            try
            {
                // GetProperty throws when building_id is missing, and GetInt32 throws when it is
                // not an integer; the catch below reports either.
                int buildingId = args.GetProperty("building_id").GetInt32();

                var specs = new List<LevelHeightSpec>();
                if (args.TryGetProperty("level_heights", out var groups) &&
                    groups.ValueKind == JsonValueKind.Array)
                {
                    foreach (var group in groups.EnumerateArray())
                    {
                        // Entries that are not objects are skipped rather than reported.
                        if (group.ValueKind != JsonValueKind.Object) continue;

                        var levels = new List<int>();
                        if (group.TryGetProperty("levels", out var levelsEl) &&
                            levelsEl.ValueKind == JsonValueKind.Array)
                        {
                            // Non-number entries in levels are dropped, so a group can end up with
                            // no levels.
                            foreach (var lv in levelsEl.EnumerateArray())
                                if (lv.ValueKind == JsonValueKind.Number) levels.Add(lv.GetInt32());
                        }

                        // A group without a numeric height is skipped whole, its levels included.
                        if (!group.TryGetProperty("height", out var hEl) ||
                            hEl.ValueKind != JsonValueKind.Number)
                            continue;

                        specs.Add(new LevelHeightSpec
                        {
                            Levels = levels.ToArray(),
                            Height = hEl.GetDouble()
                        });
                    }
                }

                // Reached when level_heights is missing, not an array, or every group was skipped.
                if (specs.Count == 0)
                {
                    return Task.FromResult(new ToolResult
                    {
                        Success = false,
                        Content =
                            "No level heights given. Pass level_heights as " +
                            "[{\"levels\":[0],\"height\":7.62}, ...] with heights in meters."
                    });
                }

                var buildings = _context.GetAllBuildings().ToList();
                // Checking here, rather than relying on the context's not-found message, lets the
                // reply list the ids that do exist.
                if (!buildings.Any(b => b.buildingId == buildingId))
                {
                    var availableIds = buildings.Select(b => b.buildingId).OrderBy(id => id).ToList();
                    return Task.FromResult(new ToolResult
                    {
                        Success = false,
                        Content =
                            $"Building ID {buildingId} not found. Available building IDs: [{string.Join(", ", availableIds)}]. " +
                            $"Note: Building IDs start at 0, not 1."
                    });
                }

                // Out-of-range indices, non-positive heights and buildings that are not outline
                // buildings come back as a failed result with ErrorDetails filled in.
                var result = _context.SetLevelHeights(buildingId, specs);

                if (result.Success)
                {
                    var response = new
                    {
                        success = true,
                        message = result.Message,
                        affectedLevels = result.AffectedLevels,
                        newLevelCount = result.NewLevelCount,
                        levelElevations = result.LevelElevations?.Select(e => Math.Round(e, 3)).ToList(),
                        newTotalGFA = Math.Round(result.NewTotalGFA, 2),
                        newTotalNSA = Math.Round(result.NewTotalNSA, 2)
                    };

                    return Task.FromResult(new ToolResult
                    {
                        Success = true,
                        Content = JsonSerializer.Serialize(response, new JsonSerializerOptions
                        {
                            WriteIndented = true
                        })
                    });
                }

                return Task.FromResult(new ToolResult
                {
                    Success = false,
                    Content = $"Failed to set level heights: {result.ErrorDetails}"
                });
            }
            catch (Exception ex)
            {
                return Task.FromResult(new ToolResult
                {
                    Success = false,
                    Content = $"Error setting level heights: {ex.Message}"
                });
            }
        }
    }
}
