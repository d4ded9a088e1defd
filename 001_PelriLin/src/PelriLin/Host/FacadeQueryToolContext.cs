/*
 * Every public query starts from Elements, which walks the active document for meshes stored with
 * the building's id, numbers the matches and applies the filters. The queries then measure areas,
 * group them, list the keys and values present, or work out directions. Directions come from
 * OutwardNormal, which rebuilds the face an element was baked on through
 * FacadeAuthoringToolContext.Hosts from its stored level, unit, face id and division distance.
 * Elements without such a face, such as railings, fall back to the nearest outline segment.
 */
using PelriLin.Tools.Building;
using PelriLin.Tools.Facade;
using Rhino;
using Rhino.Geometry;
using TelmeLor.Architecture;

namespace PelriLin.Host
{
    /// <summary>
    /// Facade queries on the facade elements baked into the active document (meshes on the
    /// Architecture::FacadeComponents layers that carry a building id): their user-string metadata plus the
    /// pseudo-key "layer" (the material-category sub-layer) can be filtered, grouped and listed, and their
    /// meshes measured. Directions are those of the facade face each element was made on.
    /// </summary>
    public class FacadeQueryToolContext : IFacadeQueryToolContext
    {
        private readonly IBuildingToolContext _buildings;

        public FacadeQueryToolContext(IBuildingToolContext buildings) => _buildings = buildings;

        /// <summary>
        /// Index is the position among the matches of one Elements call, so it shifts with the
        /// filters and with the document's objects.
        /// </summary>
        private record Element(int Index, string Layer, Dictionary<string, string> Metadata, Mesh Mesh);

        public List<FacadeElementData> ScanFacadeElements(int buildingId, Dictionary<string, string>? filters = null) =>
            Elements(buildingId, filters).Select(e => new FacadeElementData
            {
                Index = e.Index,
                Layer = e.Layer,
                Metadata = e.Metadata,
                Area = Area(e.Mesh)
            }).ToList();

        public Dictionary<string, double> ComputeAreasByGroup(int buildingId, string groupByKey, Dictionary<string, string>? filters = null) =>
            Elements(buildingId, filters).GroupBy(e => Value(e, groupByKey) ?? "(none)")
                .ToDictionary(g => g.Key, g => g.Sum(e => Area(e.Mesh)));

        public Dictionary<string, List<string>> GetAvailableMetadataSchema(int buildingId)
        {
            var elements = Elements(buildingId, null);
            // Keys of all elements plus 'layer', each with its distinct non-null values sorted;
            // with no elements the result is empty.
            return elements.SelectMany(e => e.Metadata.Keys).Append("layer").Distinct()
                .Where(_ => elements.Count > 0)
                .ToDictionary(key => key, key => elements.Select(e => Value(e, key)).Where(v => v != null).Distinct().OrderBy(v => v).ToList());
        }

        public List<FacadeGeometryInfo> GetGeometryInfo(int buildingId, Dictionary<string, string>? filters = null)
        {
            var building = _buildings.GetCurrentBuilding(buildingId);
            // Face hosts per division distance, built once per call and shared by all its
            // elements.
            var hosts = new Dictionary<double, Dictionary<(int Level, int Unit, int FaceId), Curve>>();
            return Elements(buildingId, filters).Select(e =>
            {
                var mass = AreaMassProperties.Compute(e.Mesh);
                // Without mass properties the centroid falls back to the box centre and the area
                // to 0.
                var centroid = mass?.Centroid ?? e.Mesh.GetBoundingBox(true).Center;
                var box = e.Mesh.GetBoundingBox(true);
                var normal = OutwardNormal(building, e.Metadata, centroid, hosts);
                return new FacadeGeometryInfo
                {
                    Index = e.Index,
                    Area = mass?.Area ?? 0,
                    Centroid = ToArray(centroid),
                    AverageNormal = new[] { normal.X, normal.Y, normal.Z },
                    BboxMin = ToArray(box.Min),
                    BboxMax = ToArray(box.Max),
                    CardinalDirection = normal.IsZero ? null : FacadeAuthoringToolContext.Cardinal(normal),
                    Metadata = e.Metadata
                };
            }).ToList();
        }

