/*
 * Each face-based Create method hands a per-face callback to Author. Author lists the targeted
 * faces through Faces, samples the building's attractor field at each face and bakes the returned
 * meshes through Bake. It deletes that face's earlier elements only after something new was baked.
 * The railing methods go through Railings instead, where TelmeLor's building makes the meshes for
 * the whole building. The user strings Bake writes are the only record of what was built: Baked
 * reads them back for material, colour and removal, and the query context reads them to rebuild
 * faces. _fields is the one state kept between calls; until CreateFacadeFieldAsync stores a field
 * for a building, every ranged parameter there stays at its minimum.
 */
using System.Collections.Specialized;
using System.Drawing;
using PelriLin.Tools.Building;
using PelriLin.Tools.Facade;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using TelmeLor;
using TelmeLor.Architecture;

namespace PelriLin.Host
{
    /// <summary>
    /// Facade authoring on the buildings of the building context. A facade face is a bay of a unit's facade
    /// edge on one level (the level's facade outline when the level has no units), cut at the division
    /// distance; each face the target selects gets TelmeLor's <see cref="AFacade"/> components, baked as
    /// meshes into the active document on the Architecture::FacadeComponents layers with their metadata as
    /// user strings. Re-authoring the same component on the same face and layer replaces it; material,
    /// colour and removal work on the baked objects.
    /// </summary>
    public class FacadeAuthoringToolContext : IFacadeAuthoringToolContext
    {
        /// <summary>
        /// Full-path prefix of the component layers; Bake appends the sub-layer name taken from
        /// Parts, such as glazing or louvers.
        /// </summary>
        internal const string LayerRoot = "Architecture::FacadeComponents::";
        /// <summary>
        /// Bay width used wherever a target or listing gives no division distance; in that case it
        /// is also the value Bake stores as Dorsaro_DivisionDistance.
        /// </summary>
        private const double DefaultBay = 4.0;

        /// <summary>Each part a component bakes: its sub-layer and default material.</summary>
        private static readonly Dictionary<string, (string Layer, string Material)> Parts = new()
        {
            ["WindowGlazing"] = ("glazing", "Glass_Clear"),
            ["WindowMullion"] = ("mullions", "Aluminum_Anodized"),
            ["WindowSpandrel"] = ("spandrels", "Panel_Composite"),
            ["WindowPanel"] = ("panels", "Panel_Composite"),
            ["CurtainWallGlazing"] = ("glazing", "Glass_Clear"),
            ["CurtainWallMullion"] = ("mullions", "Aluminum_Anodized"),
            ["CurtainWallSpandrel"] = ("spandrels", "Glass_Spandrel"),
            ["SolidPanel"] = ("panels", "Panel_Composite"),
            ["Pilaster"] = ("pilasters", "Stone"),
            ["StringCourse"] = ("string_courses", "Stone"),
            ["HorizontalLouver"] = ("louvers", "Aluminum_Anodized"),
            ["VerticalLouver"] = ("louvers", "Aluminum_Anodized"),
            ["RailingPanel"] = ("railings", "Panel_Composite"),
            ["RailingTopRail"] = ("railings", "Steel"),
            ["RailingMullionMain"] = ("railings", "Steel"),
            ["RailingMullionSecondary"] = ("railings", "Steel")
        };

        /// <summary>
        /// Buildings are fetched from this context afresh on every call rather than cached here.
        /// </summary>
        private readonly IBuildingToolContext _buildings;
        /// <summary>
        /// Attractor field per building id, written by CreateFacadeFieldAsync and read by Author; a
        /// building without an entry gets field value 0, which puts every ranged parameter at its
        /// minimum.
        /// </summary>
        private readonly Dictionary<int, AFacadeField> _fields = new();

        public FacadeAuthoringToolContext(IBuildingToolContext buildings) => _buildings = buildings;

        /// <summary>
        /// Looked up on each use, so every read, add and delete goes to whichever document is
        /// active at that moment.
        /// </summary>
        private static RhinoDoc Doc => RhinoDoc.ActiveDoc;

        /// <summary>One facade face; its host curve runs with the outside on its right, as AFacade builds outward.</summary>
        private record Face(ABuildingBase Building, int Level, int Unit, int FaceId, int FaceCount, Curve Host, double Height);

