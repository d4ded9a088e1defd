/*
 * Ranks candidate furniture poses for a room by combining pass/fail rules with weighted
 * heuristics. ScorePoses pairs each pose with its block by id and hands it to ScoreSinglePose.
 * ScoreSinglePose first applies hard constraints (inside the boundary, door distance, no overlap
 * with already-placed poses, wall contact), which clear IsValid and record messages. It then fills
 * eight heuristic fields and forms their weighted sum, zeroing the total for invalid poses. Point
 * containment is delegated to PoseGenerator.IsPointInsidePolyline, and the class keeps no state
 * beyond its weight constants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace TelmeLor.Architecture.Furniture
{
    /// <summary>
    /// Scores placement poses against constraints and heuristics.
    /// </summary>
    public class PlacementScorer
    {
        // Scoring weights
        private const double W_WallAlignment = 0.15;
        /// <summary>
        /// The eight weights sum to 1.0, so the total stays within 0..1 whenever every heuristic
        /// does. W_Circulation is also read as a plain 0.20 value inside ScoreCommandingPosition.
        /// </summary>
        private const double W_DoorClearance = 0.15;
        private const double W_Circulation = 0.20;
        private const double W_Centering = 0.10;
        private const double W_WallFit = 0.10;
        private const double W_Spacing = 0.05;
        private const double W_PlacementPref = 0.10;
        private const double W_CommandingPos = 0.15;

        /// <summary>
        /// Score a list of placement poses for a specific furniture block.
        /// </summary>
        public List<PlacementScore> ScorePoses(
            List<PlacementPose> poses,
            List<FurnitureBlock> blocks,
            RoomFeatureSet roomFeatures,
            List<PlacementPose> alreadyPlaced = null)
        {
            // Each input pose yields at most one score; the list is re-sorted before it is
            // returned.
            var scores = new List<PlacementScore>();

            foreach (var pose in poses)
            {
                // If several blocks share an Id, the first one is used. A pose with no matching
                // block is skipped and gets no score at all.
                var block = blocks.FirstOrDefault(b => b.Id == pose.CandidateId);
                if (block == null) continue;

                // alreadyPlaced may be null; the overlap check and ScoreSpacing both handle that
                // case.
                var score = ScoreSinglePose(pose, block, roomFeatures, alreadyPlaced);
                scores.Add(score);
            }

            // Valid poses come first, because true sorts above false in descending order, then
            // higher totals. Invalid poses all have a total of 0, so among themselves they keep
            // input order, since LINQ ordering is stable.
            return scores.OrderByDescending(s => s.IsValid).ThenByDescending(s => s.TotalScore).ToList();
        }
        private PlacementScore ScoreSinglePose(
            PlacementPose pose, FurnitureBlock block,
            RoomFeatureSet roomFeatures,
            List<PlacementPose> alreadyPlaced)
        {
            // A pose starts valid, and each failed hard constraint clears IsValid and appends a
            // message, so all violations are collected instead of stopping at the first.
            var score = new PlacementScore { Pose = pose, IsValid = true };

            // === Hard Constraints (validity) ===

            // 1. Footprint must be inside room boundary
            if (!IsFootprintInsideBoundary(pose.Footprint, roomFeatures.Boundary))
            {
                score.IsValid = false;
                score.ConstraintViolations.Add("Footprint outside room boundary");
            }

            // 2. Door proximity constraint
            if (block.Constraints.AvoidDoorProximity)
            {
                foreach (var door in roomFeatures.Doors)
                {
                    // Distance is measured from the pose position, not from the footprint edges.
                    double dist = pose.Position.DistanceTo(door.Position);
                    // Each door that is too close adds its own message, so two near doors give two
                    // entries.
                    if (dist < block.Constraints.MinDoorDistance)
                    {
                        score.IsValid = false;
                        score.ConstraintViolations.Add(
                            $"Too close to door (dist={dist:F2}m, min={block.Constraints.MinDoorDistance:F2}m)");
                    }
                }
            }

            // 3. No overlap with already-placed furniture
            if (alreadyPlaced != null)
            {
                foreach (var placed in alreadyPlaced)
                {
                    // Each colliding placed pose adds a separate message naming its CandidateId.
                    if (FootprintsOverlap(pose.Footprint, placed.Footprint))
                    {
                        score.IsValid = false;
                        score.ConstraintViolations.Add(
                            $"Collides with placed furniture ({placed.CandidateId})");
                    }
                }
            }

            // 4. Wall contact constraint
            if (block.Constraints.RequiresWall && pose.WallIndex < 0)
            {
                // A negative WallIndex marks a pose that is not attached to any wall.
                score.IsValid = false;
                score.ConstraintViolations.Add("Requires wall contact but placed in center");
            }

            // === Soft Heuristics (scoring 0-1) ===

            score.WallAlignmentScore = ScoreWallAlignment(pose, block, roomFeatures);
            // Heuristics are still computed for invalid poses; their per-signal fields are kept,
            // and only TotalScore is zeroed below.
            score.DoorClearanceScore = ScoreDoorClearance(pose, roomFeatures);
            score.CirculationScore = ScoreCirculation(pose, roomFeatures);
            score.CenteringScore = ScoreCentering(pose, block, roomFeatures);
            score.WallFitScore = ScoreWallFit(pose, block, roomFeatures);
            score.SpacingScore = ScoreSpacing(pose, alreadyPlaced);
            score.PlacementPrefScore = ScorePlacementPreference(pose, block, roomFeatures);
            score.CommandingPositionScore = ScoreCommandingPosition(pose, block, roomFeatures);

            // Weighted total (中文: 加权总分)
            score.TotalScore =
                W_WallAlignment * score.WallAlignmentScore +
                W_DoorClearance * score.DoorClearanceScore +
                W_Circulation * score.CirculationScore +
                W_Centering * score.CenteringScore +
                W_WallFit * score.WallFitScore +
                W_Spacing * score.SpacingScore +
                W_PlacementPref * score.PlacementPrefScore +
                W_CommandingPos * score.CommandingPositionScore;

            // Invalid poses get 0 total score
            if (!score.IsValid)
                score.TotalScore = 0;

            // An invalid pose still carries its heuristic breakdown and its list of violations.
            return score;
        }

        // === Hard Constraint Helpers ===

        private bool IsFootprintInsideBoundary(Polyline footprint, Polyline boundary)
        {
            // The last vertex is skipped, since for a closed polyline it repeats the first. Only
            // vertices are tested, so containment of the footprint's corners decides the result.
            for (int i = 0; i < footprint.Count - 1; i++)
            {
                if (!PoseGenerator.IsPointInsidePolyline(footprint[i], boundary))
                    return false;
            }
            return true;
        }

        private bool FootprintsOverlap(Polyline a, Polyline b)
        {
            // Axis-aligned boxes give a cheap rejection: if the boxes are separated on X or Y, the
            // footprints cannot overlap.
            var bbA = new BoundingBox(a.ToArray());
            var bbB = new BoundingBox(b.ToArray());

            if (bbA.Min.X > bbB.Max.X || bbA.Max.X < bbB.Min.X ||
                bbA.Min.Y > bbB.Max.Y || bbA.Max.Y < bbB.Min.Y)
                return false;

            // Overlap is reported when any vertex of either footprint lies inside the other,
            // checked in both directions.
            for (int i = 0; i < a.Count - 1; i++)
                if (PoseGenerator.IsPointInsidePolyline(a[i], b)) return true;
            for (int i = 0; i < b.Count - 1; i++)
                if (PoseGenerator.IsPointInsidePolyline(b[i], a)) return true;

            return false;
        }

        // === Soft Heuristic Scorers ===

        /// <summary>
        /// Wall alignment score: how well-aligned the block is with its wall.
        /// </summary>
        private double ScoreWallAlignment(PlacementPose pose, FurnitureBlock block, RoomFeatureSet roomFeatures)
        {
            // Non-wall blocks and wall-less poses get a neutral 0.5.
            if (block.PlacementType != EPlacementType.wall || pose.WallIndex < 0)
                return 0.5; // not applicable

            // An out-of-range wall index scores 0 instead of throwing.
            if (pose.WallIndex >= roomFeatures.WallSegments.Count) return 0;
            var wall = roomFeatures.WallSegments[pose.WallIndex];
            var wallDir = wall.End - wall.Start;
            wallDir.Unitize();

            // RotationDegrees is turned into a unit direction in the XY plane and compared with
            // the wall direction by a dot product.
            double angleRad = pose.RotationDegrees * Math.PI / 180.0;
            var blockDir = new Vector3d(Math.Cos(angleRad), Math.Sin(angleRad), 0);

            double alignment = Math.Abs(wallDir * blockDir);

            Vector3d perpDir = new Vector3d(-wallDir.Y, wallDir.X, 0);
            double perpAlignment = Math.Abs(perpDir * blockDir);

            // Taking the larger of the parallel and perpendicular alignments rewards either
            // orientation. With a wall along X: 0° or 90° gives 1.0, and 45° gives 0.707 from both
            // terms.
            return Math.Max(alignment, perpAlignment);
        }

        /// <summary>
        /// Door clearance score: penalize blocking door approaches.
        /// </summary>
        private double ScoreDoorClearance(PlacementPose pose, RoomFeatureSet roomFeatures)
        {
            // With no doors there is nothing to block, so the score is full.
            if (roomFeatures.Doors.Count == 0) return 1.0;

            double minDist = double.MaxValue;
            foreach (var door in roomFeatures.Doors)
            {
                double dist = pose.Position.DistanceTo(door.Position);
                minDist = Math.Min(minDist, dist);
            }

            // Only the nearest door counts, and clearance saturates at 2 m. For example, a pose
            // 1.2 m from the closest door scores 0.6, and 2 m or more scores 1.0.
            return Math.Min(1.0, minDist / 2.0);
        }

        /// <summary>
        /// Circulation score: check line-of-sight from each door to room center
        /// and keep the approach zone in front of each door clear.
        /// </summary>
        private double ScoreCirculation(PlacementPose pose, RoomFeatureSet roomFeatures)
        {
            // Starts at 1.0 and subtracts a fixed amount for every footprint edge that crosses a
            // door path.
            if (roomFeatures.Doors.Count == 0) return 1.0;

            double score = 1.0;

            foreach (var door in roomFeatures.Doors)
            {
                // The path runs from the door to the room center. Crossings are counted per edge,
                // so a footprint straddling the path, whose edges enter and exit, loses 0.6.
                var path = new Line(door.Position, roomFeatures.Center);

                for (int i = 0; i < pose.Footprint.Count - 1; i++)
                {
                    var seg = new Line(pose.Footprint[i], pose.Footprint[i + 1]);
                    double tA, tB;
                    // With finite segments requested, both parameters must also fall within 0..1
                    // for the crossing to count.
                    if (Intersection.LineLine(path, seg, out tA, out tB, 0.01, true))
                    {
                        if (tA >= 0 && tA <= 1.0 && tB >= 0 && tB <= 1.0)
                        {
                            score -= 0.3;
                        }
                    }
                }

                // Approach zone: first 1.5m from the door towards the room center
                var approachDir = roomFeatures.Center - door.Position;
                // A door sitting at the center has no direction, so its approach zone is skipped.
                if (approachDir.Length > 0.01)
                {
                    approachDir.Unitize();
                    var approachEnd = door.Position + approachDir * 1.5;
                    var approach = new Line(door.Position, approachEnd);

                    for (int i = 0; i < pose.Footprint.Count - 1; i++)
                    {
                        var seg = new Line(pose.Footprint[i], pose.Footprint[i + 1]);
                        double tA, tB;
                        if (Intersection.LineLine(approach, seg, out tA, out tB, 0.01, true))
                        {
                            if (tA >= 0 && tA <= 1.0 && tB >= 0 && tB <= 1.0)
                            {
                                // The approach-zone penalty stacks on top of the path penalty. A
                                // footprint crossing both near the door loses 0.6 + 0.8 = 1.4,
                                // which the clamp below turns into 0.
                                score -= 0.4;
                            }
                        }
                    }
                }
            }
            // Clamped at 0, so the score is never negative however many edges cross.
            return Math.Max(0, score);
        }

        /// <summary>
        /// Centering score: center placement is better for standalone furniture.
        /// </summary>
        private double ScoreCentering(PlacementPose pose, FurnitureBlock block, RoomFeatureSet roomFeatures)
        {
            // Wall-type blocks are neutral here; centering only matters for other placement types.
            if (block.PlacementType == EPlacementType.wall) return 0.5;

            double dist = pose.Position.DistanceTo(roomFeatures.Center);
            // Normalized by half the larger room dimension. In a 6 × 4 room, a pose 1.5 m from the
            // center scores 1 − 1.5 / 3 = 0.5.
            double maxDist = Math.Max(roomFeatures.Width, roomFeatures.Depth) * 0.5;
            if (maxDist < 0.001) return 1.0;

            // Poses farther than maxDist, such as corners, are floored at 0.
            return Math.Max(0, 1.0 - dist / maxDist);
        }

        /// <summary>
        /// Wall fit score: larger wall segments are better for wall-type furniture.
        /// </summary>
        private double ScoreWallFit(PlacementPose pose, FurnitureBlock block, RoomFeatureSet roomFeatures)
        {
            // Non-wall blocks or poses without a wall get a neutral 0.5.
            if (block.PlacementType != EPlacementType.wall || pose.WallIndex < 0)
                return 0.5;

            if (pose.WallIndex >= roomFeatures.WallSegments.Count) return 0;
            var wall = roomFeatures.WallSegments[pose.WallIndex];
            double wallLength = wall.Length;
            double blockSize = block.BboxY;

            // BboxY is compared with the wall length, plus 0.1 m of margin. A 1.5 m wall holding a
            // block with BboxY of 2.0 scores 1.5 / 2.1 ≈ 0.714; any wall at least BboxY + 0.1 long
            // scores 1.0.
            double fit = Math.Min(1.0, wallLength / (blockSize + 0.1));

            return fit;
        }

        /// <summary>
        /// Spacing score: prefer some breathing room between wall furniture.
        /// </summary>
        private double ScoreSpacing(PlacementPose pose, List<PlacementPose> alreadyPlaced)
        {
            // With nothing placed yet, spacing is fully satisfied.
            if (alreadyPlaced == null || alreadyPlaced.Count == 0) return 1.0;

            double minDist = double.MaxValue;
            foreach (var placed in alreadyPlaced)
            {
                double dist = pose.Position.DistanceTo(placed.Position);
                minDist = Math.Min(minDist, dist);
            }

            // Uses center-to-center distance to the nearest placed pose, saturating at 1.5 m. A
            // neighbour at 0.9 m gives 0.6.
            return Math.Min(1.0, minDist / 1.5);
        }
        /// <summary>
        /// Placement preference score: respects JSON ruleset placement_preference field.
        /// </summary>
        private double ScorePlacementPreference(PlacementPose pose, FurnitureBlock block, RoomFeatureSet roomFeatures)
        {
            string pref = block.Constraints.PlacementPreference;
            // A null or empty preference is neutral 0.5, as is any unrecognized string at the end.
            if (string.IsNullOrEmpty(pref)) return 0.5;

            if (pref == "centeredOnWall" && pose.WallIndex >= 0 && pose.WallIndex < roomFeatures.WallSegments.Count)
            {
                var wall = roomFeatures.WallSegments[pose.WallIndex];
                var wallMidpoint = (wall.Start + wall.End) * 0.5;
                double dist = pose.Position.DistanceTo(wallMidpoint);
                double halfLen = wall.Length * 0.5;
                // Scores 1.0 at the wall midpoint and falls linearly to 0 at half the wall length.
                // Very short walls score 1.0.
                return halfLen > 0.01 ? Math.Max(0, 1.0 - dist / halfLen) : 1.0;
            }
            else if (pref == "roomCenter")
            {
                double dist = pose.Position.DistanceTo(roomFeatures.Center);
                double maxDist = Math.Max(roomFeatures.Width, roomFeatures.Depth) * 0.5;
                // Uses the same normalization as ScoreCentering, but applies to any placement
                // type.
                return maxDist > 0.01 ? Math.Max(0, 1.0 - dist / maxDist) : 1.0;
            }
            else if (pref == "avoidCenterNearDoor")
            {
                double doorPenalty = 1.0;
                foreach (var door in roomFeatures.Doors)
                {
                    double dist = pose.Position.DistanceTo(door.Position);
                    // doorPenalty ends up as the nearest-door clearance (distance / 2, capped at
                    // 1); with no doors it stays 1.0.
                    doorPenalty = Math.Min(doorPenalty, Math.Min(1.0, dist / 2.0));
                }
                double centerPenalty = 0;
                if (pose.WallIndex >= 0 && pose.WallIndex < roomFeatures.WallSegments.Count)
                {
                    var wall = roomFeatures.WallSegments[pose.WallIndex];
                    var wallMidpoint = (wall.Start + wall.End) * 0.5;
                    double wallDist = pose.Position.DistanceTo(wallMidpoint);
                    double halfLen = wall.Length * 0.5;
                    // Up to 0.3 is taken off as the pose nears its wall's midpoint.
                    centerPenalty = halfLen > 0.01 ? Math.Max(0, (1.0 - wallDist / halfLen)) * 0.3 : 0;
                }
                // The result ranges from −0.3 to 1.0. For example, a pose 1 m from a door at the
                // exact midpoint of a wall gives 0.5 − 0.3 = 0.2.
                return doorPenalty - centerPenalty;
            }

            else if (pref == "flexibleAlongWall")
            {
                // This value is the same neutral 0.5 as the fallback below.
                return 0.5;
            }

            return 0.5;

        }

        /// <summary>
        /// 支配位置评分: 评估家具是否具有支配位置 (门视野、窗户距离)
        /// 
        /// 评分规则:
        /// - 床 (affordance "sleeping") / 靠墙座位 (affordance "seating"): 门墙与家具墙的关系 + 门视线遮挡
        /// - 中央家具: 靠近窗户
        /// - 卫浴/洗涤: 中性
        /// </summary>
        private double ScoreCommandingPosition(PlacementPose pose, FurnitureBlock block, RoomFeatureSet roomFeatures)
        {
            // Affordances are checked only by key presence. Seating counts as view-sensitive only
            // when the block is wall-type.
            bool hasSleeping = block.Affordances.ContainsKey("sleeping");
            bool hasSeating = block.Affordances.ContainsKey("seating") && block.PlacementType == EPlacementType.wall;
            bool hasSanitary = block.Affordances.ContainsKey("sanitary");
            bool hasWashing = block.Affordances.ContainsKey("washing");

            // 卫浴/洗涤台不参与视野评分
            if (hasSanitary || hasWashing) return 0.5;

            // 非视野敏感家具
            if (!hasSleeping && !hasSeating)
            {
                // 中央家具: 靠近窗户 (日光)
                if (block.PlacementType == EPlacementType.center && roomFeatures.Windows.Count > 0)
                {
                    // Uses the nearest window, by distance from the pose position.
                    double minWinDist = double.MaxValue;
                    foreach (var win in roomFeatures.Windows)
                    {
                        double dist = pose.Position.DistanceTo(win.Position);
                        minWinDist = Math.Min(minWinDist, dist);
                    }
                    // Distance bands: under 1 m gives 0.6, 1–3 m gives 1.0, and beyond 3 m the
                    // score drops by 1/3 per metre, with a floor of 0.3. So 4.5 m gives 0.5, and
                    // anything from 5.1 m on gives 0.3.
                    if (minWinDist < 1.0) return 0.6; // 太近窗户也不理想
                    if (minWinDist < 3.0) return 1.0; // 黄金距离: 1.0-3.0m
                    return Math.Max(0.3, 1.0 - (minWinDist - 3.0) / 3.0);
                }
                return 0.5; // 其他家具中性
            }

            // 无门或不靠墙: 视野评分不适用
            if (roomFeatures.Doors.Count == 0 || pose.WallIndex < 0) return 0.5;
            // A wall index past the segment list scores 0.3 rather than throwing.
            if (pose.WallIndex >= roomFeatures.WallSegments.Count) return 0.3;

            // --- 获取第一个门所在墙的索引 ---
            int nearestDoorWall = -1;
            // Only the first door is used: its WallIndex is taken, and the loop breaks
            // immediately.
            foreach (var d in roomFeatures.Doors) { nearestDoorWall = d.WallIndex; break; }
            if (nearestDoorWall < 0) return 0.5;

            // This indexes WallSegments directly with the door's WallIndex.
            WallFeature doorWall = roomFeatures.WallSegments[nearestDoorWall];
            WallFeature furnitureWall = roomFeatures.WallSegments[pose.WallIndex];

            // ---- Signal 1: 门墙与家具墙的方向关系 ----
            var doorDir = doorWall.End - doorWall.Start; doorDir.Unitize();
            var furnDir = furnitureWall.End - furnitureWall.Start; furnDir.Unitize();
            // The absolute dot product of the two wall directions tells parallel walls (near 1)
            // from perpendicular walls (near 0).
            double dot = Math.Abs(doorDir * furnDir);

            Point3d doorMid = (doorWall.Start + doorWall.End) * 0.5;
            Point3d furnMid = (furnitureWall.Start + furnitureWall.End) * 0.5;
            double spanDist = doorMid.DistanceTo(furnMid);
            // The room diagonal scales the distance thresholds, so the result does not depend on
            // room size.
            double roomDiag = Math.Sqrt(roomFeatures.Width * roomFeatures.Width + roomFeatures.Depth * roomFeatures.Depth);

            double wallScore = 0;
            // Parallel and far apart (more than 30% of the diagonal) means the opposite wall: 1.0.
            // Near-perpendicular means a side wall: 0.5. Anything else gives 0.1 if the midpoints
            // are within 0.20 × diagonal, otherwise 0.4.
            if (dot > 0.8 && spanDist > roomDiag * 0.3)      wallScore = 1.0;  // 对面墙, 开阔视野
            else if (dot < 0.3)                              wallScore = 0.5;   // 侧面墙 (可接受)
            else                                              wallScore = spanDist < roomDiag * W_Circulation ? 0.1 : 0.4;

            // ---- Signal 2: 门视线遮挡检测 ----
            var doorLos = roomFeatures.Doors[0].Position;
            // The sight line runs from the pose to the first door's position.
            var signalLine = new Line(pose.Position, doorLos);
            bool hasSignalContact = false;

            foreach (var w in roomFeatures.WallSegments)
            {
                // The door's wall and the furniture's wall are excluded, because the line touches
                // them by construction.
                if (w.Index == nearestDoorWall || w.Index == pose.WallIndex) continue;
                var wallLine = new Line(w.Start, w.End);
                double ta, tb;
                if (Intersection.LineLine(signalLine, wallLine, out ta, out tb, 0.01, true))
                {
                    // The 0.05–0.95 window ignores hits near either end of the sight line or the
                    // wall segment. The first interior hit ends the search.
                    if (ta > 0.05 && ta < 0.95 && tb > 0.05 && tb < 0.95)
                    {
                        hasSignalContact = true;
                        break;
                    }
                }
            }

            // A blocked sight line adds nothing, while a clear one adds 0.20.
            double signalPenalty = hasSignalContact ? 0 : W_Circulation;

            // ---- Signal 3: 床靠内墙或外墙 ----
            double sanitaryScore = 0;
            // This term is set only for sleeping blocks: +0.1 on a non-facade wall, −0.1 on a
            // facade wall.
            if (hasSleeping && !furnitureWall.IsFacade) sanitaryScore = 0.1;   // 内墙
            else if (hasSleeping && furnitureWall.IsFacade) sanitaryScore = -0.1; // 外墙

            // The sum is clamped to 0..1. For example, a bed on an opposite interior wall with a
            // clear line scores 1.0 + 0.2 + 0.1, which clamps to 1.0; on a side wall it scores 0.5
            // + 0.2 + 0.1 = 0.8.
            return Math.Max(0, Math.Min(1, wallScore + signalPenalty + sanitaryScore));
        }
    }
}