        /// <summary>The building's baked facade meshes that match every filter, numbered in document order.</summary>
        private static List<Element> Elements(int buildingId, Dictionary<string, string>? filters)
        {
            var doc = RhinoDoc.ActiveDoc;
            var elements = new List<Element>();
            foreach (var obj in doc.Objects)
            {
                var strings = obj.Attributes.GetUserStrings();
                // Only meshes whose stored building id equals the id's text are taken; their layer
                // is not checked.
                if (obj.Geometry is not Mesh mesh || strings["Dorsaro_BuildingId"] != buildingId.ToString()) continue;
                // Only the last segment of the full path is kept, e.g. glazing.
                var layer = doc.Layers[obj.Attributes.LayerIndex]?.FullPath ?? string.Empty;
                // Index is the count of matches so far, so numbers stay consecutive among the
                // elements that pass the filters.
                var element = new Element(elements.Count, layer.Split("::").Last(), strings.AllKeys.ToDictionary(k => k, k => strings[k]), mesh);
                // Filters compare case-insensitively; a missing key reads as null and fails any
                // non-null filter.
                if (filters == null || filters.All(f => string.Equals(Value(element, f.Key), f.Value, StringComparison.OrdinalIgnoreCase)))
                    elements.Add(element);
            }
            return elements;
        }

        /// <summary>
        /// 'layer' in any case reads the sub-layer; other keys match case-sensitively and give null
        /// when absent.
        /// </summary>
        private static string? Value(Element element, string key) =>
            key.Equals("layer", StringComparison.OrdinalIgnoreCase) ? element.Layer : element.Metadata.GetValueOrDefault(key);

        private static double Area(Mesh mesh) => AreaMassProperties.Compute(mesh)?.Area ?? 0;

        /// <summary>The outward normal of the face the element was made on (Dorsaro_FaceID); for an element of no unit (railings), the segment of the level's facade outline nearest the element.</summary>
        private static Vector3d OutwardNormal(ABuildingBase? building, Dictionary<string, string> metadata, Point3d centroid,
            Dictionary<double, Dictionary<(int Level, int Unit, int FaceId), Curve>> hosts)
        {
            // Dorsaro_Level must be present and an integer.
            int level = int.Parse(metadata["Dorsaro_Level"]);
            var outlines = building?.GetLevelFacadeOutlineByLevel(level) ?? new List<Curve>();
            // Only elements storing both a unit and a division distance rebuild their host by key;
            // railings store no unit and fall through.
            var face = building != null && int.TryParse(metadata.GetValueOrDefault("Dorsaro_UnitID"), out var unit) && double.TryParse(metadata.GetValueOrDefault("Dorsaro_DivisionDistance"), out var bay)
                ? (hosts.TryGetValue(bay, out var faces) ? faces : hosts[bay] = FacadeAuthoringToolContext.Hosts(building, bay)).GetValueOrDefault((level, unit, int.Parse(metadata["Dorsaro_FaceID"])))
                : null;
            // Otherwise, or when the key is not found, the outline segment closest to the centroid
            // serves as host.
            face ??= outlines.SelectMany(c => c.DuplicateSegments()).MinBy(s => s.ClosestPoint(centroid, out var t) ? s.PointAt(t).DistanceTo(centroid) : double.MaxValue);
            // No building or no outline gives a zero normal, which GetGeometryInfo turns into a
            // null direction.
            if (face == null) return Vector3d.Zero;
            var host = FacadeAuthoringToolContext.Outward(face, outlines);
            var normal = Vector3d.CrossProduct(host.PointAtEnd - host.PointAtStart, Vector3d.ZAxis);
            normal.Unitize();
            return normal;
        }

        private static double[] ToArray(Point3d p) => new[] { p.X, p.Y, p.Z };
    }
}