        public Task<FacadeAuthoringResult> CreateWindowPanelAsync(WindowPanelParams p, FacadeTarget target) =>
            Author("cladding", target, p.Material, p.Color, (face, field) =>
            {
                // Returning no parts makes Author count nothing for this face and keep its earlier
                // elements; e.g. WindowWidth 1.2 and WindowWidthMax 2.0 at field 0.25 give 1.4, so
                // a 1.3 long bay is skipped.
                double width = Lerp(p.WindowWidth, p.WindowWidthMax, field);
                if (width >= face.Host.GetLength()) return Array.Empty<(string, Mesh)>();
                // Position along the host: ranged by the field when WindowParamMax is set, else
                // stepped from WindowParam to WindowParamEnd by Progress, else fixed; e.g. 0.2 to
                // 0.8 on axis 'bay' for the third of five bays gives Progress 2/4 = 0.5 and param
                // 0.5.
                double param = p.WindowParamMax != null ? Lerp(p.WindowParam, p.WindowParamMax, field)
                    : p.WindowParamEnd is double end ? p.WindowParam + (end - p.WindowParam) * Progress(face, p.WindowParamAxis)
                    : p.WindowParam;
                // Window type is always inward_double; spandrel and panel depths, panel width and
                // mullion sizes do not vary with the field.
                new AFacade(face.Host, face.Height).CreateWindowPanelWithSpandrels(param, Lerp(p.HeightOffset, p.HeightOffsetMax, field),
                    width, Lerp(p.WindowHeight, p.WindowHeightMax, field), p.SpandrelDepth, p.PanelDepth, p.PanelMaxWidth,
                    p.MullionWidth, p.MullionDepth, Gaps(p), EWindowType.inward_double, out var window);
                // Part names must be keys of Parts, because Bake indexes it directly; the name
                // also picks the sub-layer and default material.
                return new[] { ("WindowGlazing", window.glazingComponents), ("WindowMullion", window.windowframesComponents),
                    ("WindowSpandrel", window.spandrelComponents), ("WindowPanel", window.panelComponents) };
            });

        public Task<FacadeAuthoringResult> CreateSolidPanelAsync(SolidPanelParams p, FacadeTarget target) =>
            Author("cladding", target, p.Material, p.Color, (face, field) =>
            {
                // Only the panel depth follows the field.
                new AFacade(face.Host, face.Height).CreateSolidFacadeGeometry(Lerp(p.Depth, p.DepthMax, field), Gaps(p), out var panel);
                return new[] { ("SolidPanel", panel) };
            });

        public Task<FacadeAuthoringResult> CreateCurtainWallAsync(CurtainWallParams p, FacadeTarget target) =>
            Author("cladding", target, p.Material, p.Color, (face, field) =>
            {
                // Panel height and maximum panel width follow the field; mullion and glazing sizes
                // stay fixed.
                new AFacade(face.Host, face.Height).CreateCurtainWall(Lerp(p.PanelHeight, p.PanelHeightMax, field),
                    Lerp(p.PanelMaxWidth, p.PanelMaxWidthMax, field), p.MullionWidth, p.MullionDepth, p.GlazingDepth, Gaps(p), out var wall);
                return new[] { ("CurtainWallGlazing", wall.glazingComponents), ("CurtainWallMullion", wall.windowframesComponents),
                    ("CurtainWallSpandrel", wall.spandrelComponents) };
            });

        public Task<FacadeAuthoringResult> CreatePilastersAsync(PilasterParams p, FacadeTarget target) =>
            Author("pilasters", target, p.Material, p.Color, (face, field) =>
            {
                // The side text is matched case-insensitively; null or unknown text gives Both.
                var side = Enum.TryParse<PilasterSide>(p.Side, true, out var parsed) ? parsed : PilasterSide.Both;
                new AFacade(face.Host, face.Height).CreatePilasters(Lerp(p.Width, p.WidthMax, field), Lerp(p.Depth, p.DepthMax, field),
                    p.NoseParam, p.NoseWidth, p.ChamferDepth, Gaps(p), out var pilasters, side);
                return new[] { ("Pilaster", pilasters) };
            });

        public Task<FacadeAuthoringResult> CreateStringCourseAsync(StringCourseParams p, FacadeTarget target) =>
            Author("string_course", target, p.Material, p.Color, (face, field) =>
            {
                var facade = new AFacade(face.Host, face.Height);
                double height = Lerp(p.Height, p.HeightMax, field), depth = Lerp(p.Depth, p.DepthMax, field);
                Mesh band;
                // Only the exact text 'bottom' places the band at the foot; any other value,
                // including null or 'Bottom', makes a top band.
                if (p.Position == "bottom") facade.CreateBottomStringCourse(height, depth, p.NoseParam, p.NoseWidth, p.ChamferDepth, Gaps(p), out band);
                else facade.CreateTopStringCourse(height, depth, p.NoseParam, p.NoseWidth, p.ChamferDepth, Gaps(p), out band);
                return new[] { ("StringCourse", band) };
            });

