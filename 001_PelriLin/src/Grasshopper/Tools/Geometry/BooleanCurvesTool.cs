/*
 * Exposes a "boolean_curves" tool that reads an operation name and a list of curve GUIDs from JSON
 * arguments, requires at least two GUIDs, and hands the work to the shared geometry authoring
 * context. GetDefinition publishes the name, the parameter schema and a delegate to the private
 * ExecuteAsync, so callers reach execution only through the returned definition. Every outcome,
 * thrown exceptions included, comes back as a ToolResult. On success its content is JSON with the
 * result count, the new GUIDs and the curve records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using PelriLin.Schema;

namespace PelriLin.Tools.Geometry
{
    public class BooleanCurvesTool
    {
        /// <summary>
        /// Performs the document work; injected once and shared by every call.
        /// </summary>
        private readonly IGeometryAuthoringToolContext _context;

        public BooleanCurvesTool(IGeometryAuthoringToolContext context) => _context = context;

        public ToolDefinition GetDefinition() => new ToolDefinition
        {
            Name = "boolean_curves",
            Description = "Combine closed planar curves into a compound footprint (L/U/H/courtyard plans). operation 'union' merges all; 'difference' subtracts the rest from the first; 'intersection' keeps the overlap of the first with the rest. Returns the resulting curve(s).",
            Parameters = new JsonSchema
            {
                Properties = new Dictionary<string, JsonSchemaProperty>
                {
                    ["operation"] = new JsonSchemaProperty
                    {
                        Type = "string",
                        Description = "Boolean operation.",
                        Enum = new List<string> { "union", "difference", "intersection" }
                    },
                    ["guids"] = new JsonSchemaProperty
                    {
                        Type = "array",
                        Description = "GUIDs of the input curves (first is the base for difference/intersection).",
                        Items = new JsonSchema { Type = "string" }
                    },
                    ["delete_inputs"] = new JsonSchemaProperty { Type = "boolean", Description = "Delete the input curves after combining. Defaults to true." }
                },
                Required = new List<string> { "operation", "guids" }
            },
            ExecuteAsync = ExecuteAsync
        };

        /// <summary>
        /// Does its work synchronously and wraps each result in an already completed task, so
        /// exceptions never fault the task; the catch turns them into failure results.
        /// </summary>
        private Task<ToolResult> ExecuteAsync(JsonElement args)
        {
            try
            {
                // A missing "operation" makes GetProperty throw, which the catch reports.
                // Lowercasing lets "Union" and "union" reach the context alike.
                var operation = args.GetProperty("operation").GetString()?.ToLowerInvariant();
                var guids = new List<string>();
                // Non-string entries are skipped silently, so ["a", 5, "b"] yields two GUIDs;
                // duplicates are kept and count toward the minimum.
                if (args.TryGetProperty("guids", out var gEl) && gEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var g in gEl.EnumerateArray())
                        if (g.ValueKind == JsonValueKind.String) guids.Add(g.GetString());
                }

                if (guids.Count < 2)
                    return Task.FromResult(new ToolResult { Success = false, Content = "Provide at least 2 curve GUIDs." });

                // Deletion stays on unless the flag is literally JSON false; a missing flag, null
                // or the string "false" all leave it true.
                var delete = !(args.TryGetProperty("delete_inputs", out var del) && del.ValueKind == JsonValueKind.False);

                var results = _context.BooleanCurves(operation, guids, delete);
                // A null list and an empty list from the context are both reported as failure.
                if (results == null || results.Count == 0)
                    return Task.FromResult(new ToolResult { Success = false, Content = "Boolean produced no curve (curves must be closed, planar, coplanar, and overlapping for difference/intersection)." });

                return Task.FromResult(new ToolResult
                {
                    Success = true,
                    Content = GeometryToolHelpers.Serialize(new { count = results.Count, guids = results.Select(r => r.Guid).ToList(), curves = results })
                });
            }
            catch (Exception ex)
            {
                return Task.FromResult(new ToolResult { Success = false, Content = "Error in boolean operation: " + ex.Message });
            }
        }
    }
}
