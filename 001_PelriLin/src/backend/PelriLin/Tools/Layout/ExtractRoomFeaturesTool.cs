/*
 * Exposes the "extract_room_features" tool, which returns room geometry and openings that later
 * placement steps build on. ExecuteAsync takes a single-room path when a room type or index is
 * given and an all-rooms path otherwise. Both paths return the same {count, rooms} shape.
 * FormatRoom turns each RoomFeatureData into output with rounded measurements. The
 * RoomFeatureData, WallFeatureData and OpeningFeatureData classes are the carriers the layout
 * context fills in.
 */
using System.Text.Json;

namespace PelriLin.Tools.Layout;

public class ExtractRoomFeaturesTool
{
    private readonly ILayoutToolContext _context;

    public ExtractRoomFeaturesTool(ILayoutToolContext context)
    {
        _context = context;
    }

    public ToolDefinition GetDefinition() => new()
    {
        Name = "extract_room_features",
        Description = "Extract spatial features from rooms in a unit for furniture placement. " +
                      "Returns walls (with lengths, facade status, door/window presence), openings, " +
                      "room dimensions, and adjacencies. This is the first step in furniture placement. " +
                      "Note: Building IDs start at 0.",
        Parameters = new JsonSchema
        {
            Properties = new Dictionary<string, JsonSchemaProperty>
            {
                ["building_id"] = new() { Type = "integer", Description = "Building ID (starts at 0)" },
                ["level"] = new() { Type = "integer", Description = "Level index (0 = ground floor)" },
                ["unit_id"] = new() { Type = "integer", Description = "Unit index within the level" },
                ["room_type"] = new()
                {
                    Type = "string",
                    Description = "Optional: specific room type to extract (e.g. 'bedroom', 'kitchen', 'livingRoom', 'diningRoom', 'bathroom'). If omitted, returns all rooms in the unit."
                },
                ["room_index"] = new()
                {
                    Type = "integer",
                    Description = "Optional: explicit room index within the unit. Use this to disambiguate multiple rooms of the same type."
                }
            },
            Required = new List<string> { "building_id", "level", "unit_id" }
        },
        ExecuteAsync = ExecuteAsync
    };

    /// <summary>
    /// Parse errors and context exceptions alike are caught at the end and returned as a failed
    /// result carrying the exception text.
    /// </summary>
    private Task<ToolResult> ExecuteAsync(JsonElement args)
    {
        try
        {
            var buildingId = args.GetProperty("building_id").GetInt32();
            var level = args.GetProperty("level").GetInt32();
            var unitId = args.GetProperty("unit_id").GetInt32();

            string? roomType = null;
            int? roomIndex = null;

            // As in the other tools, values of the wrong JSON kind are ignored rather than
            // rejected.
            if (args.TryGetProperty("room_type", out var roomTypeElem) && roomTypeElem.ValueKind == JsonValueKind.String)
                roomType = roomTypeElem.GetString();
            if (args.TryGetProperty("room_index", out var roomIndexElem) && roomIndexElem.ValueKind == JsonValueKind.Number)
                roomIndex = roomIndexElem.GetInt32();

            // Single room extraction by type or index
            if (roomType != null || roomIndex.HasValue)
            {
                // Either filter is enough to take this path. Both are forwarded, and the context
                // decides how a type and an index combine.
                var features = _context.ExtractRoomFeatures(buildingId, level, unitId, roomType, roomIndex);
                // The message interpolates only roomType. When only room_index was given, roomType
                // is null and the text shows the type as ''.
                if (features == null)
                {
                    return Task.FromResult(new ToolResult
                    {
                        Success = false,
                        Content = $"No room of type '{roomType}' found in unit {unitId}, level {level}, building {buildingId}."
                    });
                }

                // count is fixed at 1 and the room is wrapped in an array, so the caller parses
                // this the same way as the all-rooms response.
                return Task.FromResult(new ToolResult
                {
                    Success = true,
                    Content = JsonSerializer.Serialize(new { count = 1, rooms = new[] { FormatRoom(features) } })
                });
            }

            // Extract all rooms in unit
            var allFeatures = _context.ExtractAllRoomFeatures(buildingId, level, unitId);
            // An empty unit still succeeds, with count 0 and an empty rooms list.
            return Task.FromResult(new ToolResult
            {
                Success = true,
                Content = JsonSerializer.Serialize(new
                {
                    count = allFeatures.Count,
                    rooms = allFeatures.Select(FormatRoom).ToList()
                })
            });
        }
        catch (Exception ex)
        {
            return Task.FromResult(new ToolResult
            {
                Success = false,
                Content = $"Error extracting room features: {ex.Message}"
            });
        }
    }

