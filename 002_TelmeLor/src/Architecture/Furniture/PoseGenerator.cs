/*
 * Builds candidate placements for one furniture block in a room. GeneratePoses samples positions
 * along interior walls, inside the room, or both, according to the block's placement type. It then
 * drops poses whose footprint corners leave the room boundary or that clash with poses already
 * placed, and numbers the rest. Each pose carries a footprint rectangle, a larger clearance
 * rectangle and a transform from block-local to world coordinates. Wall poses put the block's
 * local X axis on the wall's inward normal, while center poses turn about the block's center by
 * angles taken from the wall directions. IsPointInsidePolyline, an even-odd crossing test on
 * closed polylines, does the containment work for the boundary checks and the overlap checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace TelmeLor.Architecture.Furniture
{
    /// <summary>
    /// Has no state besides two sampling constants, so one instance can serve any number of blocks
    /// and rooms.
    /// </summary>
    public class PoseGenerator
    {
        /// <summary>
        /// Also used as the offset of the eight-point ring around the room center in roomCenter
        /// mode.
        /// </summary>
        private const double WallSampleStep = 0.3; // Sample every 30 cm along walls
        /// <summary>
        /// Spacing for anyCenter grid scanning, applied before the cap of 6 points per axis.
        /// </summary>
        private const double CenterGridStep = 0.5; // Grid resolution for center placement

        /// <summary>
        /// Generates a set of spatial placements for a given block.
        /// Yields poses inside the room boundaries with their clearance zones,
        /// and immediately prunes positions that already collide with placed blocks.
        /// </summary>
        public List<PlacementPose> GeneratePoses(FurnitureBlock block, RoomFeatureSet roomFeatures, List<PlacementPose> alreadyPlaced = null)
        {
            // Both generators can contribute: a block of type any that also requires a wall gets
            // wall and center poses, while a type that matches neither branch and has no
            // RequiresWall yields an empty list.
            var poses = new List<PlacementPose>();

            // Generate poses based on placement allegiance
            if (block.PlacementType == EPlacementType.wall || block.Constraints.RequiresWall)
            {
                poses.AddRange(GenerateWallPoses(block, roomFeatures));
            }
            
            if (block.PlacementType == EPlacementType.center || block.PlacementType == EPlacementType.any)
            {
                poses.AddRange(GenerateCenterPoses(block, roomFeatures));
            }

            // Prune out-of-bounds poses
            poses = PruneOutOfBounds(poses, roomFeatures.Boundary);

            // Prune poses that collide with ALREADY PLACED blocks
            if (alreadyPlaced != null && alreadyPlaced.Count > 0)
            {
                // Candidates are tested only against the placed poses, not against each other, so
                // overlapping candidates for this block are all kept.
                poses = PruneCollisions(poses, alreadyPlaced);
            }

            // Reindex poses
            for (int i = 0; i < poses.Count; i++)
                poses[i].PoseIndex = i;

            // PoseIndex now equals each pose's position in the returned list, from 0 to Count - 1,
            // after pruning has removed entries.
            return poses;
        }

        // ==========================================
        // WALL PLACEMENT SAMPLING
        // ==========================================
        private List<PlacementPose> GenerateWallPoses(FurnitureBlock block, RoomFeatureSet roomFeatures)
        {
            var poses = new List<PlacementPose>();
            // With no preference set, wall sampling is evenly spaced along the wall; the center
            // generator applies its own default of roomCenter.
            var pref = block.Constraints.PlacementPreference ?? "flexibleAlongWall";

            foreach (var wall in roomFeatures.WallSegments)
            {
                // Facade walls are skipped for every block; short walls are skipped only when the
                // block requires a wall, and walls with doors only when it avoids door proximity.
                if (wall.IsFacade) continue;

                if (block.Constraints.RequiresWall && wall.Length < block.Constraints.MinWallLength) continue;
                if (block.Constraints.AvoidDoorProximity && wall.HasDoor) continue;

                // Wall direction and inward normal
                var dir = wall.End - wall.Start;
                // Unitized so that localPos below is a distance in model units along the wall.
                dir.Unitize();

                // Left-hand perpendicular of the wall direction; a point 0.1 off the midpoint on
                // that side decides whether it faces into the room, and it is flipped if not. For
                // a wall from (0,0) to (4,0) the normal is (0,1) and the test point is (2,0.1).
                var normal = new Vector3d(-dir.Y, dir.X, 0);
                var mid = (wall.Start + wall.End) * 0.5;
                var testPt = mid + normal * 0.1;
                if (!IsPointInsidePolyline(testPt, roomFeatures.Boundary))
                    normal = -normal;

                // Block extents along wall
                double blockDepth = block.BboxY;
                double blockWidth = block.BboxX;
                // Room left for the block's center to travel: a wall 3.0 long with BboxY 1.0 gives
                // 2.0.
                double availableWidth = wall.Length - blockDepth;
                // Overhangs up to 0.01 are tolerated and clamped to zero, which leaves the block
                // centered on the wall; anything larger skips the wall.
                if (availableWidth < -0.01) continue;
                availableWidth = Math.Max(0.0, availableWidth);

                // Build candidate positions
                var posFactors = new List<double>();
                // Factors are fractions of availableWidth: 0 puts the block's edge at the wall
                // start and 1 puts it at the wall end.
                if (pref == "centeredOnWall")
                {
                    posFactors.Add(0.5);
                    // The off-center options are added only when there is more than one sample
                    // step of travel.
                    if (availableWidth > WallSampleStep) { posFactors.Add(0.3); posFactors.Add(0.7); }
                }
                else if (pref == "avoidCenterNearDoor")
                {
                    // Four fixed positions that leave out the middle of the wall.
                    posFactors.Add(0.1); posFactors.Add(0.3); posFactors.Add(0.7); posFactors.Add(0.9);
                }
                else
                {
                    // One sample per 0.3 of travel plus one, capped at 10 and spread evenly to
                    // include both ends; 1.0 of travel gives 4 samples at 0, 1/3, 2/3 and 1, and
                    // less than 0.3 gives a single centered sample.
                    int numSamples = Math.Max(1, (int)(availableWidth / WallSampleStep) + 1);
                    numSamples = Math.Min(numSamples, 10);
                    for (int i = 0; i < numSamples; i++)
                    {
                        double factor = numSamples == 1 ? 0.5 : (double)i / (numSamples - 1);
                        posFactors.Add(factor);
                    }
                }

                foreach (double f in posFactors)
                {
                    double factor = Math.Max(0.0, Math.Min(1.0, f));
                    // Worked example: wall 3.0, BboxY 1.0 and factor 0.5 give 0.5 + 0.5 * 2.0 =
                    // 1.5, the wall midpoint.
                    double localPos = blockDepth * 0.5 + factor * availableWidth;
                    var pt = wall.Start + dir * localPos;

                    // The pose rotation is the inward normal's heading in degrees, in the -180 to
                    // 180 range that Atan2 returns.
                    double rotDeg = Math.Atan2(normal.Y, normal.X) * (180.0 / Math.PI);
                    var pose = CreateWallPose(block, pt, rotDeg, normal, dir, blockWidth, blockDepth, wall.Index);
                    if (pose != null) poses.Add(pose);
                }
            }

            return poses;
        }

        /// <summary>
        /// Builds a pose whose near edge sits on the wall at posOnWall: depth runs along inward,
        /// and width runs along the wall centered on posOnWall.
        /// </summary>
        private PlacementPose CreateWallPose(FurnitureBlock block, Point3d posOnWall, double rotDeg, Vector3d inward, Vector3d along, double depth, double width, int wallIndex)
        {
            double elevation = posOnWall.Z;
            double halfWidth = width * 0.5;
            // The footprint's wall-side edge is set 0.005 into the room so its corners do not lie
            // on the boundary edge, where the crossing test in PruneOutOfBounds can go either way.
            double epsilon = 0.005;

            // Footprint
            Point3d f0 = posOnWall - along * halfWidth + inward * epsilon;
            Point3d f1 = posOnWall + along * halfWidth + inward * epsilon;
            Point3d f2 = posOnWall + along * halfWidth + inward * depth;
            Point3d f3 = posOnWall - along * halfWidth + inward * depth;
            Polyline footprint = new Polyline(new[] { f0, f1, f2, f3, f0 });

            // Full clearance zone
            double blockCL = block.ClearanceLeft;
            double blockCR = block.ClearanceRight;
            double blockCF = block.ClearanceFront;
            double blockCB = block.ClearanceBack;

            // Clearance reaches left and right along the wall, forward past the block's depth, and
            // back by ClearanceBack behind the wall line, so it can extend outside the room.
            Point3d c0 = posOnWall - along * (halfWidth + blockCL) - inward * blockCB;
            Point3d c1 = posOnWall + along * (halfWidth + blockCR) - inward * blockCB;
            Point3d c2 = posOnWall + along * (halfWidth + blockCR) + inward * (depth + blockCF);
            Point3d c3 = posOnWall - along * (halfWidth + blockCL) + inward * (depth + blockCF);
            Polyline clearanceZone = new Polyline(new[] { c0, c1, c2, c3, c0 });

            // Transform
            Transform xform = new Transform(1.0);
            // The columns map block-local axes to world: local X to the inward normal, local Y to
            // the wall direction, and the origin to posOnWall at its Z; a local point (d, 0, 0)
            // lands d into the room from posOnWall.
            xform.M00 = inward.X; xform.M01 = along.X; xform.M02 = 0; xform.M03 = posOnWall.X;
            xform.M10 = inward.Y; xform.M11 = along.Y; xform.M12 = 0; xform.M13 = posOnWall.Y;
            xform.M20 = 0;        xform.M21 = 0;       xform.M22 = 1; xform.M23 = elevation;
            xform.M30 = 0;        xform.M31 = 0;       xform.M32 = 0; xform.M33 = 1;

            return new PlacementPose
            {
                CandidateId = block.Id,
                Position = posOnWall,
                RotationDegrees = rotDeg,
                WallIndex = wallIndex,
                Transform = xform,
                Footprint = footprint,
                ClearanceZone = clearanceZone
            };
        }

        // ==========================================
        // CENTER PLACEMENT SAMPLING
        // ==========================================
        private List<PlacementPose> GenerateCenterPoses(FurnitureBlock block, RoomFeatureSet roomFeatures)
        {
            var poses = new List<PlacementPose>();

            // Wall-aligned rotations
            double[] wallRotations = GetWallDerivedRotations(roomFeatures);

            // Defaults to roomCenter; any other value, including a wall preference on a block of
            // type any, falls through to grid scanning.
            var pref = block.Constraints.PlacementPreference ?? "roomCenter";

            if (pref == "roomCenter")
            {
                foreach (double rot in wallRotations)
                {
                    // The exact room center gets every wall-derived rotation; it is not checked
                    // against the boundary here, only by the later footprint pruning.
                    var pose = CreateCenterPose(block, roomFeatures.Center, rot, roomFeatures.Elevation);
                    if (pose != null) poses.Add(pose);
                }

                // Eight neighbours on a 3x3 ring 0.3 from the center, each kept only if its point
                // is inside the boundary, all with the longest wall's heading.
                double step = WallSampleStep;
                for (int ix = -1; ix <= 1; ix++)
                {
                    for (int iy = -1; iy <= 1; iy++)
                    {
                        if (ix == 0 && iy == 0) continue;
                        var pt = new Point3d(
                            roomFeatures.Center.X + ix * step,
                            roomFeatures.Center.Y + iy * step,
                            roomFeatures.Elevation);

                        if (!IsPointInsidePolyline(pt, roomFeatures.Boundary)) continue;

                        double rot = GetBestRotationForRoom(roomFeatures);
                        var pose = CreateCenterPose(block, pt, rot, roomFeatures.Elevation);
                        if (pose != null) poses.Add(pose);
                    }
                }

                return poses;
            }

            // anyCenter grid scanning
            var bbox = new BoundingBox(roomFeatures.Boundary.ToArray());
            // Inset from the boundary's bounding box: the larger of front and left clearance plus
            // half the larger block side. For clearances of 0.6 and 0.4 and a block 2.0 by 1.0,
            // the inset is 0.6 + 1.0 = 1.6 on every side.
            double centerMargin = Math.Max(block.ClearanceFront, block.ClearanceLeft) + Math.Max(block.BboxX, block.BboxY) * 0.5;
            double minX = bbox.Min.X + centerMargin;
            double maxX = bbox.Max.X - centerMargin;
            double minY = bbox.Min.Y + centerMargin;
            double maxY = bbox.Max.Y - centerMargin;

            // When the inset leaves no span on either axis, the room center is used with every
            // rotation instead.
            if (minX >= maxX || minY >= maxY)
            {
                var pt = roomFeatures.Center;
                foreach (double rot in wallRotations)
                {
                    var pose = CreateCenterPose(block, pt, rot, roomFeatures.Elevation);
                    if (pose != null) poses.Add(pose);
                }
                return poses;
            }

            // Points per axis are span / 0.5 truncated plus one, capped at 6 and spread to include
            // both ends; a span of 1.2 gives 3 points at minX, minX + 0.6 and maxX.
            int xSteps = Math.Max(1, (int)((maxX - minX) / CenterGridStep) + 1);
            int ySteps = Math.Max(1, (int)((maxY - minY) / CenterGridStep) + 1);
            xSteps = Math.Min(xSteps, 6);
            ySteps = Math.Min(ySteps, 6);

            for (int x = 0; x < xSteps; x++)
            {
                double fx = xSteps == 1 ? 0.5 : (double)x / (xSteps - 1);
                double gx = minX + fx * (maxX - minX);
                for (int y = 0; y < ySteps; y++)
                {
                    double fy = ySteps == 1 ? 0.5 : (double)y / (ySteps - 1);
                    double gy = minY + fy * (maxY - minY);
                    var pt = new Point3d(gx, gy, roomFeatures.Elevation);

                    // A grid laid over the bounding box can fall outside a concave boundary, so
                    // each point is checked before any poses are made for it.
                    if (!IsPointInsidePolyline(pt, roomFeatures.Boundary)) continue;

                    foreach (double rot in wallRotations)
                    {
                        var pose = CreateCenterPose(block, pt, rot, roomFeatures.Elevation);
                        if (pose != null) poses.Add(pose);
                    }
                }
            }

            return poses;
        }

        /// <summary>
        /// Returns the heading of the longest wall from its start to its end, in the -180 to 180
        /// range of Atan2, with ties going to the first such wall in list order. With no walls it
        /// returns 0 when the boundary's box is at least as wide in X as in Y, and 90 otherwise.
        /// </summary>
        private double GetBestRotationForRoom(RoomFeatureSet roomFeatures)
        {
            if (roomFeatures.WallSegments == null || roomFeatures.WallSegments.Count == 0)
            {
                var bbox = new BoundingBox(roomFeatures.Boundary.ToArray());
                double width = bbox.Max.X - bbox.Min.X;
                double depth = bbox.Max.Y - bbox.Min.Y;
                return width >= depth ? 0.0 : 90.0;
            }

            var longestWall = roomFeatures.WallSegments.OrderByDescending(w => w.Length).First();
            var dir = longestWall.End - longestWall.Start;
            return Math.Atan2(dir.Y, dir.X) * (180.0 / Math.PI);
        }

        /// <summary>
        /// Returns each distinct wall axis in both directions, normalized to 0 to 360; walls along
        /// 0 and 90 degrees give 0, 180, 90 and 270. Without walls it returns the four cardinal
        /// angles.
        /// </summary>
        private double[] GetWallDerivedRotations(RoomFeatureSet roomFeatures)
        {
            var wallAngles = GetUniqueWallAngles(roomFeatures);
            if (wallAngles.Count == 0)
                return new double[] { 0.0, 90.0, 180.0, 270.0 };

            var angles = new List<double>();
            foreach (double wa in wallAngles)
            {
                angles.Add(NormalizeAngle(wa));
                angles.Add(NormalizeAngle(wa + 180.0));
            }
            
            var uniqueAngles = new List<double>();
            foreach (var a in angles)
            {
                bool dup = false;
                foreach (var u in uniqueAngles)
                {
                    // The difference is normalized to 0 to 360, so values under 3 or over 357 both
                    // mean within 3 degrees across the 0/360 wrap.
                    double diff = Math.Abs(NormalizeAngle(a - u));
                    if (diff < 3.0 || diff > 357.0) { dup = true; break; }
                }
                if (!dup) uniqueAngles.Add(a);
            }
            return uniqueAngles.ToArray();
        }

        /// <summary>
        /// Folds wall directions into 0 to 180 so that walls running in opposite directions count
        /// once. Angles within 5 degrees are merged into the first one seen, including across the
        /// 180 wrap, as with 1 and 179.
        /// </summary>
        private List<double> GetUniqueWallAngles(RoomFeatureSet roomFeatures)
        {
            var angles = new List<double>();
            if (roomFeatures.WallSegments == null) return angles;
            
            foreach (var w in roomFeatures.WallSegments)
            {
                var dir = w.End - w.Start;
                double angle = Math.Atan2(dir.Y, dir.X) * (180.0 / Math.PI);
                angle = NormalizeAngle(angle);
                if (angle >= 180.0) angle -= 180.0;
                
                bool dup = false;
                foreach (var a in angles)
                {
                    double diff = Math.Abs(angle - a);
                    if (diff < 5.0 || diff > 175.0) { dup = true; break; }
                }
                if (!dup) angles.Add(angle);
            }
            return angles;
        }

        /// <summary>
        /// C# % keeps the sign of the dividend, so -90 % 360 is -90 and the correction gives 270;
        /// results fall between 0 and 360.
        /// </summary>
        private static double NormalizeAngle(double degrees)
        {
            degrees = degrees % 360.0;
            if (degrees < 0.0) degrees += 360.0;
            return degrees;
        }

        /// <summary>
        /// Centers a BboxX by BboxY rectangle on the origin, rotates it about the origin and then
        /// moves it to position; the position vector supplies the Z of the pose.
        /// </summary>
        private PlacementPose CreateCenterPose(FurnitureBlock block, Point3d position, double rotationDeg, double elevation)
        {
            double angleRad = rotationDeg * (Math.PI / 180.0);
            double halfW = block.BboxX * 0.5;
            double halfD = block.BboxY * 0.5;

            var pFootprintLocal = new Polyline(new[] {
                new Point3d(-halfW, -halfD, 0),
                new Point3d(halfW, -halfD, 0),
                new Point3d(halfW, halfD, 0),
                new Point3d(-halfW, halfD, 0),
                new Point3d(-halfW, -halfD, 0)
            });

            // Clearance is symmetric, using the larger of left/right and the larger of front/back
            // on both sides, so the zone does not depend on which way the block faces. A block 1.0
            // wide with left 0.2 and right 0.4 gives cLX 0.5 + 0.4 = 0.9.
            double cLX = halfW + Math.Max(block.ClearanceLeft, block.ClearanceRight);
            double cLY = halfD + Math.Max(block.ClearanceFront, block.ClearanceBack);

            var pClearanceLocal = new Polyline(new[] {
                new Point3d(-cLX, -cLY, 0),
                new Point3d(cLX, -cLY, 0),
                new Point3d(cLX, cLY, 0),
                new Point3d(-cLX, cLY, 0),
                new Point3d(-cLX, -cLY, 0)
            });

            var rotXform = Transform.Rotation(angleRad, Vector3d.ZAxis, Point3d.Origin);
            pFootprintLocal.Transform(rotXform);
            pClearanceLocal.Transform(rotXform);

            var translationXform = Transform.Translation(new Vector3d(position));
            pFootprintLocal.Transform(translationXform);
            pClearanceLocal.Transform(translationXform);

            // The right-hand factor applies first, so this rotates and then translates, the same
            // order used on both polylines above.
            Transform cumulativeXform = translationXform * rotXform;

            // WallIndex -1 marks a pose that is not tied to any wall.
            return new PlacementPose
            {
                CandidateId = block.Id,
                Position = position,
                RotationDegrees = rotationDeg,
                WallIndex = -1,
                Transform = cumulativeXform,
                Footprint = pFootprintLocal,
                ClearanceZone = pClearanceLocal
            };
        }

        // ==========================================
        // POSE PRUNING & BOUNDS GUARD
        // ==========================================
        private List<PlacementPose> PruneOutOfBounds(List<PlacementPose> poses, Polyline boundary)
        {
            // Only the footprint corners are tested, skipping the closing point that repeats the
            // first. The clearance zone is not tested, so a wall pose whose clearance reaches
            // behind the wall survives.
            return poses.Where(p =>
            {
                for (int i = 0; i < p.Footprint.Count - 1; i++)
                {
                    if (!IsPointInsidePolyline(p.Footprint[i], boundary))
                        return false;
                }
                return true;
            }).ToList();
        }

        /// <summary>
        /// Prunes poses whose footprint overlaps with the ClearanceZone, or whose ClearanceZone overlaps
        /// with the Footprint, of any already-placed pose.
        /// </summary>
        public List<PlacementPose> PruneCollisions(List<PlacementPose> poses, List<PlacementPose> placed)
        {
            // A pose is dropped as soon as its footprint meets any placed pose's clearance zone,
            // or its clearance zone meets any placed footprint; two clearance zones may overlap
            // freely.
            return poses.Where(p =>
            {
                foreach (var q in placed)
                {
                    if (PolylinesOverlap(p.Footprint, q.ClearanceZone)) return false;
                    if (PolylinesOverlap(p.ClearanceZone, q.Footprint)) return false;
                }
                return true;
            }).ToList();
        }

        /// <summary>
        /// Even-odd ray cast toward +X, using X and Y only. It expects a closed polyline whose last
        /// point repeats the first, giving Count - 1 distinct vertices; a null polyline or one with
        /// fewer than 4 points counts as outside.
        /// </summary>
        public static bool IsPointInsidePolyline(Point3d point, Polyline polyline)
        {
            if (polyline == null || polyline.Count < 4) return false;
            int num = polyline.Count - 1;
            bool inside = false;
            double px = point.X;
            double py = point.Y;

            // j starts at the last distinct vertex, so the first edge checked is the closing edge
            // back to vertex 0.
            for (int i = 0, j = num - 1; i < num; j = i++)
            {
                double xi = polyline[i].X, yi = polyline[i].Y;
                double xj = polyline[j].X, yj = polyline[j].Y;

                // The straddle test is false for horizontal edges, so the division never sees yj
                // equal to yi; a crossing counts only when it lies to the right of the point.
                bool intersect = ((yi > py) != (yj > py)) &&
                                 (px < (xj - xi) * (py - yi) / (yj - yi) + xi);
                if (intersect) inside = !inside;
            }
            return inside;
        }

        private bool PolylinesOverlap(Polyline a, Polyline b)
        {
            // Bounding boxes that are apart in X or Y rule out overlap at once; boxes that only
            // touch go on to the vertex tests.
            var bbA = new BoundingBox(a.ToArray());
            var bbB = new BoundingBox(b.ToArray());
            if (bbA.Min.X > bbB.Max.X || bbA.Max.X < bbB.Min.X ||
                bbA.Min.Y > bbB.Max.Y || bbA.Max.Y < bbB.Min.Y)
            {
                return false;
            }

            // Overlap is reported when any vertex of either polyline lies inside the other, with
            // the closing point skipped in each loop.
            for (int i = 0; i < a.Count - 1; i++)
                if (IsPointInsidePolyline(a[i], b)) return true;
            for (int i = 0; i < b.Count - 1; i++)
                if (IsPointInsidePolyline(b[i], a)) return true;

            return false;
        }
    }
}
