/*
 * Holds the buildings the host hands over, one per buildingId, and answers queries about them as
 * the plain result types declared above, which flatten points to x, y, z arrays. It also changes
 * those buildings in place on the stored engine objects, and reads parcels, streets and gardens
 * from the optional urbanism context's masterplan. Modifiers all go through Modify, which measures
 * GFA before and after a change and turns argument or state exceptions into failed results.
 * Outline changes pass through ReshapeOutlines, which decides which level outlines a storey may
 * alter, and height changes pass through SetElevations, which restacks elevations cumulatively
 * from the base. Unit mix methods retype units or re-divide outline buildings, then measure the
 * resulting distribution.
 */
using System.Text;
using PelriLin.Host;
using PelriLin.Schema;
using Rhino;
using Rhino.Geometry;
using TelmeLor;
using TelmeLor.Architecture;
using Point3d = Rhino.Geometry.Point3d;
using SchemaPoint = PelriLin.Schema.Point3d;

namespace PelriLin.Tools.Building
{
    #region Result Models

    /// <summary>
    /// Result of a geometry modification operation (boundaries or levels).
    /// </summary>
    public class GeometryModificationResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// Count the change reports: the chosen storeys for outline reshapes, the distinct storeys
        /// given for heights, and the requested count for adding or removing levels.
        /// </summary>
        public int AffectedLevels { get; set; }
        public int NewLevelCount { get; set; }
        public double NewTotalGFA { get; set; }
        public double NewTotalNSA { get; set; }
        public double NewFootprintArea { get; set; }
        /// <summary>
        /// GFA after the change minus GFA before it, so a shrinking change gives a negative value.
        /// </summary>
        public double DeltaGFA { get; set; }
        /// <summary>
        /// Copy of the building's elevations after the change; it has one more entry than there are
        /// storeys, because the roof elevation closes the last storey.
        /// </summary>
        public List<double>? LevelElevations { get; set; }
        public string? ErrorDetails { get; set; }
    }

    /// <summary>
    /// One set of levels and the floor-to-floor height they should all share.
    /// </summary>
    public class LevelHeightSpec
    {
        /// <summary>0-based level indices (0 = ground level)</summary>
        public int[] Levels { get; set; } = Array.Empty<int>();
        /// <summary>Floor-to-floor height in meters</summary>
        public double Height { get; set; }
    }

    /// <summary>
    /// Unit metrics data for LLM consumption.
    /// </summary>
    public class UnitQueryData
    {
        public int BuildingId { get; set; }
        public int Level { get; set; }
        public int UnitId { get; set; }
        public string Type { get; set; } = string.Empty;
        public double Area { get; set; }
        /// <summary>
        /// True when two facade segments longer than the tolerance differ in direction by more than
        /// about 45.6 degrees, since the absolute cosine of their angle is below 0.7.
        /// </summary>
        public bool IsCorner { get; set; }
        /// <summary>
        /// Compass side faced by the unit's longest facade segment; empty when the unit has no
        /// facade segments.
        /// </summary>
        public string FacadeOrientation { get; set; } = string.Empty;
        public double FacadeLength { get; set; }
        /// <summary>
        /// The unit centre as x, y, z.
        /// </summary>
        public double[] BoundaryCenter { get; set; } = new double[3];
    }

    /// <summary>
    /// Wall data for LLM consumption.
    /// </summary>
    public class WallQueryData
    {
        public int BuildingId { get; set; }
        public int Level { get; set; }
        public double[] Start { get; set; } = new double[3];
        public double[] End { get; set; } = new double[3];
        /// <summary>
        /// Floor-to-floor height of the wall's storey, taken from the two elevations bounding it.
        /// </summary>
        public double Height { get; set; }
        public double Width { get; set; }
        /// <summary>
        /// "exterior" when both wall ends lie within the tolerance of one facade segment, otherwise
        /// "interior".
        /// </summary>
        public string WallType { get; set; } = "interior";
    }

    /// <summary>
    /// Door data for LLM consumption.
    /// </summary>
    public class DoorQueryData
    {
        public int BuildingId { get; set; }
        public int Level { get; set; }
        public int UnitId { get; set; }
        public double[] Position { get; set; } = new double[3];
        public double Width { get; set; }
        public double Height { get; set; }
        /// <summary>
        /// "flipped" when the door transform is flipped or reversed.
        /// </summary>
        public string DoorType { get; set; } = "standard";
    }

    /// <summary>
    /// Level outline data for LLM consumption.
    /// </summary>
    public class LevelCurveData
    {
        public int BuildingId { get; set; }
        public int Level { get; set; }
        public double Elevation { get; set; }
        public double Area { get; set; }
        /// <summary>
        /// One point list per outline curve of the level; curves that give no polyline are left
        /// out.
        /// </summary>
        public List<double[][]> OutlinePolylines { get; set; } = new();
    }

    /// <summary>
    /// Facade curve data for LLM consumption.
    /// </summary>
    public class FacadeCurveData
    {
        public int BuildingId { get; set; }
        public int Level { get; set; }
        public string Orientation { get; set; } = string.Empty;
        public double Length { get; set; }
        public double Height { get; set; }
        public double[][] Points { get; set; } = Array.Empty<double[]>();
    }

    /// <summary>
    /// Development metrics for the entire site.
    /// </summary>
    public class DevelopmentMetricsData
    {
        public double TotalGFA { get; set; }
        public double TotalNSA { get; set; }
        /// <summary>
        /// NSA divided by GFA, and 0 when GFA is 0.
        /// </summary>
        public double Efficiency { get; set; }
        public double FAR { get; set; }
        public double LotCoverage { get; set; }
        public int TotalUnits { get; set; }
        public int TotalBuildings { get; set; }
        /// <summary>
        /// Keyed by unit type name and summing unit areas, circulation included; the unit count by
        /// type below leaves circulation out.
        /// </summary>
        public Dictionary<string, double> AreaByUseType { get; set; } = new();
        public Dictionary<string, int> UnitCountByType { get; set; } = new();
        public List<BuildingMetricsData> BuildingMetrics { get; set; } = new();
    }

    /// <summary>
    /// Development metrics for a single building.
    /// </summary>
    public class BuildingMetricsData
    {
        public int BuildingId { get; set; }
        public double GFA { get; set; }
        public double NSA { get; set; }
        public double Efficiency { get; set; }
        public int LevelCount { get; set; }
        public int UnitCount { get; set; }
        /// <summary>
        /// The roof area doubles as the built footprint when masterplan coverage is computed.
        /// </summary>
        public double RoofArea { get; set; }
    }

    /// <summary>
    /// Parcel information for LLM consumption.
    /// </summary>
    public class ParcelQueryData
    {
        /// <summary>
        /// Position of the parcel in the masterplan's parcel list.
        /// </summary>
        public int ParcelId { get; set; }
        public int MasterplanId { get; set; }
        public double Area { get; set; }
        public double MaxHeight { get; set; }
        public double MinHeight { get; set; }
        public double MaxBuildingLength { get; set; }
        public double MinBuildingLength { get; set; }
        public double UnitDepth { get; set; }
        public double Setback { get; set; }
        public double TargetBuildingWidth { get; set; }
        public double TargetBuildingDepth { get; set; }
        /// <summary>
        /// Boundary segment indices that face a street; GetUrbanismElements offsets only these
        /// segments by half the street width.
        /// </summary>
        public List<int> StreetEdgeIndices { get; set; } = new();
        public double[][] BoundaryPoints { get; set; } = Array.Empty<double[]>();
        /// <summary>Development pattern mode.</summary>
        public string Typology { get; set; } = string.Empty;
        /// <summary>Building ID generated for this parcel, if any.</summary>
        public int? GeneratedBuildingId { get; set; }
    }

    /// <summary>
    /// Development targets for comparison against actual metrics.
    /// </summary>
    public class DevelopmentTargetData
    {
        public double? TargetGFA { get; set; }
        public double? TargetNSA { get; set; }
        public double? TargetFAR { get; set; }
        public double? TargetCoverage { get; set; }
        public int? TargetUnits { get; set; }
        /// <summary>
        /// Percent by which an actual figure may differ from its target and still count as on
        /// target.
        /// </summary>
        public double TolerancePct { get; set; } = 5.0;
    }

    /// <summary>
    /// Constraints on what modifications can be made to a building.
    /// </summary>
    public class BuildingConstraintsData
    {
        public int BuildingId { get; set; }
        public int CurrentLevelCount { get; set; }
        /// <summary>
        /// Stays at int.MaxValue unless GetBuildingConstraints fills in its storey bound.
        /// </summary>
        public int MaxLevelCount { get; set; } = int.MaxValue;
        public int AvailableLevelsToAdd { get; set; }
        public double CurrentFootprintArea { get; set; }
        public double MaxOutwardOffsetM { get; set; }
        public double MaxInwardOffsetM { get; set; } = 50.0; // general safety bound
        public double SiteArea { get; set; }
        public double CurrentGFA { get; set; }
        public double CurrentFAR { get; set; }
        public double CurrentCoverage { get; set; }
        public double AverageLevelHeight { get; set; }
        public double TypicalFloorGFA { get; set; }
        public bool CanAddLevels { get; set; }
        public bool CanRemoveLevels { get; set; }
        public bool CanOffsetOutward { get; set; }
        public bool CanOffsetInward { get; set; }
        public int? AssociatedParcelId { get; set; }
        public int? AssociatedMasterplanId { get; set; }
        /// <summary>
        /// Holds the not-found message when GetBuildingConstraints is asked about a building it
        /// does not hold.
        /// </summary>
        public string ConstraintSource { get; set; } = "unconstrained";
    }

    /// <summary>
    /// Result of a parcel constraint modification operation.
    /// </summary>
    public class ModifyParcelConstraintResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public double NewGFA { get; set; }
        public double NewFAR { get; set; }
        public double NewCoverage { get; set; }
        public string? ErrorDetails { get; set; }
    }

    /// <summary>
    /// Development metrics for a masterplan (all buildings aggregated against site area).
    /// </summary>
    public class MasterplanMetricsData
    {
        public int MasterplanId { get; set; }
        public double SiteArea { get; set; }
        public double TotalGFA { get; set; }
        public double TotalNSA { get; set; }
        public double FAR { get; set; }
        /// <summary>
        /// A percentage from 0 to 100: roof area over site area, times 100.
        /// </summary>
        public double BuildingCoverage { get; set; }
        public int TotalBuildings { get; set; }
        public int TotalUnits { get; set; }
        public List<BuildingMetricsData> BuildingBreakdown { get; set; } = new();
    }

    /// <summary>
    /// Urbanism element (parcel, street, wall, lot) for LLM consumption.
    /// </summary>
    public class UrbanismElementData
    {
        public int ElementId { get; set; }
        public string ElementType { get; set; } = string.Empty;
        public double Area { get; set; }
        /// <summary>
        /// -1 until an element is tied to a masterplan; GetUrbanismElements sets 0.
        /// </summary>
        public int ParentMasterplanId { get; set; } = -1;
        public List<double[][]> Boundaries { get; set; } = new();
        /// <summary>
        /// GetUrbanismElements puts a single key here: street_width for the road network and
        /// parcel_id for a garden.
        /// </summary>
        public Dictionary<string, string> Properties { get; set; } = new();
    }

    #endregion

    /// <summary>
    /// Building tools on the buildings the host hands over with <see cref="SetCurrentBuilding"/>:
    /// queries read TelmeLor's buildings (units, walls, doors, outlines, metrics) and modifiers change
    /// them through the engine's own methods, reporting the figures before and after.
    /// Parcels, urbanism elements and masterplan metrics are read from the urbanism context's current masterplan.
    /// </summary>
    public class BuildingToolContext : IBuildingToolContext
    {
        /// <summary>
        /// Holds at most one building per buildingId, because SetCurrentBuilding drops any earlier
        /// building with the same id before adding.
        /// </summary>
        private readonly List<ABuildingBase> _buildings = new();
        /// <summary>
        /// Once set, these targets take precedence over those stored in the urbanism context.
        /// </summary>
        private DevelopmentTargetData? _targets;
        /// <summary>
        /// Without an urbanism context, parcel and urbanism element queries return empty lists and
        /// masterplan metrics fall back to the held buildings.
        /// </summary>
        private readonly UrbanismToolContext? _urbanism;

        public BuildingToolContext(UrbanismToolContext? urbanism = null) => _urbanism = urbanism;

        /// <summary>
        /// When true, the context summary ends with a masterplan line.
        /// </summary>
        public bool IsUrbanMode { get; set; }

        /// <summary>
        /// The active document's absolute tolerance, or 0.001 with no document open; it serves
        /// facade matching, length thresholds, area change checks and curve to polyline
        /// approximation.
        /// </summary>
        private static double Tolerance => RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;

        public ABuildingBase? GetCurrentBuilding(int buildingId) =>
            _buildings.FirstOrDefault(b => b.buildingId == buildingId);

        public void SetCurrentBuilding(ABuildingBase building)
        {
            // Replacing rather than adding keeps ids unique, and moves the replaced building to
            // the end of the list, which changes the order used by queries and unit slot ties.
            _buildings.RemoveAll(b => b.buildingId == building.buildingId);
            _buildings.Add(building);
        }

        public IEnumerable<ABuildingBase> GetAllBuildings() => _buildings;

        public SimplePolyline? CurveToPolyline(object curve)
        {
            // Objects that are not curves give null; curves that are not polylines are
            // approximated by ToPolyline.
            var polyline = curve is Curve c ? ToPolyline(c) : null;
            return polyline == null ? null : new SimplePolyline(polyline.Select(p => new SchemaPoint(p.X, p.Y, p.Z)));
        }

        /// <summary>
        /// Fewer than two points give null, since a polyline curve needs at least one segment.
        /// </summary>
        public object? PolylineToCurve(SimplePolyline polyline) =>
            polyline.Points.Count < 2 ? null : new PolylineCurve(polyline.Points.Select(p => new Point3d(p.X, p.Y, p.Z)));

        /// <summary>
        /// Selected objects whose geometry is not a curve drop out, and with no active document the
        /// result is empty.
        /// </summary>
        public IEnumerable<SimplePolyline> GetSelectedPolylines() =>
            RhinoDoc.ActiveDoc == null ? new List<SimplePolyline>() :
            RhinoDoc.ActiveDoc.Objects.Where(o => o.IsSelected(false) > 0)
                .Select(o => CurveToPolyline(o.Geometry)).Where(p => p != null).Select(p => p!).ToList();

        /// <summary>No user is there to pick: the polylines already selected in the document are the answer.</summary>
        public Task<IEnumerable<SimplePolyline>> PromptSelectPolylinesAsync(string prompt) =>
            Task.FromResult(GetSelectedPolylines());

        #region unit mix

        /// <summary>
        /// Checks the unit type names, collects every assignable unit of the target buildings,
        /// splits their count by the ratios, then hands out consecutive runs of units to each type.
        /// </summary>
        public Task<UnitMixResult> ComputeUnitMixAsync(string[] unitTypes, double[] ratios, int[]? buildingIds = null, string? placementRules = null)
        {
            var types = new List<EUnitType>();
            foreach (var name in unitTypes)
            {
                // Enum.TryParse ignores case and also accepts numeric strings; a name that fails,
                // or parses to none, returns an error before any unit is retyped.
                if (!Enum.TryParse(name, true, out EUnitType type) || type == EUnitType.none)
                    return Task.FromResult(new UnitMixResult { ErrorMessage = $"Unknown unit type '{name}'. Known types: {string.Join(", ", Enum.GetNames<EUnitType>().Skip(1))}" });
                types.Add(type);
            }
            if (!TryGetTargets(buildingIds, out var targets, out var error))
                return Task.FromResult(new UnitMixResult { ErrorMessage = error });

            // Sorting by level, then by unit id, puts the lowest levels first across all target
            // buildings; OrderBy is stable, so equal keys keep building order.
            var slots = UnitSlots(targets).OrderBy(s => s.Unit.level).ThenBy(s => s.Unit.id).ToList();
            if (slots.Count == 0)
                return Task.FromResult(new UnitMixResult { ErrorMessage = "The buildings have no units to assign." });

            // Largest remainder: whole unit counts that sum to the number of units.
            double total = ratios.Sum();
            // ratios needs one entry per unit type and need not sum to 1, since each is divided by
            // the total; for ratios [2, 1, 1] over 10 units the exact shares are [5, 2.5, 2.5].
            var exact = ratios.Select(r => r / total * slots.Count).ToArray();
            var counts = exact.Select(e => (int)Math.Floor(e)).ToArray();
            // The floors of those shares sum to 9, so the one unit left over goes to the largest
            // fractional part; the tie between 0.5 and 0.5 goes to index 1 because the descending
            // sort is stable, giving [5, 3, 2].
            foreach (int i in Enumerable.Range(0, counts.Length).OrderByDescending(i => exact[i] - counts[i]).Take(slots.Count - counts.Sum()))
                counts[i]++;

            // Types named in the placement rules take the lowest levels first.
            var order = Enumerable.Range(0, types.Count)
                .OrderBy(i => placementRules != null && placementRules.Contains(unitTypes[i], StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ToList();
            // Running offset into the sorted slots, so each type takes the next counts[i] units
            // and the types placed first get the lowest levels.
            int next = 0;
            foreach (int i in order)
            {
                foreach (var slot in slots.Skip(next).Take(counts[i]))
                    Retype(slot.Building, slot.Unit, types[i]);
                next += counts[i];
            }

            return Task.FromResult(MixResult(targets, slots.Count));
        }

        /// <summary>
        /// Assignments are applied in order; the first unknown building, unknown type or unit not
        /// found returns an error, and assignments before it stay applied.
        /// </summary>
        public Task<UnitMixResult> ApplyUnitAssignmentsAsync(List<UnitAssignment> assignments)
        {
            var touched = new List<ABuildingBase>();
            foreach (var assignment in assignments)
            {
                var building = GetCurrentBuilding(assignment.BuildingId);
                if (building == null)
                    return Task.FromResult(new UnitMixResult { ErrorMessage = NotFoundMessage(assignment.BuildingId) });
                if (!Enum.TryParse(assignment.Type, true, out EUnitType type) || type == EUnitType.none)
                    return Task.FromResult(new UnitMixResult { ErrorMessage = $"Unknown unit type '{assignment.Type}'." });
                // ElementAtOrDefault gives null for a level index out of range, so a bad level
                // reports the same error as a bad unit id; cores and circulation units cannot be
                // assigned.
                var unit = building.units?.ElementAtOrDefault(assignment.Level)?.FirstOrDefault(u => IsAssignable(u) && u.id == assignment.UnitId);
                if (unit == null)
                    return Task.FromResult(new UnitMixResult { ErrorMessage = $"Building {assignment.BuildingId} has no assignable unit {assignment.UnitId} on level {assignment.Level}." });
                Retype(building, unit, type);
                // Each building is listed once, so the reported distribution counts its units
                // once.
                if (!touched.Contains(building)) touched.Add(building);
            }
            // UnitsUpdated counts assignments, so an assignment repeated for the same unit is
            // counted twice.
            return Task.FromResult(MixResult(touched, assignments.Count));
        }

        public Task<UnitSizeMixResult> ApplyUnitSizeMixAsync(double[] minAreas, double[] maxAreas, double[] ratios, string[] names, int[]? buildingIds = null)
        {
            var mix = SizeMix(minAreas, maxAreas, ratios, names);
            // A single step with null levels re-divides every level with the one mix.
            return Task.FromResult(ApplySizeMix(buildingIds, mix, new List<(int[]? Levels, AUnitSizeMix Mix)> { (null, mix) }));
        }

        public Task<UnitSizeMixResult> ApplyUnitSizeMixScopedAsync(List<UnitSizeScope>? scopes, int[]? buildingIds = null)
        {
            if (scopes == null || scopes.Count == 0)
                return Task.FromResult(new UnitSizeMixResult { ErrorMessage = "No scopes given." });
            // Each scope becomes one step with its own mix, while all scopes' buckets together
            // form the mix used to measure the result.
            var steps = scopes.Select(s => ((int[]?)s.Levels, SizeMix(s.MinAreas, s.MaxAreas, s.Ratios, s.Names))).ToList();
            // Merged buckets give one bucket index per scope bucket, so ClassifyArea below can
            // place a unit in any scope's size range.
            var all = new AUnitSizeMix(steps.SelectMany(s => s.Item2.Buckets));
            return Task.FromResult(ApplySizeMix(buildingIds, all, steps));
        }

        /// <summary>
        /// Buckets follow the positions of minAreas; maxAreas, ratios and names need at least as
        /// many entries.
        /// </summary>
        private static AUnitSizeMix SizeMix(double[] minAreas, double[] maxAreas, double[] ratios, string[] names) =>
            new(minAreas.Select((min, i) => new AUnitSizeBucket(names[i], min, maxAreas[i], ratios[i])));

        /// <summary>
        /// Reshapes every target building with each step's mix; a step with levels keeps the units
        /// and delimiters of all other levels as they were before it.
        /// </summary>
        private UnitSizeMixResult ApplySizeMix(int[]? buildingIds, AUnitSizeMix overall, List<(int[]? Levels, AUnitSizeMix Mix)> steps)
        {
            if (!TryGetTargets(buildingIds, out var targets, out var error))
                return new UnitSizeMixResult { ErrorMessage = error };
            var result = new UnitSizeMixResult();
            foreach (var building in targets)
            {
                // Only level outline buildings can be re-divided; any other building goes straight
                // to the failed list.
                bool reshaped = building is ABuildingLevelOutline;
                if (building is ABuildingLevelOutline outline)
                {
                    foreach (var (levels, mix) in steps)
                    {
                        // Snapshots taken before each step let a scoped step put back the levels
                        // it should not touch.
                        var unitsBefore = outline.units.ToList();
                        var delimitersBefore = outline.unitDivisionBoundaries?.ToList();
                        // A failing step marks the building failed, yet later steps still run on
                        // it.
                        if (!outline.ReshapeWithMix(mix)) { reshaped = false; continue; }
                        if (levels == null) continue;
                        // Levels outside the scope get back their earlier units and delimiters;
                        // indices beyond either list's length are left as the reshape made them.
                        for (int i = 0; i < outline.units.Count && i < unitsBefore.Count; i++)
                        {
                            if (levels.Contains(i)) continue;
                            outline.units[i] = unitsBefore[i];
                            if (delimitersBefore != null && outline.unitDivisionBoundaries != null && i < outline.unitDivisionBoundaries.Count && i < delimitersBefore.Count)
                                outline.unitDivisionBoundaries[i] = delimitersBefore[i];
                        }
                    }
                }
                (reshaped ? result.UpdatedBuildingIds : result.FailedBuildingIds).Add(building.buildingId);
            }
            result.BuildingsUpdated = result.UpdatedBuildingIds.Count;
            // The call succeeds when at least one building was re-divided, even if others failed.
            result.Success = result.BuildingsUpdated > 0;
            if (!result.Success)
            {
                result.ErrorMessage = $"No building could be re-divided with this mix (buildings [{string.Join(", ", result.FailedBuildingIds)}]; graph buildings are not re-divided by size).";
                return result;
            }

            // The distribution is measured over the updated buildings only, with circulation units
            // left out.
            var units = result.UpdatedBuildingIds.Select(id => GetCurrentBuilding(id)!)
                .SelectMany(b => b.units.SelectMany(l => l)).Where(u => u != null && u.type != EUnitType.circulation).ToList();
            var normalized = overall.NormalizedRatios();
            double totalArea = units.Sum(u => u.GetArea());
            foreach (var (bucket, i) in overall.Buckets.Select((b, i) => (b, i)))
            {
                // ClassifyArea returns a bucket index, or a negative value for an area outside
                // every bucket.
                var inBucket = units.Where(u => overall.ClassifyArea(u.GetArea()) == i).ToList();
                result.TargetDistribution[bucket.Name] = normalized[i];
                // Share by unit count, and below it, share by area; units outside every bucket
                // lower both shares, so they can sum below 1.
                result.ActualDistribution[bucket.Name] = units.Count == 0 ? 0 : (double)inBucket.Count / units.Count;
                result.ActualDistributionByArea[bucket.Name] = totalArea <= 0 ? 0 : inBucket.Sum(u => u.GetArea()) / totalArea;
            }
            // The deviation uses area shares: targets 0.5 and 0.5 against area shares 0.3 and 0.6
            // give 0.2 + 0.1 = 0.3.
            result.MixDeviationL1 = result.TargetDistribution.Sum(kv => Math.Abs(kv.Value - result.ActualDistributionByArea[kv.Key]));
            result.OutsideTargetAreas = units.Select(u => u.GetArea()).Where(a => overall.ClassifyArea(a) < 0).ToList();
            result.UnitsOutsideTarget = result.OutsideTargetAreas.Count;
            return result;
        }

        /// <summary>Replaces the unit with one of the given type made by the engine's factory.</summary>
        private static void Retype(ABuildingBase building, AUnit unit, EUnitType type)
        {
            // First throws when no level list holds the unit; the new unit takes the old one's
            // place in that list.
            var level = building.units.First(l => l.Contains(unit));
            var retyped = ABuildingBase.CreateUnitOfType(type, unit.GetBrep(),
                unit.GetCirculationPolyline(false), unit.GetFacadePolyline(), unit.height, unit.level, unit.id, building.buildingId);
            retyped.SetFacadeSegments(unit.GetFacadeSegments());
            retyped.SetCirculationSegments(unit.GetCirculationSegments());
            level[level.IndexOf(unit)] = retyped;
        }

        /// <summary>
        /// Null units, cores and circulation units are not retyped or counted in unit mixes.
        /// </summary>
        private static bool IsAssignable(AUnit unit) => unit != null && unit is not AUnitCore && unit.type != EUnitType.circulation;

        private static IEnumerable<(ABuildingBase Building, AUnit Unit)> UnitSlots(IEnumerable<ABuildingBase> buildings) =>
            buildings.Where(b => b.units != null)
                .SelectMany(b => b.units.SelectMany(l => l).Where(IsAssignable).Select(u => (b, u)));

        /// <summary>
        /// The distribution is each type's share of all assignable units in the buildings, not only
        /// the ones just changed; with no units the dictionary stays empty.
        /// </summary>
        private static UnitMixResult MixResult(List<ABuildingBase> buildings, int updated)
        {
            var units = UnitSlots(buildings).Select(s => s.Unit).ToList();
            return new UnitMixResult
            {
                Success = true,
                BuildingsProcessed = buildings.Count,
                UnitsUpdated = updated,
                ActualDistribution = units.GroupBy(u => u.type.ToString()).ToDictionary(g => g.Key, g => (double)g.Count() / units.Count)
            };
        }

        /// <summary>
        /// Null or empty ids select every held building; otherwise each id must exist, and the
        /// first one that does not ends the call with its not-found message.
        /// </summary>
        private bool TryGetTargets(int[]? buildingIds, out List<ABuildingBase> targets, out string? error)
        {
            error = null;
            targets = buildingIds == null || buildingIds.Length == 0 ? _buildings.ToList() : new List<ABuildingBase>();
            foreach (var id in buildingIds ?? Array.Empty<int>())
            {
                var building = GetCurrentBuilding(id);
                if (building == null) { error = NotFoundMessage(id); return false; }
                targets.Add(building);
            }
            // With no buildings at all, the error says so.
            if (targets.Count == 0) error = "There are no buildings.";
            return error == null;
        }

        #endregion

        #region queries

        /// <summary>
        /// One header line, an elevation line and one line per level for each building, plus a
        /// masterplan line in urban mode.
        /// </summary>
        public string GetBuildingContextSummary(int? buildingId = null)
        {
            // A buildingId that matches nothing gives the not-found message rather than an empty
            // string.
            var buildings = buildingId == null ? _buildings.ToList() : _buildings.Where(b => b.buildingId == buildingId).ToList();
            if (buildings.Count == 0)
                return buildingId == null ? "There are no buildings." : NotFoundMessage(buildingId.Value);
            var sb = new StringBuilder();
            foreach (var b in buildings)
            {
                var m = b.GetDevelopmentMetrics();
                sb.AppendLine($"Building {b.buildingId} ({b.buildingType}): {StoreyCount(b)} levels, GFA {m.gfa:F1} m², NSA {m.nsa:F1} m², " +
                              $"efficiency {m.efficiency:P1}, {m.total_units} units, roof {m.roof_area:F1} m², footprint {FootprintArea(b):F1} m²");
                sb.AppendLine($"  Level elevations: {string.Join(", ", b.levels.Select(z => z.ToString("F2")))}");
                for (int i = 0; b.units != null && i < b.units.Count; i++)
                {
                    // Per level, the unit count and total area for each unit type; null units are
                    // skipped.
                    var byType = b.units[i].Where(u => u != null).GroupBy(u => u.type).Select(g => $"{g.Count()} {g.Key} ({g.Sum(u => u.GetArea()):F1} m²)");
                    sb.AppendLine($"  Level {i}: {string.Join(", ", byType)}");
                }
            }
            if (IsUrbanMode)
            {
                // The early return above leaves at least one building, so GetMasterplanMetrics
                // yields an entry here, either from the masterplan or from the held buildings.
                var metrics = GetMasterplanMetrics()[0];
                sb.AppendLine($"Masterplan: {metrics.TotalBuildings} buildings, GFA {metrics.TotalGFA:F1} m², NSA {metrics.TotalNSA:F1} m², {metrics.TotalUnits} units");
            }
            return sb.ToString();
        }

        public List<UnitQueryData> GetUnitsData(int? buildingId = null, int? level = null)
        {
            var result = new List<UnitQueryData>();
            foreach (var b in _buildings.Where(b => buildingId == null || b.buildingId == buildingId))
            {
                // The footprint centre stands in when a unit's own centre is not valid, so the
                // facade normal can still be turned away from the building.
                var centre = b.GetFootprintCentre();
                for (int i = 0; b.units != null && i < b.units.Count; i++)
                {
                    if (level != null && level != i) continue;
                    foreach (var unit in b.units[i].Where(u => u != null))
                    {
                        var facade = unit.GetFacadeSegments() ?? new List<Line>();
                        // With no facade segments this is a default line, which is never used
                        // because the orientation below checks the count first.
                        var longest = facade.OrderByDescending(l => l.Length).FirstOrDefault();
                        var center = unit.GetCenter();
                        result.Add(new UnitQueryData
                        {
                            BuildingId = b.buildingId,
                            Level = i,
                            UnitId = unit.id,
                            Type = unit.type.ToString(),
                            Area = unit.GetArea(),
                            IsCorner = facade.Any(a => facade.Any(o => a.Length > Tolerance && o.Length > Tolerance && Math.Abs(Unit(a.Direction) * Unit(o.Direction)) < 0.7)),
                            FacadeOrientation = facade.Count == 0 ? string.Empty : Orientation(longest.PointAt(0.5), longest.Direction, center.IsValid ? center : centre),
                            FacadeLength = facade.Sum(l => l.Length),
                            BoundaryCenter = ToArray(center)
                        });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Lists the wall graph lines of every unit on every level; an unknown building gives an
        /// empty list.
        /// </summary>
        public List<WallQueryData> GetWallsData(int buildingId)
        {
            var result = new List<WallQueryData>();
            var b = GetCurrentBuilding(buildingId);
            for (int i = 0; b?.units != null && i < b.units.Count; i++)
            {
                foreach (var unit in b.units[i].Where(u => u != null))
                {
                    var facade = unit.GetFacadeSegments() ?? new List<Line>();
                    foreach (var line in unit.GetWallGraphLines())
                    {
                        // DistanceTo with true limits the distance to the finite facade segment,
                        // so a wall must lie along an actual stretch of facade to count as
                        // exterior.
                        bool exterior = facade.Any(f => f.DistanceTo(line.From, true) <= Tolerance && f.DistanceTo(line.To, true) <= Tolerance);
                        result.Add(new WallQueryData
                        {
                            BuildingId = buildingId,
                            Level = i,
                            Start = ToArray(line.From),
                            End = ToArray(line.To),
                            Height = b.levels[i + 1] - b.levels[i],
                            Width = unit.unitAttributes.wallWidth,
                            WallType = exterior ? "exterior" : "interior"
                        });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Units with no space mesh, or one with no half-edges, get a default mesh first, so this
        /// query changes units before reading their door transforms.
        /// </summary>
        public List<DoorQueryData> GetDoorsData(int buildingId)
        {
            var result = new List<DoorQueryData>();
            var b = GetCurrentBuilding(buildingId);
            for (int i = 0; b?.units != null && i < b.units.Count; i++)
            {
                foreach (var unit in b.units[i].Where(u => u != null && (u.spaceMesh == null || u.spaceMesh.Halfedges.Count == 0))) unit.CreateDefaultSpaceMesh();
                foreach (var unit in b.units[i].Where(u => u?.doorTransforms != null))
                {
                    foreach (var door in unit.doorTransforms)
                    {
                        result.Add(new DoorQueryData
                        {
                            BuildingId = buildingId,
                            Level = i,
                            UnitId = unit.id,
                            Position = ToArray(door.Key.Origin),
                            Width = door.Value.Width > 0 ? door.Value.Width : unit.unitAttributes.doorWidth,
                            DoorType = door.Value.Flip || door.Value.Reverse ? "flipped" : "standard"
                        });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Loops over elevations rather than storeys, so a building with n storeys gives n + 1
        /// outline entries, the roof outline included.
        /// </summary>
        public List<LevelCurveData> GetLevelCurves(int buildingId, int? level = null)
        {
            var result = new List<LevelCurveData>();
            var b = GetCurrentBuilding(buildingId);
            for (int i = 0; b?.levels != null && i < b.levels.Count; i++)
            {
                if (level != null && level != i) continue;
                var curves = b.GetLevelOutlineByLevel(i);
                result.Add(new LevelCurveData
                {
                    BuildingId = buildingId,
                    Level = i,
                    Elevation = b.levels[i],
                    Area = Area(curves),
                    OutlinePolylines = curves.Select(ToPolyline).Where(p => p != null).Select(p => p!.Select(ToArray).ToArray()).ToList()
                });
            }
            return result;
        }

        public List<FacadeCurveData> GetFacadeCurves(int buildingId)
        {
            var result = new List<FacadeCurveData>();
            var b = GetCurrentBuilding(buildingId);
            if (b == null) return result;
            // Facade outlines are built on demand for outline buildings; the modifiers below clear
            // them after a change so that they are rebuilt here.
            if (b.GetFacadeOutlines() == null && b is ABuildingLevelOutline outline)
                outline.CreateFacadeOutlines();
            var facades = b.GetFacadeOutlines();
            var centre = b.GetFootprintCentre();
            for (int i = 0; facades != null && i < facades.Count; i++)
            {
                // One entry per straight run of the facade, so that each faces one way.
                foreach (var curve in facades[i].Where(c => c != null).SelectMany(c => c.DuplicateSegments() is { Length: > 0 } s ? s : new Curve[] { c }))
                {
                    var points = ToPolyline(curve);
                    if (points == null) continue;
                    // The chord from first to last point gives the run's direction; a closed run
                    // has a zero chord, so its longest segment is used instead.
                    var chord = new Line(points[0], points[points.Count - 1]);
                    if (chord.Length <= Tolerance) chord = points.GetSegments().OrderByDescending(s => s.Length).First();
                    result.Add(new FacadeCurveData
                    {
                        BuildingId = buildingId,
                        Level = i,
                        Orientation = Orientation(chord.PointAt(0.5), chord.Direction, centre),
                        Length = curve.GetLength(),
                        Height = b.levels[i + 1] - b.levels[i],
                        Points = points.Select(ToArray).ToArray()
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Sums the per-building figures and tallies area and unit counts per type; efficiency is
        /// computed once from the totals rather than averaged.
        /// </summary>
        public DevelopmentMetricsData GetDevelopmentMetrics(int? buildingId = null)
        {
            var result = new DevelopmentMetricsData();
            foreach (var b in _buildings.Where(b => buildingId == null || b.buildingId == buildingId))
            {
                var metrics = BuildingMetrics(b);
                result.BuildingMetrics.Add(metrics);
                result.TotalGFA += metrics.GFA;
                result.TotalNSA += metrics.NSA;
                result.TotalUnits += metrics.UnitCount;
                foreach (var unit in (b.units ?? new List<List<AUnit>>()).SelectMany(l => l).Where(u => u != null))
                {
                    var type = unit.type.ToString();
                    // GetValueOrDefault starts a new type at 0.
                    result.AreaByUseType[type] = result.AreaByUseType.GetValueOrDefault(type) + unit.GetArea();
                    if (unit.type != EUnitType.circulation)
                        result.UnitCountByType[type] = result.UnitCountByType.GetValueOrDefault(type) + 1;
                }
            }
            result.TotalBuildings = result.BuildingMetrics.Count;
            result.Efficiency = result.TotalGFA > 0 ? result.TotalNSA / result.TotalGFA : 0;
            return result;
        }

        /// <summary>The parcels of the urbanism context's masterplan (id 0); parcel ids are its parcel indices.</summary>
        public List<ParcelQueryData> GetParcelsData(int? parcelId = null)
        {
            // The urbanism context's masterplan is a pair of manager and street width; without one
            // the list is empty.
            var manager = _urbanism?.Masterplan.Manager;
            // Ids are positions in the parcel list, and the filter runs after numbering, so a
            // parcel keeps its id when asked for alone.
            return manager == null ? new() : manager.Parcels.Select((p, id) => new ParcelQueryData
            {
                ParcelId = id,
                Area = Area(new Curve[] { p.Boundary.ToNurbsCurve() }),
                MaxHeight = p.MaxHeight,
                MinHeight = p.MinHeight,
                MaxBuildingLength = p.MaxLength,
                MinBuildingLength = p.MinLength,
                UnitDepth = p.UnitDepth,
                Setback = p.Setback,
                TargetBuildingWidth = p.TargetBuildingWidth,
                TargetBuildingDepth = p.TargetBuildingDepth,
                StreetEdgeIndices = p.StreetEdgeIndices.ToList(),
                BoundaryPoints = p.Boundary.Select(ToArray).ToArray(),
                Typology = p.urbanTypology.ToString(),
                GeneratedBuildingId = p.MyBuildings.Count > 0 ? manager.Buildings.IndexOf(p.MyBuildings[0]) : null
            }).Where(p => parcelId == null || p.ParcelId == parcelId).ToList();
        }

        /// <summary>
        /// The masterplan's street network (RoadNetwork: the engine's road mesh on the street centre lines, the
        /// parcels grown back by half the street width) and its parcels' gardens (GreenArea).
        /// </summary>
        public List<UrbanismElementData> GetUrbanismElements(string? elementType = null)
        {
            var result = new List<UrbanismElementData>();
            // A missing urbanism context gives the default pair, whose null manager ends the call.
            var (manager, streetWidth) = _urbanism?.Masterplan ?? default;
            if (manager == null || manager.Parcels.Count == 0) return result;
            // ElementId is the count of elements already added, so ids depend on the type filter.
            void Add(string type, double area, IEnumerable<Polyline> boundaries, string key, string value)
            {
                if (elementType == null || elementType == type)
                    result.Add(new UrbanismElementData { ElementId = result.Count, ElementType = type, Area = area, ParentMasterplanId = 0,
                        Boundaries = boundaries.Select(b => b.Select(ToArray).ToArray()).ToList(), Properties = { [key] = value } });
            }
            // Each parcel boundary is offset by half the street width along its street edges and
            // not at all elsewhere.
            var centreLines = manager.Parcels.Select(p => AFnPolyline.VariableOffset(p.Boundary,
                Enumerable.Range(0, p.Boundary.SegmentCount).Select(i => p.StreetEdgeIndices.Contains(i) ? streetWidth / 2 : 0.0).ToList())).ToList();
            var roads = new ALandscapeManager(centreLines, null, streetWidth / 2).ComputeRoadNetwork();
            // Area comes from the road mesh, 0 when it cannot be computed, and the outlines are
            // the mesh's naked edges.
            Add("RoadNetwork", AreaMassProperties.Compute(roads)?.Area ?? 0, roads.GetNakedEdges() ?? Array.Empty<Polyline>(), "street_width", streetWidth.ToString());
            for (int id = 0; id < manager.Parcels.Count; id++)
                foreach (var garden in ALandscapeManager.CreateGardenBoundariesFromParcel(manager.Parcels[id]))
                    Add("GreenArea", Area(new Curve[] { garden.ToNurbsCurve() }), new[] { garden }, "parcel_id", id.ToString());
            return result;
        }

        public void SetDevelopmentTargets(DevelopmentTargetData targets) => _targets = targets;

        /// <summary>The targets set here, else those stored with the urbanism context.</summary>
        public DevelopmentTargetData? GetDevelopmentTargets() => _targets ?? (_urbanism?.GetUrbanTargets() is { } urban
            ? new DevelopmentTargetData { TargetGFA = urban.TargetGFA, TargetFAR = urban.TargetFAR, TargetCoverage = urban.TargetCoverage, TolerancePct = urban.TolerancePct }
            : null);

        /// <summary>
        /// Figures and allowed changes for one building; an unknown id gives zeros, false flags and
        /// the not-found message in ConstraintSource.
        /// </summary>
        public BuildingConstraintsData GetBuildingConstraints(int buildingId)
        {
            var b = GetCurrentBuilding(buildingId);
            if (b == null) return new BuildingConstraintsData { BuildingId = buildingId, ConstraintSource = NotFoundMessage(buildingId) };
            int storeys = StoreyCount(b);
            double gfa = b.GetBuildingGFA();
            return new BuildingConstraintsData
            {
                BuildingId = buildingId,
                CurrentLevelCount = storeys,
                MaxLevelCount = MaxStoreys,
                AvailableLevelsToAdd = MaxStoreys - storeys,
                CurrentFootprintArea = FootprintArea(b),
                MaxOutwardOffsetM = double.MaxValue,
                CurrentGFA = gfa,
                AverageLevelHeight = storeys > 0 ? (b.levels[^1] - b.levels[0]) / storeys : 0,
                TypicalFloorGFA = storeys > 0 ? gfa / storeys : 0,
                CanAddLevels = storeys < MaxStoreys,
                CanRemoveLevels = storeys > 1,
                CanOffsetOutward = b is ABuildingLevelOutline,
                CanOffsetInward = b is ABuildingLevelOutline
            };
        }

        public ModifyParcelConstraintResult ModifyParcelConstraint(int parcelId, string constraintType, double newValue) => new()
        {
            Message = $"Parcel {parcelId} not found.",
            ErrorDetails = $"Parcel {parcelId} not found: the current context holds buildings and no parcels."
        };

        /// <summary>
        /// The one masterplan, id 0: the urbanism context's, on the sum of its parcel areas, when it has parcels;
        /// otherwise the buildings handed over, which no parcel gives a site area.
        /// </summary>
        public List<MasterplanMetricsData> GetMasterplanMetrics(int? masterplanId = null)
        {
            // With parcels, the one masterplan is the urbanism context's, measured against the sum
            // of parcel areas; otherwise the held buildings are summed with no site area.
            var manager = _urbanism?.Masterplan.Manager;
            if (manager != null && manager.Parcels.Count > 0)
            {
                // Only id 0 exists, so any other id gives an empty list.
                if ((masterplanId ?? 0) != 0) return new();
                // Breakdown ids are positions in the manager's building list, the same numbering
                // as GeneratedBuildingId in the parcel data.
                var breakdown = manager.Buildings.Select((b, id) => { var m = BuildingMetrics(b); m.BuildingId = id; return m; }).ToList();
                double siteArea = GetParcelsData().Sum(p => p.Area), gfa = breakdown.Sum(b => b.GFA);
                return new()
                {
                    new MasterplanMetricsData
                    {
                        // Coverage is roof area over site area as a percentage: 1200 m² of roof on
                        // a 4000 m² site gives 30.
                        SiteArea = siteArea,
                        TotalGFA = gfa,
                        TotalNSA = breakdown.Sum(b => b.NSA),
                        FAR = siteArea > 0 ? gfa / siteArea : 0,
                        BuildingCoverage = siteArea > 0 ? 100 * breakdown.Sum(b => b.RoofArea) / siteArea : 0,
                        TotalBuildings = breakdown.Count,
                        TotalUnits = breakdown.Sum(b => b.UnitCount),
                        BuildingBreakdown = breakdown
                    }
                };
            }
            // With no parcels there is no site area, so FAR and coverage stay 0 and the masterplan
            // id stays 0.
            if (_buildings.Count == 0 || (masterplanId ?? 0) != 0) return new();
            var metrics = GetDevelopmentMetrics();
            return new()
            {
                new MasterplanMetricsData
                {
                    TotalGFA = metrics.TotalGFA,
                    TotalNSA = metrics.TotalNSA,
                    TotalBuildings = metrics.TotalBuildings,
                    TotalUnits = metrics.TotalUnits,
                    BuildingBreakdown = metrics.BuildingMetrics
                }
            };
        }

        /// <summary>
        /// Efficiency is recomputed from GFA and NSA, and is 0 when GFA is 0.
        /// </summary>
        private static BuildingMetricsData BuildingMetrics(ABuildingBase b)
        {
            var m = b.GetDevelopmentMetrics();
            return new BuildingMetricsData
            {
                BuildingId = b.buildingId,
                GFA = m.gfa,
                NSA = m.nsa,
                Efficiency = m.gfa > 0 ? m.nsa / m.gfa : 0,
                LevelCount = StoreyCount(b),
                UnitCount = m.total_units,
                RoofArea = m.roof_area
            };
        }

        #endregion

        #region modifiers

        /// <summary>Storey count bound of <see cref="ABuildingBase.SetStoreyCount"/>.</summary>
        private const int MaxStoreys = 100;

        public GeometryModificationResult FilletBuildingCorners(int buildingId, double radius, int[]? levels = null) =>
            ReshapeOutlines(buildingId, levels, $"Filleted corners with radius {radius} m", p => RoundCorners(p, radius, true));

        public GeometryModificationResult ChamferBuildingCorners(int buildingId, double distance, int[]? levels = null) =>
            ReshapeOutlines(buildingId, levels, $"Chamfered corners by {distance} m", p => RoundCorners(p, distance, false));

        public GeometryModificationResult CreateSetback(int buildingId, double setbackDistance, int[] levels, string direction = "all")
        {
            // A null or unknown direction gives the zero vector, which sets back every edge.
            var facing = direction?.ToLowerInvariant() switch
            {
                "north" => new Vector3d(0, 1, 0),
                "south" => new Vector3d(0, -1, 0),
                "east" => new Vector3d(1, 0, 0),
                "west" => new Vector3d(-1, 0, 0),
                _ => Vector3d.Zero
            };
            return ReshapeOutlines(buildingId, levels, $"Set back {direction} by {setbackDistance} m", p =>
                AFnPolyline.VariableOffset(p, p.GetSegments().Select(s =>
                    facing.IsZero || Unit(new Vector3d(s.Direction.Y, -s.Direction.X, 0)) * facing >= Math.Cos(Math.PI / 4) ? setbackDistance : 0.0).ToList()));
        }

        public GeometryModificationResult OffsetBuildingOutline(int buildingId, double offset, int? level = null) =>
            ReshapeOutlines(buildingId, level == null ? null : new[] { level.Value }, $"Offset outline by {offset} m",
                p => AFnPolyline.VariableOffset(p, p.GetSegments().Select(_ => -offset).ToList()));

        public GeometryModificationResult AddLevels(int buildingId, int count, double? levelHeight = null, int? sourceLevel = null) =>
            Modify(buildingId, b =>
            {
                int storeys = StoreyCount(b);
                // Bounds the new total: with 98 storeys, only 1 or 2 levels can be added.
                if (count < 1 || storeys + count > MaxStoreys)
                    throw new ArgumentException($"Can add 1 to {MaxStoreys - storeys} levels.");
                if (sourceLevel != null && (sourceLevel < 0 || sourceLevel >= storeys))
                    throw new ArgumentException($"Source level {sourceLevel} does not exist (0 to {storeys - 1}).");
                // The storey count changes first, so the new elevations and outline slots exist
                // before they are filled or given heights.
                if (!b.SetStoreyCount(storeys + count))
                    throw new InvalidOperationException("The building could not change its storey count.");
                // New storeys are storeys to storeys + count - 1; their ceilings are outlines
                // storeys + 1 upward, while the first new floor is the old roof outline and stays
                // as it was.
                if (b is ABuildingLevelOutline outline && sourceLevel != null)
                    for (int k = storeys + 1; k <= storeys + count; k++)
                        outline.levelOutlines[k] = Lift(outline.levelOutlines[sourceLevel.Value], outline.levels[k] - outline.levels[sourceLevel.Value]);
                if (levelHeight != null)
                    SetElevations(b, Enumerable.Range(storeys, count).ToDictionary(i => i, _ => levelHeight.Value));
                if (sourceLevel != null || levelHeight != null)
                {
                    // The building's boundaries are rebuilt only when outlines or heights were
                    // touched here, beyond what SetStoreyCount did itself.
                    if (b is ABuildingLevelOutline changed) changed.facadeOutlines = null;
                    b.UpdateLevelBoundaries();
                }
                return (count, $"Added {count} levels");
            });

        public GeometryModificationResult RemoveLevels(int buildingId, int count, bool fromTop = true) =>
            Modify(buildingId, b =>
            {
                int storeys = StoreyCount(b);
                if (count < 1 || storeys - count < 1)
                    throw new ArgumentException($"Can remove 1 to {storeys - 1} levels; the building keeps at least one storey.");
                // From the top, the building drops storeys itself; from the bottom, which needs an
                // outline building, the first entries of every per-level list are dropped.
                if (fromTop)
                {
                    if (!b.SetStoreyCount(storeys - count))
                        throw new InvalidOperationException("The building could not change its storey count.");
                }
                else
                {
                    var outline = AsOutline(b);
                    // Remaining elevations keep their values, so the base rises: elevations [0, 3,
                    // 6, 9] with one level removed become [3, 6, 9].
                    RemoveFirst(outline.levels, count);
                    RemoveFirst(outline.levelOutlines, count);
                    RemoveFirst(outline.circulationOutlines, count);
                    RemoveFirst(outline.unitDivisionBoundaries, count);
                    RemoveFirst(outline.units, count);
                    outline.facadeOutlines = null;
                    outline.UpdateLevelBoundaries();
                }
                return (count, $"Removed {count} levels from the {(fromTop ? "top" : "bottom")}");
            });

        /// <summary>
        /// Collects one height per storey, checks all of them, then applies them in one restack;
        /// later groups override earlier ones for the same storey.
        /// </summary>
        public GeometryModificationResult SetLevelHeights(int buildingId, List<LevelHeightSpec> heights) =>
            Modify(buildingId, b =>
            {
                var outline = AsOutline(b);
                var byStorey = new Dictionary<int, double>();
                foreach (var spec in heights)
                    foreach (var storey in spec.Levels)
                    {
                        // Validation throws before SetElevations runs, so a bad index or height
                        // leaves the building unchanged.
                        if (storey < 0 || storey >= StoreyCount(b))
                            throw new ArgumentException($"Level {storey} does not exist (0 to {StoreyCount(b) - 1}).");
                        // The height is checked only for the storeys listed, so a group with no
                        // levels is never checked.
                        if (spec.Height <= 0)
                            throw new ArgumentException($"Level height must be positive (got {spec.Height}).");
                        byStorey[storey] = spec.Height;
                    }
                SetElevations(outline, byStorey);
                outline.facadeOutlines = null;
                outline.UpdateLevelBoundaries();
                return (byStorey.Count, $"Set the height of {byStorey.Count} levels");
            });

        /// <summary>
        /// Changes the outlines of the given storeys (all when null): each storey's floor and
        /// ceiling outline, so that no other storey's footprint (its floor outline meeting its
        /// ceiling outline) changes, then lets the building rebuild its units on the new outlines.
        /// </summary>
        private GeometryModificationResult ReshapeOutlines(int buildingId, int[]? storeys, string message, Func<Polyline, Polyline> reshape) =>
            Modify(buildingId, b =>
            {
                var outline = AsOutline(b);
                int count = StoreyCount(b);
                // Null storeys means every storey.
                var chosen = storeys ?? Enumerable.Range(0, count).ToArray();
                // Every index out of range is listed in one message, not only the first.
                var bad = chosen.Where(s => s < 0 || s >= count).ToList();
                if (bad.Count > 0)
                    throw new ArgumentException($"Levels [{string.Join(", ", bad)}] do not exist (0 to {count - 1}).");
                int changed = 0;
                // Storey s lies between outline s (its floor) and outline s + 1 (its ceiling);
                // Distinct reshapes an outline shared by two chosen storeys once, so storeys [2,
                // 3] touch outlines 2, 3 and 4.
                foreach (int k in chosen.SelectMany(s => new[] { s, s + 1 }).Distinct())
                {
                    // A shared outline also bounds a storey not chosen, and may only grow: with 5
                    // storeys and only storey 2 chosen, outlines 2 and 3 are shared, so an inward
                    // change leaves both alone.
                    bool shared = !OutlineChanges(k, chosen, count, grows: false);
                    outline.levelOutlines[k] = outline.levelOutlines[k].Select(c =>
                    {
                        var polyline = ToPolyline(c);
                        // Open curves, and those that give no polyline, are kept as they are.
                        if (polyline == null || !polyline.IsClosed) return c;
                        // Reversing to positive signed area makes the polyline counter-clockwise,
                        // which RoundCorners' inward cuts and CreateSetback's outward normals rely
                        // on.
                        if (AFnPolyline.SignedAreaXY(polyline) < 0) polyline.Reverse();
                        var reshaped = reshape(polyline);
                        // An invalid or null reshape counts as no change in area, so the curve is
                        // kept.
                        double growth = reshaped != null && reshaped.IsValid ? AFnPolyline.SignedAreaXY(reshaped) - AFnPolyline.SignedAreaXY(polyline) : 0;
                        // Area changes within the tolerance are treated as no change.
                        if (Math.Abs(growth) <= Tolerance || (growth < 0 && shared)) return c;
                        changed++;
                        return (Curve)new PolylineCurve(reshaped);
                    }).ToList();
                }
                // The exception reaches Modify, which turns it into a failed result.
                if (changed == 0)
                    throw new InvalidOperationException($"Nothing changed: the outlines of levels [{string.Join(", ", chosen)}] keep their shape " +
                        "(the size leaves no valid outline, or a storey shares its floor and ceiling outlines with storeys not chosen).");
                outline.facadeOutlines = null;
                outline.UpdateLevelBoundaries();
                // Reports the chosen storeys as given, including any repeated index.
                return (chosen.Length, message);
            });

        /// <summary>Runs a change on a building and reports its figures after the change.</summary>
        private GeometryModificationResult Modify(int buildingId, Func<ABuildingBase, (int Affected, string Message)> change)
        {
            var b = GetCurrentBuilding(buildingId);
            if (b == null)
                return new GeometryModificationResult { Message = NotFoundMessage(buildingId), ErrorDetails = NotFoundMessage(buildingId) };
            try
            {
                // GFA is read before the change so that DeltaGFA can be reported.
                double gfaBefore = b.GetBuildingGFA();
                var (affected, message) = change(b);
                double gfa = b.GetBuildingGFA();
                return new GeometryModificationResult
                {
                    Success = true,
                    Message = message,
                    AffectedLevels = affected,
                    NewLevelCount = StoreyCount(b),
                    NewTotalGFA = gfa,
                    NewTotalNSA = b.GetBuildingNSA(),
                    NewFootprintArea = FootprintArea(b),
                    DeltaGFA = gfa - gfaBefore,
                    LevelElevations = b.levels.ToList()
                };
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException)
            {
                return new GeometryModificationResult { Message = ex.Message, ErrorDetails = ex.Message };
            }
        }

        /// <summary>
        /// Outline-only changes call this first, so any other building type is refused before
        /// anything changes.
        /// </summary>
        private static ABuildingLevelOutline AsOutline(ABuildingBase b) => b as ABuildingLevelOutline
            ?? throw new InvalidOperationException($"Building {b.buildingId} is a {b.buildingType} building; this change works on outline and level_outline buildings.");

        /// <summary>Gives the storeys their new floor-to-floor heights and moves every level's curves to its new elevation.</summary>
        /// <summary>
        /// Whether level outline k may change when the given storeys change: storey s is where outlines s and s + 1 meet,
        /// so an outline grows with any storey it bounds and shrinks only when every storey it bounds is given.
        /// </summary>
        internal static bool OutlineChanges(int k, ICollection<int> storeys, int storeyCount, bool grows) => grows
            ? storeys.Contains(k - 1) || storeys.Contains(k)
            : (k == 0 || storeys.Contains(k - 1)) && (k == storeyCount || storeys.Contains(k));

        /// <summary>Gives storeys new heights: each level's outlines (or a graph building's corridor and offset lines) move with its elevation.</summary>
        internal static void SetElevations(ABuildingBase b, Dictionary<int, double> heights)
        {
            var elevations = new List<double> { b.levels[0] };
            // Heights for indices past the last storey never match and are ignored.
            for (int i = 0; i < b.levels.Count - 1; i++)
                elevations.Add(elevations[i] + (heights.TryGetValue(i, out var h) ? h : b.levels[i + 1] - b.levels[i]));
            for (int k = 0; k < b.levels.Count; k++)
            {
                // The shift is computed against the old elevation before levels[k] is overwritten
                // below.
                double dz = elevations[k] - b.levels[k];
                if (b is ABuildingLevelOutline outline)
                {
                    outline.levelOutlines[k] = Lift(outline.levelOutlines[k], dz);
                    if (outline.circulationOutlines != null && k < outline.circulationOutlines.Count) outline.circulationOutlines[k] = Lift(outline.circulationOutlines[k], dz);
                    if (outline.unitDivisionBoundaries != null && k < outline.unitDivisionBoundaries.Count) outline.unitDivisionBoundaries[k] = Lift(outline.unitDivisionBoundaries[k], dz);
                }
                else if (b is ABuildingGraph graph)
                    foreach (var lines in new[] { graph.GetLevelCirculation(), graph.GetLevelOffsets() }.Where(l => l != null && k < l.Count))
                        lines[k] = lines[k].Select(line => { line.Transform(Transform.Translation(0, 0, dz)); return line; }).ToList();
                b.levels[k] = elevations[k];
            }
        }

        /// <summary>
        /// Duplicating leaves the input curves where they were; AddLevels needs this to copy a
        /// source level's outlines without moving them.
        /// </summary>
        private static List<Curve> Lift(List<Curve> curves, double dz) => curves.Select(c =>
        {
            var dup = c.DuplicateCurve();
            dup.Transform(Transform.Translation(0, 0, dz));
            return dup;
        }).ToList();

        /// <summary>
        /// Cuts every corner of a closed counter-clockwise polyline: with an arc of the given radius
        /// (fillet) or a straight cut at the given distance along both edges (chamfer). Cuts never
        /// take more than half of an edge.
        /// </summary>
        private static Polyline RoundCorners(Polyline polyline, double size, bool fillet)
        {
            // A closed polyline repeats its first point at the end, so the corners leave out that
            // last point.
            var corners = polyline.Take(polyline.Count - 1).ToList();
            var result = new Polyline();
            for (int i = 0; i < corners.Count; i++)
            {
                var corner = corners[i];
                var back = corners[(i + corners.Count - 1) % corners.Count] - corner;
                var ahead = corners[(i + 1) % corners.Count] - corner;
                // half is half the angle at the corner between the two edges; at a right angle it
                // is π/4.
                double half = Math.Acos(Math.Clamp(Unit(back) * Unit(ahead), -1, 1)) / 2;
                // A straight run of edges (angle π, half π/2) has no corner to cut, so the point
                // stays.
                if (Math.PI / 2 - half < 1e-6) { result.Add(corner); continue; }
                // For a fillet the cut is the tangent length r / tan(half): radius 2 at a right
                // angle cuts 2 m along each edge, and any cut is capped at half of the shorter
                // edge.
                double cut = Math.Min(fillet ? size / Math.Tan(half) : size, Math.Min(back.Length, ahead.Length) / 2);
                var start = corner + Unit(back) * cut;
                var end = corner + Unit(ahead) * cut;
                result.Add(start);
                if (fillet)
                {
                    // The radius is recomputed from the possibly capped cut, so the arc still
                    // touches both edges.
                    double radius = cut * Math.Tan(half);
                    // The arc centre lies on the corner's bisector at distance radius / sin(half).
                    var centre = corner + Unit(Unit(back) + Unit(ahead)) * (radius / Math.Sin(half));
                    double a0 = Math.Atan2(start.Y - centre.Y, start.X - centre.X);
                    // IEEERemainder brings the sweep into -π to π, so the arc takes the short way
                    // between its two ends.
                    double sweep = Math.IEEERemainder(Math.Atan2(end.Y - centre.Y, end.X - centre.X) - a0, 2 * Math.PI);
                    const int segments = 8;
                    // Seven points between start and end give eight arc segments per fillet.
                    for (int s = 1; s < segments; s++)
                    {
                        double a = a0 + sweep * s / segments;
                        result.Add(new Point3d(centre.X + radius * Math.Cos(a), centre.Y + radius * Math.Sin(a), corner.Z));
                    }
                }
                result.Add(end);
            }
            // Repeating the first point closes the polyline again.
            result.Add(result[0]);
            return result;
        }

        #endregion

        #region helpers

        private static string NotFoundMessage(int buildingId) => $"Building with ID {buildingId} not found";

        private static void RemoveFirst<T>(List<T>? list, int count)
        {
            // The count is capped at the list length, and a null list is skipped.
            if (list != null) list.RemoveRange(0, Math.Min(count, list.Count));
        }

        /// <summary>
        /// Elevations include the roof, so a building with elevations [0, 3, 6] has 2 storeys; with
        /// no elevations it has 0.
        /// </summary>
        private static int StoreyCount(ABuildingBase b) => b.levels == null ? 0 : b.levels.Count - 1;

        /// <summary>
        /// The footprint is the area of the level 0 outline.
        /// </summary>
        private static double FootprintArea(ABuildingBase b) => Area(b.GetLevelOutlineByLevel(0));

        /// <summary>
        /// Only closed curves count, and a curve whose area cannot be computed adds 0.
        /// </summary>
        private static double Area(IEnumerable<Curve> curves) =>
            curves.Where(c => c != null && c.IsClosed).Sum(c => AreaMassProperties.Compute(c)?.Area ?? 0);

        /// <summary>
        /// A curve that is already a polyline is taken exactly; any other is approximated within
        /// the tolerance, with a 0.01 radian angle tolerance and no edge length limits.
        /// </summary>
        private static Polyline? ToPolyline(Curve curve) =>
            curve.TryGetPolyline(out var polyline) ? polyline : curve.ToPolyline(Tolerance, 0.01, 0, 0)?.ToPolyline();

        /// <summary>
        /// Vector3d is a struct, so the caller's vector is left unchanged.
        /// </summary>
        private static Vector3d Unit(Vector3d v)
        {
            v.Unitize();
            return v;
        }

        /// <summary>Compass side a segment faces: its normal pointing away from the given centre.</summary>
        private static string Orientation(Point3d midpoint, Vector3d direction, Point3d centre)
        {
            // (y, -x) turns the direction a quarter turn clockwise.
            var normal = new Vector3d(direction.Y, -direction.X, 0);
            // The normal is flipped when it points toward the centre; with no valid centre, the
            // clockwise normal stands.
            if (centre.IsValid && normal * (midpoint - centre) < 0) normal = -normal;
            // The dominant axis decides; equal components, as on a diagonal, fall to north or
            // south.
            return Math.Abs(normal.X) > Math.Abs(normal.Y) ? (normal.X > 0 ? "east" : "west") : (normal.Y > 0 ? "north" : "south");
        }

        private static double[] ToArray(Point3d p) => new[] { p.X, p.Y, p.Z };

        #endregion
    }

}
