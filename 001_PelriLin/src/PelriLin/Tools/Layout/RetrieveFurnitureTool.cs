/*
 * Defines plain data classes for furniture placement, unit layouts and layout summaries, together
 * with a tool that asks an ILayoutToolContext for furniture candidates matching a room type and
 * area. The tool reads its two required arguments, forwards them unchanged, and projects each
 * candidate into compact JSON with a footprint area that includes clearances. Any exception,
 * including a missing argument, becomes a failed ToolResult. The tool does not itself use any of
 * the data classes defined here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace PelriLin.Tools.Layout
{
    public class SelectedPlacement
    {
        public string RoomType { get; set; }
        /// <summary>
        /// Defaults to -1 rather than 0, so a placement built without a room index does not point
        /// at room 0.
        /// </summary>
        public int RoomIndex { get; set; } = -1;
        public string CandidateId { get; set; }
        public int PoseIndex { get; set; }
    }

    public class FurniturePlacementResult
    {
        public bool Success { get; set; }
        public List<PlacedFurnitureData> PlacedItems { get; set; } = new List<PlacedFurnitureData>();
        /// <summary>
        /// A separate settable value that is not derived from PlacedItems. Whoever fills the object
        /// must keep the two consistent.
        /// </summary>
        public int PlacedCount { get; set; }
        public string Message { get; set; }
    }

    public class PlacedFurnitureData
    {
        public string FurnitureId { get; set; }
        public double[] Position { get; set; }
        public double Rotation { get; set; }
        public string RoomType { get; set; }
    }

    public class UnitLayoutData
    {
        public int BuildingId { get; set; }
        public int Level { get; set; }
        public int UnitId { get; set; }
        public string UnitType { get; set; }
        public double UnitArea { get; set; }
        public int RoomCount { get; set; }
        public int BedroomCount { get; set; }
        public List<RoomData> Rooms { get; set; }
    }

    public class RoomData
    {
        public int RoomIndex { get; set; }
        public string RoomType { get; set; }
        public double Area { get; set; }
    }

    public class LayoutSchemaData
    {
        public List<string> UnitTypes { get; set; }
        public List<string> RoomTypes { get; set; }
        public Dictionary<string, int> BedroomCountDistribution { get; set; }
        public int TotalUnits { get; set; }
        public int TotalRooms { get; set; }
    }

    /// <summary>
    /// A stateless wrapper around RetrieveFurnitureCandidates. It validates nothing beyond reading
    /// the arguments.
    /// </summary>
    public class RetrieveFurnitureTool
    {
        private readonly ILayoutToolContext _context;

        public RetrieveFurnitureTool(ILayoutToolContext context)
        {
            _context = context;
        }

        public ToolDefinition GetDefinition() => new ToolDefinition
        {
            Name = "retrieve_furniture_candidates",
            Description = "Retrieve furniture items suitable for a given room type and size. " +
                "Returns blocks that fit the room, sorted by size priority (largest first). " +
                "Available room types: livingRoom, diningRoom, bedroom, bathroom.",
            Parameters = new JsonSchema
            {
                Properties = new Dictionary<string, JsonSchemaProperty>
                {
                    ["room_type"] = new JsonSchemaProperty
                    {
                        Type = "string",
                        Description = "Room type to find furniture for (e.g. 'bedroom', 'livingRoom', 'diningRoom', 'bathroom')"
                    },
                    ["room_area"] = new JsonSchemaProperty
                    {
                        Type = "number",
                        Description = "Available room area in square meters. Used to filter out furniture that won't fit."
                    }
                },
                Required = new List<string> { "room_type", "room_area" }
            },
            ExecuteAsync = ExecuteAsync
        };

        private Task<ToolResult> ExecuteAsync(JsonElement args)
        {
            try
            {
                // GetProperty throws if a key is missing, and GetDouble throws if room_area is not
                // a number. Both land in the catch below. A JSON null room_type reaches the
                // context as null.
                var roomType = args.GetProperty("room_type").GetString();
                var roomArea = args.GetProperty("room_area").GetDouble();

                // The fit filtering and the largest-first order promised in the definition come
                // from the context. This method keeps the list in the order it receives it.
                var candidates = _context.RetrieveFurnitureCandidates(roomType, roomArea);

                // Serialized with default options, so the output is compact, unlike the geometry
                // tools. footprint_area is the bounding box grown by the clearance on each side.
                // Example: a 2.0 × 1.6 box with 0.3 clearance left and right, 0.6 in front and 0
                // behind gives (2.0+0.6) × (1.6+0.6) = 5.72.
                return Task.FromResult(new ToolResult
                {
                    Success = true,
                    Content = JsonSerializer.Serialize(new
                    {
                        room_type = roomType,
                        room_area_m2 = Math.Round(roomArea, 2),
                        count = candidates.Count,
                        candidates = candidates.Select(c => new
                        {
                            id = c.Id,
                            placement_type = c.PlacementType,
                            size_category = c.SizeCategory,
                            bbox_x = c.BboxX,
                            bbox_y = c.BboxY,
                            footprint_area = Math.Round((c.BboxX + c.ClearanceLeft + c.ClearanceRight) * (c.BboxY + c.ClearanceFront + c.ClearanceBack), 2),
                            affordances = c.Affordances
                        }).ToList()
                    })
                });
            }
            catch (Exception ex)
            {
                // Only the exception message is returned, prefixed so the caller can tell which
                // tool failed.
                return Task.FromResult(new ToolResult
                {
                    Success = false,
                    Content = $"Error retrieving furniture candidates: {ex.Message}"
                });
            }
        }
    }
}
