/*
 * Holds one unit's geometry and derived interior: an outline (a closed polyline or a Brep
 * footprint), a facade polyline and a circulation polyline along it, and a half-edge space mesh
 * whose faces become rooms. The space mesh is built in one of three ways: by mapping a layout onto
 * the outline, from manual room lines, or as a fallback made from the bare outline.
 * UpdateSpaceMesh then tags halfedges as facade or door edges and rebuilds the room list. Door
 * frames are kept in doorTransforms, keyed by plane, and each stores the index of the edge it sits
 * on. The wall-graph builder uses those indices to cut openings before walls, CAD linework and
 * meshes are produced. Each update replaces the space mesh, open walls, rooms and doors as a
 * whole, and ResetLayout or InvalidateSpaceMesh clear them.
 */
using System.Collections.Generic;
using System.Linq;
using SpatialSlur.Fabrications;
using SpatialSlur.Meshes;
using SpatialSlur.Rhino;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Concurrent;
using TelmeLor.Architecture;
using TelmeLor.ArchComponents;
using TelmeLor.IO.Model;
using SpatialSlur;
using Vector3d = Rhino.Geometry.Vector3d;
#pragma warning disable CS0618 // Type or member is obsolete


/// <summary>
/// Unit base class for architectural generator.
/// Extend via subclasses.
/// </summary>
namespace TelmeLor.Architecture
{
    /// <summary>
    /// Name, guid, height and boundary are set here but come from the base class. Duplicate,
    /// GetDefaultBrief and Serialise are virtual, so subclasses can specialise copying, the brief
    /// and output.
    /// </summary>
    public class AUnit : AObj
    {
        /// <summary>
        /// The polyline constructor sets this to none. It is the prefix of GetUniqueStamp and the
        /// UnitType of the default brief.
        /// </summary>
        public EUnitType type;
        /// <summary>
        /// Each value holds the index of the space-mesh edge the door sits on, flip and reverse
        /// flags, and a width; a width of zero or less means the unit's doorWidth (see
        /// DoorWidthOf). Every layout update replaces the whole dictionary, and because planes are
        /// the keys, two doors with equal frames cannot both be stored.
        /// </summary>
        public Dictionary<Plane, ADoorTransformData> doorTransforms;
        /// <summary>
        /// Read by GetCADElements to draw windows. The wall-graph builder resets it to an empty
        /// list on every call.
        /// </summary>
        public List<Plane> windowTransforms;
        /// <summary>
        /// Gets the layout associated with this unit, encapsulating floor plan and space mesh information.
        /// </summary>
        /// <remarks>Use this property to access layout-related data for the current unit. The layout can be used to retrieve or
        /// modify spatial relationships between elements within the unit. The returned value reflects the current
        /// layout state; changes to the layout may affect operations that depend on spatial organization.</remarks>
        public ALayout Layout => layout;
        /// <summary>
        /// Level, id and buildingId are copied unchanged into the Serialise output.
        /// </summary>
        public int level;
        public int id;
        /// <summary>
        /// Set from the polyline constructor's argument. The Brep constructor sets a one-element
        /// array, and the copy constructor clones the array.
        /// </summary>
        public int[] heIndices;
        /// <summary>
        /// Metadata for the space mesh corresponding to this unit.
        /// </summary>
        public HeMesh3d spaceMesh;
        /// <summary>
        /// Optional open wall description: line segments that represent unclosed wall boundaries (door gaps / exceptions).
        /// When set, <see cref="GetWallGraph"/> combines these lines with space-mesh edges for a closed-looking wall network.
        /// </summary>
        public List<Line> openWalls;
        /// <summary>
        /// Supplies wall width, door width and window sizes. Both geometry constructors set the
        /// same defaults: wall 0.1, finish 0.025, gap 0.04, door 0.85, window 1.8 by 2.1.
        /// </summary>
        public AUnitAttributes unitAttributes;
        /// <summary>
        /// Rooms corresponding to spaceMesh.
        /// </summary>
        public List<ARoom> rooms;
        /// <summary>
        /// Set by UpdateLayout. The copy constructor assigns the same value to the copy, and
        /// ResetLayout sets it to null.
        /// </summary>
        private ALayout layout;
        public int buildingId;

        /// <summary>
        /// Gives doors their side and orientation and feeds the depth metric. Flip reverses it in
        /// place.
        /// </summary>
        private Polyline circulationBoundary;
        /// <summary>
        /// Used for facade tagging of halfedges, for dropping exterior wall lines when no cached
        /// segments exist, for the width and depth metrics, and for the facade meshes.
        /// </summary>
        private Polyline facadeBoundary;
        /// <summary>
        /// Cached boundary edge lines.
        /// </summary>
        private List<Line> facadeSegmentsList;
        /// <summary>
        /// Rebuilt by the constructors and by Flip, or replaced through SetCirculationSegments.
        /// GetSideUnitDelimiters uses it to exclude circulation edges.
        /// </summary>
        private List<Line> circulationSegmentsList;

        /// <summary>Optional brief override. <see cref="GetBrief"/> returns this override when set,
        /// otherwise <see cref="GetDefaultBrief"/>.</summary>
        private AUnitBrief _briefOverride;

        /// <summary>
        /// Boundary Brep that defines this unit's floor footprint. When set, <see cref="GetMesh"/> and
        /// <see cref="GetBrep"/> prefer it over the polyline <see cref="boundary"/>.
        /// </summary>
        public Brep boundaryBrep { get; set; }

        // Tells whether this unit is Brep-based rather than polyline-based
        public bool isBrepBased { get; set; }

        /// <summary>
        /// Leaves every field at its default, so the boundaries, spaceMesh and unitAttributes stay
        /// null until they are set.
        /// </summary>
        public AUnit()
        {
        }

        /// <summary>
        /// Gives the unit a fresh guid, an empty space mesh and default dimensions. The empty mesh
        /// has no halfedges, which makes CreateWallMesh and the wall-graph builder fall back to
        /// CreateDefaultSpaceMesh on first use.
        /// </summary>
        public AUnit(Polyline boundary_, Polyline circulationBoundary_, Polyline facadeBoundary_, double height_, int level_, int id_, int[] heIndices_, int buildingId_, ALayout layout_ = null)
        {
            buildingId = buildingId_;
            spaceMesh = new HeMesh3d();
            type = EUnitType.none;
            guid = Guid.NewGuid();
            layout = layout_;
            boundary = boundary_;
            boundaryBrep = null;
            isBrepBased = false;
            circulationBoundary = circulationBoundary_;
            facadeBoundary = facadeBoundary_;
            // Segment lists are cached here so the facade filter and GetSideUnitDelimiters do not
            // rebuild them on every call.
            facadeSegmentsList = SegmentsOf(facadeBoundary_);
            circulationSegmentsList = SegmentsOf(circulationBoundary_);
            height = height_;
            unitAttributes = new AUnitAttributes()
            {
                wallWidth = 0.1,
                wallFinishDepth = 0.025,
                gap = 0.04,
                doorWidth = 0.85,
                windowWidthMain = 1.8,
                windowHeightMain = 2.1,
                windowParameterMain = 0.5
            };
            level = level_;
            id = id_;
            heIndices = heIndices_;
        }

        /// <summary>
        /// Brep-space constructor. Uses the longest naked edge of the brep as the
        /// polyline boundary fallback.
        /// </summary>
        public AUnit(Brep brep, Polyline circulationBoundary_, Polyline facadeBoundary_, double height_, int level_, int id_, int buildingId_)
        {
            boundaryBrep = brep;
            isBrepBased = true;
            height = height_;
            level = level_;
            id = id_;
            buildingId = buildingId_;

            // With the first flag true and the second false, only outer naked edges are returned.
            // These are separate edge curves, not joined, and the longest single one becomes the
            // polyline outline.
            var edges = brep.DuplicateNakedEdgeCurves(true, false);
            if (edges != null && edges.Length > 0)
            {
                Polyline best = null;
                Curve longest = edges
                    .OrderByDescending(c => c.GetLength())
                    .FirstOrDefault();
                if (longest != null)
                {
                    // TryGetPolyline succeeds only for straight-segment curves. Otherwise best
                    // stays null and boundary is left unset, although GetBoundary can still derive
                    // an outline from the Brep.
                    longest.TryGetPolyline(out best);
                    if (best != null)
                    {
                        // A counterclockwise outline is reversed, so the stored boundary runs
                        // clockwise.
                        if (best.ToNurbsCurve().ClosedCurveOrientation() == CurveOrientation.CounterClockwise)
                            best.Reverse();
                        boundary = best;
                    }
                }
            }

            circulationBoundary = circulationBoundary_;
            facadeBoundary = facadeBoundary_;
            facadeSegmentsList = SegmentsOf(facadeBoundary_);
            circulationSegmentsList = SegmentsOf(circulationBoundary_);
            unitAttributes = new AUnitAttributes()
            {
                wallWidth = 0.1,
                wallFinishDepth = 0.025,
                gap = 0.04,
                doorWidth = 0.85,
                windowWidthMain = 1.8,
                windowHeightMain = 2.1,
                windowParameterMain = 0.5
            };
            // No half-edge indices are given for Brep units. spaceMesh, guid and type stay at
            // their defaults in this constructor.
            heIndices = new int[1];
        }

        /// <summary>The segments of a facade or circulation polyline, or null when it has none.</summary>
        private static List<Line> SegmentsOf(Polyline polyline) =>
            polyline != null && polyline.Count >= 2 ? new List<Line>(polyline.GetSegments()) : null;