        public Task<FacadeAuthoringResult> CreateHorizontalLouversAsync(LouverParams p, FacadeTarget target) =>
            Author("horizontal_louvers", target, p.Material, p.Color, (face, field) =>
            {
                // Horizontal and vertical louvers are separate component kinds, so each replaces
                // only its own kind, while Baked's 'louvers' selects both.
                new AFacade(face.Host, face.Height).CreateHorizontalLouvers(Lerp(p.Separation, p.SeparationMax, field), Lerp(p.Depth, p.DepthMax, field),
                    p.Thickness, Lerp(p.AngleDeg, p.AngleDegMax, field), Lerp(p.FacadeOffset, p.FacadeOffsetMax, field), Gaps(p), out var louvers);
                return new[] { ("HorizontalLouver", louvers) };
            });

        public Task<FacadeAuthoringResult> CreateVerticalLouversAsync(LouverParams p, FacadeTarget target) =>
            Author("vertical_louvers", target, p.Material, p.Color, (face, field) =>
            {
                new AFacade(face.Host, face.Height).CreateVerticalLouvers(Lerp(p.Separation, p.SeparationMax, field), Lerp(p.Depth, p.DepthMax, field),
                    p.Thickness, Lerp(p.AngleDeg, p.AngleDegMax, field), Lerp(p.FacadeOffset, p.FacadeOffsetMax, field), Gaps(p), out var louvers);
                return new[] { ("VerticalLouver", louvers) };
            });

        public Task<FacadeAuthoringResult> CreateRailingMullionsAsync(RailingMullionParams p, FacadeTarget target)
        {
            // Unknown or missing profile shape falls back to circular, and the one shape serves
            // both the main and the secondary profiles.
            var shape = Enum.TryParse<ERailingProfileShape>(p.ProfileShape, true, out var parsed) ? parsed : ERailingProfileShape.circular;
            // No material is passed, so every part keeps its Parts default; the level mask goes to
            // TelmeLor directly, and the units and ids masks play no part.
            return Railings(target, null, building =>
            {
                building.CreateRailings(ERailingType.mullion, p.Height, p.Width, 0, false, shape, p.MainProfileRadius, 0, shape,
                    p.MainProfileRadius, p.MainProfileRadius, p.SecondaryProfileRadius, p.SecondaryProfileRadius,
                    p.MainProfileRadius, p.MainProfileRadius, p.SecondaryHorizontalCount, target.LevelsMask, out var railings);
                return railings;
            });
        }

        public Task<FacadeAuthoringResult> CreateRailingPanelAsync(RailingPanelParams p, FacadeTarget target)
        {
            var shape = Enum.TryParse<ERailingProfileShape>(p.TopRailProfile, true, out var parsed) ? parsed : ERailingProfileShape.circular;
            // Only the material text 'glazing' changes anything: Railings then gives RailingPanel
            // parts Glass_Clear and leaves rails and mullions at their defaults.
            return Railings(target, p.Material == "glazing" ? "Glass_Clear" : null, building =>
            {
                building.CreateRailings(ERailingType.solid_panel, p.Height, p.Width, p.PanelThickness, p.IncludeTopRail, shape, p.TopRailRadius,
                    p.TopRailHeightOffset, shape, 0, 0, 0, 0, 0, 0, 0, target.LevelsMask, out var railings);
                return railings;
            });
        }

        public Task<FacadeAuthoringResult> SetFacadeMaterialAsync(string component, string material, FacadeTarget target)
        {
            // Glazing and mullion parts keep their fixed material and are skipped; the others only
            // get their Material user string rewritten, with no change to geometry, layer or
            // colour.
            var found = Baked(component, target).Where(o => !IsFixed(o.Attributes.GetUserStrings()["Dorsaro_Type"])).ToList();
            foreach (var obj in found) Change(obj, a => a.SetUserString("Material", material));
            // Success is reported even when nothing matched; the count and the message tell the
            // two cases apart.
            return Done(true, found.Count, Ids(found), found.Count > 0
                ? $"Material '{material}' set on {found.Count} {component} elements."
                : $"No baked {component} elements match the target; nothing changed.");
        }

