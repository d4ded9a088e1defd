/*
 * Places furniture in one unit at a time. Rooms become feature sets, blocks from the catalogue are
 * posed in them, the poses are scored, and the chosen ones are kept. Pose generation and scoring
 * both take the unit's already placed poses, so a pose index only means something against the
 * placed set of that moment. ApplyFurniturePlacement therefore regenerates poses to resolve the
 * indices it receives. Committed items live in _placed and as footprint curves in the active
 * document; ClearFurniture removes both.
 */
using PelriLin.Tools.Building;
using PelriLin.Tools.Layout;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using TelmeLor.Architecture;
using TelmeLor.Architecture.Furniture;

namespace PelriLin.Host
{
    /// <summary>
    /// Furniture layout on the units of the buildings held by the building context: rooms come from the unit's
    /// layout (a unit not laid out yet is laid out by TelmeLor's layout solver), candidates from the furniture
    /// block catalogue shipped beside TelmeLor, poses and scores from its pose generator and placement scorer.
    /// Placed furniture is kept per unit (and drawn as footprints in the active document) until cleared.
    /// Unknown buildings, units and rooms give null or empty results, which the tools report.
    /// </summary>
    public class LayoutToolContext : ILayoutToolContext
    {
        /// <summary>
        /// Resolved in the folder of the assembly that defines FurnitureBlockCatalog.
        /// </summary>
        private const string CatalogFile = "FurnitureBlocks.json";

        private readonly IBuildingToolContext _buildings;
        private readonly FurnitureBlockCatalog _catalog = new();
        private readonly RoomFeatureExtractor _extractor = new();
        private readonly PoseGenerator _poseGenerator = new();
        private readonly PlacementScorer _scorer = new();
        /// <summary>
        /// Keyed by building id, level and unit id. Each entry keeps the document id of its
        /// footprint so ClearFurniture can delete it.
        /// </summary>
        private readonly Dictionary<(int, int, int), List<PlacedFurniture>> _placed = new();

        private class PlacedFurniture
        {
            public PlacementPose Pose;
            public string RoomType;
            public Guid DocumentId;
        }

        public LayoutToolContext(IBuildingToolContext buildings)
        {
            _buildings = buildings;
            // The catalogue is loaded once, when the context is built.
            _catalog.LoadFromJson(Path.Combine(Path.GetDirectoryName(typeof(FurnitureBlockCatalog).Assembly.Location), CatalogFile));
        }

        /// <summary>
        /// RoomIndex returns −1 for a null unit, so an unknown unit also yields null.
        /// </summary>
        public RoomFeatureData ExtractRoomFeatures(int buildingId, int level, int unitId, string? roomType = null, int? roomIndex = null)
        {
            var unit = LaidOutUnit(buildingId, level, unitId);
            var index = RoomIndex(unit, roomType, roomIndex);
            return index < 0 ? null : ToData(_extractor.Extract(unit, unit.rooms[index], index));
        }

        public List<RoomFeatureData> ExtractAllRoomFeatures(int buildingId, int level, int unitId)
        {
            var unit = LaidOutUnit(buildingId, level, unitId);
            return unit == null ? new List<RoomFeatureData>() : _extractor.ExtractAll(unit).Select(ToData).ToList();
        }

        /// <summary>
        /// Needs no unit; it maps catalogue fields one to one, with PlacementType given as its enum
        /// name.
        /// </summary>
        public List<FurnitureCandidateData> RetrieveFurnitureCandidates(string roomType, double roomArea) =>
            _catalog.GetCandidates(roomType, roomArea).Select(b => new FurnitureCandidateData
            {
                Id = b.Id,
                RoomType = b.RoomType,
                PlacementType = b.PlacementType.ToString(),
                SizeCategory = b.SizeCategory,
                BboxX = b.BboxX,
                BboxY = b.BboxY,
                BboxZ = b.BboxZ,
                ClearanceFront = b.ClearanceFront,
                ClearanceBack = b.ClearanceBack,
                ClearanceLeft = b.ClearanceLeft,
                ClearanceRight = b.ClearanceRight,
                Affordances = b.Affordances
            }).ToList();

        /// <summary>
        /// Candidate ids not in the catalogue are dropped. RoomIndex in the output comes from the
        /// features, not from the pose.
        /// </summary>
        public List<PlacementPoseData> GeneratePlacementPoses(int buildingId, int level, int unitId, string roomType, string[] candidateIds, int? roomIndex = null)
        {
            var unit = LaidOutUnit(buildingId, level, unitId);
            var features = Features(unit, roomType, roomIndex);
            if (features == null) return new List<PlacementPoseData>();
            return Blocks(candidateIds).SelectMany(b => Poses(unit, b, features)).Select(p => ToData(p, features.RoomIndex)).ToList();
        }