    /// <summary>
    /// Area, width, depth, aspect ratio and wall lengths are rounded to two decimals, so an area of
    /// 12.3456 becomes 12.35. Door and window widths and positions pass through unrounded. Wall
    /// Start and End are not emitted, and the opening Type appears for doors only.
    /// </summary>
    private object FormatRoom(RoomFeatureData f) => new
    {
        roomIndex = f.RoomIndex,
        roomType = f.RoomType,
        areaM2 = Math.Round(f.Area, 2),
        widthM = Math.Round(f.Width, 2),
        depthM = Math.Round(f.Depth, 2),
        aspectRatio = Math.Round(f.AspectRatio, 2),
        center = f.Center,
        elevation = f.Elevation,
        walls = f.Walls.Select(w => new
        {
            index = w.Index,
            lengthM = Math.Round(w.Length, 2),
            isFacade = w.IsFacade,
            hasDoor = w.HasDoor,
            hasWindow = w.HasWindow,
            orientation = w.Orientation
        }).ToList(),
        doors = f.Doors.Select(d => new
        {
            position = d.Position,
            widthM = d.Width,
            wallIndex = d.WallIndex,
            type = d.Type
        }).ToList(),
        windows = f.Windows.Select(w => new
        {
            position = w.Position,
            widthM = w.Width,
            wallIndex = w.WallIndex
        }).ToList(),
        adjacentRoomTypes = f.AdjacentRoomTypes
    };
}

/// <summary>
/// Extracted features of a room including walls, openings, and spatial relationships.
/// </summary>
public class RoomFeatureData
{
    /// <summary>
    /// Defaults to -1, the same sentinel the placement and pose types use for "no room index".
    /// </summary>
    public int RoomIndex { get; set; } = -1;
    public string RoomType { get; set; } = null!;
    public double Area { get; set; }
    public double Width { get; set; }
    public double Depth { get; set; }
    public double AspectRatio { get; set; }
    /// <summary>
    /// The array length is not constrained here; FormatRoom emits it as given.
    /// </summary>
    public double[] Center { get; set; } = null!;
    public double Elevation { get; set; }
    /// <summary>
    /// The lists start out empty rather than null, so FormatRoom's Select calls work on a room with
    /// no walls or openings unless a producer assigns null.
    /// </summary>
    public List<WallFeatureData> Walls { get; set; } = new();
    public List<OpeningFeatureData> Doors { get; set; } = new();
    public List<OpeningFeatureData> Windows { get; set; } = new();
    public List<string> AdjacentRoomTypes { get; set; } = new();
}

/// <summary>
/// Start and End are carried here, but FormatRoom drops them; only the index, length, flags and
/// orientation reach the tool output.
/// </summary>
public class WallFeatureData
{
    public int Index { get; set; }
    public double[] Start { get; set; } = null!;
    public double[] End { get; set; } = null!;
    public double Length { get; set; }
    public bool IsFacade { get; set; }
    public bool HasDoor { get; set; }
    public bool HasWindow { get; set; }
    public string Orientation { get; set; } = null!;
}

/// <summary>
/// Used for both doors and windows. FormatRoom outputs Type for doors but not for windows.
/// </summary>
public class OpeningFeatureData
{
    public double[] Position { get; set; } = null!;
    public double Width { get; set; }
    public int WallIndex { get; set; }
    public string Type { get; set; } = null!;
}