        public Task<FacadeAuthoringResult> SetFacadeColorAsync(string component, string color, FacadeTarget target)
        {
            // Glass is judged from the stored Material text (any value starting with 'glass' in
            // any case, e.g. Glass_Spandrel), so a panel set to a glass material earlier is
            // skipped as well.
            var found = Baked(component, target).Where(o => !IsGlass(o.Attributes.GetUserStrings()["Material"])).ToList();
            foreach (var obj in found) Change(obj, a => Tint(a, color));
            return Done(true, found.Count, Ids(found), found.Count > 0
                ? $"Colour {color} set on {found.Count} {component} elements (glazing stays clear)."
                : $"No baked opaque {component} elements match the target; nothing changed.");
        }

        public Task<FacadeAuthoringResult> RemoveFacadeComponentsAsync(string component, FacadeTarget target)
        {
            // Materialized first so deletion starts only after Baked has finished walking
            // Doc.Objects.
            var found = Baked(component, target).ToList();
            // Counts only deletions that succeed, while the reported building ids come from
            // everything found.
            int removed = found.Count(o => Doc.Objects.Delete(o.Id, true));
            return Done(true, removed, Ids(found), removed > 0
                ? $"{removed} {component} elements removed."
                : $"No baked {component} elements match the target; nothing removed.");
        }

        public Task<FacadeAuthoringResult> CreateFacadeFieldAsync(FacadeFieldSpec spec)
        {
            var buildings = Buildings(spec.BuildingIds);
            // Clear drops the fields of all buildings, not only those in BuildingIds, and returns
            // before any other check.
            if (spec.Clear)
            {
                _fields.Clear();
                return Done(true, 0, null, "Facade field cleared.");
            }
            // Points with identical coordinates collapse to one, keeping the first one's radius; a
            // point without its own radius uses InfluenceRadius.
            var points = (spec.Points ?? new List<FacadeFieldPointSpec>())
                .GroupBy(pt => new Point3d(pt.X, pt.Y, pt.Z)).ToDictionary(g => g.Key, g => g.First().Radius ?? spec.InfluenceRadius);
            // Unparsable ids, missing objects and non-curve geometry are dropped; each remaining
            // curve is divided into 50 segments, giving 51 samples including both ends.
            var samples = (spec.CurveGuids ?? Array.Empty<string>())
                .Select(guid => Guid.TryParse(guid, out var id) ? Doc.Objects.FindId(id)?.Geometry as Curve : null)
                .Where(c => c != null)
                .SelectMany(c => { c.DivideByCount(50, true, out Point3d[] pts); return pts ?? Array.Empty<Point3d>(); }).ToList();
            // Both failure returns come before any field is built, so existing fields stay as they
            // were.
            if (points.Count == 0 && samples.Count == 0)
                return Done(false, 0, null, "No attractor points and no attractor curves found in the document.");
            if (buildings.Count == 0)
                return Done(false, 0, null, "No building found for the field.");

            foreach (var building in buildings)
            {
                // Each level's outline curves are wrapped as PolyCurves, the form
                // ComputeFacadeBounds takes.
                var outlines = building.GetLevelOutlines().Select(level => level.Select(c => { var pc = new PolyCurve(); pc.Append(c); return pc; }).ToList()).ToList();
                var bounds = AFacadeField.ComputeFacadeBounds(outlines, building.levels);
                // Grid cells per axis: one per 1.5 units of the bounds' extent plus one, kept
                // within 2..30; e.g. 20 gives ceil(13.33)+1 = 15, 60 gives 41 clamped to 30, and 1
                // gives 2.
                int Resolution(double size) => Math.Clamp((int)Math.Ceiling(size / 1.5) + 1, 2, 30);
                // A local function, so the point grid and the curve grid get the same bounds and
                // resolution.
                AFacadeField Grid() => new AFacadeField(bounds, Resolution(bounds.Max.X - bounds.Min.X), Resolution(bounds.Max.Y - bounds.Min.Y), Resolution(bounds.Max.Z - bounds.Min.Z));
                var field = Grid();
                field.CreateFromControlPoints(points);
                if (samples.Count > 0)
                {
                    // The curve samples get their own grid, all with the one InfluenceRadius, and
                    // that grid is then merged into the point field.
                    var curveField = Grid();
                    curveField.CreateFromCurveSamples(samples, spec.InfluenceRadius);
                    field.MergeMax(curveField);
                }
                // Replaces any earlier field of this building; buildings outside the spec keep
                // theirs.
                _fields[building.buildingId] = field;
            }
            return Done(true, 0, buildings.Select(b => b.buildingId).ToArray(),
                $"Facade field from {points.Count} points and {spec.CurveGuids?.Length ?? 0} curves (radius {spec.InfluenceRadius} m) set on {buildings.Count} buildings; '*_max' parameters now vary with it.");
        }

