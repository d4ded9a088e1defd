/*
 * Converts a traced or hand-drawn floor plan into a clean wall network inside one unit, then reads
 * rooms and doors from it and scores the result. Both entry points first build a frame from the
 * unit: x runs along the entrance circulation, y points toward the facade, and the origin is at
 * the boundary's vertex centroid. Rectify places normalised image coordinates into that frame,
 * with optional rotation and mirroring. RectifyWorld transforms world-space lines into the same
 * frame. RectifyCore then snaps, fuses and clips the walls in a fixed order, meshes the walls
 * together with the unit boundary, labels the faces from room anchors, snaps doors onto mesh
 * edges, and runs ALayoutRulebook on the resulting candidate.
 */
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using SpatialSlur.Meshes;
using SpatialSlur.Rhino;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelmeLor.Architecture
{
    /// Turns a coarse, image-traced or sketched floor plan into a cleaned-up wall network
    /// inside one unit, then reads the rooms and doors off that network.
    public static class TraceRectifier
    {
        /// <summary>
        /// AxisSnapDeg is in degrees. The other values are plan distances measured in the frame,
        /// and the frame keeps world scale because it is built from orthonormal axes. The door log
        /// message reports MaxDoorSnap in metres.
        /// </summary>
        const double AxisSnapDeg = 12, CoordCluster = 0.22, JoinTol = 0.3,
                     BoundarySnap = 0.6, MaxDoorSnap = 1.0, MinWall = 0.3;

        /// Keeps a snapped door point this far clear of the ends of the wall edge it lands on.
        const double DoorEndClearance = 0.45;

        /// <summary>
        /// Returns Plane.Unset when the unit has no valid boundary or the boundary is degenerate. A
        /// null log is passed, so these failures produce no message.
        /// </summary>
        public static Plane BuildUnitFrame(AUnit unit)
        {
            var fd = BuildFrameData(unit, null);
            return fd?.Frame ?? Plane.Unset;
        }

        public static TraceRectifyResult Rectify(TracedLayoutInput input, AUnit unit, ALayoutContext ctx)
        {
            var res = new TraceRectifyResult();
            // A missing unit, missing input or empty wall list returns an empty result that
            // carries only this log line.
            if (input == null || unit == null || input.Walls == null || input.Walls.Count == 0)
            {
                res.Log.Add("empty trace or unit"); return res;
            }

            var fd = BuildFrameData(unit, res.Log);
            if (fd == null) return res;
            double tol = ctx != null ? ctx.Tolerance : 1e-3;

            // This is the number of quarter turns that bring the reported facade side to the top
            // of the image. A missing or unrecognised side counts as zero turns.
            int quarterTurns = QuarterTurnsToTop(input.FacadeSide);
            if (string.IsNullOrEmpty(input.FacadeSide)) res.Log.Add("no facadeSide in trace; assuming facade at top of the image");

            // The model only sees a picture, so pick the left-right mirror that makes the
            // visible entrance land on the matching side of the unit. Only applies when the
            // side axis is left/right.
            bool mirrorX = false;
            // This is the entrance side expressed in the rotated, facade-at-top image. For
            // example, facade "right" gives 1 turn, and entrance "bottom" (index 2) becomes
            // order[(2−1)%4] = "right". A blank or unknown side gives null, which skips mirroring.
            string centredSide = RotateSide(input.EntranceSide, quarterTurns);
            if ((centredSide == "left" || centredSide == "right") && fd.Spot != null && fd.Spot.Entrance.IsValid)
            {
                var entranceF = fd.Spot.Entrance;
                entranceF.Transform(fd.W2F);
                // Classifies the real entrance as left or right by comparing its frame X with the
                // horizontal midpoint of the flattened boundary's bounding box.
                bool entranceLeft = entranceF.X < fd.X0 + fd.W * 0.5;
                bool wantLeft = centredSide == "left";
                mirrorX = entranceLeft != wantLeft;
                if (mirrorX) res.Log.Add("mirrored X to match the entrance side");
            }
            res.MirroredX = mirrorX;

            // The returned points are in frame coordinates, not world coordinates. The normalised
            // image position is scaled onto the boundary's frame bounding box; for example, (0.5,
            // 0.5) with no turn or mirror lands at the box centre (X0 + W/2, Y0 + H/2).
            System.Func<double, double, Point3d> toWorld = (nx, ny) =>
            {
                OrientNormalized(nx, ny, quarterTurns, mirrorX, out double ox, out double oy);
                return new Point3d(fd.X0 + ox * fd.W, fd.Y0 + oy * fd.H, 0.0);
            };

            var wallsF = new List<Line>();
            foreach (var w in input.Walls)
            {
                Point3d a = toWorld(w.X0, w.Y0), b = toWorld(w.X1, w.Y1);
                // Walls that collapse to a point after mapping are dropped, so later direction
                // calculations never see a zero vector.
                if (a.DistanceTo(b) > 1e-6) wallsF.Add(new Line(a, b));
            }
            var doorsF = new List<Point3d>();
            if (input.Doors != null) foreach (var d in input.Doors) doorsF.Add(toWorld(d.X, d.Y));
            var anchorsF = new List<KeyValuePair<Point3d, string>>();
            // Room entries with a blank type are skipped. Types are trimmed before they are stored
            // as anchors.
            if (input.Rooms != null) foreach (var r in input.Rooms) if (!string.IsNullOrWhiteSpace(r.Type)) anchorsF.Add(new KeyValuePair<Point3d, string>(toWorld(r.X, r.Y), r.Type.Trim()));

            return RectifyCore(fd, unit, tol, wallsF, doorsF, anchorsF, res);
        }

        /// Freehand path: the sketch is already in world plan space and only needs to be
        /// mapped into the oriented unit frame before the shared pipeline runs. No rotation
        /// or mirror guessing.
        public static TraceRectifyResult RectifyWorld(List<Line> walls, List<Point3d> doors, List<KeyValuePair<Point3d, string>> roomAnchors, AUnit unit, ALayoutContext ctx)
        {
            var res = new TraceRectifyResult();
            if (unit == null || walls == null || walls.Count == 0) { res.Log.Add("empty sketch or unit"); return res; }

            var fd = BuildFrameData(unit, res.Log);
            if (fd == null) return res;
            double tol = ctx != null ? ctx.Tolerance : 1e-3;

            var wallsF = new List<Line>(walls.Count);
            foreach (var w in walls)
            {
                var l = w;
                // Line is a struct, so transforming the local copy leaves the caller's list
                // untouched.
                l.Transform(fd.W2F);
                // Stay on the floor plane — never trust incoming Z (a stray Z would break
                // every XY equality downstream).
                l.FromZ = 0; l.ToZ = 0;
                if (l.Length > 1e-6) wallsF.Add(l);
            }
            var doorsF = new List<Point3d>();
            // Door points are moved into the frame and flattened to Z = 0, like the walls.
            if (doors != null) foreach (var d in doors) { var p = d; p.Transform(fd.W2F); doorsF.Add(new Point3d(p.X, p.Y, 0)); }
            var anchorsF = new List<KeyValuePair<Point3d, string>>();
            // Anchors with blank labels are skipped. The rest are moved into the frame and
            // flattened, with the label trimmed.
            if (roomAnchors != null) foreach (var r in roomAnchors) { if (string.IsNullOrWhiteSpace(r.Value)) continue; var p = r.Key; p.Transform(fd.W2F); anchorsF.Add(new KeyValuePair<Point3d, string>(new Point3d(p.X, p.Y, 0), r.Value.Trim())); }

            return RectifyCore(fd, unit, tol, wallsF, doorsF, anchorsF, res);
        }

        /// <summary>
        /// Holds the unit's frame data shared by both entry points. Boundary is the closed world
        /// polyline. W2F and F2W convert between world and frame coordinates. Flat and FlatCrv are
        /// the boundary in frame coordinates. X0, Y0, W and H give Flat's axis-aligned bounding
        /// box. Spot is the detected entrance, or null.
        /// </summary>
        sealed class UnitFrameData
        {
            public Polyline Boundary;
            public Plane Frame;
            public Transform W2F, F2W;
            public Polyline Flat;
            public PolylineCurve FlatCrv;
            public double X0, Y0, W, H;
            public CirculationSpot Spot;
        }

        static UnitFrameData BuildFrameData(AUnit unit, List<string> log)
        {
            var boundary = unit.GetBoundary();
            if (boundary == null || !boundary.IsValid) { log?.Add("unit has no boundary"); return null; }
            // An open boundary is closed by repeating its first vertex, so that the segment list,
            // containment tests and centroid all treat it as a polygon.
            if (!boundary.IsClosed)
            {
                var closed = new Polyline(boundary);
                if (closed.Count > 0) closed.Add(closed[0]);
                boundary = closed;
            }

            var facadeSegs = unit.GetFacadeSegments() ?? new List<Line>();
            var circSegs = unit.GetCirculationSegments() ?? new List<Line>();
            var spot = CirculationAnalyzer.FindEntrance(circSegs, facadeSegs);

            // Frame: x axis runs along the entrance circulation, y points from the unit
            // centroid toward the facade, z up.
            Vector3d xAxis = spot != null ? spot.Axis : Vector3d.Unset;
            // The x axis falls back in order: the entrance circulation axis, then the direction of
            // the longest facade segment, then the longest boundary edge.
            if (!xAxis.IsValid || xAxis.IsZero)
                xAxis = facadeSegs.Count > 0 ? facadeSegs.OrderByDescending(l => l.Length).First().Direction : LongestEdgeDirection(boundary);
            xAxis.Unitize();
            // Z × x is x rotated 90° counter-clockwise in plan, so the normal is horizontal and
            // perpendicular to x.
            Vector3d normal = Vector3d.CrossProduct(Vector3d.ZAxis, xAxis);
            normal.Unitize();

            Point3d centroid = PolylineCentroid(boundary);
            Point3d facadePoint = FacadeMidpoint(facadeSegs);
            Vector3d yAxis;
            // The sign of y is chosen so the facade midpoint lies on the positive side of the
            // centroid. Without a facade, y is chosen to point away from the entrance segment's
            // midpoint instead.
            if (facadePoint.IsValid)
                yAxis = ((facadePoint - centroid) * normal) >= 0.0 ? normal : -normal;
            else if (spot != null && spot.Segment.IsValid && spot.Segment.Length > 1e-6)
                yAxis = ((spot.Segment.PointAt(0.5) - centroid) * normal) >= 0.0 ? -normal : normal;
            else
                yAxis = normal;

            // Because x and y are unit and perpendicular, W2F and F2W are rigid motions. Distances
            // and tolerances therefore mean the same in both spaces.
            var fd = new UnitFrameData
            {
                Boundary = boundary,
                Frame = new Plane(centroid, xAxis, yAxis),
                Spot = spot
            };
            fd.W2F = Transform.PlaneToPlane(fd.Frame, Plane.WorldXY);
            fd.F2W = Transform.PlaneToPlane(Plane.WorldXY, fd.Frame);

            fd.Flat = new Polyline(boundary); fd.Flat.Transform(fd.W2F);
            var fb = fd.Flat.BoundingBox;
            fd.X0 = fb.Min.X; fd.Y0 = fb.Min.Y; fd.W = fb.Max.X - fb.Min.X; fd.H = fb.Max.Y - fb.Min.Y;
            // A bounding box narrower than 0.5 in either direction rejects the unit. Rectify and
            // RectifyWorld then return with only the log.
            if (fd.W < 0.5 || fd.H < 0.5) { log?.Add("degenerate unit boundary"); return null; }
            fd.FlatCrv = fd.Flat.ToPolylineCurve();
            return fd;
        }

        static TraceRectifyResult RectifyCore(UnitFrameData fd, AUnit unit, double tol,
            List<Line> wallsF, List<Point3d> doorsF, List<KeyValuePair<Point3d, string>> anchorsF, TraceRectifyResult res)
        {
            // The order of these steps matters. SnapClustered only sees walls that are exactly
            // horizontal or vertical, so AxisAlign must run first. Fusing settles shared corners
            // before the magnet step trims ends onto neighbouring walls. Boundary extension comes
            // last so that it acts on corrected ends.
            AxisAlign(wallsF, AxisSnapDeg);
            ClusterAxisCoordinates(wallsF, CoordCluster);
            FuseEndpoints(wallsF, JoinTol);
            MagnetEndpointsToWalls(wallsF, JoinTol);
            ExtendEndpointsToBoundary(wallsF, fd.Flat, fd.FlatCrv, BoundarySnap, res.Log);

            // Each wall is split at boundary crossings, and only inside pieces of at least MinWall
            // are kept.
            var clipped = new List<Line>();
            foreach (var seg in wallsF)
                foreach (var c in ClipSegmentToPolygon(seg, fd.Flat, fd.FlatCrv, tol))
                    if (c.Length >= MinWall) clipped.Add(c);
            if (clipped.Count == 0) { res.Log.Add("no walls survived snapping/clipping"); return res; }

            foreach (var l in clipped)
            {
                // Result walls are stored in world coordinates.
                var lw = l; lw.Transform(fd.F2W);
                res.Walls.Add(lw);
            }

            // Despite the F suffix, these lines are in world coordinates: the world-space walls
            // plus the world boundary segments. The boundary is included so that rooms touching
            // the unit edge close into faces.
            var allWallsF = new List<Line>(res.Walls); allWallsF.AddRange(fd.Boundary.GetSegments());
            var segsForPeel = allWallsF.Select(l => new Polyline(new[] { l.From, l.To })).ToList();
            var cleanSegs = AFnGraph.GetNonOverlappingSegments(segsForPeel, 1e-3);
            // The peeled graph reports walls that have a free end through openWalls. These stay in
            // the result but do not take part in splitting faces.
            var trialGraph = AFnGraph.GraphFromLinesPeeled(cleanSegs, out var openWalls);
            res.OpenWalls = openWalls ?? new List<Line>();
            if (res.OpenWalls.Count > 0)
                res.Log.Add($"{res.OpenWalls.Count} wall(s) have a free end and are kept as open " +
                            "dividers — they do not split rooms");
            var trialMesh = trialGraph != null ? AFnMesh.CreateFromGraph(trialGraph) : null;
            if (trialMesh == null || trialMesh.Faces.Count == 0) { res.Log.Add("trial mesh assembly produced no faces"); return res; }
            // A single face means no wall chain runs from boundary to boundary or forms a closed
            // loop.
            if (trialMesh.Faces.Count == 1) res.Log.Add("walls did not split the unit (one face) — check trace connectivity");

            var anchorsW = new List<KeyValuePair<Point3d, string>>();
            foreach (var a in anchorsF) { var p = a.Key; p.Transform(fd.F2W); anchorsW.Add(new KeyValuePair<Point3d, string>(p, a.Value)); }

            // One closed wall-face polygon == one room; its type comes from the first
            // anchor that falls inside it.
            var facePolys = new List<Polyline>();
            var faceTypes = new List<string>();
            // Records which anchors landed inside some face, for the report after the loop.
            var anchorClaimed = new bool[anchorsW.Count];
            // Each closed face becomes one room. A face takes the type of the lowest-index anchor
            // inside it or on its edge, and defaults to "circulation". Later anchors in the same
            // face are not marked by that face.
            foreach (var f in trialMesh.Faces)
            {
                var poly = f.ToPolyline();
                if (poly == null || !poly.IsClosed) continue;
                var crv = poly.ToNurbsCurve();
                if (crv == null) continue;
                // An edge curve that is not recognised as planar falls back to world XY for the
                // containment test.
                if (!crv.TryGetPlane(out var fp)) fp = Plane.WorldXY;
                string ft = "circulation";
                for (int k = 0; k < anchorsW.Count; k++)
                {
                    var c = crv.Contains(anchorsW[k].Key, fp, tol);
                    if (c == PointContainment.Inside || c == PointContainment.Coincident)
                    {
                        ft = anchorsW[k].Value;
                        anchorClaimed[k] = true;
                        break;
                    }
                }
                facePolys.Add(poly); faceTypes.Add(ft);
            }
            // Claimed anchors are copied to RoomMap, keyed by their world point. Unclaimed ones
            // only produce a log line.
            for (int k = 0; k < anchorsW.Count; k++)
                if (!anchorClaimed[k]) res.Log.Add($"room anchor '{anchorsW[k].Value}' landed on a wall or outside — that room stays circulation");
                else res.RoomMap[anchorsW[k].Key] = anchorsW[k].Value;

            // Each door is first snapped to the trial mesh. If that fails, it is counted as
            // dropped on an open wall when it lies within MaxDoorSnap of one; otherwise it is
            // logged as too far from any wall. The coordinates in the log messages are frame
            // coordinates.
            for (int i = 0; i < doorsF.Count; i++)
            {
                // Doors snap against the actual mesh edges — the rooms the generator will
                // rebuild — not just the chalk polylines.
                var dWorld = doorsF[i]; dWorld.Transform(fd.F2W);
                if (SnapDoorToMeshEdge(trialMesh, dWorld, out var lifted))
                {
                    res.DoorPoints.Add(lifted);
                    // This stores the door's index in the input order, so callers can match each
                    // snapped point back to its source door.
                    res.DoorSourceIndices.Add(i);
                    continue;
                }
                // A door on a chalk line that peeled off as an open divider cannot be honoured — say so per door.
                if (NearAnyLine(res.OpenWalls, dWorld, MaxDoorSnap))
                {
                    res.DoorsDroppedOnOpenWalls++;
                    res.Log.Add($"door near ({Math.Round(doorsF[i].X, 2)},{Math.Round(doorsF[i].Y, 2)}) sits on an open " +
                                "wall, which cannot host a door — dropped");
                    continue;
                }
                res.Log.Add($"door near ({Math.Round(doorsF[i].X, 2)},{Math.Round(doorsF[i].Y, 2)}) is > {MaxDoorSnap} m from any wall — dropped");
            }

            // Round-trip through the real ALayoutRulebook instead of inventing a second set of
            // room-status rules to keep in sync.
            var cand = new LayoutCandidate { StrategyName = "Trace" };
            // Room ids are face indices in mesh order. Area is the absolute shoelace area, so the
            // result does not depend on face winding.
            for (int i = 0; i < facePolys.Count; i++)
                cand.Rooms.Add(new ARoomCell { RoomType = faceTypes[i], Boundary = facePolys[i], Area = Math.Abs(SignedAreaXY(facePolys[i])), RoomId = i });
            // Wall lines only — never fd.Boundary.
            cand.RoomSeparationLines.AddRange(res.Walls);
            cand.DoorPoints.AddRange(res.DoorPoints);
            // An exception from the rulebook is logged rather than thrown. The candidate is still
            // returned as Diagnostics, with whatever score it then holds.
            try { new ALayoutRulebook().Evaluate(cand, unit, unit.GetBrief()); }
            catch (Exception ex) { res.Log.Add("rulebook evaluation failed: " + ex.Message); }
            res.Diagnostics = cand;

            res.Log.Add($"rectified: walls={res.Walls.Count} rooms={facePolys.Count} doors={res.DoorPoints.Count} " +
                        $"score={Math.Round(cand.Score, 3)} valid={cand.IsValid}");
            return res;
        }

        // ---------------------------------------------------------------- orientation math

        static int QuarterTurnsToTop(string side)
        {
            // A null side is treated as "top", and so is any unrecognised string; both give zero
            // turns.
            switch ((side ?? "top").Trim().ToLowerInvariant())
            {
                case "bottom": return 2;
                case "left": return 3;
                case "right": return 1;
                default: return 0;
            }
        }

        static string RotateSide(string side, int quarterTurns)
        {
            if (string.IsNullOrWhiteSpace(side)) return null;
            string[] order = { "top", "right", "bottom", "left" };
            int i = Array.IndexOf(order, side.Trim().ToLowerInvariant());
            if (i < 0) return null;
            // This subtracts the turns in clockwise order and wraps the index into 0–3. For
            // example, "left" (3) with 3 turns gives order[0] = "top".
            return order[((i - quarterTurns) % 4 + 4) % 4];
        }

        /// <summary>
        /// Each quarter turn maps (x, y) to (1 − y, x), which rotates the unit square about its
        /// centre. The optional X mirror is applied after all turns. For example, (0.2, 0.1) with
        /// one turn becomes (0.9, 0.2).
        /// </summary>
        static void OrientNormalized(double x, double y, int quarterTurns, bool mirrorX, out double ox, out double oy)
        {
            ox = x; oy = y;
            for (int i = 0; i < quarterTurns; i++)
            {
                double t = ox;
                ox = 1.0 - oy;
                oy = t;
            }
            if (mirrorX) ox = 1.0 - ox;
        }

        // ---------------------------------------------------------------- geometry helpers

        static void AxisAlign(List<Line> walls, double maxDeg)
        {
            // angX and angY are the unsigned angles between the wall and each axis. A wall within
            // maxDeg of an axis is made exactly parallel to it at its mean coordinate. For
            // example, (0,0)–(5,0.5) is about 5.7° off x, so it becomes (0,0.25)–(5,0.25).
            // Diagonal walls outside both bands keep their direction.
            double maxRad = maxDeg * Math.PI / 180.0;
            for (int i = 0; i < walls.Count; i++)
            {
                var seg = walls[i];
                Vector3d d = seg.Direction; d.Unitize();
                double angX = Math.Acos(Math.Min(1.0, Math.Abs(d.X)));
                double angY = Math.Acos(Math.Min(1.0, Math.Abs(d.Y)));
                // The x test is checked first; with maxDeg below 45 a wall can satisfy at most one
                // of the two tests.
                if (angX <= maxRad)
                {
                    double y = (seg.From.Y + seg.To.Y) * 0.5;
                    walls[i] = new Line(new Point3d(seg.From.X, y, 0), new Point3d(seg.To.X, y, 0));
                }
                else if (angY <= maxRad)
                {
                    double x = (seg.From.X + seg.To.X) * 0.5;
                    walls[i] = new Line(new Point3d(x, seg.From.Y, 0), new Point3d(x, seg.To.Y, 0));
                }
            }
        }

        static void ClusterAxisCoordinates(List<Line> walls, double tol)
        {
            // Horizontal walls are processed first, then vertical ones. Each pass moves only the
            // coordinate across the wall and leaves the wall's endpoints along its length in
            // place.
            SnapClustered(walls, tol, horizontal: true);
            SnapClustered(walls, tol, horizontal: false);
        }

        static void SnapClustered(List<Line> walls, double tol, bool horizontal)
        {
            var idx = new List<int>();
            var vals = new List<double>();
            for (int i = 0; i < walls.Count; i++)
            {
                var s = walls[i];
                // Only exactly horizontal or vertical walls are collected here, as left by
                // AxisAlign. A zero-length wall passes both tests.
                bool isHoriz = Math.Abs(s.From.Y - s.To.Y) < 1e-9;
                bool isVert = Math.Abs(s.From.X - s.To.X) < 1e-9;
                if (horizontal && isHoriz) { idx.Add(i); vals.Add(s.From.Y); }
                if (!horizontal && isVert) { idx.Add(i); vals.Add(s.From.X); }
            }
            if (idx.Count < 2) return;

            // Sorting the offsets lets clusters be found in a single sweep. A new cluster starts
            // whenever two neighbouring values differ by more than tol, so a chain can span more
            // than tol. For example, with tol 0.22, Y values 1.0, 1.15, 1.3 and 2.0 give one
            // cluster with mean 1.15, while 2.0 stays on its own.
            var order = Enumerable.Range(0, idx.Count).OrderBy(k => vals[k]).ToList();
            int start = 0;
            for (int k = 1; k <= order.Count; k++)
            {
                // Setting k == order.Count acts as a final gap, so the last run is flushed.
                bool gap = k == order.Count || vals[order[k]] - vals[order[k - 1]] > tol;
                if (!gap) continue;
                // Runs of one wall are left as they are; only groups of two or more are moved to
                // their mean.
                if (k - start > 1)
                {
                    double mean = 0;
                    for (int m = start; m < k; m++) mean += vals[order[m]];
                    mean /= (k - start);
                    for (int m = start; m < k; m++)
                    {
                        int wi = idx[order[m]];
                        var s = walls[wi];
                        if (horizontal)
                            walls[wi] = new Line(new Point3d(s.From.X, mean, 0), new Point3d(s.To.X, mean, 0));
                        else
                            walls[wi] = new Line(new Point3d(mean, s.From.Y, 0), new Point3d(mean, s.To.Y, 0));
                    }
                }
                start = k;
            }
        }

        // Clusters chalk-line endpoints that came out near-but-not-equal at junctions and
        // then projects each one onto the intersection of the intersecting walls' own
        // (snapped) lines — collapsing those snapped copies to a single dead-exact shared
        // point, so junction faces don't fragment the way a plain nearest-point collapse does.
        static void FuseEndpoints(List<Line> walls, double tol)
        {
            var pts = new List<Point3d>();
            // Endpoint 2i is the From end of wall i and endpoint 2i+1 is its To end. unitDirs and
            // newPts use the same indexing.
            for (int i = 0; i < walls.Count; i++) { pts.Add(walls[i].From); pts.Add(walls[i].To); }

            var unitDirs = new Vector3d[pts.Count];
            for (int i = 0; i < walls.Count; i++)
            {
                Vector3d d = walls[i].Direction;
                // Zero-length walls get Unset. They are left out of the line fit and are moved
                // straight to the cluster point.
                var u = d.Length > 1e-9 && d.Unitize() ? d : Vector3d.Unset;
                unitDirs[2 * i] = u;
                unitDirs[2 * i + 1] = u;
            }

            var cluster = new int[pts.Count];
            for (int i = 0; i < cluster.Length; i++) cluster[i] = -1;
            var clusters = new List<List<int>>();
            // Clustering is greedy. Each unassigned endpoint seeds a cluster and collects the
            // unassigned endpoints within tol of that seed only, not of other members.
            for (int i = 0; i < pts.Count; i++)
            {
                if (cluster[i] >= 0) continue;
                var mem = new List<int> { i };
                for (int j = i + 1; j < pts.Count; j++)
                    if (cluster[j] < 0 && pts[i].DistanceTo(pts[j]) <= tol) mem.Add(j);
                int cid = clusters.Count; clusters.Add(mem);
                foreach (int k in mem) cluster[k] = cid;
            }

            var newPts = new Point3d[pts.Count];
            for (int i = 0; i < pts.Count; i++) newPts[i] = pts[i];

            foreach (var mem in clusters)
            {
                if (mem.Count < 2) continue;

                // Each endpoint contributes its wall's infinite line in the form n·p = c, with n
                // the left normal. These sums form the 2×2 least-squares normal equations for the
                // point nearest all those lines.
                double sxx = 0, sxy = 0, syy = 0, bx = 0, by = 0; int n = 0;
                foreach (int i in mem)
                {
                    var u = unitDirs[i];
                    if (!u.IsValid) continue;
                    double nx = -u.Y, ny = u.X;
                    double c = pts[i].X * nx + pts[i].Y * ny;
                    sxx += nx * nx; sxy += nx * ny; syy += ny * ny;
                    bx += c * nx; by += c * ny; n++;
                }

                // Cramer's rule needs a non-negligible determinant, measured relative to the
                // squared scale. Parallel walls alone give det ≈ 0 and fall back to the mean.
                double det = sxx * syy - sxy * sxy;
                double scale = 0.5 * (sxx + syy);
                bool ok = n >= 2 && det > 1e-9 * Math.Max(1.0, scale * scale);

                var candidate = Point3d.Origin;
                if (ok)
                {
                    // Example: a horizontal end at (2.0, 1.0) gives the line y = 1, and a vertical
                    // end at (2.1, 0.9) gives x = 2.1, so the candidate is (2.1, 1.0).
                    double x = (syy * bx - sxy * by) / det;
                    double y = (sxx * by - sxy * bx) / det;
                    candidate = new Point3d(x, y, 0);

                    // Reject the intersection if it lies far along any wall's own line
                    // (e.g. legs nearly-but-not-exactly parallel). Plain mean collapse is the
                    // fallback for those clusters.
                    foreach (int i in mem)
                    {
                        // An intersection more than 2·tol along any member wall's own line is
                        // rejected in favour of the mean.
                        var u = unitDirs[i];
                        if (!u.IsValid) continue;
                        if (Math.Abs((candidate - pts[i]) * u) > 2.0 * tol) { ok = false; break; }
                    }
                }

                if (ok)
                {
                    foreach (int i in mem)
                    {
                        var u = unitDirs[i];
                        if (!u.IsValid) { newPts[i] = candidate; continue; }
                        var d = candidate - pts[i];
                        // Each end moves only along its own wall's direction, onto the foot of the
                        // candidate on that line, so walls keep their angle. In the example, both
                        // ends become exactly (2.1, 1.0).
                        newPts[i] = pts[i] + u * (d * u);
                    }
                }
                else
                {
                    // In the fallback, the mean is also projected onto each wall's own line, so
                    // the ends are not guaranteed to coincide.
                    var mean = Point3d.Origin;
                    foreach (int i in mem) mean += pts[i];
                    mean /= mem.Count;
                    foreach (int i in mem)
                    {
                        var u = unitDirs[i];
                        if (!u.IsValid) { newPts[i] = mean; continue; }
                        var d = mean - pts[i];
                        newPts[i] = pts[i] + u * (d * u);
                    }
                }
            }

            for (int i = 0; i < walls.Count; i++)
                walls[i] = new Line(newPts[2 * i], newPts[2 * i + 1]);
        }

        // Corner-to-wall snap: extends/trims each walls' own endpoints onto the nearest chalk line within tol.
        static void MagnetEndpointsToWalls(List<Line> walls, double tol)
        {
            // Walls are updated in place in index order. A later wall therefore magnets against
            // earlier walls that have already been adjusted.
            for (int wi = 0; wi < walls.Count; wi++)
            {
                var seg = walls[wi];
                Point3d from = MagnetPoint(seg.From, seg, walls, wi, tol);
                Point3d to = MagnetPoint(seg.To, seg, walls, wi, tol);
                walls[wi] = new Line(from, to);
            }
        }

        /// <summary>
        /// Intersects the infinite line of self with each other wall's infinite line. The closest
        /// hit strictly within tol of p wins, provided it lies on the other wall or at most tol
        /// past either of its ends. If nothing qualifies, p is returned unchanged.
        /// </summary>
        static Point3d MagnetPoint(Point3d p, Line self, List<Line> walls, int selfIndex, double tol)
        {
            var u = self.Direction;
            if (u.Length <= 1e-9 || !u.Unitize()) return p;
            double best = tol;
            var bestHit = p;
            for (int i = 0; i < walls.Count; i++)
            {
                if (i == selfIndex) continue;
                var o = walls[i];
                var v = o.Direction;
                if (v.Length <= 1e-9 || !v.Unitize()) continue;
                double cross = u.X * v.Y - u.Y * v.X;
                if (Math.Abs(cross) <= 1e-9) continue;
                var d = o.From - self.From;
                // Solves self.From + u·t = o.From + v·s using 2D cross products, which gives t =
                // (d × v)/(u × v). Parallel pairs were skipped just above.
                double t = (d.X * v.Y - d.Y * v.X) / cross;
                var hit = self.From + u * t;
                double dist = hit.DistanceTo(p);
                // A hit that coincides with p is skipped, as is one no closer than the current
                // best.
                if (dist <= 1e-9 || dist >= best) continue;
                double s = (hit - o.From) * v;
                if (s < -tol || s > o.Length + tol) continue;
                best = dist; bestHit = hit;
            }
            return bestHit;
        }

        static void ExtendEndpointsToBoundary(List<Line> walls, Polyline flat, PolylineCurve flatCrv, double tol, List<string> log)
        {
            // Both ends are measured against the wall as it stood before this step. Each end uses
            // the original opposite end as its anchor.
            var boundarySegs = flat.GetSegments();
            for (int i = 0; i < walls.Count; i++)
            {
                var seg = walls[i];
                var from = ExtendEnd(seg.To, seg.From, boundarySegs, flatCrv, tol);
                var to = ExtendEnd(seg.From, seg.To, boundarySegs, flatCrv, tol);
                walls[i] = new Line(from, to);
            }
        }

        /// Only extends `end` away from `anchor` to reach the polygon, and only when the polygon
        /// boundary is genuinely nearby (not already at that end). Walls that were traced
        /// somewhat short of the boundary get closed, everything else is left alone.
        static Point3d ExtendEnd(Point3d anchor, Point3d end, Line[] boundarySegs, PolylineCurve flatCrv, double tol)
        {
            // Only ends that lie within tol of the boundary curve, but not on it, are considered.
            flatCrv.ClosestPoint(end, out double t);
            var closest = flatCrv.PointAt(t);
            double dist = closest.DistanceTo(end);
            if (dist < 1e-9 || dist > tol) return end;

            Vector3d dir = end - anchor;
            if (dir.Length > 1e-9)
            {
                dir.Unitize();
                // The probe runs from the anchor through the end and 2·tol beyond it. A boundary
                // crossing just before the end also counts, so an end that slightly overshoots the
                // boundary is pulled back onto it. The chosen point is the crossing nearest the
                // end within 1.5·tol.
                var probe = new Line(anchor, end + dir * (tol * 2.0));
                Point3d best = Point3d.Unset;
                double bestDist = double.MaxValue;
                foreach (var bs in boundarySegs)
                {
                    if (!Intersection.LineLine(probe, bs, out double ta, out double tb, 1e-9, true)) continue;
                    var hit = probe.PointAt(ta);
                    double hitDist = hit.DistanceTo(end);
                    if (hitDist <= tol * 1.5 && hitDist < bestDist) { bestDist = hitDist; best = hit; }
                }
                // If the wall runs nearly parallel to the nearby boundary, the probe finds no
                // crossing and the end is left in place.
                if (best.IsValid) return best;
            }
            return end;
        }

        static List<Line> ClipSegmentToPolygon(Line seg, Polyline flat, PolylineCurve flatCrv, double tol)
        {
            var pieces = new List<Line>();
            if (seg.Length < 1e-9) return pieces;

            // Parameters 0 and 1 are always present, so a wall with no crossings stays whole. It
            // is kept or dropped as one piece by the midpoint test.
            var cutTs = new List<double> { 0.0, 1.0 };
            foreach (var bs in flat.GetSegments())
                if (Intersection.LineLine(seg, bs, out double ta, out _, 1e-9, true))
                    if (ta > 1e-9 && ta < 1.0 - 1e-9) cutTs.Add(ta);
            cutTs.Sort();

            for (int k = 0; k + 1 < cutTs.Count; k++)
            {
                double t0 = cutTs[k], t1 = cutTs[k + 1];
                // A crossing exactly at a boundary vertex is found on two segments. The resulting
                // near-zero pieces are skipped here.
                if (t1 - t0 < 1e-9) continue;
                var p = new Line(seg.PointAt(t0), seg.PointAt(t1));
                var mid = p.PointAt(0.5);
                // Pieces whose midpoint is inside the boundary or within tol of it are kept, so a
                // wall lying on the boundary survives.
                var c = flatCrv.Contains(mid, Plane.WorldXY, tol);
                if (c != PointContainment.Outside) pieces.Add(p);
            }
            return pieces;
        }

        static bool SnapDoorToMeshEdge(HeMesh3d mesh, Point3d p, out Point3d snapped)
        {
            snapped = Point3d.Unset;
            // Only edges strictly closer than MaxDoorSnap are accepted. The nearest edge is chosen
            // using the unclamped closest-point distance.
            double best = MaxDoorSnap;
            foreach (var e in mesh.Edges)
            {
                var line = e.ToLine();
                if (line.Length < 1e-6) continue;
                var cp = line.ClosestPoint(p, true);
                double d = cp.DistanceTo(p);
                if (d >= best) continue;

                var nc = line.ToNurbsCurve();
                nc.Domain = new Interval(0, 1);
                nc.ClosestPoint(cp, out double t);
                // Clamp so the point stays DoorEndClearance away from either end of this edge.
                double halfT = Math.Min(0.5, DoorEndClearance / line.Length);
                t = Math.Max(halfT, Math.Min(1.0 - halfT, t));

                best = d; snapped = nc.PointAt(t);
            }
            return snapped.IsValid;
        }

        static bool NearAnyLine(List<Line> lines, Point3d p, double tol)
        {
            // Uses the distance to each finite segment, not to its infinite line. Zero-length
            // lines are ignored.
            if (lines == null) return false;
            foreach (var l in lines)
            {
                if (l.Length < 1e-6) continue;
                if (l.ClosestPoint(p, true).DistanceTo(p) <= tol) return true;
            }
            return false;
        }

        static Vector3d LongestEdgeDirection(Polyline poly)
        {
            // A polyline with no segments returns the world X axis.
            Vector3d best = Vector3d.XAxis; double bestLen = 0;
            foreach (var s in poly.GetSegments()) if (s.Length > bestLen) { bestLen = s.Length; best = s.Direction; }
            return best;
        }

        static Point3d PolylineCentroid(Polyline poly)
        {
            // This is the average of the distinct vertices, not the area centroid. The closing
            // duplicate of a closed polyline is left out, so a closed square of 5 points averages
            // its 4 corners.
            var c = Point3d.Origin;
            int n = poly.IsClosed ? poly.Count - 1 : poly.Count;
            if (n <= 0) return poly.Count > 0 ? poly[0] : Point3d.Origin;
            for (int i = 0; i < n; i++) c += poly[i];
            return c / n;
        }

        static Point3d FacadeMidpoint(List<Line> facadeSegs)
        {
            if (facadeSegs == null || facadeSegs.Count == 0) return Point3d.Unset;
            // The longest facade segment's midpoint stands for the facade side when orienting y.
            var l = facadeSegs.OrderByDescending(s => s.Length).First();
            return l.PointAt(0.5);
        }

        /// Signed planar area in XY.
        static double SignedAreaXY(Polyline poly)
        {
            // This is the shoelace formula over the distinct vertices, wrapping back to the first.
            // It is positive for counter-clockwise winding and 0 for a polyline with no distinct
            // vertices.
            double a = 0; int n = poly.IsClosed ? poly.Count - 1 : poly.Count;
            for (int i = 0; i < n; i++)
            {
                Point3d p = poly[i], q = poly[(i + 1) % n];
                a += p.X * q.Y - q.X * p.Y;
            }
            return a * 0.5;
        }
    }
}