        /// <summary>
        /// The poses of all blocks are scored together, against the furniture already placed in the
        /// unit.
        /// </summary>
        public List<PlacementScoreData> ScorePlacements(int buildingId, int level, int unitId, string roomType, string[] candidateIds, int? roomIndex = null)
        {
            var unit = LaidOutUnit(buildingId, level, unitId);
            var features = Features(unit, roomType, roomIndex);
            if (features == null) return new List<PlacementScoreData>();
            var blocks = Blocks(candidateIds);
            var poses = blocks.SelectMany(b => Poses(unit, b, features)).ToList();
            return _scorer.ScorePoses(poses, blocks, features, PlacedPoses(unit)).Select(s => new PlacementScoreData
            {
                Pose = ToData(s.Pose, features.RoomIndex),
                TotalScore = s.TotalScore,
                IsValid = s.IsValid,
                ConstraintViolations = s.ConstraintViolations,
                ScoreBreakdown = new Dictionary<string, double>
                {
                    ["wall_alignment"] = s.WallAlignmentScore,
                    ["door_clearance"] = s.DoorClearanceScore,
                    ["circulation"] = s.CirculationScore,
                    ["centering"] = s.CenteringScore,
                    ["wall_fit"] = s.WallFitScore,
                    ["spacing"] = s.SpacingScore,
                    ["placement_preference"] = s.PlacementPrefScore,
                    ["commanding_position"] = s.CommandingPositionScore
                }
            }).ToList();
        }

        /// <summary>
        /// Each selection is checked on its own before anything is written, so one bad or colliding
        /// selection does not stop the rest.
        /// </summary>
        public FurniturePlacementResult ApplyFurniturePlacement(int buildingId, int level, int unitId, List<SelectedPlacement> placements)
        {
            var unit = LaidOutUnit(buildingId, level, unitId);
            if (unit == null) return new FurniturePlacementResult { Message = $"No unit {unitId} on level {level} of building {buildingId}." };

            // Poses are looked up against the furniture placed before this call, as generate/score saw them,
            // and each is checked against those chosen before it in this call.
            var chosen = new List<(PlacementPose Pose, string RoomType)>();
            var skipped = new List<string>();
            var colliding = new List<string>();
            foreach (var selection in placements)
            {
                var block = _catalog.GetById(selection.CandidateId);
                // An explicit room type wins. Without one, a RoomIndex of 0 or more picks that
                // room with no type check. Otherwise the block's own room type picks the first
                // room of that type; for example, a bedroom block with index −1 goes to the first
                // bedroom.
                var features = Features(unit, selection.RoomType ?? (selection.RoomIndex >= 0 ? null : block?.RoomType), selection.RoomIndex >= 0 ? selection.RoomIndex : null);
                var pose = features == null || block == null ? null
                    : Poses(unit, block, features).FirstOrDefault(p => p.PoseIndex == selection.PoseIndex);
                // The pose is pruned against the poses chosen earlier in this call; an empty
                // result means it collides.
                if (pose == null) skipped.Add($"{selection.CandidateId}#{selection.PoseIndex}");
                else if (_poseGenerator.PruneCollisions(new List<PlacementPose> { pose }, chosen.Select(c => c.Pose).ToList()).Count == 0) colliding.Add($"{selection.CandidateId}#{selection.PoseIndex}");
                else chosen.Add((pose, features.RoomType));
            }

            var result = new FurniturePlacementResult();
            // The document and _placed change only here, after every selection has been checked.
            foreach (var (pose, roomType) in chosen)
            {
                var attributes = new ObjectAttributes { Name = pose.CandidateId };
                attributes.SetUserString("RoomType", roomType);
                // The footprint is added as a curve named after the candidate id and tagged with a
                // RoomType user string.
                var documentId = RhinoDoc.ActiveDoc.Objects.AddCurve(pose.Footprint.ToPolylineCurve(), attributes);
                Placed(unit).Add(new PlacedFurniture { Pose = pose, RoomType = roomType, DocumentId = documentId });
                result.PlacedItems.Add(new PlacedFurnitureData
                {
                    FurnitureId = pose.CandidateId,
                    Position = ToArray(pose.Position),
                    Rotation = pose.RotationDegrees,
                    RoomType = roomType
                });
            }
            result.PlacedCount = result.PlacedItems.Count;
            // Success means at least one item was placed, not all of them.
            result.Success = result.PlacedCount > 0;
            // Example: "Placed 1 of 3 item(s); no such room, block or pose: a#2; colliding with an
            // item chosen before it: b#0."
            result.Message = $"Placed {result.PlacedCount} of {placements.Count} item(s)" +
                (skipped.Count > 0 ? $"; no such room, block or pose: {string.Join(", ", skipped)}" : "") +
                (colliding.Count > 0 ? $"; colliding with an item chosen before it: {string.Join(", ", colliding)}" : "") + ".";
            return result;
        }