        /// <summary>
        /// Faces carry the numbering Author uses, so Level, Unit and FaceId from here address the
        /// same faces in a FacadeTarget only under the same division distance.
        /// </summary>
        public Task<List<FacadeSurfaceData>> ListFacadeSurfacesAsync(int[] buildingIds, double? divisionDistance) =>
            Task.FromResult(Buildings(buildingIds).Select(b => new FacadeSurfaceData
            {
                BuildingId = b.buildingId,
                LevelCount = b.levels == null ? 0 : b.levels.Count - 1,
                Faces = Faces(b, divisionDistance ?? DefaultBay).Select(f =>
                {
                    // Midpoint by arc length, the same point Author lifts by half the level height
                    // to sample the field.
                    var mid = f.Host.PointAtNormalizedLength(0.5);
                    // Chord from start to end; since Faces has already turned each host outward,
                    // tangent x Z points outside, and for a curved host this is the chord's
                    // direction.
                    var tangent = f.Host.PointAtEnd - f.Host.PointAtStart;
                    return new FacadeFaceData
                    {
                        Level = f.Level,
                        Unit = f.Unit,
                        FaceId = f.FaceId,
                        Orientation = Cardinal(Vector3d.CrossProduct(tangent, Vector3d.ZAxis)),
                        Length = f.Host.GetLength(),
                        Mid = new[] { mid.X, mid.Y, mid.Z }
                    };
                }).ToList()
            }).ToList());

        /// <summary>N / NE / E / SE / S / SW / W / NW of a horizontal direction (north = +Y).</summary>
        internal static string Cardinal(Vector3d direction)
        {
            // Counter-clockwise from east in 45° steps, matching Atan2's angle measured from +X.
            var names = new[] { "E", "NE", "N", "NW", "W", "SW", "S", "SE" };
            double angle = Math.Atan2(direction.Y, direction.X) * 180 / Math.PI;
            // Rounds to the nearest 45° sector and folds negatives into 0..7; e.g. (0,-1) gives
            // -90°, -2, (-2 % 8 + 8) % 8 = 6, 'S', and (1,1) gives 45°, sector 1, 'NE'.
            return names[((int)Math.Round(angle / 45) % 8 + 8) % 8];
        }

        /// <summary>
        /// Shared path of the face-based Create methods; component is stored as Dorsaro_Component,
        /// and build returns the part meshes for one face at its field value.
        /// </summary>
        private Task<FacadeAuthoringResult> Author(string component, FacadeTarget target, string? material, string? color,
            Func<Face, double, IEnumerable<(string Part, Mesh Mesh)>> build)
        {
            // Masks are applied after cutting, so face ids are bay numbers under
            // target.DivisionDistance (DefaultBay when null); a null mask admits every value.
            var faces = Buildings(target.BuildingIds).SelectMany(b => Faces(b, target.DivisionDistance ?? DefaultBay))
                .Where(f => In(target.LevelsMask, f.Level) && In(target.UnitsMask, f.Unit) && In(target.IdsMask, f.FaceId)).ToList();
            if (faces.Count == 0)
                return Done(false, 0, null, "No facade faces match the target (building_ids, levels, units, ids); nothing was built.");

            int count = 0;
            var baked = new SortedSet<int>();
            foreach (var face in faces)
            {
                int buildingId = face.Building.buildingId;
                // Earlier elements of this kind on exactly this face and the same stack number
                // (target.Layer) are collected before baking, so new ones are never among them;
                // other stack numbers stay side by side.
                var old = Baked(component, new FacadeTarget { BuildingIds = new[] { buildingId }, LevelsMask = new[] { face.Level },
                             UnitsMask = new[] { face.Unit }, IdsMask = new[] { face.FaceId } }).Where(o => Stack(o) == target.Layer).ToList();
                int before = count;
                double field = 0;
                // Sampled at the face's centre: host midpoint lifted by half the level height.
                if (_fields.TryGetValue(buildingId, out var attractors))
                    field = attractors.GetNormalizedValueAt(face.Host.PointAtNormalizedLength(0.5) + Vector3d.ZAxis * (face.Height / 2));
                foreach (var (part, mesh) in build(face, field))
                {
                    // A null or invalid mesh is skipped and not counted.
                    if (!Bake(buildingId, face.Level, face.Unit, face.FaceId, face.Host.GetLength(), face.Height, component, part, target.Layer, mesh, material, color, target.DivisionDistance ?? DefaultBay)) continue;
                    count++;
                    baked.Add(buildingId);
                }
                // Old elements go only when this face got at least one new one, so a face too
                // small for the component keeps what it had.
                if (count > before) old.ForEach(o => Doc.Objects.Delete(o.Id, true));
            }
            return Done(count > 0, count, baked.ToArray(), count > 0
                ? $"{count} {component} elements baked on {faces.Count} facade faces."
                : $"The {faces.Count} selected faces are too small for this component; nothing was baked.");
        }