        /// <summary>
        /// Copy constructor.
        /// </summary>
        public AUnit(AUnit other)
        {
            // The guid is copied, so a duplicate keeps the source's identity. Outline, Brep,
            // segment lists, door and window collections, mesh, open walls and rooms are rebuilt
            // as new objects. The circulation and facade polylines, unitAttributes and layout are
            // assigned as they are.
            name = other.name;
            guid = other.guid;
            height = other.height;
            boundary = other.boundary != null ? other.boundary.Duplicate() : null;
            boundaryBrep = other.boundaryBrep?.DuplicateBrep();
            isBrepBased = other.isBrepBased;
            type = other.type;
            circulationBoundary = other.circulationBoundary;
            facadeBoundary = other.facadeBoundary;
            facadeSegmentsList = other.facadeSegmentsList != null ? new List<Line>(other.facadeSegmentsList) : null;
            circulationSegmentsList = other.circulationSegmentsList != null ? new List<Line>(other.circulationSegmentsList) : null;
            // The copy gets a new dictionary with the same keys and the same door data values.
            doorTransforms = other.doorTransforms != null ? new Dictionary<Plane, ADoorTransformData>(other.doorTransforms) : null;
            windowTransforms = other.windowTransforms != null ? new List<Plane>(other.windowTransforms) : null;
            level = other.level;
            id = other.id;
            heIndices = other.heIndices != null ? (int[])other.heIndices.Clone() : null;
            spaceMesh = other.spaceMesh != null ? new HeMesh3d(other.spaceMesh) : null;
            openWalls = other.openWalls != null ? new List<Line>(other.openWalls) : null;
            unitAttributes = other.unitAttributes;
            rooms = other.rooms != null ? new List<ARoom>(other.rooms.Select(r => new ARoom(r))) : null;
            layout = other.layout;
            buildingId = other.buildingId;
        }

        /// <summary>Returns the per-subclass copy. Subclasses override and invoke
        /// their own copy constructor.</summary>
        public virtual AUnit Duplicate()
        {
            // A subclass that does not override this gets back a plain AUnit, without its own type
            // or fields.
            return new AUnit(this);
        }
        // -----------------------------------------------------
        // UPDATE METHODS
        // -----------------------------------------------------
        /// <summary>
        /// Creates a spaceMesh from layout, maps doors between unit and layout.
        /// </summary>
        public void UpdateLayout(ALayout layout_, bool flexibleMap = true)
        {

            // A null layout falls back to the default space mesh built from the outline, then runs
            // the same halfedge tagging and room rebuild.
            layout = layout_;
            if (layout == null)
            {
                CreateDefaultSpaceMesh();
                UpdateSpaceMesh(spaceMesh);
                return;
            }

            //outer boundary
            Polyline circulationSpace = GetCirculationPolyline(true);
            var polyline = GetBoundary();  // Get boundary polyline (works for both BRep and polyline-based).

            // Before mapping, the circulation copy is aligned with the outline. The tangent at the
            // middle of the circulation's domain is compared with the outline's tangent at the
            // nearest outline point.
            NurbsCurve nurbsPoly = polyline.ToNurbsCurve();
            NurbsCurve circ = circulationSpace.ToNurbsCurve();
            circ.Domain = new Interval(0, 1);
            Point3d p0 = circ.PointAt(0.5);
            Vector3d t0 = circ.TangentAt(0.5);
            nurbsPoly.ClosestPoint(p0, out double tClosestPoint);
            Vector3d tClosestPolyPoint = nurbsPoly.TangentAt(tClosestPoint);

            // A negative dot product means the two curves run opposite ways. For example, t0 =
            // (1,0,0) against (-1,0,0) gives -1, so the circulation is reversed and both curves
            // reach the layout in the same sense.
            double tOut = Vector3d.Multiply(t0, tClosestPolyPoint);
            if (tOut < 0) { circulationSpace.Reverse(); }



            //adjust shape of target and distribute usage
            

            HeMesh3d mesh_ = null;

            // flexibleMap chooses MeshToTargetFlexible, otherwise MeshToTargetTopology. The two
            // branches share the same fallback and the same post-processing.
            if (flexibleMap)
            {

              // full irregular morph
                if (!layout.MeshToTargetFlexible(
                        polyline,
                        circulationSpace,
                        out mesh_,
                        out var doorT_))
                {
                    // If the mapping fails, the unit still gets a usable single-space mesh made
                    // from its outline.
                    CreateDefaultSpaceMesh();
                    UpdateSpaceMesh(spaceMesh);
                    return;
                }
                // Null door output becomes an empty dictionary. Open walls are remapped with the
                // same outline and oriented circulation before the mesh is stored and tagged.
                doorTransforms = doorT_ ?? new Dictionary<Plane, ADoorTransformData>();
                openWalls = layout.RemapOpenWalls(polyline, circulationSpace);
                UpdateSpaceMesh(mesh_);
                return;
            }

            if (!layout.MeshToTargetTopology(
                    polyline,
                    circulationSpace,
                    out mesh_,
                out var doorT2_))
            {
                CreateDefaultSpaceMesh();
                UpdateSpaceMesh(spaceMesh);
                return;
            }
            doorTransforms = doorT2_ ?? new Dictionary<Plane, ADoorTransformData>();
            openWalls = layout.RemapOpenWalls(polyline, circulationSpace);
            UpdateSpaceMesh(mesh_);

        }

        /// <summary>
        /// Update unit from manually defined space layouts. This method is used when a user provides a custom layout as opposed to a predifined layout from the UnitLayout pool.
        /// </summary>
        /// <param name="roomLines">list of lines that represent interior spaces in unit.</param>

        public void UpdateManualLayout(List<Line> roomLines, List<Point3d> doorPoints, Dictionary<Point3d, string> roomMapPoints = null)
        {
            // Thin wrapper kept for legacy callers. Forwards to the layout-input overload
            // with default door flags.
            var doorInputs = doorPoints?
                .Select(p => new ADoorLayoutInput(p, false, false))
                .ToList() ?? new List<ADoorLayoutInput>();
            UpdateManualLayout(roomLines, doorInputs, roomMapPoints);
        }

        /// <summary>
        /// Brep-aware variant of <see cref="UpdateManualLayout(List{Line}, List{ADoorLayoutInput}, Dictionary{Point3d, string})"/>.
        /// <para>
        /// Rooms are identified by their boundary <see cref="Brep"/> rather than by a tag point. Each space-mesh
        /// face is tagged with the room Brep whose sample points it contains best, weighted by room area.
        /// </para>
        /// </summary>
        /// <param name="roomLines">Interior lines describing rooms.</param>
        /// <param name="doorInputs">Door placements with flip/reverse metadata.</param>
        /// <param name="roomBreps">Per-room boundary breps with their room types.</param>
        public void UpdateManualLayout(List<Line> roomLines, List<ADoorLayoutInput> doorInputs, List<(Brep region, string type)> roomBreps)
        {
            UpdateManualLayoutInternal(roomLines, doorInputs, roomMapPoints: null, roomBreps: roomBreps);
        }

        public void UpdateManualLayout(List<Line> roomLines, List<ADoorLayoutInput> doorInputs, Dictionary<Point3d, string> roomMapPoints = null)
        {
            UpdateManualLayoutInternal(roomLines, doorInputs, roomMapPoints, null);
        }