        /// <summary>
        /// Uses FindUnit, so clearing never triggers a layout. Returns true whenever the unit
        /// exists, even if nothing matched. A null roomType clears everything placed in the unit.
        /// </summary>
        public bool ClearFurniture(int buildingId, int level, int unitId, string? roomType = null)
        {
            var unit = FindUnit(buildingId, level, unitId);
            if (unit == null) return false;
            // The matches are copied first so the list can be changed while looping.
            var cleared = Placed(unit).Where(p => roomType == null || string.Equals(p.RoomType, roomType, StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (var item in cleared)
            {
                RhinoDoc.ActiveDoc.Objects.Delete(item.DocumentId, true);
                Placed(unit).Remove(item);
            }
            return true;
        }

        private AUnit FindUnit(int buildingId, int level, int unitId)
        {
            var building = _buildings.GetCurrentBuilding(buildingId);
            // A level outside the building's unit lists gives null.
            if (building?.units == null || level < 0 || level >= building.units.Count) return null;
            return building.units[level].FirstOrDefault(u => u != null && u.id == unitId);
        }

        private AUnit LaidOutUnit(int buildingId, int level, int unitId) => LaidOutUnit(FindUnit(buildingId, level, unitId));

        /// <summary>The unit with its rooms; a unit never laid out gets the layout solver's best layout.</summary>
        internal static AUnit LaidOutUnit(AUnit unit)
        {
            // Only a unit whose rooms are null is solved. Applying the result to the unit means
            // later calls reuse the same rooms.
            if (unit != null && unit.rooms == null)
                unit.ApplyLayoutResult(new ALayoutSolver().Solve(unit, null, null));
            return unit;
        }

        /// <summary>Index of the room in the unit: the given index (of the given type, if one is named), else the first room of the type.</summary>
        private static int RoomIndex(AUnit unit, string? roomType, int? roomIndex)
        {
            // Example: rooms [living, bedroom, bedroom]. Type "bedroom" with no index gives 1;
            // index 2 with "bedroom" gives 2; index 0 with "bedroom" gives −1; no type and no
            // index gives −1.
            if (unit?.rooms == null) return -1;
            bool Matches(int i) => roomType == null || string.Equals(unit.rooms[i].type, roomType, StringComparison.OrdinalIgnoreCase);
            if (roomIndex.HasValue)
                return roomIndex.Value >= 0 && roomIndex.Value < unit.rooms.Count && Matches(roomIndex.Value) ? roomIndex.Value : -1;
            return roomType == null ? -1 : Enumerable.Range(0, unit.rooms.Count).FirstOrDefault(Matches, -1);
        }

        private RoomFeatureSet Features(AUnit unit, string? roomType, int? roomIndex)
        {
            var index = RoomIndex(unit, roomType, roomIndex);
            return index < 0 ? null : _extractor.Extract(unit, unit.rooms[index], index);
        }

        private List<FurnitureBlock> Blocks(string[] candidateIds) =>
            candidateIds.Select(_catalog.GetById).Where(b => b != null).ToList();

        /// <summary>
        /// The placed poses are passed so the generator works with the current occupancy.
        /// </summary>
        private List<PlacementPose> Poses(AUnit unit, FurnitureBlock block, RoomFeatureSet features) =>
            _poseGenerator.GeneratePoses(block, features, PlacedPoses(unit));

        /// <summary>The furniture placed in a unit, kept by building, level and unit id so that it outlives a retyped unit object.</summary>
        private List<PlacedFurniture> Placed(AUnit unit)
        {
            // Even a read creates and stores an empty list for a unit seen for the first time.
            var key = (unit.buildingId, unit.level, unit.id);
            return _placed.TryGetValue(key, out var placed) ? placed : _placed[key] = new List<PlacedFurniture>();
        }

        private List<PlacementPose> PlacedPoses(AUnit unit) => Placed(unit).Select(p => p.Pose).ToList();

        private static PlacementPoseData ToData(PlacementPose pose, int roomIndex) => new()
        {
            CandidateId = pose.CandidateId,
            PoseIndex = pose.PoseIndex,
            Position = ToArray(pose.Position),
            RotationDegrees = pose.RotationDegrees,
            RoomIndex = roomIndex,
            WallIndex = pose.WallIndex
        };

        private static RoomFeatureData ToData(RoomFeatureSet features) => features == null ? null : new RoomFeatureData
        {
            RoomIndex = features.RoomIndex,
            RoomType = features.RoomType,
            Area = features.Area,
            Width = features.Width,
            Depth = features.Depth,
            AspectRatio = features.AspectRatio,
            Center = ToArray(features.Center),
            Elevation = features.Elevation,
            Walls = features.WallSegments.Select(w => new WallFeatureData
            {
                Index = w.Index,
                Start = ToArray(w.Start),
                End = ToArray(w.End),
                Length = w.Length,
                IsFacade = w.IsFacade,
                HasDoor = w.HasDoor,
                HasWindow = w.HasWindow,
                Orientation = w.Orientation
            }).ToList(),
            Doors = features.Doors.Select(ToData).ToList(),
            Windows = features.Windows.Select(ToData).ToList(),
            AdjacentRoomTypes = features.AdjacentRoomTypes
        };

        private static OpeningFeatureData ToData(OpeningFeature opening) => new()
        {
            Position = ToArray(opening.Position),
            Width = opening.Width,
            WallIndex = opening.WallIndex,
            Type = opening.Type
        };

        /// <summary>
        /// Rounds to three decimals for output only; the stored poses keep full precision.
        /// </summary>
        private static double[] ToArray(Point3d p) => new[] { Math.Round(p.X, 3), Math.Round(p.Y, 3), Math.Round(p.Z, 3) };
    }
}
