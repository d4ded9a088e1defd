/*
 * Helpers shared by the urban tools: reusable schema properties for a scope argument and its
 * parcel-id and building-id arrays, a parser for integer arrays in tool arguments, and two
 * builders of ToolResult values. UrbanGeometryResult is the context's report of a geometry change.
 * ToToolResult turns it into indented JSON on success and into plain text on failure.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace PelriLin.Tools.Urbanism
{
    // =========================================================================
    // Shared helpers for all urban tools
    // =========================================================================
    internal static class UrbanismSchemas
    {
        /// <summary>
        /// The values of Scope pair with the two arrays below: 'parcel_ids' expects ParcelIds and
        /// 'building_ids' expects BuildingIds, and ParseIntArray can read either.
        /// </summary>
        public static readonly JsonSchemaProperty Scope = new JsonSchemaProperty
        {
            Type = "string",
            Description = "'all' = every building in the masterplan. 'parcel_ids' = specific parcels (requires parcel_ids array). 'building_ids' = specific buildings (requires building_ids array).",
            Enum = new List<string> { "all", "parcel_ids", "building_ids" }
        };

        public static readonly JsonSchemaProperty ParcelIds = new JsonSchemaProperty
        {
            Type = "array",
            Description = "Parcel IDs to target. Used when scope='parcel_ids'.",
            Items = new JsonSchema { Type = "integer" }
        };

        public static readonly JsonSchemaProperty BuildingIds = new JsonSchemaProperty
        {
            Type = "array",
            Description = "Building IDs to target. Used when scope='building_ids'.",
            Items = new JsonSchema { Type = "integer" }
        };

        /// <summary>
        /// Returns null when the key is missing, is not an array, or holds no numeric items, so
        /// callers test for null rather than for an empty array. Non-number items are skipped:
        /// [1,"x",3] gives {1,3}, while ["x"] or [] gives null. A number that does not fit Int32,
        /// such as 2.5, makes GetInt32 throw to the caller.
        /// </summary>
        public static int[] ParseIntArray(JsonElement args, string key)
        {
            if (!args.TryGetProperty(key, out var el) || el.ValueKind != JsonValueKind.Array)
                return null;
            var list = new List<int>();
            foreach (var item in el.EnumerateArray())
                if (item.ValueKind == JsonValueKind.Number) list.Add(item.GetInt32());
            return list.Count > 0 ? list.ToArray() : null;
        }

        public static Task<ToolResult> ToToolResult(UrbanGeometryResult r)
        {
            if (r.Success)
            {
                var resultObj = new
                {
                    Success = true,
                    Message = r.Message,
                    AffectedBuildings = r.AffectedBuildings,
                    AffectedLevels = r.AffectedLevels,
                    SkippedBuildings = r.SkippedBuildings
                };

                return Task.FromResult(new ToolResult
                {
                    Success = true,
                    Content = JsonSerializer.Serialize(resultObj, new JsonSerializerOptions { WriteIndented = true })
                });
            }
            else
            {
                // On failure, Content is plain text rather than JSON: ErrorDetails when set,
                // otherwise Message.
                return Task.FromResult(new ToolResult
                {
                    Success = false,
                    Content = r.ErrorDetails ?? r.Message
                });
            }
        }

        /// <summary>
        /// The failure content is the bare message string, not a JSON object, with Success set to
        /// false.
        /// </summary>
        public static Task<ToolResult> Fail(string msg) =>
            Task.FromResult(new ToolResult { Success = false, Content = msg });
    }

    /// <summary>
    /// Result of an urban geometry operation.
    /// </summary>
    public class UrbanGeometryResult
    {
        public bool Success { get; set; }
        public int AffectedBuildings { get; set; }
        public int AffectedLevels { get; set; }
        public int SkippedBuildings { get; set; }
        /// <summary>
        /// ErrorDetails has no initializer and stays null unless set, which lets ToToolResult fall
        /// back to Message.
        /// </summary>
        public string ErrorDetails { get; set; }
        public string Message { get; set; } = "";
    }
}
