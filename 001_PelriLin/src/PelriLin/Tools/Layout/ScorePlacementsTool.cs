/*
 * Asks ILayoutToolContext to validate and score the placement poses of the given furniture
 * candidates in one room, then condenses the answer. Scores are split by IsValid, and the tool
 * reports both counts, the first five valid scores with their pose details and breakdown, and the
 * violations of the first three invalid ones. Both lists keep the order the context returned. The
 * required arguments are read strictly, and any exception becomes a failed ToolResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace PelriLin.Tools.Layout
{
    public class ScorePlacementsTool
    {
        private readonly ILayoutToolContext _context;

        public ScorePlacementsTool(ILayoutToolContext context)
        {
            _context = context;
        }

        public ToolDefinition GetDefinition() => new ToolDefinition
        {
            Name = "score_placements",
            Description = "Validate and score the generated placement poses against constraints (containment, door clearance, collision) and quality metrics (wall alignment, circulation, spacing). " +
                "Returns scored poses sorted by quality. Call this after generate_placement_poses.",
            Parameters = new JsonSchema
            {
                Properties = new Dictionary<string, JsonSchemaProperty>
                {
                    ["building_id"] = new JsonSchemaProperty
                    {
                        Type = "integer",
                        Description = "Building ID (starts at 0)"
                    },
                    ["level"] = new JsonSchemaProperty
                    {
                        Type = "integer",
                        Description = "Level index (0 = ground floor)"
                    },
                    ["unit_id"] = new JsonSchemaProperty
                    {
                        Type = "integer",
                        Description = "Unit index within the level"
                    },
                    ["room_type"] = new JsonSchemaProperty
                    {
                        Type = "string",
                        Description = "Room type being furnished"
                    },
                    ["room_index"] = new JsonSchemaProperty
                    {
                        Type = "integer",
                        Description = "Optional explicit room index in the unit. Recommended when multiple rooms share the same type."
                    },
                    ["candidate_ids"] = new JsonSchemaProperty
                    {
                        Type = "array",
                        Description = "Array of furniture block IDs to score poses for",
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
                var roomType = args.GetProperty("room_type").GetString();
                // Stays null unless room_index is a JSON number. A value of any other kind is
                // ignored rather than rejected.
                int? roomIndex = null;
                if (args.TryGetProperty("room_index", out var ri) && ri.ValueKind == JsonValueKind.Number)
                    roomIndex = ri.GetInt32();

                var candidateIds = new List<string>();
                // EnumerateArray throws if candidate_ids is not an array, and GetString throws on
                // a non-string element. Both errors reach the catch below.
                foreach (var elem in args.GetProperty("candidate_ids").EnumerateArray())
                    candidateIds.Add(elem.GetString());

                // The parsed IDs are handed over as an array, with the optional room index last.
                var allScores = _context.ScorePlacements(buildingId, level, unitId, roomType, candidateIds.ToArray(), roomIndex);

                // Two filtering passes, each keeping the context's order. "top_valid" therefore
                // means the first five valid scores in that order, not a ranking computed here.
                var validScores = allScores.Where(s => s.IsValid).ToList();
                var invalidScores = allScores.Where(s => !s.IsValid).ToList();

                // The reported room_index prefers the RoomIndex on the first score's pose, then
                // the requested index, then -1. Example: a request without room_index whose first
                // pose has RoomIndex 2 reports 2, while no scores and no request gives -1.
                return Task.FromResult(new ToolResult
                {
                    Success = true,
                    Content = JsonSerializer.Serialize(new
                    {
                        room_index = allScores.FirstOrDefault()?.Pose?.RoomIndex ?? roomIndex ?? -1,
                        total_evaluated = allScores.Count,
                        valid_count = validScores.Count,
                        invalid_count = invalidScores.Count,
                        top_valid = validScores.Take(5).Select(s => new
                        {
                            candidate_id = s.Pose.CandidateId,
                            pose_index = s.Pose.PoseIndex,
                            position = s.Pose.Position,
                            rotation = s.Pose.RotationDegrees,
                            wall_index = s.Pose.WallIndex,
                            total_score = Math.Round(s.TotalScore, 3),
                            breakdown = s.ScoreBreakdown
                        }).ToList(),
                        rejection_reasons = invalidScores.Take(3).Select(s => new
                        {
                            candidate_id = s.Pose.CandidateId,
                            pose_index = s.Pose.PoseIndex,
                            violations = s.ConstraintViolations
                        }).ToList()
                    })
                });
            }
            catch (Exception ex)
            {
                // Errors from argument reading and from the context share this one message prefix.
                return Task.FromResult(new ToolResult
                {
                    Success = false,
                    Content = $"Error scoring placements: {ex.Message}"
                });
            }
        }
    }
}