        /// <summary>
        /// Builds the space mesh from the user's lines, tags room types, then places doors on mesh
        /// edges. It returns early, leaving earlier state untouched, when roomLines is null or the
        /// outline is not a closed planar curve.
        /// </summary>
        private void UpdateManualLayoutInternal(List<Line> roomLines, List<ADoorLayoutInput> doorInputs, Dictionary<Point3d, string> roomMapPoints, List<(Brep region, string type)> roomBreps)
        {
            if (roomLines == null) return;

            var boundary = GetBoundary();
            var polylineCurve = boundary?.ToPolylineCurve();
            if (boundary == null || polylineCurve == null || !polylineCurve.IsClosed || !polylineCurve.IsPlanar())
                return;

            double tol = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            // The outline's plane is used for every containment test in this method.
            polylineCurve.TryGetPlane(out Plane plane);

            var clippedLines = new List<Line>();
            foreach (var line in roomLines)
            {
                // Only the midpoint is tested, so a line that crosses the outline is kept whole.
                // Lines whose midpoint lies on the outline are kept too.
                var midpoint = (line.From + line.To) * 0.5;
                var containment = polylineCurve.Contains(midpoint, plane, tol);
                if (containment == PointContainment.Outside)
                {
                    continue;
                }
                clippedLines.Add(line);
            }

            // The outline's own segments close the network so faces form along it. The empty check
            // below therefore only triggers for an outline with no segments.
            clippedLines.AddRange(boundary.GetSegments());
            if (clippedLines.Count == 0)
            {
                spaceMesh = null;
                openWalls = new List<Line>();
                return;
            }

            var segments = clippedLines.Select(line => new Polyline(new[] { line.From, line.To })).ToList();
            // Overlaps are merged at 0.001 before the graph is built. The peeled graph's leftover
            // lines come back in residual and become openWalls.
            var nonOverlapping = AFnGraph.GetNonOverlappingSegments(segments.ToList(), 0.001);
            var spaceGraph = AFnGraph.GraphFromLinesPeeled(nonOverlapping, out var residual);
            openWalls = residual ?? new List<Line>();
            spaceMesh = spaceGraph != null ? AFnMesh.CreateFromGraph(spaceGraph) : null;
            // Brep regions take precedence when any are supplied. Otherwise tag points are used,
            // and with no tag points every face stays circulation.
            if (roomBreps != null && roomBreps.Count > 0)
                ApplyRoomTypeAttributesFromBreps(spaceMesh, roomBreps);
            else
                ApplyRoomTypeAttributes(spaceMesh, roomMapPoints);
            // Halfedge tags and rooms are refreshed here. With a null mesh, rooms are left as they
            // were and the method stops at the next check.
            UpdateSpaceMesh(spaceMesh);

            if (spaceMesh == null) return;

            // Doors are rebuilt from scratch for the new mesh.
            doorTransforms = new Dictionary<Plane, ADoorTransformData>();

            // Derive shared (tangent, perp) basis from the unit's circulation and boundary orientation.
            if (!TryGetDoorBasis(out var doorTangent, out var doorPerp))
            {
                doorTangent = Vector3d.XAxis;
                doorPerp = Vector3d.YAxis;
            }

            // Project each door onto every space-mesh edge it lies on, canonicalise its frame,
            // and pack the variant booleans into a single ADoorTransformData dictionary value.
            foreach (var doorInput in doorInputs)
            {
                // Doors whose position is outside the outline are ignored.
                var pt = doorInput.Position;
                var cont = polylineCurve.Contains(pt, plane, tol);
                if (cont == PointContainment.Outside) continue;

                foreach (var edge in spaceMesh.Edges)
                {
                    var line = edge.ToLine();
                    // A door within 0.01 of an edge counts as lying on it. A door near a vertex
                    // shared by two edges can therefore match both.
                    if (!AFnLine.IsPointInLine(line, pt, 0.01)) continue;

                    var nc = line.ToNurbsCurve();
                    // The door is projected onto the edge so the frame origin lies exactly on the
                    // wall line.
                    nc.Domain = new Interval(0, 1);
                    nc.ClosestPoint(pt, out var t);
                    var wallPt = nc.PointAt(t);
                    ADoor.CanonicalFrame(line.Direction, doorTangent, doorPerp, out var doorX, out var doorY);
                    var cs = new Plane(wallPt, doorX, doorY);

                    // The plane is the key, so a second match that yields an equal frame is
                    // dropped. The stored edge index is what the wall-graph builder later uses to
                    // cut the opening.
                    if (!doorTransforms.ContainsKey(cs))
                        doorTransforms.Add(cs, new ADoorTransformData(edge.EdgeIndex, doorInput.Flip, doorInput.Reverse, doorInput.Width));
                }
            }
        }

        /// <summary>
        /// Tags every space-mesh face that contains one of the supplied room map points with the matching
        /// room type. Faces with no match fall back to <c>circulation</c>.
        /// </summary>
        private void ApplyRoomTypeAttributes(HeMesh3d mesh, Dictionary<Point3d, string> roomMapPoints)
        {
            // Every face is reset to circulation first, so faces that no tag point reaches keep
            // that type.
            if (mesh == null) return;

            foreach (var face in mesh.Faces)
            {
                face.SetAttribute("type", "circulation");
            }

            if (roomMapPoints == null || roomMapPoints.Count == 0) return;

            // Falls back to a tolerance of 0.001 when no document is open.
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
            foreach (var face in mesh.Faces)
            {
                var facePoly = face.ToPolyline();
                if (facePoly == null || !facePoly.IsClosed) continue;

                var faceCurve = facePoly.ToNurbsCurve();
                if (faceCurve == null) continue;

                // Containment is tested in the face's own plane, or in WorldXY when no plane is
                // found.
                if (!faceCurve.TryGetPlane(out var faceNurbsPlane))
                    faceNurbsPlane = Plane.WorldXY;

                // The first matching entry wins, in dictionary enumeration order, and invalid
                // points and blank types are skipped. A point on a face border counts as
                // Coincident, so a point on a shared wall tags whichever face is visited first.
                foreach (var entry in roomMapPoints)
                {
                    if (!entry.Key.IsValid) continue;
                    if (string.IsNullOrWhiteSpace(entry.Value)) continue;
                    var pc = faceCurve.Contains(entry.Key, faceNurbsPlane, tol);
                    if (pc != PointContainment.Inside && pc != PointContainment.Coincident) continue;
                    face.SetAttribute("type", entry.Value);
                    break;
                }
            }
        }

        /// <summary>
        /// Brep-aware room type tagging. For each space-mesh face, picks the room Brep region that best
        /// overlaps it. When no Brep region resolves the face, the face falls back to <c>circulation</c>.
        /// Used by <see cref="UpdateManualLayout(List{Line}, List{ADoorLayoutInput}, List{ValueTuple{Brep, string}})"/>.
        /// </summary>
        private void ApplyRoomTypeAttributesFromBreps(HeMesh3d mesh, List<(Brep region, string type)> roomBreps)
        {
            if (mesh == null) return;

            // All faces start as circulation. Faces that no region overlaps keep that type.
            foreach (var face in mesh.Faces)
            {
                face.SetAttribute("type", "circulation");
            }

            if (roomBreps == null || roomBreps.Count == 0) return;

            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
            // The arrays below line up with roomBreps. A skipped entry keeps a null sample array
            // and a zero area, and the scoring loop passes over it.
            int n = roomBreps.Count;

            // Pre-compute per-region state once: sample points (centroid + render-mesh face centers),
            // its area, and a bbox for fast culling.
            Point2d[][] regionCandidates = new Point2d[n][];
            double[] regionAreas = new double[n];
            BoundingBox[] regionBoxes = new BoundingBox[n];
            string[] regionTypes = new string[n];
            for (int i = 0; i < n; i++)
            {
                var (region, type) = roomBreps[i];
                if (region == null || string.IsNullOrWhiteSpace(type))
                {
                    continue;
                }
                // A region whose area cannot be computed, or is not positive, is left out.
                var amp = AreaMassProperties.Compute(region);
                if (amp == null || amp.Area <= 0) continue;

                regionAreas[i] = amp.Area;
                regionTypes[i] = type;
                regionBoxes[i] = region.GetBoundingBox(true);

                // Build a list of 2D sample points spanning the Brep surface for containment checks.
                var samples = new List<Point2d>(64);
                samples.Add(new Point2d(amp.Centroid.X, amp.Centroid.Y));
                // Each render-mesh face centre adds one more sample point. This spreads the
                // samples across the region instead of relying on the centroid alone, which can
                // fall outside a concave room.
                var meshes = Mesh.CreateFromBrep(region, MeshingParameters.FastRenderMesh);
                if (meshes != null)
                {
                    foreach (var m in meshes)
                    {
                        if (m == null) continue;
                        for (int j = 0; j < m.Faces.Count; j++)
                        {
                            var fc = m.Faces.GetFaceCenter(j);
                            samples.Add(new Point2d(fc.X, fc.Y));
                        }
                    }
                }
                regionCandidates[i] = samples.ToArray();
            }

            // For each face, score every region whose bbox overlaps it; pick the highest scorer.
            foreach (var face in mesh.Faces)
            {
                var facePoly = face.ToPolyline();
                if (facePoly == null || !facePoly.IsClosed) continue;

                var faceCurve = facePoly.ToNurbsCurve();
                if (faceCurve == null) continue;
                // Use the face's actual Z (not 0) so the sample points lie on the face plane.
                double faceZ = facePoly[0].Z;
                if (!(faceCurve.TryGetPlane(out var facePlane)))
                    facePlane = Plane.WorldXY;

                var faceBBox = facePoly.BoundingBox;
                // Region and face bounding boxes are compared in XY only, with a margin of ten
                // model tolerances.
                double expand = tol * 10;

                int bestIdx = -1;
                double bestScore = 0;
                for (int i = 0; i < n; i++)
                {
                    var candidates = regionCandidates[i];
                    if (candidates == null || candidates.Length == 0) continue;

                    var rb = regionBoxes[i];
                    if (rb.Max.X < faceBBox.Min.X - expand || rb.Min.X > faceBBox.Max.X + expand
                        || rb.Max.Y < faceBBox.Min.Y - expand || rb.Min.Y > faceBBox.Max.Y + expand)
                        continue;

                    int hits = 0;
                    foreach (var p in candidates)
                    {
                        // Samples are lifted to the face's height and tested against the face
                        // outline in the face plane.
                        var pt = new Point3d(p.X, p.Y, faceZ);
                        var pc = faceCurve.Contains(pt, facePlane, tol);
                        if (pc == PointContainment.Inside || pc == PointContainment.Coincident)
                            hits++;
                    }

                    if (hits == 0) continue;

                    // Weighted score: overlap fraction × region area, then tie-break in favour of the
                    // larger room.
                    double score = (double)hits / candidates.Length * regionAreas[i];
                    // Example: room A with area 20 has 6 of 30 samples inside, scoring 0.2 × 20 =
                    // 4. Room B with area 8 has 5 of 10 inside, also scoring 4. Scores within tol
                    // are a tie, which goes to the larger area, so A wins whichever room is seen
                    // first.
                    if (score > bestScore || (Math.Abs(score - bestScore) < tol && bestIdx >= 0 && regionAreas[i] > regionAreas[bestIdx]))
                    {
                        bestScore = score;
                        bestIdx = i;
                    }
                }

                // A face that no region reaches keeps circulation.
                if (bestIdx < 0) continue;
                face.SetAttribute("type", regionTypes[bestIdx]);
            }
        }

        // -----------------------------------
        // SPACEMESH RELATED METHODS
        // -----------------------------------

