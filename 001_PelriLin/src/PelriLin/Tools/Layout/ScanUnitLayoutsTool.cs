/*
 * Runs a filtered query over unit layouts. The executor reads up to five optional filters, passes
 * them as nullable values to ILayoutQueryToolContext.ScanUnitLayouts, and builds an indented JSON
 * summary of the units that come back. Beyond the per-unit listing, it computes two aggregates:
 * per-bedroom-count groups with a count and an average area, and a count per unit type. The method
 * is async with no try block, so any exception leaves as a faulted task rather than a failed
 * ToolResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace PelriLin.Tools.Layout
{
    public class ScanUnitLayoutsTool
    {
        private readonly ILayoutQueryToolContext _context;

        public ScanUnitLayoutsTool(ILayoutQueryToolContext context)
        {
            _context = context;
        }

        public ToolDefinition GetDefinition() => new ToolDefinition
        {
            Name = "scan_unit_layouts",
            Description = "Returns units with their room breakdowns (room types, areas, bedroom count). " +
                "Filter by building, level, unit type, or bedroom count. " +
                "Each unit includes: type, total area, bedroom count, and per-room details (type + area). " +
                "Use min_bedrooms/max_bedrooms to find studios (0), 1-beds (1), 2-beds (2), etc.",
            Parameters = new JsonSchema
            {
                Properties = new Dictionary<string, JsonSchemaProperty>
                {
                    ["building_id"] = new JsonSchemaProperty
                    {
                        Type = "integer",
                        Description = "Optional building ID filter"
                    },
                    ["level"] = new JsonSchemaProperty
                    {
                        Type = "integer",
                        Description = "Optional level filter (0 = ground floor)"
                    },
                    ["unit_type"] = new JsonSchemaProperty
                    {
                        Type = "string",
                        Description = "Optional unit type filter (e.g. 'residential', 'commercial', 'hotel')"
                    },
                    ["min_bedrooms"] = new JsonSchemaProperty
                    {
                        Type = "integer",
                        Description = "Optional minimum bedroom count filter (0 = studios)"
                    },
                    ["max_bedrooms"] = new JsonSchemaProperty
                    {
                        Type = "integer",
                        Description = "Optional maximum bedroom count filter"
                    }
                },
                Required = new List<string>()
            },
            ExecuteAsync = ExecuteAsync
        };

        private async Task<ToolResult> ExecuteAsync(JsonElement args)
        {
            // null means "no filter". Each value is set only when the argument is present with the
            // expected JSON kind, so a wrong-typed value such as "level":"2" is ignored rather
            // than rejected.
            int? buildingId = null;
            int? level = null;
            string unitType = null;
            int? minBedrooms = null;
            int? maxBedrooms = null;

            // GetInt32 throws on a number that is not a whole Int32, such as 2.5, and with no
            // catch here that faults the returned task.
            if (args.TryGetProperty("building_id", out var bid) && bid.ValueKind == JsonValueKind.Number)
                buildingId = bid.GetInt32();
            if (args.TryGetProperty("level", out var lvl) && lvl.ValueKind == JsonValueKind.Number)
                level = lvl.GetInt32();
            if (args.TryGetProperty("unit_type", out var ut) && ut.ValueKind == JsonValueKind.String)
                unitType = ut.GetString();
            if (args.TryGetProperty("min_bedrooms", out var minB) && minB.ValueKind == JsonValueKind.Number)
                minBedrooms = minB.GetInt32();
            if (args.TryGetProperty("max_bedrooms", out var maxB) && maxB.ValueKind == JsonValueKind.Number)
                maxBedrooms = maxB.GetInt32();

            // The filtering itself, including how min_bedrooms and max_bedrooms combine, is done
            // by the context. This method only summarizes the result.
            var units = _context.ScanUnitLayouts(buildingId, level, unitType, minBedrooms, maxBedrooms);

            // Every returned unit needs a non-null Rooms list and UnitType, because Select and
            // ToDictionary cannot take null there. bedroom_distribution keys look like "2_bed".
            // For example, two 2-bed units of 60 and 70 m² give {count 2, avg_area 65}. With no
            // units, both distributions are empty and Average is never called.
            var summary = new
            {
                total_units = units.Count,
                units = units.Select(u => new
                {
                    building_id = u.BuildingId,
                    level = u.Level,
                    unit_id = u.UnitId,
                    unit_type = u.UnitType,
                    unit_area_m2 = Math.Round(u.UnitArea, 2),
                    bedroom_count = u.BedroomCount,
                    room_count = u.RoomCount,
                    rooms = u.Rooms.Select(r => new { type = r.RoomType, area = Math.Round(r.Area, 2) }).ToList()
                }).ToList(),
                bedroom_distribution = units.GroupBy(u => u.BedroomCount)
                    .ToDictionary(g => $"{g.Key}_bed", g => new { count = g.Count(), avg_area = Math.Round(g.Average(u => u.UnitArea), 2) }),
                type_distribution = units.GroupBy(u => u.UnitType).ToDictionary(g => g.Key, g => g.Count())
            };

            // A new options instance is created on each call just to turn on indentation.
            return new ToolResult
            {
                Success = true,
                Content = JsonSerializer.Serialize(summary, new JsonSerializerOptions { WriteIndented = true })
            };
        }
    }
}