        /// <summary>
        /// Railing counterpart of Author: build returns TelmeLor's railings for a whole building,
        /// and each mesh carries its own level and face index.
        /// </summary>
        private Task<FacadeAuthoringResult> Railings(FacadeTarget target, string? material,
            Func<ABuildingBase, Dictionary<string, List<ARailingMeshInfo>>> build)
        {
            int count = 0;
            var baked = new SortedSet<int>();
            foreach (var building in Buildings(target.BuildingIds))
            {
                // Railings need facade outlines; missing ones are created here, but only for
                // ABuildingLevelOutline buildings.
                if (building.GetFacadeOutlines() == null && building is ABuildingLevelOutline outline) outline.CreateFacadeOutlines();
                // Old railings are gathered per building over the masked levels and the same stack
                // number.
                var old = Baked("railings", new FacadeTarget { BuildingIds = new[] { building.buildingId }, LevelsMask = target.LevelsMask })
                             .Where(o => Stack(o) == target.Layer).ToList();
                int before = count;
                foreach (var railing in build(building).Values.SelectMany(list => list))
                {
                    // Elevations hold one more entry than there are levels, so level i spans
                    // levels[i] to levels[i+1].
                    double height = building.levels[railing.Level + 1] - building.levels[railing.Level];
                    // Railings store no unit and no division distance, and their width is the
                    // mesh's bounding-box diagonal, not a bay length.
                    if (!Bake(building.buildingId, railing.Level, null, railing.FaceIndex, railing.Geometry.GetBoundingBox(true).Diagonal.Length, height,
                            "railings", railing.DorsaroType, target.Layer, railing.Geometry, railing.DorsaroType == "RailingPanel" ? material : null, null)) continue;
                    count++;
                    baked.Add(building.buildingId);
                }
                // Replacement is per building: a building's old railings are removed only if it
                // got new ones.
                if (count > before) old.ForEach(o => Doc.Objects.Delete(o.Id, true));
            }
            return Done(count > 0, count, baked.ToArray(), count > 0
                ? $"{count} railing elements baked along the open slab edges."
                : "No open slab or balcony edges (level outline edges away from the facade) on the targeted levels; no railings were built.");
        }

        /// <summary>
        /// Adds one mesh with the metadata that Baked, the SetFacade methods and the query context
        /// read back; returns false for a null or invalid mesh or a failed add.
        /// </summary>
        private static bool Bake(int buildingId, int level, int? unit, int faceId, double width, double height, string component,
            string part, int stack, Mesh mesh, string? material, string? color, double? bay = null)
        {
            if (mesh == null || !mesh.IsValid) return false;
            var (layer, fallback) = Parts[part];
            // Glazing and mullion parts always take their default; other parts take the given
            // material, or the default when none is given.
            var finish = IsFixed(part) || material == null ? fallback : material;
            var attributes = new ObjectAttributes { Name = part, LayerIndex = LayerIndex(layer) };
            attributes.SetUserString("Dorsaro_BuildingId", buildingId.ToString());
            attributes.SetUserString("Dorsaro_Level", level.ToString());
            attributes.SetUserString("Dorsaro_UnitID", unit?.ToString());
            attributes.SetUserString("Dorsaro_FaceID", faceId.ToString());
            attributes.SetUserString("Dorsaro_Component", component);
            attributes.SetUserString("Dorsaro_Type", part);
            attributes.SetUserString("Dorsaro_Layer", stack.ToString());
            // Width and height are rounded to two decimals, while the division distance is written
            // in round-trip format, so the query context can parse the exact bay and rebuild the
            // same faces.
            attributes.SetUserString("Dorsaro_Width", width.ToString("F2"));
            attributes.SetUserString("Dorsaro_Height", height.ToString("F2"));
            attributes.SetUserString("Dorsaro_DivisionDistance", bay?.ToString("R"));
            attributes.SetUserString("Material", finish);
            // Colour is never applied over a glass finish.
            if (color != null && !IsGlass(finish)) Tint(attributes, color);
            return Doc.Objects.Add(mesh, attributes) != Guid.Empty;
        }

