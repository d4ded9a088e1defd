/*
 * Exposes the query_building_context tool: its handler reads an optional integer building_id and
 * returns the context's text summary for that building, or for all buildings, as the tool content.
 * Any exception becomes a failed result carrying its message.
 */
using System.Text.Json;

namespace PelriLin.Tools.Building
{
    /// <summary>
    /// Tool that queries building structure (levels, units, corners, facades) for LLM context.
    /// </summary>
    public class QueryBuildingContextTool
    {
        private readonly IBuildingToolContext _context;

        public QueryBuildingContextTool(IBuildingToolContext context)
        {
            _context = context;
        }

        public ToolDefinition GetDefinition() => new ToolDefinition
        {
            Name = "query_building_context",
            Description = "Query the building structure to understand levels, units, corners, and facade orientations. ALWAYS call this tool FIRST before using compute_unit_mix with unit_assignments. Returns: number of levels, units per level, corner unit indices, facade orientations.",
            Parameters = new JsonSchema
            {
                Properties = new Dictionary<string, JsonSchemaProperty>
                {
                    ["building_id"] = new JsonSchemaProperty
                    {
                        Type = "integer",
                        Description = "Optional specific building ID. If not provided, returns summary of all buildings."
                    }
                },
                Required = new List<string>()
            },
            ExecuteAsync = ExecuteAsync
        };

        private Task<ToolResult> ExecuteAsync(JsonElement args)
        {
            try
            {
                int? buildingId = null;
                // A building_id that is missing or not a JSON number, such as the string "3", is
                // ignored, and every building is summarised.
                if (args.TryGetProperty("building_id", out var idElement) && 
                    idElement.ValueKind == JsonValueKind.Number)
                {
                    // GetInt32 throws on a number with a fraction, such as 2.5, which the catch
                    // below reports.
                    buildingId = idElement.GetInt32();
                }

                // An unknown id still gives a successful result, because the summary returns a
                // not-found message rather than throwing.
                var result = _context.GetBuildingContextSummary(buildingId);
                
                return Task.FromResult(new ToolResult
                {
                    Success = true,
                    Content = result
                });
            }
            catch (Exception ex)
            {
                return Task.FromResult(new ToolResult
                {
                    Success = false,
                    Content = $"Error querying building context: {ex.Message}"
                });
            }
        }
    }
}
