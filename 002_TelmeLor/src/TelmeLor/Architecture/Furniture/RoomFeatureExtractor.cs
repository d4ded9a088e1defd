/*
 * Turns an ARoom of an AUnit into a RoomFeatureSet that describes its size, its boundary segments
 * as walls, the doors and windows on them and the room types next to it. Extract fills in the
 * basic measures first, then runs five steps in a fixed order. Wall segments are cut from the
 * boundary, and the later steps mark facade walls, attach openings to their nearest wall and read
 * neighbours from the unit's half-edge space mesh. ExtractAll repeats this for every room of a
 * unit and drops rooms that fail the boundary check.
 */
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using SpatialSlur.Meshes;
using SpatialSlur.Rhino;

namespace TelmeLor.Architecture.Furniture
{
    /// <summary>
    /// Index is the boundary segment number, which can differ from the wall's position in
    /// WallSegments once short segments are skipped; OpeningFeature.WallIndex uses the position.
    /// </summary>
    public class WallFeature
    {
        public int Index { get; set; }
        public Point3d Start { get; set; }
        public Point3d End { get; set; }
        public double Length { get; set; }
        public bool IsFacade { get; set; }
        public bool HasDoor { get; set; }
        public bool HasWindow { get; set; }
        public string Orientation { get; set; }
    }

    public class OpeningFeature
    {
        public Point3d Position { get; set; }
        public double Width { get; set; }
        public int WallIndex { get; set; }
        public string Type { get; set; }
    }

    /// <summary>
    /// Width is always the larger horizontal span of the boundary's bounding box and Depth the
    /// smaller one.
    /// </summary>
    public class RoomFeatureSet
    {
        public int RoomIndex { get; set; } = -1;
        public string RoomType { get; set; }
        public double Area { get; set; }
        public double Width { get; set; }
        public double Depth { get; set; }
        public double AspectRatio { get; set; }
        public Point3d Center { get; set; }
        public double Elevation { get; set; }
        public Polyline Boundary { get; set; }
        public List<WallFeature> WallSegments { get; set; } = new List<WallFeature>();
        public List<OpeningFeature> Doors { get; set; } = new List<OpeningFeature>();
        public List<OpeningFeature> Windows { get; set; } = new List<OpeningFeature>();
        public List<string> AdjacentRoomTypes { get; set; } = new List<string>();
    }

    public class RoomFeatureExtractor
    {
        /// <summary>
        /// Returns null for a missing or invalid boundary. Otherwise it returns a feature set,
        /// which may have no walls, openings or neighbours when the unit lacks the data.
        /// </summary>
        public RoomFeatureSet Extract(AUnit unit, ARoom room, int roomIndex = -1)
        {
            if (room == null || room.boundary == null || !room.boundary.IsValid)
                return null;

            // Stored area and center are preferred; a non-positive area or an Unset center is
            // recomputed from the boundary. Elevation comes from the first boundary vertex.
            var features = new RoomFeatureSet
            {
                RoomIndex = roomIndex,
                RoomType = room.type,
                Area = room.area > 0 ? room.area : ComputeArea(room.boundary),
                Center = room.center != Point3d.Unset ? room.center : ComputeCentroid(room.boundary),
                Boundary = room.boundary,
                Elevation = room.boundary[0].Z
            };

            // Spans are measured on the axis-aligned box, so a 6 by 4 room gives width 6, depth 4
            // and aspect ratio 1.5, while a rotated room reports its box, not its sides.
            var bbox = new BoundingBox(room.boundary.ToArray());
            double spanX = bbox.Max.X - bbox.Min.X;
            double spanY = bbox.Max.Y - bbox.Min.Y;
            features.Width = System.Math.Max(spanX, spanY);
            features.Depth = System.Math.Min(spanX, spanY);
            // Rooms thinner than 0.001 get aspect ratio 1 instead of a division by near zero.
            features.AspectRatio = features.Depth > 0.001 ? features.Width / features.Depth : 1.0;

            // The later steps all read WallSegments, so this call must come first.
            ExtractWallSegments(features, room.boundary);
            ClassifyWalls(unit, room, features);
            MapDoorsToWalls(unit, features);
            MapWindowsToWalls(unit, features);
            ExtractAdjacencies(unit, room, features);

            return features;
        }

        /// <summary>
        /// RoomIndex is the position in unit.rooms, so skipped rooms leave gaps in the indices of
        /// the results.
        /// </summary>
        public List<RoomFeatureSet> ExtractAll(AUnit unit)
        {
            var results = new List<RoomFeatureSet>();
            if (unit?.rooms == null)
                return results;

            for (int i = 0; i < unit.rooms.Count; i++)
            {
                var room = unit.rooms[i];
                var features = Extract(unit, room, i);
                if (features != null)
                    results.Add(features);
            }
            return results;
        }