        /// <summary>The baked facade objects of a component kind ("louvers" both kinds, "all" every kind) that the target selects.</summary>
        private IEnumerable<RhinoObject> Baked(string component, FacadeTarget target)
        {
            // Null or empty BuildingIds selects every building, as in Buildings.
            var buildingIds = Buildings(target.BuildingIds).Select(b => b.buildingId).ToHashSet();
            foreach (var obj in Doc.Objects)
            {
                var data = obj.Attributes.GetUserStrings();
                var kind = data["Dorsaro_Component"];
                // Objects without Dorsaro_Component are not facade elements; 'louvers' matches
                // both louver kinds by suffix.
                if (kind == null || !(component == "all" || kind == component || component == "louvers" && kind.EndsWith("louvers"))) continue;
                if (!int.TryParse(data["Dorsaro_BuildingId"], out var buildingId) || !buildingIds.Contains(buildingId)) continue;
                // Level and face id are parsed with int.Parse, so every object carrying
                // Dorsaro_Component must store both as integers.
                if (!In(target.LevelsMask, int.Parse(data["Dorsaro_Level"])) || !In(target.IdsMask, int.Parse(data["Dorsaro_FaceID"]))) continue;
                // With a units mask, objects without a parsable unit id (railings) never match;
                // without a mask they all do.
                if (target.UnitsMask != null && !(int.TryParse(data["Dorsaro_UnitID"], out var unit) && In(target.UnitsMask, unit))) continue;
                // Yielded lazily over Doc.Objects; callers that delete or change objects call
                // ToList first.
                yield return obj;
            }
        }

        /// <summary>Every facade face of a building, level by level and unit by unit, cut into bays of the given width.</summary>
        private static List<Face> Faces(ABuildingBase building, double bay)
        {
            var faces = new List<Face>();
            // Null levels give no faces.
            for (int level = 0; building.levels != null && level < building.levels.Count - 1; level++)
            {
                double height = building.levels[level + 1] - building.levels[level];
                // The level outline is kept only to turn the hosts outward.
                var outlines = building.GetLevelFacadeOutlineByLevel(level) ?? new List<Curve>();
                var units = building.units != null && level < building.units.Count ? building.units[level] : null;
                // With units, each unit's facade segments form its edge list; without, each
                // outline curve's segments act as one unit, so the unit number then indexes
                // outline curves.
                var unitEdges = units != null && units.Count > 0
                    ? units.Select(u => u.GetFacadeSegments().Select(s => (Curve)new LineCurve(s)).ToList()).ToList()
                    : (building.GetLevelFacadeOutlineByLevel(level) ?? new List<Curve>()).Select(c => c.DuplicateSegments().ToList()).ToList();
                for (int unit = 0; unit < unitEdges.Count; unit++)
                {
                    // Edges no longer than the model tolerance are dropped; a bay of 0 or less
                    // keeps each edge whole.
                    var hosts = unitEdges[unit].Where(e => e != null && e.GetLength() > Doc.ModelAbsoluteTolerance)
                        .SelectMany(e => bay > 0 ? AFnCurve.RecursiveDivideCurve(e, bay) : new List<Curve> { e }).ToList();
                    // Face ids run over all bays of a unit across its edges, and FaceCount is that
                    // unit's total, which Progress uses.
                    for (int i = 0; i < hosts.Count; i++)
                        faces.Add(new Face(building, level, unit, i, hosts.Count, Outward(hosts[i], outlines), height));
                }
            }
            return faces;
        }

        /// <summary>The hosts of a building's unit faces by level, unit and face id, as cut into bays of the given division distance.</summary>
        internal static Dictionary<(int Level, int Unit, int FaceId), Curve> Hosts(ABuildingBase building, double bay) =>
            Faces(building, bay).ToDictionary(f => (f.Level, f.Unit, f.FaceId), f => f.Host);

