/*
 * Turns the units of one building, or of all buildings, into flat UnitLayoutData records, then
 * filters or aggregates those records for each query. Layouts is the one source for all three
 * queries. It passes units through LayoutToolContext.LaidOutUnit, so a query lays out any unit
 * that has no rooms yet, in the same way the furniture tools do.
 */
using PelriLin.Tools.Building;
using PelriLin.Tools.Layout;
using TelmeLor;
using TelmeLor.Architecture;

namespace PelriLin.Host
{
    /// <summary>
    /// Layout queries on the buildings held by the building context: every unit that takes a layout (all but
    /// circulation), laid out as the layout tools do, is described by its type, area and rooms; bedrooms are its rooms of type "bedroom".
    /// A building id of null means every building.
    /// </summary>
    public class LayoutQueryToolContext : ILayoutQueryToolContext
    {
        private readonly IBuildingToolContext _buildings;

        public LayoutQueryToolContext(IBuildingToolContext buildings) => _buildings = buildings;

        /// <summary>
        /// All filters are optional and must all hold. Unit type is compared without regard to
        /// case, and both bedroom bounds are inclusive.
        /// </summary>
        public List<UnitLayoutData> ScanUnitLayouts(int? buildingId = null, int? level = null, string? unitType = null, int? minBedrooms = null, int? maxBedrooms = null) =>
            Layouts(buildingId).Where(u =>
                (level == null || u.Level == level) &&
                (unitType == null || string.Equals(u.UnitType, unitType, StringComparison.OrdinalIgnoreCase)) &&
                (minBedrooms == null || u.BedroomCount >= minBedrooms) &&
                (maxBedrooms == null || u.BedroomCount <= maxBedrooms)).ToList();

        /// <summary>
        /// The type lists keep the first-seen order. Distribution keys read like "2_bed" and are
        /// ordered by bedroom count.
        /// </summary>
        public LayoutSchemaData GetLayoutSchema(int? buildingId = null)
        {
            var units = Layouts(buildingId);
            return new LayoutSchemaData
            {
                UnitTypes = units.Select(u => u.UnitType).Distinct().ToList(),
                RoomTypes = units.SelectMany(u => u.Rooms).Select(r => r.RoomType).Distinct().ToList(),
                BedroomCountDistribution = units.GroupBy(u => u.BedroomCount).OrderBy(g => g.Key).ToDictionary(g => $"{g.Key}_bed", g => g.Count()),
                TotalUnits = units.Count,
                TotalRooms = units.Sum(u => u.RoomCount)
            };
        }

        /// <summary>
        /// An unknown groupByKey falls back to room type. Example: a unit with bedrooms of 12 and
        /// 10 gives "bedroom": 22. The filters ignore case, but the grouping keys are compared
        /// exactly.
        /// </summary>
        public Dictionary<string, double> ComputeRoomAreasByGroup(int? buildingId = null, string groupByKey = "room_type", string? filterRoomType = null, string? filterUnitType = null)
        {
            var rooms = Layouts(buildingId)
                .Where(u => filterUnitType == null || string.Equals(u.UnitType, filterUnitType, StringComparison.OrdinalIgnoreCase))
                .SelectMany(u => u.Rooms.Select(r => (Unit: u, Room: r)))
                .Where(x => filterRoomType == null || string.Equals(x.Room.RoomType, filterRoomType, StringComparison.OrdinalIgnoreCase));
            return rooms.GroupBy(x => groupByKey switch
            {
                "level" => x.Unit.Level.ToString(),
                "unit_type" => x.Unit.UnitType,
                "bedroom_count" => $"{x.Unit.BedroomCount}_bed",
                _ => x.Room.RoomType
            }).ToDictionary(g => g.Key, g => g.Sum(x => x.Room.Area));
        }

        private List<UnitLayoutData> Layouts(int? buildingId)
        {
            // A single id can resolve to null; the Where below drops it.
            var buildings = buildingId == null ? _buildings.GetAllBuildings() : new[] { _buildings.GetCurrentBuilding(buildingId.Value) };
            var layouts = new List<UnitLayoutData>();
            // Level is the index into building.units.
            foreach (var building in buildings.Where(b => b?.units != null))
                for (int level = 0; level < building.units.Count; level++)
                    foreach (var unit in building.units[level].Where(u => u != null && u.type != EUnitType.circulation).Select(LayoutToolContext.LaidOutUnit).Where(u => u.rooms != null && u.rooms.Count > 0))
                    {
                        // RoomIndex is the position in unit.rooms, the same index the layout tools
                        // accept. A stored area is used when it is positive; otherwise the area is
                        // computed from the room.
                        var rooms = unit.rooms.Select((room, i) => new RoomData
                        {
                            RoomIndex = i,
                            RoomType = room.type,
                            Area = room.area > 0 ? room.area : room.GetArea()
                        }).ToList();
                        layouts.Add(new UnitLayoutData
                        {
                            BuildingId = building.buildingId,
                            Level = level,
                            UnitId = unit.id,
                            UnitType = unit.type.ToString(),
                            UnitArea = unit.GetArea(),
                            RoomCount = rooms.Count,
                            BedroomCount = rooms.Count(r => string.Equals(r.RoomType, "bedroom", StringComparison.OrdinalIgnoreCase)),
                            Rooms = rooms
                        });
                    }
            return layouts;
        }
    }
}