        /// <summary>
        /// Segment i runs from vertex i to vertex i + 1. Segments shorter than 0.01 are dropped,
        /// which leaves a gap in the Index sequence.
        /// </summary>
        private void ExtractWallSegments(RoomFeatureSet features, Polyline boundary)
        {
            int count = boundary.IsClosed ? boundary.Count - 1 : boundary.Count - 1;
            for (int i = 0; i < count; i++)
            {
                Point3d start = boundary[i];
                Point3d end = boundary[i + 1];
                Vector3d dir = end - start;
                double length = dir.Length;

                if (length < 0.01)
                    continue;

                features.WallSegments.Add(new WallFeature
                {
                    Index = i,
                    Start = start,
                    End = end,
                    Length = length,
                    IsFacade = false,
                    HasDoor = false,
                    HasWindow = false,
                    Orientation = ComputeOrientation(dir)
                });
            }
        }

        /// <summary>
        /// A wall counts as a facade wall when its midpoint lies within 0.3 of a segment of the
        /// unit's facade polyline that runs nearly parallel to it, with |cos| above 0.95 (about 18
        /// degrees). The step is skipped when the unit has no space mesh faces or no valid facade
        /// polyline.
        /// </summary>
        private void ClassifyWalls(AUnit unit, ARoom room, RoomFeatureSet features)
        {
            if (unit?.spaceMesh == null || unit.spaceMesh.Faces.Count == 0)
                return;

            var unitFacade = unit.GetFacadePolyline();
            if (unitFacade == null || !unitFacade.IsValid)
                return;

            foreach (var wall in features.WallSegments)
            {
                Point3d mid = (wall.Start + wall.End) * 0.5;
                Vector3d wallDir = wall.End - wall.Start;
                wallDir.Unitize();

                // Runs a quick test against the whole facade before checking its segments one by
                // one; the first matching segment ends the search.
                Point3d closest = unitFacade.ClosestPoint(mid);
                double dist = mid.DistanceTo(closest);

                if (dist < 0.3)
                {
                    for (int i = 0; i < unitFacade.Count - 1; i++)
                    {
                        Point3d a = unitFacade[i];
                        Point3d b = unitFacade[i + 1];
                        var line = new Line(a, b);
                        var pt = line.ClosestPoint(mid, true);
                        if (pt.DistanceTo(mid) < 0.3)
                        {
                            Vector3d facadeDir = b - a;
                            facadeDir.Unitize();
                            double dot = System.Math.Abs(wallDir * facadeDir);
                            if (dot > 0.95)
                            {
                                wall.IsFacade = true;
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Every door of the unit is tested against this room's walls, so only the distance limit
        /// keeps doors of other rooms out. Each door goes to the wall whose clamped nearest point
        /// is closest, and only the origin of its plane is used.
        /// </summary>
        private void MapDoorsToWalls(AUnit unit, RoomFeatureSet features)
        {
            if (unit?.doorTransforms == null)
                return;

            foreach (var kvp in unit.doorTransforms)
            {
                Plane plane = kvp.Key;
                Point3d doorPos = plane.Origin;
                double doorWidth = unit.unitAttributes.doorWidth > 0
                    ? unit.unitAttributes.doorWidth : 0.85;

                int bestWall = -1;
                double bestDist = double.MaxValue;

                for (int i = 0; i < features.WallSegments.Count; i++)
                {
                    var wall = features.WallSegments[i];
                    var line = new Line(wall.Start, wall.End);
                    double t = line.ClosestParameter(doorPos);

                    // Projections that fall past an end by up to 5% of the wall length still count
                    // and are then clamped onto the wall.
                    if (t < -0.05 || t > 1.05)
                        continue;

                    t = System.Math.Max(0.0, System.Math.Min(1.0, t));
                    Point3d closest = line.PointAt(t);
                    double dist = closest.DistanceTo(doorPos);

                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        bestWall = i;
                    }
                }

                // The limit is 0.6 of the door width, held between 0.35 and 0.6: the default width
                // of 0.85 gives 0.51.
                double maxDist = System.Math.Min(0.6, System.Math.Max(0.35, doorWidth * 0.6));
                if (bestWall >= 0 && bestDist < maxDist)
                {
                    features.WallSegments[bestWall].HasDoor = true;
                    features.Doors.Add(new OpeningFeature
                    {
                        Position = doorPos,
                        Width = doorWidth,
                        WallIndex = bestWall,
                        Type = "door"
                    });
                }
            }
        }

        /// <summary>
        /// Runs the same search as for doors, applied to window planes, with a default width of
        /// 1.2.
        /// </summary>
        private void MapWindowsToWalls(AUnit unit, RoomFeatureSet features)
        {
            if (unit?.windowTransforms == null)
                return;

            foreach (var plane in unit.windowTransforms)
            {
                Point3d windowPos = plane.Origin;
                double windowWidth = unit.unitAttributes.windowWidthMain > 0
                    ? unit.unitAttributes.windowWidthMain : 1.2;

                int bestWall = -1;
                double bestDist = double.MaxValue;

                for (int i = 0; i < features.WallSegments.Count; i++)
                {
                    var wall = features.WallSegments[i];
                    var line = new Line(wall.Start, wall.End);
                    double t = line.ClosestParameter(windowPos);

                    if (t < -0.05 || t > 1.05)
                        continue;

                    t = System.Math.Max(0.0, System.Math.Min(1.0, t));
                    Point3d closest = line.PointAt(t);
                    double dist = closest.DistanceTo(windowPos);

                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        bestWall = i;
                    }
                }

                // Windows use 0.4 of their width: the default 1.2 gives 0.48, inside the 0.35 to
                // 0.6 range.
                double maxDist = System.Math.Min(0.6, System.Math.Max(0.35, windowWidth * 0.4));
                if (bestWall >= 0 && bestDist < maxDist)
                {
                    features.WallSegments[bestWall].HasWindow = true;
                    features.Windows.Add(new OpeningFeature
                    {
                        Position = windowPos,
                        Width = windowWidth,
                        WallIndex = bestWall,
                        Type = "window"
                    });
                }
            }
        }

        /// <summary>
        /// Finds this room's face in the space mesh by type and by an exact vertex-by-vertex match
        /// with the boundary. It then walks the face's edge loop and collects the types of the
        /// faces across each edge. Neighbours of the room's own type and untyped ones are left out,
        /// and each type is listed once.
        /// </summary>
        private void ExtractAdjacencies(AUnit unit, ARoom room, RoomFeatureSet features)
        {
            if (unit?.spaceMesh == null || unit.spaceMesh.Faces.Count < 2)
                return;

            SpatialSlur.Meshes.HeMesh3d.Face currentRoomFace = null;
            foreach (var face in unit.spaceMesh.Faces)
            {
                string typeAttr = face.GetAttribute("type") as string;
                if (typeAttr == room.type && face.ToPolyline().SequenceEqual(room.boundary))
                {
                    currentRoomFace = face;
                    break;
                }
            }

            if (currentRoomFace == null)
                return;

            var adjacentTypes = new HashSet<string>();
            var firstEdge = currentRoomFace.First;
            if (firstEdge == null)
                return;

            // The loop stops when it returns to the first edge or meets a missing next edge.
            var edge = firstEdge;
            do
            {
                var twin = edge.Twin;
                if (twin?.Face != null && twin.Face != currentRoomFace)
                {
                    string neighborType = twin.Face.GetAttribute("type") as string;
                    if (!string.IsNullOrEmpty(neighborType) && neighborType != room.type)
                        adjacentTypes.Add(neighborType);
                }
                edge = edge.Next;
            }
            while (edge != null && edge != firstEdge);

            features.AdjacentRoomTypes = adjacentTypes.ToList();
        }

        /// <summary>
        /// Names the dominant horizontal axis of the direction: (3, -1) gives E and (0, -2) gives
        /// S, while a tie such as (1, 1) goes to the Y axis and gives N.
        /// </summary>
        private string ComputeOrientation(Vector3d direction)
        {
            direction.Unitize();
            double absX = System.Math.Abs(direction.X);
            double absY = System.Math.Abs(direction.Y);
            if (absX > absY)
                return direction.X > 0 ? "E" : "W";
            return direction.Y > 0 ? "N" : "S";
        }

        /// <summary>
        /// Returns 0 for fewer than three points or when the area computation fails.
        /// </summary>
        private double ComputeArea(Polyline polyline)
        {
            if (polyline == null || polyline.Count < 3)
                return 0;
            AreaMassProperties amp = AreaMassProperties.Compute(polyline.ToNurbsCurve(), 0.001);
            return amp?.Area ?? 0;
        }

        /// <summary>
        /// Returns Point3d.Unset on the same failures.
        /// </summary>
        private Point3d ComputeCentroid(Polyline polyline)
        {
            if (polyline == null || polyline.Count < 3)
                return Point3d.Unset;
            AreaMassProperties amp = AreaMassProperties.Compute(polyline.ToNurbsCurve(), 0.001);
            return amp?.Centroid ?? Point3d.Unset;
        }
    }
}