        /// <summary>Turns the host so that its right side (tangent x Z, where AFacade builds) points out of the level outline.</summary>
        internal static Curve Outward(Curve host, List<Curve> outlines)
        {
            // Example: a host running +X has right (1,0,0) x (0,0,1) = (0,-1,0); if the point 0.05
            // below its midpoint lies inside a closed outline, the host is reversed so its right
            // points +Y.
            var tangent = host.PointAtEnd - host.PointAtStart;
            var right = Vector3d.CrossProduct(tangent, Vector3d.ZAxis);
            right.Unitize();
            var probe = host.PointAtNormalizedLength(0.5) + right * 0.05;
            // Reversal happens in place on the given curve, which is also returned, so a second
            // call leaves it facing out; open outlines and probes on a boundary never cause it.
            if (outlines.Any(c => c.IsClosed && c.Contains(probe, Plane.WorldXY, 0) == PointContainment.Inside)) host.Reverse();
            return host;
        }

        /// <summary>
        /// Null or empty ids select every building.
        /// </summary>
        private List<ABuildingBase> Buildings(int[]? ids) =>
            _buildings.GetAllBuildings().Where(b => ids == null || ids.Length == 0 || ids.Contains(b.buildingId)).ToList();

        /// <summary>
        /// A null mask admits every value; an empty one admits none.
        /// </summary>
        private static bool In(int[]? mask, int value) => mask == null || mask.Contains(value);

        /// <summary>
        /// E.g. 0.2 to 0.6 at t 0.5 gives 0.4; a null max keeps min for any t.
        /// </summary>
        private static double Lerp(double min, double? max, double t) => max is double m ? min + (m - min) * t : min;

        /// <summary>0..1 along the level stack or along the unit's bays.</summary>
        private static double Progress(Face face, string axis)
        {
            // Any axis other than 'bay' runs up the levels; e.g. level 2 of 5 gives 2/4 = 0.5. A
            // single bay or level gives 0.
            if (axis == "bay") return face.FaceCount > 1 ? (double)face.FaceId / (face.FaceCount - 1) : 0;
            int levels = face.Building.levels.Count - 1;
            return levels > 1 ? (double)face.Level / (levels - 1) : 0;
        }

        /// <summary>AFacade's gaps: [0] lowers the top, [1] raises the bottom, [2] trims the host's end (right seen from outside), [3] its start.</summary>
        private static double[] Gaps(GappedFacadeParams p) => new[] { p.TopOffset, p.BottomOffset, p.RightOffset, p.LeftOffset };

        /// <summary>
        /// E.g. WindowMullion and CurtainWallGlazing are fixed, RailingMullionMain is not.
        /// </summary>
        private static bool IsFixed(string? part) => part != null && (part.EndsWith("Glazing") || part.EndsWith("Mullion"));

        private static bool IsGlass(string? material) => material != null && material.StartsWith("glass", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Elements without a parsable stack number count as stack 0.
        /// </summary>
        private static int Stack(RhinoObject obj) => int.TryParse(obj.Attributes.GetUserStrings()["Dorsaro_Layer"], out var stack) ? stack : 0;

        private static void Tint(ObjectAttributes attributes, string color)
        {
            // Sets the display colour and keeps the given text as the Color user string.
            attributes.ObjectColor = ColorTranslator.FromHtml(color);
            attributes.SetUserString("Color", color);
        }

        private static void Change(RhinoObject obj, Action<ObjectAttributes> change)
        {
            // Edits a copy and applies it by assigning the copy back to the object.
            var attributes = obj.Attributes.Duplicate();
            change(attributes);
            obj.Attributes = attributes;
        }

        /// <summary>
        /// Distinct building ids, ascending.
        /// </summary>
        private static int[] Ids(IEnumerable<RhinoObject> objects) =>
            objects.Select(o => int.Parse(o.Attributes.GetUserStrings()["Dorsaro_BuildingId"])).Distinct().OrderBy(i => i).ToArray();

        private static int LayerIndex(string name)
        {
            var layer = Doc.Layers.FirstOrDefault(l => l.Name == LayerRoot + name);
            // Reuses a layer with this name or adds one, returning its index.
            return layer?.Index ?? Doc.Layers.Add(new Layer { Name = LayerRoot + name });
        }

        private static Task<FacadeAuthoringResult> Done(bool success, int count, int[]? buildingIds, string message) =>
            Task.FromResult(new FacadeAuthoringResult { Success = success, ComponentCount = count, BuildingIds = buildingIds, Message = message });
    }
}