        /// <summary>Public sync setter for spaceMesh and rooms after external mutations.</summary>
        public void UpdateSpaceMesh(HeMesh3d spaceMesh_)
        {
            // A null mesh only clears spaceMesh and leaves rooms as they were.
            spaceMesh = spaceMesh_;
            if (spaceMesh == null) return;

            // Halfedges are tagged before rooms are built. Tagging reads doorTransforms and the
            // facade polyline as they stand at this call.
            UpdateHalfedgeAttributes(ref spaceMesh);
            CreateRooms();
        }

        /// <summary>Applies the first layout of the pool that accepts this unit's circulation, width and depth.</summary>
        public void SetLayoutFromPool(List<ALayout> layouts_)
        {
            // A null pool clears all layout state and builds no mesh. An empty pool, or one where
            // no candidate accepts, passes null to UpdateLayout, which then builds the default
            // mesh.
            if (layouts_ == null)
            {
                ResetLayout();
                return;
            }

            // The simplified circulation, width and depth are computed once and offered to every
            // candidate.
            Polyline circ = GetCirculationPolyline(simplified: true);
            double width = GetWidth();
            double depth = GetDepth();
            ALayout chosen = null;
            foreach (var candidate in layouts_)
            {
                if (candidate == null) continue;
                // The first accepting candidate wins, so the pool's order sets the priority.
                if (!candidate.AcceptsBoundary(circ, width, depth)) continue;
                chosen = candidate;
                break;
            }

            UpdateLayout(chosen);
        }

        /// <summary>Extruded wall prisms from spaceMesh edges (ArchGeom offset + extrude).</summary>
        public Mesh CreateWallMesh(bool in3D = false)
        {
            // A missing or empty mesh is replaced by the default mesh. If the outline cannot give
            // one either, no wall mesh is produced.
            if (spaceMesh == null || spaceMesh.Halfedges.Count == 0)
            {
                CreateDefaultSpaceMesh();
                if (spaceMesh == null)
                    return null;
            }

            var spaceGraph = CreateSpaceMeshArchGeomGraph();
            if (spaceGraph == null)
            {
                return null;
            }

            // Each halfedge gets half the wall width, so the two halfedges of an edge add up to
            // wallWidth. The default 0.1 gives 0.05 per side.
            var widths = new double[spaceGraph.Halfedges.Count];
            foreach (var hew in spaceGraph.Halfedges)
            {
                widths[hew.Index] = unitAttributes.wallWidth * 0.5;
            }

            var graphwrap = new AFnGraph(spaceGraph);
            var mesh = graphwrap.OffsetGraph(widths.ToList());

            if (in3D)
            {
                var fnWrap = new AFnMesh(mesh);
                // Walls are extruded to height minus 0.2. A unit height of 3.0 gives 2.8-tall
                // walls.
                mesh = fnWrap.Extrude(new Vector3d(0.0, 0.0, height - 0.2), true);
            }

            return mesh;
        }

        /// <summary>Floor display meshes of the rooms, colored by room type.</summary>
        public void GetRoomMeshes(out List<Mesh> roomMeshes, Dictionary<string, System.Drawing.Color> roomColors)
        {
            // rooms must be set, and every room's type must be a key in roomColors, because the
            // indexer is used directly.
            roomMeshes = new List<Mesh>();
            foreach (ARoom room in rooms)
            {
                Mesh roomMesh = room.DisplayFloorMesh(roomColors[room.type]);
                roomMeshes.Add(roomMesh);
            }
        }

        /// <summary>Arch-geom wall graph.</summary>
        public HeGraph3d GetWallGraph()
        {

            // The graph is rebuilt on every call. That also resets windowTransforms and may create
            // the default space mesh.
            return CreateSpaceMeshArchGeomGraph();

        }

        /// <summary>Public list form of <see cref="GetWallGraph"/>: wall graph lines from ArchGeom + openWalls.</summary>
        public List<Line> GetWallGraphLines()
        {
            // Returns an empty list when no wall graph can be built.
            var graph = CreateSpaceMeshArchGeomGraph();
            if (graph == null) return new List<Line>();

            var lines = new List<Line>();
            foreach (var edge in graph.Edges)
            {
                lines.Add(edge.ToLine());
            }
            return lines;
        }

        /// <summary>
        /// Render edge lines of the wall network: space mesh edges (excluding those on the unit boundary)
        /// plus user-supplied open wall lines.
        /// </summary>
        public List<Line> GetWallGraphInternal()
        {
            // Returns an empty list when there is neither a mesh nor any open wall.
            bool hasOpen = openWalls != null && openWalls.Count > 0;
            if (spaceMesh == null && !hasOpen)
                return new List<Line>();

            var boundary = GetBoundary();
            // Without a usable outline, boundary edges are dropped by mesh topology instead of by
            // distance.
            bool hasBoundary = boundary != null && boundary.Count > 1;

            var lines = new List<Line>();

            if (spaceMesh != null)
            {
                foreach (var edge in spaceMesh.Edges)
                {
                    var line = edge.ToLine();
                    if (line.Length < 1.0e-6)
                        continue;

                    if (hasBoundary)
                    {
                        // An edge counts as lying on the outline only when both ends and its
                        // midpoint are within 0.02. An interior wall that touches the outline at
                        // one end is therefore kept.
                        bool onBoundary =
                      AFnPolyline.DistanceTo(boundary, line.From) < 0.02 &&
                      AFnPolyline.DistanceTo(boundary, line.To) < 0.02 &&
                      AFnPolyline.DistanceTo(boundary, line.PointAt(0.5)) < 0.02;
                        if (onBoundary)
                            continue;
                    }
                    else if (edge.IsBoundary)
                    {
                        continue;
                    }

                    lines.Add(line);
                }
            }

            if (hasOpen)
            {
                // Open walls pass the same validity, length and on-outline tests as mesh edges.
                foreach (var wall in openWalls)
                {
                    if (!wall.IsValid || wall.Length < 1.0e-6)
                        continue;

                    if (hasBoundary)
                    {
                        bool onBoundary =
                      AFnPolyline.DistanceTo(boundary, wall.From) < 0.02 &&
                      AFnPolyline.DistanceTo(boundary, wall.To) < 0.02 &&
                      AFnPolyline.DistanceTo(boundary, wall.PointAt(0.5)) < 0.02;
                        if (onBoundary)
                            continue;
                    }

                    lines.Add(wall);
                }
            }
            return lines;
        }

        /// <summary>
        /// Reverses the outline's winding and moves its start point, then reverses the circulation
        /// and facade polylines in place and rebuilds their segment lists.
        /// </summary>
        public void Flip()
        {
            if (!boundary.IsClosed) return;
            // At least four points, a closed triangle, are needed.
            if (boundary.Count < 4) return;

            boundary.RemoveAt(boundary.Count - 1);
            int n = boundary.Count;
            // After the closing point is dropped, position i takes point (pivot - i) mod n, where
            // pivot = n/2 - 1. Example: a square P0..P3 (n = 4, pivot 1) becomes P1, P0, P3, P2,
            // and P1 again closes it.
            int pivotIdx = n / 2 - 1;

            var shifted = new List<Point3d>(n);
            for (int i = 0; i < n; i++)
            {
                int src = (pivotIdx - i + n) % n;
                shifted.Add(boundary[src]);
            }
            shifted.Add(shifted[0]);
            boundary = new Polyline(shifted);

            if (circulationBoundary != null && circulationBoundary.Count >= 2)
            {
                circulationBoundary.Reverse();
                circulationSegmentsList = new List<Line>(circulationBoundary.GetSegments());
            }
            if (facadeBoundary != null && facadeBoundary.Count >= 2)
            {
                facadeBoundary.Reverse();
                facadeSegmentsList = new List<Line>(facadeBoundary.GetSegments());
            }
        }

        /// <summary>
        /// Clockwise orientation test for the unit outline, with fallbacks when the XY area is degenerate.
        /// </summary>
        public bool IsClockwise()
        {
            // Brep units use Rhino's orientation of the derived outline. A null outline gives
            // false.
            if (isBrepBased)
            {
                var poly = GetBoundary();
                return poly?.ToPolylineCurve()?.ClosedCurveOrientation() == CurveOrientation.Clockwise;
            }

            // Fewer than four points cannot form a closed polygon with area, so the result is
            // false.
            if (boundary == null || boundary.Count < 4)
            {
                return false;
            }

            // Z-artifact guard: PolylineCurve can report CCW while XY points are CW.
            double area = AFnPolyline.SignedAreaXY(boundary);
            // The signed XY area decides first, and a negative area means clockwise. An area with
            // magnitude up to 1e-9 falls through to Rhino's curve orientation and then to the edge
            // test below.
            if (Math.Abs(area) > 1.0e-9)
            {
                return area < 0.0;
            }

            var o = boundary.ToPolylineCurve()?.ClosedCurveOrientation();
            if (o == CurveOrientation.Clockwise)
            {
                return true;
            }

            if (o == CurveOrientation.CounterClockwise)
            {
                return false;
            }

            // Last fallback: the direction of the final circulation segment is compared with the
            // outline edge that ends at index circulationBoundary.Count. A right turn, where the
            // cross product points down, means clockwise.
            if (circulationBoundary == null || circulationBoundary.Count < 2)
            {
                return false;
            }

            if (boundary.Count < circulationBoundary.Count)
            {
                return false;
            }

            var circulation = GetCirculationPolyline(false);

            // Previous facade edge.
            Vector3d a = circulation[circulation.Count - 1] - circulation[circulation.Count - 2];
            a.Unitize();

            // Circulation edge under approach.
            Vector3d b = boundary[circulationBoundary.Count] - boundary[(circulationBoundary.Count) - 1];
            b.Unitize();

            Vector3d cross = Vector3d.CrossProduct(a, b);
            double dot = Vector3d.Multiply(cross, Vector3d.ZAxis);

            return dot < 0.0;
        }

