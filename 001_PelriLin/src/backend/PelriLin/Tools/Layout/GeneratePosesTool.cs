/*
 * Exposes the "generate_placement_poses" tool. It reads a unit address, a room type, an optional
 * room index and a list of candidate IDs, then asks the layout context for placement poses. The
 * flat pose list is grouped by candidate in the response. Each pose keeps its index so that a
 * later apply call can refer to it. Any exception becomes a failed result carrying the exception
 * text.
 */
using System.Text.Json;

namespace PelriLin.Tools.Layout;

public class GeneratePosesTool
{
    private readonly ILayoutToolContext _context;

    public GeneratePosesTool(ILayoutToolContext context)
    {
        _context = context;
    }

    public ToolDefinition GetDefinition() => new()
    {
        Name = "generate_placement_poses",
        Description = "Generate candidate placement positions and rotations for selected furniture in a room. " +
                      "Returns a list of poses (position + rotation) for each candidate. " +
                      "Call this after extract_room_features and retrieve_furniture_candidates.",
        Parameters = new JsonSchema
        {
            Properties = new Dictionary<string, JsonSchemaProperty>
            {
                ["building_id"] = new() { Type = "integer", Description = "Building ID (starts at 0)" },
                ["level"] = new() { Type = "integer", Description = "Level index (0 = ground floor)" },
                ["unit_id"] = new() { Type = "integer", Description = "Unit index within the level" },
                ["room_type"] = new() { Type = "string", Description = "Room type to place furniture in" },
                ["room_index"] = new()
                {
                    Type = "integer",
                    Description = "Optional explicit room index in the unit. Recommended when multiple rooms share the same type."
                },
                ["candidate_ids"] = new()
                {
                    Type = "array",
                    Description = "Array of furniture block IDs to generate poses for",
                    Items = new JsonSchema { Type = "string" }
                }
            },
            Required = new List<string> { "building_id", "level", "unit_id", "room_type", "candidate_ids" }
        },
        ExecuteAsync = ExecuteAsync
    };

    private Task<ToolResult> ExecuteAsync(JsonElement args)
    {
        try
        {
            var buildingId = args.GetProperty("building_id").GetInt32();
            var level = args.GetProperty("level").GetInt32();
            var unitId = args.GetProperty("unit_id").GetInt32();
            // room_type is required here, unlike in extract_room_features, and is forwarded even
            // when room_index is also given.
            var roomType = args.GetProperty("room_type").GetString()!;

            int? roomIndex = null;
            if (args.TryGetProperty("room_index", out var roomIndexElem) && roomIndexElem.ValueKind == JsonValueKind.Number)
                roomIndex = roomIndexElem.GetInt32();

            var candidateIds = new List<string>();
            // A JSON null element adds a null ID despite the "!". Numbers and other non-string
            // kinds make GetString throw, and the whole call fails.
            foreach (var idElem in args.GetProperty("candidate_ids").EnumerateArray())
                candidateIds.Add(idElem.GetString()!);

            // The optional room index is passed last; null means the context picks the room from
            // the type.
            var poses = _context.GeneratePlacementPoses(
                buildingId, level, unitId, roomType, candidateIds.ToArray(), roomIndex);
            // The reported roomIndex comes from the first pose, then from the requested index,
            // then -1. For example, no poses and no room_index gives -1; a request for 2 with
            // poses reporting 3 gives 3. GroupBy keeps candidates in the order of their first
            // pose, and poseCount equals the group's length.
            return Task.FromResult(new ToolResult
            {
                Success = true,
                Content = JsonSerializer.Serialize(new
                {
                    roomIndex = poses.FirstOrDefault()?.RoomIndex ?? roomIndex ?? -1,
                    totalPoses = poses.Count,
                    candidates = poses.GroupBy(p => p.CandidateId).Select(g => new
                    {
                        candidateId = g.Key,
                        poseCount = g.Count(),
                        poses = g.Select(p => new
                        {
                            poseIndex = p.PoseIndex,
                            position = p.Position,
                            rotationDeg = p.RotationDegrees,
                            wallIndex = p.WallIndex
                        }).ToList()
                    }).ToList()
                })
            });
        }
        catch (Exception ex)
        {
            // Failure content is plain text, not JSON.
            return Task.FromResult(new ToolResult
            {
                Success = false,
                Content = $"Error generating placement poses: {ex.Message}"
            });
        }
    }
}
