/*
 * Keeps furniture block definitions keyed by id, loads them from a JSON file and answers selection
 * queries over them. LoadFromJson reads the "furnitureBlocks" array, turns each entry into a
 * FurnitureBlock through ParseBlock and stores it, so it must run before any query can return
 * results. The query methods filter the stored blocks by room type and by effective area
 * (footprint plus clearances) against a room area, and some also check wall length. They then
 * order the survivors by size and pick from the ordered list. All queries read the shared
 * dictionary and none of them change it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TelmeLor.Architecture.Furniture
{
    public class FurnitureBlockCatalog
    {
        /// <summary>
        /// A later entry with an existing id replaces the earlier one; ids are matched
        /// case-sensitively here, unlike the room type filters below.
        /// </summary>
        private readonly Dictionary<string, FurnitureBlock> _blocks = new Dictionary<string, FurnitureBlock>();

        /// <summary>
        /// Throws when the file is missing and lets JObject.Parse throw on malformed JSON. Blocks
        /// are added to what is already loaded, not swapped in, so calling it twice merges both
        /// files.
        /// </summary>
        public void LoadFromJson(string jsonPath)
        {
            if (!System.IO.File.Exists(jsonPath))
                throw new System.IO.FileNotFoundException($"Furniture catalog not found: {jsonPath}");

            string json = System.IO.File.ReadAllText(jsonPath);
            JObject root = JObject.Parse(json);
            var blocksArray = root["furnitureBlocks"] as JArray;
            // A root without a "furnitureBlocks" array loads nothing and raises no error.
            if (blocksArray == null)
                return;

            foreach (var item in blocksArray)
            {
                // Entries that are not objects or fail to parse come back null and are skipped
                // without notice.
                var block = ParseBlock(item as JObject);
                if (block != null)
                    _blocks[block.Id] = block;
            }
        }

        /// <summary>
        /// Returns every block of the room type (case-insensitive) whose effective area fits the
        /// room area, with the highest size rank first.
        /// </summary>
        public List<FurnitureBlock> GetCandidates(string roomType, double roomArea)
        {
            // Rank: "large" and "full" give 3, "medium" and "standard" give 2, and anything else,
            // null included, gives 1; blocks with equal rank keep their enumeration order.
            return _blocks.Values
                .Where(b => string.Equals(b.RoomType, roomType, StringComparison.OrdinalIgnoreCase))
                .Where(b => b.GetEffectiveArea() <= roomArea)
                .OrderByDescending(b => b.SizeCategory == "large" ? 3 : b.SizeCategory == "medium" ? 2 : b.SizeCategory == "full" ? 3 : b.SizeCategory == "standard" ? 2 : 1)
                .ToList();
        }

        /// <summary>
        /// Returns null for an unknown id; a null id throws from the dictionary lookup.
        /// </summary>
        public FurnitureBlock GetById(string id)
        {
            return _blocks.TryGetValue(id, out var block) ? block : null;
        }

        /// <summary>
        /// Returns the dictionary's live value collection, so it reflects later loads.
        /// </summary>
        public IEnumerable<FurnitureBlock> GetAll()
        {
            return _blocks.Values;
        }

        /// <summary>
        /// Tries three tiers in order and returns the first block found, or null when the room type
        /// has no blocks at all or none of them fit.
        /// </summary>
        public FurnitureBlock GetBestCandidate(string roomType, double roomArea, double longestWallLength)
        {
            var candidates = _blocks.Values
                .Where(b => string.Equals(b.RoomType, roomType, StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (candidates.Count == 0)
                return null;

            // Wall tier: wall-placed or wall-requiring blocks whose BboxY and minimum wall length
            // fit the longest wall within 0.01, largest bounding box first. With a 3.0 wall, a
            // BboxY of up to 3.01 passes.
            var wallCandidates = candidates
                .Where(b => b.PlacementType == EPlacementType.wall || b.Constraints.RequiresWall)
                .Where(b => b.BboxY <= longestWallLength + 0.01 && b.Constraints.MinWallLength <= longestWallLength + 0.01)
                .Where(b => b.GetEffectiveArea() <= roomArea)
                .OrderByDescending(b => b.BboxX * b.BboxY)
                .ToList();

            if (wallCandidates.Count > 0)
                return wallCandidates.First();

            // Center tier, reached only when no wall block fits: center or any placement, capped
            // at 60% of the room area, so a room area of 20 allows an effective area of at most
            // 12.
            var centerCandidates = candidates
                .Where(b => b.PlacementType == EPlacementType.center || b.PlacementType == EPlacementType.any)
                .Where(b => b.GetEffectiveArea() <= roomArea * 0.6)
                .OrderByDescending(b => b.BboxX * b.BboxY)
                .ToList();

            if (centerCandidates.Count > 0)
                return centerCandidates.First();

            // Last resort takes the smallest bounding box that fits the full room area, whatever
            // its placement type; corner blocks reach only this tier unless they require a wall.
            return candidates
                .Where(b => b.GetEffectiveArea() <= roomArea)
                .OrderBy(b => b.BboxX * b.BboxY)
                .FirstOrDefault();
        }

        /// <summary>
        /// Returns up to two blocks: one bathroom block with a "washing" affordance, then the block
        /// whose id matches a fixed WC id.
        /// </summary>
        public List<FurnitureBlock> GetBathroomEssentials(double roomArea, double longestWallLength)
        {
            var result = new List<FurnitureBlock>();

            var shower = _blocks.Values
                .Where(b => string.Equals(b.RoomType, "bathroom", StringComparison.OrdinalIgnoreCase))
                .Where(b => b.Affordances.ContainsKey("washing"))
                .Where(b => b.GetEffectiveArea() <= roomArea)
                .OrderByDescending(b => b.BboxX * b.BboxY)
                .ToList();

            // Takes the largest washing block whose minimum wall length fits; if none fits, it
            // falls back to the smallest one that still fits the area.
            var bestShower = shower.FirstOrDefault(s => s.Constraints.MinWallLength <= longestWallLength);
            if (bestShower == null && shower.Count > 0)
                bestShower = shower.Last();
            if (bestShower != null)
                result.Add(bestShower);

            // The WC is looked up by id alone, without area or wall checks, and is added even when
            // no washing block was found.
            var wc = _blocks.Values
                .FirstOrDefault(b => string.Equals(b.Id, "Dorsaro_Wall_WC", StringComparison.OrdinalIgnoreCase));
            if (wc != null)
                result.Add(wc);

            return result;
        }

        /// <summary>
        /// All candidates must fit in 60% of the room area. The room area then picks a preferred
        /// size class; when that class is missing, the choice falls back to the largest candidate,
        /// or to the smallest for small rooms.
        /// </summary>
        public FurnitureBlock GetBestDiningCandidate(double roomArea)
        {
            var candidates = _blocks.Values
                .Where(b => string.Equals(b.RoomType, "diningRoom", StringComparison.OrdinalIgnoreCase))
                .Where(b => b.GetEffectiveArea() <= roomArea * 0.6)
                .OrderByDescending(b => b.BboxX * b.BboxY)
                .ToList();

            if (candidates.Count == 0)
                return null;

            // Example: area 12 caps the effective area at 7.2 and falls in the middle band, so the
            // largest "medium" block is chosen.
            if (roomArea > 15.0)
            {
                var large = candidates.FirstOrDefault(d => d.SizeCategory == "large");
                return large ?? candidates.First();
            }
            else if (roomArea > 10.0)
            {
                var medium = candidates.FirstOrDefault(d => d.SizeCategory == "medium");
                return medium ?? candidates.First();
            }
            else
            {
                var small = candidates.FirstOrDefault(d => d.SizeCategory == "small");
                return small ?? candidates.Last();
            }
        }

        /// <summary>
        /// Missing fields leave defaults. No placementType gives any, no boundingBox or clearance
        /// gives zeros, and no placementConstraints keeps the default constraints with the four
        /// default rotations. A value that cannot be cast throws, and the catch turns that into
        /// null.
        /// </summary>
        private FurnitureBlock ParseBlock(JObject item)
        {
            if (item == null) return null;
            try
            {
                var block = new FurnitureBlock
                {
                    Id = (string)item["id"],
                    RoomType = (string)item["roomType"],
                    SizeCategory = (string)item["sizeCategory"],
                };

                string placement = (string)item["placementType"];
                switch (placement)
                {
                    case "wall": block.PlacementType = EPlacementType.wall; break;
                    case "center": block.PlacementType = EPlacementType.center; break;
                    case "corner": block.PlacementType = EPlacementType.corner; break;
                    default: block.PlacementType = EPlacementType.any; break;
                }

                var bbox = item["boundingBox"] as JObject;
                if (bbox != null)
                {
                    // The ?? 0 fallback covers only absent keys; a key holding something that
                    // cannot be read as a number still throws.
                    block.BboxX = (double)(bbox["x"] ?? 0);
                    block.BboxY = (double)(bbox["y"] ?? 0);
                    block.BboxZ = (double)(bbox["z"] ?? 0);
                }

                var clearance = item["clearance"] as JObject;
                if (clearance != null)
                {
                    block.ClearanceFront = (double)(clearance["front"] ?? 0);
                    block.ClearanceBack = (double)(clearance["back"] ?? 0);
                    block.ClearanceLeft = (double)(clearance["left"] ?? 0);
                    block.ClearanceRight = (double)(clearance["right"] ?? 0);
                }

                var constraints = item["placementConstraints"] as JObject;
                if (constraints != null)
                {
                    block.Constraints = new PlacementConstraints
                    {
                        RequiresWall = (bool)(constraints["requiresWall"] ?? false),
                        MinWallLength = (double)(constraints["minWallLength"] ?? 0),
                        AvoidDoorProximity = (bool)(constraints["avoidDoorProximity"] ?? false),
                        AvoidWindowProximity = (bool)(constraints["avoidWindowProximity"] ?? false),
                        MinDoorDistance = (double)(constraints["minDoorDistance"] ?? 0),
                        PreferredOrientation = (string)constraints["preferredOrientation"],
                        PlacementPreference = (string)constraints["placementPreference"],
                    };

                    // When present, the listed rotations replace the default four, even if the
                    // list is empty.
                    var rotations = constraints["allowedRotationsDeg"] as JArray;
                    if (rotations != null)
                    {
                        var list = new List<double>();
                        foreach (var r in rotations)
                            list.Add((double)r);
                        block.Constraints.AllowedRotationsDeg = list.ToArray();
                    }
                }

                var affordances = item["affordances"] as JObject;
                if (affordances != null)
                {
                    foreach (var prop in affordances.Properties())
                    {
                        object val;
                        // Affordance values are stored as bool, double (integers included) or
                        // string, or as the token's JSON text for anything else, such as arrays or
                        // nested objects.
                        if (prop.Value.Type == JTokenType.Boolean)
                            val = (bool)prop.Value;
                        else if (prop.Value.Type == JTokenType.Integer || prop.Value.Type == JTokenType.Float)
                            val = (double)prop.Value;
                        else if (prop.Value.Type == JTokenType.String)
                            val = (string)prop.Value;
                        else
                            val = prop.Value.ToString();

                        block.Affordances[prop.Name] = val;
                    }
                }

                return block;
            }
            catch
            {
                // Any exception drops just this entry, and loading continues with the next one.
                return null;
            }
        }
    }
}