        // ------------------------------
        // ROOM METHODS
        // ------------------------------

        /// <summary>Build rooms from spaceMesh faces.</summary>
        private void CreateRooms()
        {
            // The rooms list is rebuilt whole. Faces with open outlines are skipped, and each
            // face's type attribute, which may be null, becomes the room type.
            if (spaceMesh == null) return;

            rooms = new List<ARoom>();
            foreach (var face in spaceMesh.Faces)
            {
                var poly = face.ToPolyline();
                if (poly == null || !poly.IsClosed)
                {
                    continue;
                }

                string type = (string)face.GetAttribute("type");

                var room = new ARoom(poly, type);
                rooms.Add(room);
            }
        }

        public List<Line> GetFurniture()
        {
            var furnitureLines = new List<Line>();
            // Without a layout there is no furniture. Each layout furniture item is remapped onto
            // the current space mesh.
            if (layout == null) return furnitureLines;
            var furniture = layout.GetFurniture();
            foreach (AFurniture f in furniture)
            {
                furnitureLines.AddRange(layout.RemapFurnitureToTarget(f, spaceMesh));
            }

            return furnitureLines;
        }

        // -----------------------------------------------------
        // CAD OUTPUT
        // -----------------------------------------------------

        public void GetCADElements(ref List<Curve> line0, ref List<Curve> line1, ref Dictionary<Point3d, string> roomTags)
        {

            //build windows
            if (windowTransforms != null && windowTransforms.Count > 0)
            {
                // Window and door outlines go to line1, door swing arcs and furniture to line0,
                // and roomTags gains one label per typed face. Windows are drawn from the planes
                // left in windowTransforms.
                foreach (Plane p in windowTransforms)
                {
                    var window = new AWindow(p, unitAttributes.wallWidth, unitAttributes.windowWidthMain, unitAttributes.windowHeightMain, 0.05);
                    var windowGeo = new List<Polyline>();
                    var windowGeoDash = new List<Polyline>();

                    window.GetGeometry(out windowGeo, out windowGeoDash);
                    foreach (Polyline pl in windowGeo) line1.Add(pl.ToNurbsCurve());
                    foreach (Polyline pl in windowGeoDash) line1.Add(pl.ToNurbsCurve());
                }
            }
            //build doors
            if (doorTransforms != null && doorTransforms.Count > 0)
            {
                foreach (KeyValuePair<Plane, ADoorTransformData> kvp in doorTransforms)
                {
                    var p = kvp.Key;
                    var d = kvp.Value;
                    // Door width comes from DoorWidthOf, so the zero width stored by the default
                    // mesh becomes unitAttributes.doorWidth.
                    var door = new ADoor(p, DoorWidthOf(d), unitAttributes.wallWidth, 0.05, 0.05);
                    var doorGeo = new List<Polyline>();
                    Arc doorArc = new Arc();
                    door.GetGeometry(out doorGeo, out doorArc, d.Flip, d.Reverse);
                    foreach (Polyline pl in doorGeo) line1.Add(pl.ToNurbsCurve());
                    line0.Add(doorArc.ToNurbsCurve());
                }
            }

            if (spaceMesh != null)
            {
                foreach (var face in spaceMesh.Faces)
                {
                    // Faces without a type attribute get no label.
                    string tag = (string)face.GetAttribute("type");
                    if (tag == null) continue;

                    string tagValue = tag.ToString();
                    // Labels are keyed by face barycentre, and a second face at the same point is
                    // not added.
                    Point3d tagPt = (Point3d)face.GetBarycenter();

                    Polyline boundary = face.ToPolyline();
                    AreaMassProperties amp = AreaMassProperties.Compute(boundary.ToNurbsCurve());
                    if (amp == null) continue;

                    // The label is the type, a line break, then the area rounded to two places. An
                    // area of 12.3456 reads 12.35 m2.
                    double area = Math.Round(amp.Area, 2);

                    string text = string.Format("{0} \n {1} m2", tagValue, area);
                    if (!roomTags.ContainsKey(tagPt))
                    {
                        roomTags.Add(tagPt, text);
                    }
                }

                //build furniture
                List<Line> furniture = this.GetFurniture();
                // Furniture is drawn only when a space mesh exists, and invalid or unset lines are
                // skipped.
                if (furniture != null)
                {
                    foreach (Line l in furniture)
                    {
                        if (l.IsValid && l != Line.Unset)
                        {
                            line0.Add(l.ToNurbsCurve());
                        }

                    }
                }
            }
        }

        // ------------------------------
        // WALL SKELETON (BUILD)
        // ------------------------------

        /// <summary>Build ArchGeom graph from spaceMesh edges + doors and open walls.</summary>
        private HeGraph3d CreateSpaceMeshArchGeomGraph()
        {

            // if empty
            if (spaceMesh == null || spaceMesh.Halfedges.Count == 0)
            {
                CreateDefaultSpaceMesh();
                if (spaceMesh == null)
                    return null;
            }


            //make geometry of space mesh
            windowTransforms = new List<Plane>();



            // Takes every space-mesh edge, appends valid open-wall lines, cuts door gaps into the
            // edges that hold doors, drops lines whose midpoint lies on the facade, and joins what
            // remains into a graph. Returns null when no line survives.
            var lines = spaceMesh.Edges.Select(e => e.ToLine()).ToList();
            // Positions below this count are space-mesh edges, and later positions are open walls,
            // which never receive door cuts.
            int numOriginalLines = lines.Count; // Record original number of lines

            // Add open walls if they exist
            if (openWalls != null)
            {
                foreach (var wall in openWalls)
                {
                    if (wall.IsValid && wall.Length > 1.0e-6)
                        lines.Add(wall);
                }
            }

            var newLines = new List<Line>();

            // Door centres and widths are grouped by edge index, and that index is matched against
            // a line's position in lines.
            var edgeDoorPoints = new Dictionary<int, List<(Point3d pt, double width)>>();
            if (doorTransforms != null)
            {
                foreach (var kvp in doorTransforms)
                {
                    var plane = kvp.Key;
                    int edgeIdx = kvp.Value.EdgeIndex;
                    if (edgeIdx >= numOriginalLines) continue; // Skip open wall doors here
                    if (!edgeDoorPoints.ContainsKey(edgeIdx))
                    {
                        edgeDoorPoints[edgeIdx] = new List<(Point3d, double)>();
                    }
                    edgeDoorPoints[edgeIdx].Add((plane.Origin, DoorWidthOf(kvp.Value)));
                }
            }

            for (int i = 0; i < lines.Count; i++)
            {
                var currentWallLine = lines[i];
                if (edgeDoorPoints.TryGetValue(i, out var doorsOnEdge))
                {
                    // Sort door openings by their distance from the start of the line
                    var sortedDoors = doorsOnEdge.OrderBy(d => d.pt.DistanceTo(currentWallLine.From)).ToList();

                    // "Stich" the geometry by creating the solid remaining segments between the door openings
                    Point3d lineStart = currentWallLine.From;
                    // Example: wall (0,0)-(4,0) with one door at (2,0), width 0.85 and half-width
                    // 0.425, leaves (0,0)-(1.575,0) and (2.425,0)-(4,0). Pieces no longer than the
                    // model tolerance are dropped.
                    foreach (var (pt, doorWidth) in sortedDoors)
                    {
                        // Split space at door location with door width
                        var doorCenter = pt;
                        Vector3d direction = currentWallLine.Direction;
                        direction.Unitize();
                        double halfWidthOfDoor = Math.Min(doorWidth, currentWallLine.Length) * 0.5; // Ensure not to exceed line length
                        var doorStart = doorCenter - direction * halfWidthOfDoor;
                        var doorEnd = doorCenter + direction * halfWidthOfDoor;

                        var segment = new Line(lineStart, doorStart);

                        if (segment.Length > RhinoDoc.ActiveDoc.ModelAbsoluteTolerance)
                        {
                            newLines.Add(segment);
                        }

                        // Set up the start for next segment which is at end of door
                        lineStart = doorEnd;
                    }

                    Line lastSegment = new Line(lineStart, currentWallLine.To);
                    if (lastSegment.Length > RhinoDoc.ActiveDoc.ModelAbsoluteTolerance)
                    {
                        newLines.Add(lastSegment);
                    }

                    continue;
                }

                newLines.Add(currentWallLine);
            }

            // filter out wall lines whose midpoint lies on the facade

            double tol = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            var filteredLines = new List<Line>();
            // A line whose midpoint is within model tolerance of any cached facade segment is an
            // exterior copy and is dropped. With no cached segments, the facade polyline is used
            // instead, and with neither, every line is kept.
            if (facadeSegmentsList != null && facadeSegmentsList.Count > 0)
            {
                foreach (var wl in newLines)
                {
                    Point3d ptOnLine = wl.PointAt(0.5);

                    bool isExteriorCopy = false;
                    foreach (var bl in this.facadeSegmentsList)
                    {
                        Point3d closestPtOnBoundary = bl.ClosestPoint(ptOnLine, true);
                        if (closestPtOnBoundary.DistanceTo(ptOnLine) < tol)
                        {
                            isExteriorCopy = true;
                            break;
                        }
                    }

                    if (!isExteriorCopy) filteredLines.Add(wl);
                }
            }
            else
            {
                var facadePoly = GetFacadePolyline();
                if (facadePoly != null && facadePoly.IsValid)
                {
                    foreach (var wl in newLines)
                    {
                        Point3d ptOnLine = wl.PointAt(0.5);
                        double proxDist = facadePoly.ClosestPoint(ptOnLine).DistanceTo(ptOnLine);
                        if (proxDist >= tol)
                        {
                            filteredLines.Add(wl);
                        }
                    }
                }
                else
                {
                    filteredLines.AddRange(newLines);
                }
            }

            // Returns null when every line was filtered out or none existed.
            if (filteredLines.Count == 0)
            {
                return null;
            }

            // create wall graph
            HeGraph3d lineGraph = new HeGraph3d(4, 4);
            AFnGraph lineGraphWrap = new AFnGraph(lineGraph);
            lineGraph = lineGraphWrap.GraphFromLines(filteredLines);

            return lineGraph;
        }

        // -----------------------------------------------------
        // INTERNAL ARCHITECTURAL METHODS
        // -----------------------------------------------------

        public void CreateDefaultSpaceMesh()
        {
            // Builds a single space from the outline, typed default, and adds doors along the
            // circulation side. openWalls is cleared first, even when no outline is found.
            openWalls = new List<Line>();

            var boundary = GetBoundary();
            if (boundary == null)
            {
                RhinoApp.WriteLine("TelmeLor: No Boundary Found nor Created.");
                return;
            }


            var graph = new HeGraph3d(4, 4);
            var graphWrap = new AFnGraph(graph);

            // Non-overlapping segments to avoid overlapping space mesh edges
            List<Line> lines = AFnGraph.GetNonOverlappingSegments(new List<Polyline>(1) { boundary }, 1e-06);
            graph = graphWrap.GraphFromLines(lines);

            // transfer numbers
            spaceMesh = AFnMesh.CreateFromGraph(graph);
            if (spaceMesh == null)
            {
                RhinoApp.WriteLine("TelmeLor: No SpaceMesh was created.");
                return;
            }

            // set faces type to default
            foreach (var face in this.spaceMesh.Faces)
            {
                // Faces are typed default here, whereas the manual path uses circulation as its
                // fallback type.
                face.SetAttribute("type", "default");
            }

            // --- Populate Door Transforms ---
            doorTransforms = new Dictionary<Plane, ADoorTransformData>();
            // Doors are added only when the circulation polyline is valid and longer than 0.1.
            if (circulationBoundary != null && circulationBoundary.IsValid && circulationBoundary.Length > 0.1)
            {
                if (!TryGetDoorBasis(out var doorTangent, out var doorPerp))
                {
                    doorTangent = Vector3d.XAxis;
                    doorPerp = Vector3d.YAxis;
                }

                // Only the longest circulation segment is used, and only when it is longer than a
                // door. Each mesh edge whose midpoint lies within 0.01 of it gets a door at that
                // midpoint, with width 0.0 so DoorWidthOf supplies the unit default.
                var longestSegment = AFnPolyline.GetLongestSegment(circulationBoundary);
                double longestLength = longestSegment.Length;

                if (longestLength > unitAttributes.doorWidth)
                {
                    var circCurve = longestSegment.ToNurbsCurve();
                    if (circCurve != null)
                    {
                        foreach (var edge in spaceMesh.Edges)
                        {
                            var line = edge.ToLine();
                            var midPoint = (line.From + line.To) * 0.5;
                            circCurve.ClosestPoint(midPoint, out double curveParam);
                            var closestPoint = circCurve.PointAt(curveParam);

                            if (Math.Abs(closestPoint.DistanceTo(midPoint)) < 0.01)
                            {
                                ADoor.CanonicalFrame(line.Direction, doorTangent, doorPerp, out var doorX, out var doorY);
                                doorTransforms.Add(new Plane(midPoint, doorX, doorY), new ADoorTransformData(edge.EdgeIndex, false, false, 0.0));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>Label halfedges hasDoor / isFacade by proximity.</summary>
        private void UpdateHalfedgeAttributes(ref HeMesh3d graph_)
        {
            // Each halfedge is reset first. isFacade is set when its midpoint lies within model
            // tolerance of the facade polyline, and hasDoor when any door origin lies within 0.01
            // of its line. Twin halfedges are tested separately.
            if (graph_ == null) return;

            var facadePoly = GetFacadePolyline();


            // reset halfedge attributes
            foreach (var he in graph_.Halfedges)
            {
                he.SetAttribute("isFacade", false);
                he.SetAttribute("hasDoor", false);
            }



            foreach (var e in graph_.Halfedges)
            {
                var line = e.ToLine();
                var heMid = AMath.Lerp(line.From, line.To, 0.5);

                // check for facade edges
                if (facadePoly != null && facadePoly.IsValid)
                {
                    var dist = AFnPolyline.DistanceTo(facadePoly, heMid);

                    if (dist < RhinoDoc.ActiveDoc.ModelAbsoluteTolerance)
                    {
                        e.SetAttribute("isFacade", true);
                    }
                }

                // check for door edges
                if (doorTransforms != null)
                {
                    foreach (var d in doorTransforms.Keys)
                    {
                        if (AFnLine.IsPointInLine(line, d.Origin, 0.01))
                        {
                            e.SetAttribute("hasDoor", true);
                        }
                    }
                }
            }
        }

        /// <summary>Returns an independent copy of circulation polyline data, optionally simplified and sanitized.</summary>
        public Polyline GetCirculationPolyline(bool simplified)
        {
            // Without simplification this returns a plain copy. With simplification, vertices are
            // dropped at 1e-12 and the result is sanitised at 0.001.
            if (!simplified) return circulationBoundary.Duplicate();

            Polyline circBoundary = AFnPolyline.SimplifyPolyline(circulationBoundary, 1.0e-12);
            circBoundary = AFnPolyline.SanitizePolyline(circBoundary, 0.001);
            return circBoundary;
        }

        public Polyline GetFacadePolyline()
        {
            // Returns a copy, so callers may reverse it freely, as GetFacadeHostMesh does.
            return facadeBoundary.Duplicate();
        }

        public void SetCirculationPolyline(Polyline circulationPoly)
        {
            // Only the polyline is replaced. The cached segment list is set separately through
            // SetCirculationSegments.
            circulationBoundary = circulationPoly;
        }

        /// <summary>Sets the facade polyline.</summary>
        public void SetFacadePolyline(Polyline facadeBoundary_)
        {
            // Only the polyline is replaced. The cached facade segments are set separately through
            // SetFacadeSegments.
            facadeBoundary = facadeBoundary_;
        }

        public void SetFacadeSegments(List<Line> segments)
        {
            // Stores a copy, so later changes to the caller's list do not reach the unit.
            facadeSegmentsList = segments != null ? new List<Line>(segments) : null;
        }

        public void SetCirculationSegments(List<Line> segments)
        {
            circulationSegmentsList = segments != null ? new List<Line>(segments) : null;
        }

        /// <summary>Returns an independent copy of facade boundary data.</summary>
        public List<Line> GetFacadeSegments()
        {
            // Returns a copy, and null becomes an empty list.
            return facadeSegmentsList != null ? new List<Line>(facadeSegmentsList) : new List<Line>();
        }

        public List<Line> GetCirculationSegments()
        {
            return circulationSegmentsList != null ? new List<Line>(circulationSegmentsList) : new List<Line>();
        }

        /// <summary>Drops the space mesh and open walls.</summary>
        public void InvalidateSpaceMesh()
        {
            // Unlike ResetLayout, this keeps the layout, rooms and doors. The next wall-graph or
            // wall-mesh call builds a default space mesh.
            spaceMesh = null;
            openWalls = null;
        }

        /// <summary>Door frame basis: tangent of the circulation at mid-length, perpendicular oriented
        /// by the boundary's winding. Returns false and the axis defaults on failure.</summary>
        public bool TryGetDoorBasis(out Vector3d tangent, out Vector3d perp)
        {
            // Defaults are set first, so every false return leaves the X and Y axes. Copies of the
            // outline and circulation are oriented by StandardizePolylineOrientations, so the
            // unit's own polylines are not passed to it.
            tangent = Vector3d.XAxis;
            perp = Vector3d.YAxis;
            try
            {
                // Tangent = circulation tangent at half its length, flattened to XY.
                if (circulationBoundary == null || !circulationBoundary.IsValid || circulationBoundary.Count < 2)
                {
                    return false;
                }
                var boundary = GetBoundary();
                if (boundary == null || !boundary.IsValid || boundary.Count < 3)
                {
                    return false;
                }
                var centralBoundary = boundary.Duplicate();
                var circulationBoundary_ = circulationBoundary.Duplicate();
                ALayout.StandardizePolylineOrientations(ref centralBoundary, ref circulationBoundary_);


                    NurbsCurve circCurve = circulationBoundary_.ToNurbsCurve();
                if (circCurve == null) return false;
                // The tangent is taken at the point halfway along the circulation's length, with Z
                // zeroed. A tangent that cannot be unitised fails the method.
                Point3d ptCircEnd = circCurve.PointAtNormalizedLength(0.5);
                bool circClosesOk = circCurve.ClosestPoint(ptCircEnd, out double circParam);
                if (!circClosesOk) return false;
                tangent = circCurve.TangentAt(circParam);
                tangent.Z = 0;
                if (!(tangent.Unitize())) return false;


                    // Perp is the tangent rotated in the XY plane.
                    perp = Vector3d.CrossProduct(tangent, Vector3d.ZAxis);

                    // perp starts as tangent × Z: tangent (1,0,0) gives (0,-1,0). If the outline
                    // is not clockwise, perp flips to (0,1,0).
                    NurbsCurve outCurve = centralBoundary.ToNurbsCurve();
                if (outCurve == null || !outCurve.IsClosed) return false;
                bool cw = outCurve.ClosedCurveOrientation() == CurveOrientation.Clockwise;
                // If the boundary is not clockwise, flip perp.
                if (!cw) perp = -perp;

                // Sanity normalise.
                perp.Z = 0;
                return perp.Unitize();
            }
            catch
            {
                // Any exception ends with the default axes and false.
                tangent = Vector3d.XAxis;
                perp = Vector3d.YAxis;
                return false;
            }
        }

        /// <summary>
        /// Returns the width of a door, using the door's own width metadata if positive,
        /// otherwise falling back to the unit-level default.
        /// </summary>
        internal double DoorWidthOf(ADoorTransformData door)
        {
            // Example: a stored width of 0.9 stays 0.9, while 0 or a negative width gives
            // doorWidth, 0.85 by default.
            return door.Width > 0.0 ? door.Width : unitAttributes.doorWidth;
        }

        private double GetWidth()
        {
            // Width is measured from the facade polyline, and depth from the facade and
            // circulation together.
            return ALayoutMetrics.Width(facadeBoundary);
        }
        private double GetDepth()
        {
            return ALayoutMetrics.Depth(facadeBoundary, circulationBoundary);
        }

        public override double GetArea()
        {
            // Brep units use the Brep's area, and return 0 if that fails without trying the
            // polyline. Polyline units try the XY polygon area, then Rhino's area properties, then
            // 0.
            if (isBrepBased && boundaryBrep != null)
            {
                var amp = AreaMassProperties.Compute(boundaryBrep);
                if (amp != null)
                {
                    return amp.Area;
                }
            }
            else if (boundary != null)
            {
                if (AFnPolyline.TryGetAreaCentroidXY(boundary, out double area, out _))
                    return area;

                var amp = AreaMassProperties.Compute(boundary.ToNurbsCurve());
                if (amp != null)
                {
                    return amp.Area;
                }
            }
            return 0.0;
        }

        public override Point3d GetCenter()
        {
            // Follows the same order as GetArea, returning the centroid and falling back to the
            // world origin.
            if (isBrepBased && boundaryBrep != null)
            {
                var amp = AreaMassProperties.Compute(boundaryBrep);
                if (amp != null)
                {
                    return amp.Centroid;
                }
            }
            else if (boundary != null)
            {
                if (AFnPolyline.TryGetAreaCentroidXY(boundary, out _, out Point3d c))
                    return c;

                var amp = AreaMassProperties.Compute(boundary.ToNurbsCurve());
                if (amp != null)
                {
                    return amp.Centroid;
                }
            }
            return Point3d.Origin;
        }
        public Mesh GetMesh(bool in3d, double scale = 1.0)
        {
            // The Brep footprint is meshed with default parameters, its parts joined and
            // compacted, and it is extruded by height when in3d. scale is not applied on this
            // path.
            if (isBrepBased && boundaryBrep != null)
            {
                var meshBrep = new Mesh();
                var meshes = Mesh.CreateFromBrep(boundaryBrep, new MeshingParameters());

                if (meshes == null || meshes.Length == 0)
                {
                    return meshBrep;
                }

                foreach (var m in meshes)
                {
                    if (m == null)
                        continue;
                    meshBrep.Append(m);
                }
                meshBrep.Compact();

                if (in3d)
                {
                    var fnMesh = new AFnMesh(meshBrep);
                    meshBrep = fnMesh.Extrude(new Vector3d(0.0f, 0.0f, height), true);
                }
                meshBrep.RebuildNormals();
                meshBrep.UnifyNormals();
                return meshBrep;
            }
            else if (boundary != null)
            {
                // Flat output still gets a 0.01 extrusion, and scale is passed through to the
                // prism builder.
                double extrudeHeight = in3d ? height : 0.01;

                Mesh meshFromPlanarSrf = AUtilities.CreatePrismaticMeshFromBoundary(boundary, extrudeHeight, scale, -1.0);

                if (meshFromPlanarSrf == null)
                    return null;

                // Ensure normals of the flat region (2D) face upward
                if (!in3d)
                {
                    // The first face normal decides: a negative Z component flips the whole mesh
                    // so the flat region faces up.
                    var faceNormal = Vector3d.Multiply((Vector3d)meshFromPlanarSrf.FaceNormals[0], Vector3d.ZAxis);
                    if (faceNormal < 0.0)
                        meshFromPlanarSrf.Flip(true, true, true);
                }

                meshFromPlanarSrf.RebuildNormals();
                meshFromPlanarSrf.UnifyNormals();
                return meshFromPlanarSrf;
            }
            return null;
        }

        public Brep GetBrep()
        {
            if (isBrepBased && boundaryBrep != null)
            {
                // Returns the stored Brep itself, so changes to it reach the unit.
                return boundaryBrep;
            }
            else if (boundary != null)
            {
                var boundaryBrep_ = new Brep();
                // Polyline units build planar Breps at 0.001 tolerance and append them into one
                // Brep.
                var breps = Brep.CreatePlanarBreps(boundary.ToPolylineCurve(), 0.001);
                foreach (var b in breps) boundaryBrep_.Append(b);
                return boundaryBrep_;
            }
            return null;
        }

        public Mesh GetFacadeHostMesh()
        {
            // Builds one vertical quad per facade segment, rising by height, with vertices from,
            // to, to+h and from+h, so each face winds with its segment. Quads share no vertices.
            // The facade copy is reversed first when the outline is clockwise.
            var facadePlynLine = GetFacadePolyline();
            bool isClockwisePoly = IsClockwise();
            if (isClockwisePoly)
            {
                facadePlynLine.Reverse();
            }


            var mesh = new Mesh();
            foreach (var segLine in facadePlynLine.GetSegments())
            {
                Point3d segLineFrom = segLine.From;
                Point3d segLineTo = segLine.To;
                Point3d lineDropTo = segLineTo + new Vector3d(0.0, 0.0, height);
                Point3d lineDropFrom = segLineFrom + new Vector3d(0.0, 0.0, height);

                mesh.Vertices.Add(segLineFrom);
                mesh.Vertices.Add(segLineTo);
                mesh.Vertices.Add(lineDropTo);
                mesh.Vertices.Add(lineDropFrom);

                int c = mesh.Vertices.Count - 4;
                mesh.Faces.AddFace(c, c + 1, c + 2, c + 3);

            }

            return mesh;
        }

        public List<Mesh> GetFacadeMeshBySegmentDistance(double maxDistance)
        {
            // Returns null without an outline or a valid facade. A maxDistance of zero or less
            // gives the single host mesh.
            if (boundary == null || facadeBoundary == null || !facadeBoundary.IsValid)
                return null;

            if (maxDistance <= 0.0)
            {
                return new List<Mesh> { GetFacadeHostMesh() };
            }

            var facadeMeshList = new List<Mesh>();

            bool isClockwisePoly = IsClockwise();
            var facadePlynLine = facadeBoundary.Duplicate();
            if (isClockwisePoly)
            {
                facadePlynLine.Reverse();
            }
            else
            {
                // Only clockwise outlines are subdivided; any other orientation returns null.
                return null;
            }

            var segments = facadePlynLine.GetSegments();

            // iterate over each segment
            foreach (var item in segments)
            {

                // Each facade segment is split at maxDistance, and every piece becomes a quad
                // rising by height.
                var smallerSegments = AFnLine.RecursiveDivideLine(item, maxDistance);

                var mesh = new Mesh();
                foreach (var segLine in smallerSegments)
                {
                    Point3d segLineFrom = segLine.From;
                    Point3d segLineTo = segLine.To;
                    Point3d lineDropTo = segLineTo + new Vector3d(0.0, 0.0, height);
                    Point3d lineDropFrom = segLineFrom + new Vector3d(0.0, 0.0, height);

                    mesh.Vertices.Add(segLineFrom);
                    mesh.Vertices.Add(segLineTo);
                    mesh.Vertices.Add(lineDropTo);
                    mesh.Vertices.Add(lineDropFrom);

                    int c = mesh.Vertices.Count - 4;
                    mesh.Faces.AddFace(c, c + 1, c + 2, c + 3);

                    facadeMeshList.Add(mesh);

                }
            }
            return facadeMeshList;
        }

        public static Polyline TessellateBoundaryCurve(Curve curve)
        {
            // A null curve gives null. Otherwise the curve is converted to a polyline curve and
            // its polyline is returned, or null if the conversion fails.
            if (curve == null)
                return null;

            var polyline = curve.ToPolyline(
                0.001,       // tolerance
                0.01,        // angle tolerance
                0.01,        // minimum segment length
                100000.0);   // maximum segment length
            return polyline?.ToPolyline();
        }

        public Polyline GetBoundary()
        {
            // For Brep units, the outer naked edges are joined and the first joined curve is used
            // if it is closed: as an exact polyline when straight-sided, otherwise tessellated.
            // The stored boundary is not used as a fallback here.
            if (isBrepBased && boundaryBrep != null)
            {
                // Brep -> polyline with TessellateBoundaryCurve fallback.
                var edges = boundaryBrep.DuplicateNakedEdgeCurves(true, false);
                if (edges != null)
                {
                    var joined = Curve.JoinCurves(edges);
                    if (joined != null && joined.Length > 0 && joined[0] != null && joined[0].IsClosed)
                    {
                        if (joined[0].TryGetPolyline(out Polyline poly))
                        {
                            return poly;
                        }
                        var approxPoly = TessellateBoundaryCurve(joined[0]);
                        if (approxPoly != null)
                        {
                            return approxPoly;
                        }
                    }
                }
            }
            else if (boundary != null)
            {
                // Polyline units get a copy, so callers may reverse or edit it.
                return boundary.Duplicate();
            }
            return null;
        }

        /// <summary>
        /// Returns all brep/polyline boundary edges that are NOT facade or circulation edges.
        /// These are the per-unit split walls (vertical dividers between sub-units).
        /// </summary>
        public List<Line> GetSideUnitDelimiters()
        {
            // Collects the outline's segments that are neither facade nor circulation segments.
            var result = new List<Line>();

            var facadeSegs = facadeSegmentsList;
            var circSegs = circulationSegmentsList;

            // For Brep units each naked edge curve is split into its own segments, and curves that
            // are not polylines are skipped.
            if (isBrepBased && boundaryBrep != null)
            {
                var edges = boundaryBrep.DuplicateNakedEdgeCurves(true, false);
                if (edges == null) return result;

                foreach (var edgeCurve in edges)
                {
                    if (edgeCurve == null || !edgeCurve.TryGetPolyline(out var edgePoly)) continue;
                    foreach (var seg in edgePoly.GetSegments())
                    {
                        // A segment matches when both endpoints agree within 0.0001, in either
                        // order.
                        if (SegmentInList(seg, facadeSegs, tol: 0.0001)) continue;
                        if (SegmentInList(seg, circSegs, tol: 0.0001)) continue;
                        result.Add(seg);
                    }
                }
            }
            else
            {
                var boundaryPoly = GetBoundary();
                if (boundaryPoly == null || boundaryPoly.Count < 2) return result;
                foreach (var seg in boundaryPoly.GetSegments())
                {
                    if (SegmentInList(seg, facadeSegs, tol: 0.0001)) continue;
                    if (SegmentInList(seg, circSegs, tol: 0.0001)) continue;
                    result.Add(seg);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns true if the given segment's endpoints roughly match any segment in the list,
        /// in either order.
        /// </summary>
        private static bool SegmentInList(Line seg, List<Line> list, double tol)
        {
            // A null list matches nothing. Example: (0,0)-(3,0) matches a listed (3,0)-(0,0)
            // through reverse order.
            if (list == null) return false;
            foreach (var other in list)
            {
                bool sameOrder = seg.From.DistanceTo(other.From) < tol && seg.To.DistanceTo(other.To) < tol;
                bool reverseOrder = seg.From.DistanceTo(other.To) < tol && seg.To.DistanceTo(other.From) < tol;
                if (sameOrder || reverseOrder)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The stamp is the type name followed by geometry text. For a polyline outline that is
        /// each segment length to two places with '-' after it, then 'A:' and the XY area if
        /// closed. A closed 2 by 3 rectangle starts '2.00-3.00-2.00-3.00-'.
        /// </summary>
        public string GetUniqueStamp()
        {
            // The geometry part of the stamp is computed once and cached.
            if (_cachedGeometryStamp == null)
            {
                var sb = new System.Text.StringBuilder();

                // Brep units instead use the summed naked-edge length, then 'A:' and the Brep
                // area.
                if (isBrepBased && boundaryBrep != null)
                {
                    // Brep stamp: sum of naked edge lengths + surface area.
                    var edges = boundaryBrep.DuplicateNakedEdgeCurves(true, false);
                    double sumLengths = 0.0;
                    if (edges != null)
                    {
                        foreach (var e in edges) sumLengths += e.GetLength();
                    }
                    sb.Append(sumLengths.ToString("F2"));
                    sb.Append("-");

                    double area = boundaryBrep.GetArea();
                    sb.Append("A:");
                    sb.Append(area.ToString("F2"));
                }
                else if (boundary != null)
                {
                    foreach (var seg in boundary.GetSegments())
                    {
                        sb.Append(seg.Length.ToString("F2"));
                        sb.Append("-");
                    }

                    if (boundary.IsClosed)
                    {
                        double area = AFnPolyline.AreaXY(boundary);
                        sb.Append("A:");
                        sb.Append(area.ToString("F2"));
                    }
                }

                // The geometry text is built on the first call and kept for the life of the
                // instance. Only the type prefix is read on each call.
                _cachedGeometryStamp = sb.ToString();
            }

            return type.ToString() + _cachedGeometryStamp;
        }
        // Cached geometry stamp string.
        private string _cachedGeometryStamp;

        public virtual IOUnit Serialise()
        {
            // The serialised mesh is the 3D prism at scale 0.97, sent together with area, type
            // name, level, id and building id.
            var unitSer = new IOUnit()
            {
                area = GetArea(),
                mesh = ADataSerialise.SerialiseRhinoMesh(GetMesh(true, 0.97)),
                type = type.ToString(),
                level = level,
                id = id,
                buildingId = buildingId,
            };

            return unitSer;
        }

        /// <summary>Swap in a different brief without changing subclass.</summary>
        public void SetBriefOverride(AUnitBrief brief)
        {
            _briefOverride = brief;
        }

        /// <summary>Brief the layout pool should satisfy. An override set via <see cref="SetBriefOverride"/>
        /// wins; otherwise the per-subclass <see cref="GetDefaultBrief"/> is returned.</summary>
        public AUnitBrief GetBrief()
        {
            return _briefOverride ?? GetDefaultBrief();
        }

        /// <summary>Per-subclass default brief. Base returns a 'generic' program with a single
        /// 'open' room sized relative to the unit area.</summary>
        public virtual AUnitBrief GetDefaultBrief()
        {
            // Example: a unit area of 60 gives an open room required between 30 and 72.
            var b = new AUnitBrief { UnitType = type, ProgramName = "generic" };
            double a = GetArea();
            b.Rooms.Add(new ARoomRequirement("open", a * 0.5, a * 1.2));
            return b;
        }

        /// <summary>Public passthrough to <see cref="GetWidth"/> for tooling/tests.</summary>
        public double GetWidthPublic() { return GetWidth(); }

        /// <summary>Public passthrough to <see cref="GetDepth"/> for tooling/tests.</summary>
        public double GetDepthPublic() { return GetDepth(); }

        /// <summary>Apply a LayoutResult back onto this unit — tags a point inside each room cell
        /// and replaces spaceMesh via <see cref="UpdateManualLayout(List{Line}, List{Point3d}, Dictionary{Point3d, string})"/>.
        /// No-ops on null result or null winner; rooms with null boundary are skipped.</summary>
        public void ApplyLayoutResult(LayoutResult res)
        {
            // One interior point per winning room cell carries that cell's type, and the first
            // cell wins a duplicate point. Doors come from the winner's points through the Point3d
            // overload, so every door has flip and reverse false.
            if (res == null || res.Winner == null) return;

            var roomMapPoints = new Dictionary<Point3d, string>();
            foreach (var cell in res.Winner.Rooms)
            {
                if (cell == null || cell.Boundary == null) continue;
                Point3d pt = GetPointInsideCell(cell.Boundary);
                if (!pt.IsValid) continue;
                if (!roomMapPoints.ContainsKey(pt)) roomMapPoints.Add(pt, cell.RoomType);
            }

            UpdateManualLayout(res.Winner.RoomSeparationLines, res.Winner.DoorPoints, roomMapPoints);
        }

        /// <summary>Interior point via the center of the largest-area face of a mesh built from the
        /// closed room boundary. Falls back to Polyline.CenterPoint() if the mesh can't be built.</summary>
        private static Point3d GetPointInsideCell(Polyline cellBoundary)
        {
            // An open boundary is closed on a copy by repeating its first point.
            Polyline closed = cellBoundary;
            if (!closed.IsClosed)
            {
                closed = new Polyline(cellBoundary);
                if (closed.Count > 0) closed.Add(closed[0]);
            }

            Mesh cellMesh = Mesh.CreateFromClosedPolyline(closed);
            if (cellMesh != null && cellMesh.Faces.Count > 0)
            {
                // Picks the largest mesh face. A triangle's area is half its cross product, and a
                // quad adds the second triangle a-c-d; for example (0,0),(2,0),(0,2) gives
                // |(2,0,0)×(0,2,0)|/2 = 2. Meshing failure or an invalid centre falls back to the
                // polyline's centre point.
                int bestFace = 0;
                double bestArea = -1.0;
                for (int i = 0; i < cellMesh.Faces.Count; i++)
                {
                    MeshFace face = cellMesh.Faces[i];
                    Point3d a = cellMesh.Vertices[face.A];
                    Point3d b = cellMesh.Vertices[face.B];
                    Point3d c = cellMesh.Vertices[face.C];
                    double faceArea = Vector3d.CrossProduct(b - a, c - a).Length * 0.5;
                    if (face.IsQuad)
                    {
                        Point3d d = cellMesh.Vertices[face.D];
                        faceArea += Vector3d.CrossProduct(c - a, d - a).Length * 0.5;
                    }
                    if (faceArea > bestArea)
                    {
                        bestArea = faceArea;
                        bestFace = i;
                    }
                }

                Point3d center = cellMesh.Faces.GetFaceCenter(bestFace);
                if (center.IsValid) return center;
            }

            return cellBoundary.CenterPoint();
        }

        /// <summary>Clears the layout and all state derived from it.</summary>
        public void ResetLayout()
        {
            // Clears everything derived from a layout. The outline, boundaries and their segment
            // lists stay, so the unit can be laid out again.
            layout = null;
            spaceMesh = null;
            openWalls = null;
            rooms = null;
            doorTransforms = null;
            windowTransforms = null;
        }

    }
}
