/*
 * Splits each story of a building stack into unit cells and circulation cores. Both
 * BuildUnitParentBands overloads hand per-story footprint loops to BuildUnitParentBandsCore, which
 * flattens the footprints and circulation loops onto the story's level plane. It replays a
 * Z-translated copy of an earlier story's result when the XY signature matches. Otherwise it
 * builds cores with BuildCirculationCoreGeometryAtLevel and unit cells with
 * BuildLevelCellParentBreps. Both builders first try TryArrangeCells, a region arrangement reached
 * by reflection with vertex welding and pinched-loop repair. When that fails they split planar
 * Breps loop by loop, and in either path each cell is kept or dropped by testing one interior
 * point against the loops.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Rhino;
using Rhino.Collections;
using Rhino.Geometry;
using Rhino.Runtime;

namespace TelmeLor.Architecture
{
    // Per-level arrangement of a stack's growing units against that level's
    // circulation voids.
    //
    // For one level of a building stack, the level slab outline and the shared
    // circulation voids (core footprints, grouped with their hole curves) overlap.
    // This module splits the level slab by the circulation loops, classifies the
    // cells as "core" or "real unit material", and emits the units' cells as parent
    // bands plus one core per circulation cell.
    //
    // INVARIANTS:
    //   - Units never overlap each other or their circulation voids.
    //   - Unit outer boundaries still follow the original level slab geometry.
    public static class UnitRegionArrangement
    {
        /// <summary>
        /// Filled from the first regions object that TryArrangeCells receives; later calls reuse it
        /// without checking that object's type again.
        /// </summary>
        private static PropertyInfo _regionCountProperty;
        private static MethodInfo _regionCurvesMethod;

        // ---------------------------------------------------------------
        // BAND BUILDER
        // ---------------------------------------------------------------

        // Builds per-level parent arrangement bands for a stack from its level outlines.
        // `coresByLevel` is filled with AUnitCore objects per arranged level. `tol` is the
        // document tolerance.
        public static List<UnitParentBand> BuildUnitParentBands(
            ABuildingLevelOutline b,
            out List<List<AUnit>> coresByLevel,
            double tol)
        {
            // The out parameter must be assigned before the early return below, so callers always
            // receive a non-null list.
            coresByLevel = new List<List<AUnit>>();
            // Elevations bound stories, so fewer than two elevations leave no story to arrange.
            if (b == null || b.levels == null || b.levels.Count < 2) return new List<UnitParentBand>();
            // With n elevations there are n-1 stories; for example, elevations [0, 3, 6, 9] give
            // stories 0, 1 and 2.
            int levelsArranged = b.levels.Count - 1;
            // These outlines stand in for footprints in this overload, so the core method receives
            // the level outlines themselves as its footprint input.
            List<List<Curve>> levelOutlines = b.GetLevelOutlines();
            var managedOutlines = new List<List<Curve>>(levelsArranged);
            // Every arranged story gets an entry, even when the outline data is shorter, so the
            // core method can index by story.
            for (int li = 0; li < levelsArranged; li++)
            {
                List<Curve> levelGroup = null;
                // Copies the outline list so the list handed on is a separate container from the
                // one returned here; the curves themselves are shared.
                if (levelOutlines != null && li < levelOutlines.Count && levelOutlines[li] != null)
                    levelGroup = new List<Curve>(levelOutlines[li]);
                // A missing or null entry becomes an empty list, which the core method treats as
                // having no footprint for that story.
                managedOutlines.Add(levelGroup ?? new List<Curve>());
            }

            // From here both overloads share one code path.
            return BuildUnitParentBandsCore(b, managedOutlines, out coresByLevel, tol);
        }

        // ---------------------------------------------------------------
        // PATH-AGNOSTIC BAND CONSTRUCTION
        // ---------------------------------------------------------------

        // Builds per-level parent arrangement bands from the SAME footprints that seed a
        // building's units. `footprintsByStory[i]` carries the floor loops of story i
        // (null or empty entries fall back to the level outlines); bands are emitted for
        // levels 0..count-2. Returned `coresByLevel` holds AUnitCore objects per arranged
        // level. Empty bands/cores mean no split was possible.
        public static List<UnitParentBand> BuildUnitParentBands(
            ABuildingLevelOutline b,
            List<List<Curve>> footprintsByStory,
            out List<List<AUnit>> coresByLevel,
            double tol)
        {
            // Thin forwarder; null footprint entries, empty entries and a null outer list all fall
            // back to level outlines inside the core method.
            return BuildUnitParentBandsCore(b, footprintsByStory, out coresByLevel, tol);
        }

        /// <summary>
        /// Walks stories 0..count-2. For each story it picks footprint loops, flattens them and the
        /// circulation loops to the level plane, and either replays a cached result or computes
        /// cores and unit bands anew.
        /// </summary>
        private static List<UnitParentBand> BuildUnitParentBandsCore(
            ABuildingLevelOutline b,
            List<List<Curve>> footprintsByStory,
            out List<List<AUnit>> coresByLevel,
            double tol)
        {
            var bands = new List<UnitParentBand>();
            // Reassigned here as well so the early return below still yields an assigned, empty
            // cores list.
            coresByLevel = new List<List<AUnit>>();
            if (b == null || b.levels == null || b.levels.Count < 2) return bands;

            int levelsArranged = b.levels.Count - 1;
            // One cores list per story is created up front, so coresByLevel[li] stays aligned with
            // story indices even when a story is skipped further down.
            for (int li = 0; li < levelsArranged; li++) coresByLevel.Add(new List<AUnit>());

            List<List<Curve>> levelOutlines = b.GetLevelOutlines();
            // Circulation boundaries are indexed by story like the outlines; a story without an
            // entry gets no circulation loops.
            List<List<Curve>> circBoundaries = b.GetCirculationBoundaries();
            int buildingId = b.buildingId;

            // Per-level arrangement cache: many consecutive stories share an identical footprint
            // and circulation geometry (relative to their own levelZ), so the arrangement can be
            // computed once and translated per level. Each cached level stores the level
            // arrangement Z with either the unit bands or the level's core-geometry pairs; a later
            // level with a matching key translates the stored results by (this levelZ - cached z)
            // and skips the expensive split. Levels with non-uniform geometry simply miss the
            // cache and arrange normally.
            var arrangeCacheBands = new Dictionary<string, (double arrZ, List<UnitParentBand> lvlBands)>();
            // Cores are cached in a dictionary separate from bands, under the same key, and each
            // entry carries its own reference Z.
            var arrangeCacheCores = new Dictionary<string, (double fillZ, List<(Brep geom, Polyline poly)> cores)>();

            for (int li = 0; li < levelsArranged; li++)
            {
                // Caller-supplied footprints take priority over the building's own level outlines.
                List<Curve> lvlOuters = (footprintsByStory != null && li < footprintsByStory.Count)
                    ? footprintsByStory[li]
                    : null;
                if ((lvlOuters == null || lvlOuters.Count == 0) &&
                    levelOutlines != null &&
                    li < levelOutlines.Count)
                {
                    // Geometry fallback for callers without footprints.
                    lvlOuters = levelOutlines[li];
                }
                // A story with no footprint from either source produces neither bands nor cores.
                if (lvlOuters == null || lvlOuters.Count == 0) continue;

                // The plane Z comes from the first valid outline curve when one exists, and from
                // the elevation table otherwise.
                double levelZ = GetLevelZ(b, levelOutlines, li);
                // Derived from consecutive elevations; for example, levels [0, 3.2, 6.4] give
                // story 0 a height of 3.2. It is not part of the cache key, so replayed cores
                // still receive this story's height.
                double storyHeight = b.levels[li + 1] - b.levels[li];
                // Every split and containment test for this story runs on this horizontal plane.
                Plane frame = new Plane(new Point3d(0, 0, levelZ), Vector3d.ZAxis);

                // Open curves are filtered out before projecting, and ProjectCurvesToPlane drops
                // any projection that is not valid and closed.
                List<Curve> projectedOuters = ProjectCurvesToPlane(
                    (lvlOuters ?? new List<Curve>()).Where(c => c != null && c.IsClosed),
                    frame);
                List<Curve> projectedCirc = ProjectCurvesToPlane(
                    ((circBoundaries != null && li < circBoundaries.Count) ? circBoundaries[li] : new List<Curve>())
                        .Where(c => c != null && c.IsClosed),
                    frame);
                // Circulation alone is not enough; without a closed footprint the story is
                // skipped.
                if (projectedOuters.Count == 0) continue;

                // The key is null when a non-polyline curve cannot be signed, for example when it
                // has zero length; such a story never reads or writes the cache.
                string cacheKey = LevelArrangementKeyXY(projectedOuters, projectedCirc);
                // Both dictionaries must hit. Each is written only when its result is non-empty,
                // so a story that produced no cores or no bands is always recomputed.
                if (cacheKey != null &&
                    arrangeCacheBands.TryGetValue(cacheKey, out var cachedBand) &&
                    arrangeCacheCores.TryGetValue(cacheKey, out var cachedCores))
                {
                    // Replay the cached arrangement: only Brep/Curve duplication + translate.
                    AppendCoresFromGeometry(cachedCores.cores, li, storyHeight, buildingId, coresByLevel[li], levelZ - cachedCores.fillZ, duplicate: true);
                    // The band entry keeps its own reference Z, so its shift is computed
                    // separately from the cores' shift.
                    double dzUnits = levelZ - cachedBand.arrZ;
                    foreach (var srcBand in cachedBand.lvlBands)
                    {
                        // The copy takes this story's index and is independent of the cached band.
                        var mappedBand = TranslateBand(srcBand, li, dzUnits);
                        if (mappedBand != null) bands.Add(mappedBand);
                    }
                    continue;
                }

                var liBands = new List<UnitParentBand>();
                // GroupCurvesWithHoles returns one tuple per outer loop with its OWN hole list.
                List<(Curve outer, List<Curve> holes)> groupedOuters = AFnCurve.GroupCurvesWithHoles(projectedOuters, tol);
                List<(Curve outer, List<Curve> holes)> circGroups = AFnCurve.GroupCurvesWithHoles(projectedCirc, tol);

                // Cores are built against all projected footprint loops of the story at once, not
                // per footprint outer.
                List<(Brep geom, Polyline poly)> levelCorePairs = BuildCirculationCoreGeometryAtLevel(
                    circGroups, projectedOuters, tol);
                // No shift and no copy here: the first story's cores hold the same Brep instances
                // that the cache stores below, and later replays duplicate them.
                AppendCoresFromGeometry(levelCorePairs, li, storyHeight, buildingId, coresByLevel[li], 0.0, false);
                if (cacheKey != null && levelCorePairs.Count > 0)
                {
                    arrangeCacheCores[cacheKey] = (levelZ, levelCorePairs);
                }

                // Each footprint outer is split on its own, using only the circulation groups that
                // touch it.
                foreach (var outerHoles in groupedOuters)
                {
                    Curve lvlOuter = outerHoles.outer;
                    List<Curve> lvlHoles = outerHoles.holes;
                    if (lvlOuter == null || !lvlOuter.IsClosed) continue;

                    // Only closed holes are kept; they serve both as splitters and as regions
                    // whose cells are discarded.
                    List<Curve> lvlHolesClosed = (lvlHoles ?? new List<Curve>()).Where(h => h != null && h.IsClosed).ToList();
                    var relevantUnitsCores = new List<(Curve outer, List<Curve> holes)>();
                    foreach (var g in circGroups)
                    {
                        if (g.outer == null || !g.outer.IsClosed) continue;
                        // A circulation loop that sits inside one of the level's own holes
                        // carves nothing from this outer.
                        if (IsCurveInsideAnyCurve(g.outer, lvlHolesClosed, frame, tol)) continue;
                        // A circulation loop counts for this outer when it lies fully inside the
                        // outer or overlaps it with meaningful area; partly overlapping cores
                        // therefore still carve the slab.
                        bool keepUnitOfTileLoops =
                            AFnCurve.IsCurveInsideCurveRobust(g.outer, lvlOuter, frame, tol, 24) ||
                            HasInteriorOverlap(g.outer, lvlOuter, frame, tol);
                        if (keepUnitOfTileLoops)
                            relevantUnitsCores.Add((g.outer, (g.holes ?? new List<Curve>()).Where(h => h != null && h.IsClosed).ToList()));
                    }

                    // Returns the cells of this outer that lie outside its holes and outside
                    // filled circulation.
                    List<Brep> cellBreps = BuildLevelCellParentBreps(
                        lvlOuter, lvlHolesClosed, relevantUnitsCores, frame, li, tol);

                    foreach (Brep cellBrep in cellBreps)
                    {
                        if (cellBrep == null) continue;
                        // Boundary loops are kept on the band for later use, so a cell must have
                        // at least one closed loop to be emitted.
                        List<Curve> boundaryLoops = GetClosedBoundaryLoops(cellBrep, tol);
                        if (boundaryLoops.Count == 0)
                        {
                            // A cell whose boundary loops could not be recovered is dropped
                            // entirely (no band). Log so this is diagnosable.
                            RhinoApp.WriteLine(string.Format(
                                "TelmeLor Warning: story {0} unit cell dropped — split produced no closed boundary loops (degenerate geometry).", li));
                            continue;
                        }
                        // The area is computed once and reused for both the sliver filter and the
                        // band's Area field.
                        AreaMassProperties amp = AreaMassProperties.Compute(cellBrep);
                        double cellArea = amp != null ? amp.Area : 0.0;
                        // The sliver threshold scales with tolerance squared; for example, tol
                        // 0.01 gives 0.01 × 0.01 × 100 = 0.01 square units.
                        if (cellArea <= tol * tol * 100.0) continue;

                        // The centroid stays Unset when mass properties fail, and TranslateBand
                        // keeps it Unset on replay.
                        liBands.Add(new UnitParentBand
                        {
                            LevelIndex = li,
                            ParentBrep = cellBrep,
                            BoundaryLoops = boundaryLoops,
                            Area = cellArea,
                            Centroid = amp != null ? amp.Centroid : Point3d.Unset
                        });
                    }
                }

                // Bands from all outers of this story are appended after the story's cores were
                // recorded, matching the order of the replay path.
                bands.AddRange(liBands);

                if (cacheKey != null && liBands.Count > 0)
                {
                    // The cache holds the same band objects that were just returned, but replays
                    // go through TranslateBand, which copies them.
                    arrangeCacheBands[cacheKey] = (levelZ, liBands);
                }
            }

            return bands;
        }

        /// <summary>
        /// Public wrapper that builds the core geometry and wraps it as AUnitCore objects in place,
        /// with no Z shift and no copying; a null output list does nothing.
        /// </summary>
        public static void BuildCirculationCoresAtLevel(
            List<(Curve outer, List<Curve> holes)> groupedCirc,
            List<Curve> footprintLoops,
            int levelIndex,
            double height,
            int buildingId,
            double tol,
            List<AUnit> coresOutput)
        {
            if (coresOutput == null) return;
            var emitted = BuildCirculationCoreGeometryAtLevel(groupedCirc, footprintLoops, tol);
            AppendCoresFromGeometry(emitted, levelIndex, height, buildingId, coresOutput, 0, false);
        }

        /// <summary>
        /// For each circulation group, returns the group's filled area clipped to the footprint
        /// loops, as (Brep, outline polyline) pairs. It tries the region arrangement first and
        /// falls back to planar Breps split by each footprint loop.
        /// </summary>
        public static List<(Brep geom, Polyline poly)> BuildCirculationCoreGeometryAtLevel(
            List<(Curve outer, List<Curve> holes)> groupedCirc,
            List<Curve> footprintLoops,
            double tol)
        {
            var cores = new List<(Brep geom, Polyline poly)>();
            // A null input yields an empty list rather than null.
            if (groupedCirc == null) return cores;

            // Only closed footprint loops clip the cores; with none, the whole circulation region
            // is used.
            var clipLoops = (footprintLoops ?? new List<Curve>()).Where(c => c != null && c.IsClosed).ToList();
            foreach (var (outer, holes) in groupedCirc)
            {
                if (outer == null || !outer.IsClosed) continue;
                var closedHoles = (holes ?? new List<Curve>()).Where(h => h != null && h.IsClosed).ToList();

                // The outer and its holes together describe the filled circulation region.
                var circRegions = new List<Curve> { outer };
                circRegions.AddRange(closedHoles);
                List<Brep> cellBreps = null;
                if (clipLoops.Count > 0)
                {
                    // The plane passes through the outer's start point, so the arrangement sits at
                    // the circulation's own height.
                    Plane frame = new Plane(outer.PointAtStart, Vector3d.ZAxis);
                    var arrangeLoops = new List<Curve>(circRegions);
                    arrangeLoops.AddRange(clipLoops);
                    // Circulation loops and footprint loops are arranged together, so every
                    // resulting cell lies wholly inside or wholly outside each of them.
                    List<(Brep cell, Point3d point)> splitCells = TryArrangeCells(arrangeLoops, frame, tol);
                    if (splitCells != null)
                    {
                        var filtered = new List<Brep>();
                        foreach (var (brep, p) in splitCells)
                        {
                            // A cell is core material only if its probe point is inside the
                            // circulation outer, outside that outer's holes and inside the
                            // footprint region.
                            if (outer.Contains(p, frame, tol) != PointContainment.Inside) continue;
                            if (IsPointInsideAnyCurve(p, closedHoles, frame, tol)) continue;
                            if (!IsPointInsideRegionLoops(p, clipLoops, tol)) continue;
                            filtered.Add(brep);
                        }
                        // When no cell passes the filters, cellBreps stays null and the fallback
                        // below runs instead.
                        if (filtered.Count > 0) { cellBreps = filtered; }
                    }
                }

                if (cellBreps == null)
                {
                    // Planar Breps from the outer plus its holes; a group that yields no
                    // meaningful Brep produces no core.
                    cellBreps = CreateMeaningfulPlanarBreps(circRegions, tol);
                    if (cellBreps.Count == 0)
                    {
                        continue;
                    }

                    if (clipLoops.Count > 0)
                    {
                        // Every footprint loop is applied in turn, so pieces from an earlier split
                        // can be split again by a later loop.
                        foreach (var clip in clipLoops)
                        {
                            cellBreps = SplitCellsByLoop(cellBreps, clip, tol, out _, out _);
                        }
                        // Pieces with no recoverable interior point are dropped along with pieces
                        // outside the footprint region.
                        cellBreps = cellBreps.Where(c =>
                            c != null &&
                            TryFindInteriorPoint(c, tol, out Point3d p) &&
                            IsPointInsideRegionLoops(p, clipLoops, tol)).ToList();
                    }
                }

                foreach (var coreBrep in cellBreps)
                {
                    if (coreBrep == null) continue;
                    List<Curve> boundaryLoops = GetClosedBoundaryLoops(coreBrep, tol);
                    if (boundaryLoops.Count == 0)
                    {
                        continue;
                    }
                    // The longest loop is taken as the core's outline.
                    Curve largest = boundaryLoops.OrderByDescending(c => c.GetLength()).First();

                    // A core whose outline cannot be reduced to a polyline with at least one
                    // segment is skipped.
                    Polyline corePoly = AFnCurve.RationaliseCurveToPolyline(largest, 12);
                    if (corePoly == null || corePoly.SegmentCount < 1)
                    {
                        continue;
                    }

                    cores.Add((geom: coreBrep, poly: corePoly));
                }
            }

            return cores;
        }

        // Shared body for both cores builders. When `duplicate` is false the supplied Breps/Polylines
        // are adopted directly. When `duplicate` is true each Brep/Polyline is deep-copied and
        // translated by `dz` before being wrapped (the per-level cache replay path: the cached
        // master geometry is reused across many levels and must never be aliased).
        private static void AppendCoresFromGeometry(
            List<(Brep geom, Polyline poly)> geometry,
            int levelIndex,
            double height,
            int buildingId,
            List<AUnit> coresOutput,
            double dz,
            bool duplicate)
        {
            // Shared by the direct build path and the cache replay path.
            if (geometry == null || coresOutput == null) return;

            // Built once and applied only when copying with a non-zero shift.
            var xform = Transform.Translation(0.0, 0.0, dz);
            foreach (var tuple in geometry)
            {
                var brep = tuple.geom;
                var poly = tuple.poly;
                if (brep == null) continue;
                Brep coreBrep = brep;
                Polyline corePoly = poly;
                if (duplicate)
                {
                    // Deep copies keep cached master geometry from being aliased across stories; a
                    // failed copy skips that core.
                    coreBrep = brep.DuplicateBrep();
                    if (coreBrep == null) continue;
                    // A missing cached polyline becomes an empty one rather than null.
                    corePoly = poly != null ? new Polyline(poly) : new Polyline();
                    if (dz != 0.0)
                    {
                        coreBrep.Transform(xform);
                        corePoly.Transform(xform);
                    }
                }
                // The running count of the output list serves as the index, so indices continue
                // from whatever the list already holds.
                coresOutput.Add(new AUnitCore(
                    coreBrep,
                    corePoly,
                    new Polyline(),
                    height,
                    levelIndex,
                    coresOutput.Count,
                    buildingId));
            }
        }

        // Geometry-based per-level arrangement signature. The per-level Z offset is stripped by
        // serialising only XY: closed polyline vertices, or densely-sampled points for
        // non-polyline curves. Two levels with the same footprint+circulation produce the same
        // key, so the cached arrangement transfers across matching levels.
        private static string LevelArrangementKeyXY(List<Curve> levelCurves, List<Curve> circCurves)
        {
            // Footprint and circulation signatures are joined with a separator, so moving a curve
            // from one set to the other changes the key.
            var sb = new StringBuilder(256);
            // Any signature failure makes the key null, which disables caching for that story.
            if (!AppendCurvesSignatureXY(sb, levelCurves)) return null;
            sb.Append('|');
            if (!AppendCurvesSignatureXY(sb, circCurves)) return null;
            return sb.ToString();
        }

        // Same XY-normalized signature as LevelArrangementKeyXY, for a single curve set.
        public static string CurvesKeyXY(List<Curve> curves)
        {
            var sb = new StringBuilder(256);
            return AppendCurvesSignatureXY(sb, curves) ? sb.ToString() : null;
        }

        /// <summary>
        /// Writes one token per curve, ending in ';', and returns false only when a non-polyline
        /// curve has no positive length or no valid bounding box.
        /// </summary>
        private static bool AppendCurvesSignatureXY(StringBuilder sb, List<Curve> curves)
        {
            // A null list gets its own marker, so it differs from an empty list, which writes
            // nothing.
            if (curves == null) { sb.Append('~'); return true; }
            foreach (var c in curves)
            {
                if (c == null) { sb.Append("~;"); continue; }
                Polyline poly;
                // Polyline curves are signed by their exact vertices in order; the same loop
                // starting at another vertex therefore gives another key.
                if (c.TryGetPolyline(out poly) && poly != null && poly.Count > 0)
                {
                    for (int vi = 0; vi < poly.Count; vi++)
                    {
                        // Z is left out on purpose, so stories at different heights with the same
                        // plan produce the same key.
                        sb.Append(Q(poly[vi].X)).Append(',').Append(Q(poly[vi].Y)).Append(' ');
                    }
                }
                else
                {
                    double len = c.GetLength();
                    // A length of zero or NaN fails this test and aborts the whole signature.
                    if (!(len > 0)) return false;
                    // Takes 65 samples, at normalized lengths 0, 1/64, …, 1.
                    for (int i = 0; i <= 64; i++)
                    {
                        var p = c.PointAtNormalizedLength(i / 64.0);
                        sb.Append(Q(p.X)).Append(',').Append(Q(p.Y)).Append(' ');
                    }
                    // Distinguish sampled curves further by length + XY bounding box.
                    BoundingBox bb = c.GetBoundingBox(false);
                    if (!bb.IsValid) return false;
                    // Length and bounding box are appended after the samples to separate curves
                    // whose samples coincide.
                    sb.Append('L').Append(Q(len));
                    sb.Append('B').Append(Q(bb.Min.X)).Append(',').Append(Q(bb.Min.Y))
                      .Append(',').Append(Q(bb.Max.X)).Append(',').Append(Q(bb.Max.Y));
                }
                sb.Append(';');
            }
            return true;
        }

        /// <summary>
        /// Rounds to seven decimals with the invariant culture so keys do not depend on locale; for
        /// example, 3.14159265 becomes "3.1415927".
        /// </summary>
        private static string Q(double v)
        {
            return Math.Round(v, 7).ToString("0.0000000", CultureInfo.InvariantCulture);
        }

        // Translate a cached band's Brep, boundary loops, and centroid by (0, 0, dz). Returns null
        // when the source band has no geometry. The clone is fully independent of the cache entry,
        // so downstream mutations on the result cannot corrupt the master.
        private static UnitParentBand TranslateBand(UnitParentBand src, int levelIndex, double dz)
        {
            // A band without a Brep cannot be replayed and is skipped by the caller.
            if (src?.ParentBrep == null) return null;

            var xform = Transform.Translation(0.0, 0.0, dz);
            // The duplicate is made even when dz is zero, so the result never shares a Brep with
            // the cache.
            Brep brepCopy = src.ParentBrep.DuplicateBrep();
            if (brepCopy == null) return null;
            if (dz != 0.0) brepCopy.Transform(xform);

            // Null loops and loops that fail to duplicate are dropped, so the copy can hold fewer
            // loops than the source.
            var loops = new List<Curve>(src.BoundaryLoops?.Count ?? 0);
            if (src.BoundaryLoops != null)
            {
                foreach (var loop in src.BoundaryLoops)
                {
                    if (loop == null) continue;
                    Curve loopCopy = loop.DuplicateCurve();
                    if (loopCopy == null) continue;
                    if (dz != 0.0) loopCopy.Transform(xform);
                    loops.Add(loopCopy);
                }
            }

            // An Unset centroid stays Unset; otherwise only its Z changes.
            Point3d centroid = src.Centroid;
            if (centroid != Point3d.Unset && dz != 0.0)
            {
                centroid = new Point3d(centroid.X, centroid.Y, centroid.Z + dz);
            }

            // The area is copied unchanged because a vertical translation does not alter it.
            return new UnitParentBand
            {
                LevelIndex = levelIndex,
                ParentBrep = brepCopy,
                BoundaryLoops = loops,
                Area = src.Area,
                Centroid = centroid
            };
        }

        /// <summary>
        /// Returns the Z of the level plane for the given index: an outline's start point first,
        /// then the elevation table, then 0.0.
        /// </summary>
        public static double GetLevelZ(
            ABuildingLevelOutline b,
            List<List<Curve>> levelOutlines,
            int levelIndex)
        {
            // Valid curve endpoints win over b.levels: the level plane must match where
            // the level's own outline sits.
            if (levelOutlines != null && levelIndex >= 0 && levelIndex < levelOutlines.Count)
            {
                List<Curve> crv = levelOutlines[levelIndex];
                if (crv != null)
                {
                    // The first valid curve decides, so a level whose curves sit at different
                    // heights takes the height of the earliest valid one.
                    foreach (Curve c in crv)
                    {
                        if (c != null && c.IsValid)
                        {
                            return c.PointAtStart.Z;
                        }
                    }
                }
            }

            // Used when the level has no valid outline curve.
            if (b != null && b.levels != null && levelIndex >= 0 && levelIndex < b.levels.Count)
            {
                return b.levels[levelIndex];
            }

            // Reached only when neither source covers the index.
            return 0.0;
        }

        // Snaps the vertices of every loop after the first onto nearby vertices (or, failing
        // that, edges) of the loops already emitted, so shared edges coincide exactly.
        public static List<Curve> WeldLoopsForArrangement(IReadOnlyList<Curve> loops, double tol)
        {
            var out_ = new List<Curve>();
            if (loops == null) return out_;
            for (int i = 0; i < loops.Count; i++)
            {
                var lp = loops[i];
                // Null loops and loops that yield fewer than three polyline points are passed
                // through unchanged; TryGetClosedPolyline approximates non-polyline curves.
                if (lp == null || i == 0 || !TryGetClosedPolyline(lp, out var poly) || poly == null || poly.Count < 3)
                { out_.Add(lp); continue; }
                bool changed = false;
                for (int j = 0; j < poly.Count; j++)
                {
                    // A candidate must lie within tol of the vertex, and points closer than 1e-12
                    // are ignored because they already coincide.
                    double bestD = tol;
                    Point3d bestP = poly[j];
                    bool found = false;
                    foreach (var o in out_)
                    {
                        if (o == null) continue;
                        if (TryGetClosedPolyline(o, out var op) && op != null)
                        {
                            for (int k = 0; k < op.Count; k++)
                            {
                                double d = poly[j].DistanceTo(op[k]);
                                // The nearest vertex of any earlier loop wins.
                                if (d > 1e-12 && (d < bestD || (!found && d <= bestD)))
                                {
                                    bestD = d;
                                    bestP = op[k];
                                    found = true;
                                }
                            }
                        }
                        // Edge snapping is tried only while no vertex candidate has been found for
                        // this vertex, so a near vertex always beats a nearer edge point.
                        if (!found && o.ClosestPoint(poly[j], out double t))
                        {
                            var pt = o.PointAt(t);
                            double d = poly[j].DistanceTo(pt);
                            if (d > 1e-12 && d < bestD)
                            {
                                bestD = d;
                                bestP = pt;
                            }
                        }
                    }
                    // A vertex moves only when a candidate is strictly closer than tol.
                    if (bestD < tol && bestP.DistanceTo(poly[j]) > 1e-12)
                    {
                        poly[j] = bestP;
                        changed = true;
                    }
                }
                if (changed)
                {
                    // Keeps the polyline closed after snapping; when the first vertex moved, the
                    // closing vertex follows it.
                    poly[poly.Count - 1] = poly[0];
                    // Only changed loops are rebuilt as polyline curves; unchanged loops keep
                    // their original curve type.
                    out_.Add(poly.ToPolylineCurve());
                }
                else
                {
                    out_.Add(lp);
                }
            }
            return out_;
        }

        /// <summary>
        /// Looked up once by exact signature; it stays null when the running RhinoCommon has no
        /// such overload, and then every arrangement attempt returns null.
        /// </summary>
        private static readonly MethodInfo _createBooleanRegions =
            typeof(Curve).GetMethod(
                "CreateBooleanRegions",
                new[] { typeof(IEnumerable<Curve>), typeof(Plane), typeof(bool), typeof(double) });

        // Attempts the SDK region arrangement via reflection. Returns one Brep per region cell
        // with an interior point, or null on any reflection/SDK failure (callers fall back to
        // their own split path).
        public static List<(Brep cell, Point3d point)> TryArrangeCells(IEnumerable<Curve> loops, Plane plane, double tol)
        {
            // Null here tells callers to use their own split path.
            if (_createBooleanRegions == null) return null;

            // Loops are flattened to the plane before welding, so snapping compares points within
            // the same plane.
            List<Curve> projected = (loops ?? Enumerable.Empty<Curve>())
                .Where(c => c != null && c.IsClosed)
                .Select(c => Curve.ProjectToPlane(c, plane))
                .Where(c => c != null && c.IsValid && c.IsClosed)
                .ToList();
            if (projected.Count == 0) return null;

            // Welding can turn a curve into a polyline curve, so validity and closure are checked
            // again.
            projected = WeldLoopsForArrangement(projected, tol)
                .Where(c => c != null && c.IsValid && c.IsClosed)
                .ToList();
            if (projected.Count == 0) return null;

            object regions = null;
            try
            {
                // Any exception from the call is treated as "no arrangement" rather than passed
                // on.
                regions = _createBooleanRegions.Invoke(null, new object[] { projected, plane, false, tol });
            }
            catch
            {
                regions = null;
            }
            if (regions == null) return null;

            // The finally block disposes the regions object on every exit, including the early
            // returns below.
            try
            {
                Type regionsType = regions.GetType();
                // Both members are looked up by name on the returned object's runtime type; if
                // either is missing the arrangement is abandoned.
                if (_regionCountProperty == null) _regionCountProperty = regionsType.GetProperty("RegionCount");
                if (_regionCurvesMethod == null) _regionCurvesMethod = regionsType.GetMethod("RegionCurves", new[] { typeof(int) });
                if (_regionCountProperty == null || _regionCurvesMethod == null) return null;

                int regionCount;
                try
                {
                    regionCount = (int)_regionCountProperty.GetValue(regions);
                }
                catch
                {
                    return null;
                }
                // Zero regions is reported as failure, not as an empty success.
                if (regionCount == 0) return null;

                var cells = new List<(Brep cell, Point3d point)>();
                for (int ri = 0; ri < regionCount; ri++)
                {
                    Curve[] regionCurves = null;
                    try
                    {
                        // A region whose curves cannot be read is skipped while the other regions
                        // are still processed.
                        regionCurves = _regionCurvesMethod.Invoke(regions, new object[] { ri }) as Curve[];
                    }
                    catch
                    {
                        regionCurves = null;
                    }
                    if (regionCurves == null || regionCurves.Length == 0) continue;

                    List<Curve> regionLoops = regionCurves.Where(c => c != null && c.IsValid && c.IsClosed).ToList();
                    if (regionLoops.Count == 0) continue;

                    // A region's loops may describe an outer with islands, and planar Breps can
                    // come out wrong when the loops pinch.
                    List<Brep> regionBreps = CreateMeaningfulPlanarBreps(regionLoops, tol);
                    double netArea = NetAreaByContainmentSamples(regionLoops, tol);
                    double brepArea = SumBrepAreas(regionBreps);
                    // Tolerance of 1% of the net area, with the sliver area as a floor; for
                    // example, a net area of 50 allows the Brep areas to sum to 49.5–50.5, and a
                    // sum of 48 triggers the rebuild.
                    double areaTol = Math.Max(netArea * 0.01, tol * tol * 100.0);
                    if (netArea > 0.0 && Math.Abs(brepArea - netArea) > areaTol)
                    {
                        // Planar Brep creation disagrees with the region's net area (pinched loops).
                        regionBreps = RebuildPinchedRegionCells(regionLoops, tol);
                        // When the rebuild also fails, the whole region is dropped.
                        if (regionBreps.Count == 0) continue;
                    }

                    foreach (var brep in regionBreps)
                    {
                        if (brep == null) continue;
                        Point3d p;
                        // Every cell carries a probe point for the callers' containment tests: an
                        // interior point if one is found, else the centroid.
                        if (!TryFindInteriorPoint(brep, tol, out p))
                        {
                            AreaMassProperties amp = AreaMassProperties.Compute(brep);
                            p = amp != null ? amp.Centroid : Point3d.Unset;
                        }
                        // A cell with neither an interior point nor a centroid cannot be
                        // classified and is left out.
                        if (p == Point3d.Unset) continue;
                        cells.Add((brep, p));
                    }
                }

                // An empty result becomes null, so callers fall back exactly as if the arrangement
                // had failed.
                return cells.Count > 0 ? cells : null;
            }
            finally
            {
                (regions as IDisposable)?.Dispose();
            }
        }

        // Region difference through the region arrangement: keeps the cells inside the subject
        // loops and outside the subtractor loops. Returns null when no arrangement was possible.
        public static List<Brep> RegionDifferenceBreps(
            IEnumerable<Curve> subjectLoops,
            IEnumerable<Curve> subtractorLoops,
            Plane plane,
            double tol)
        {
            // Both loop sets are flattened to the plane; subjects that do not survive projection
            // as valid closed curves are dropped.
            List<Curve> subjects = (subjectLoops ?? Enumerable.Empty<Curve>())
                .Where(c => c != null && c.IsClosed)
                .Select(c => Curve.ProjectToPlane(c, plane))
                .Where(c => c != null && c.IsValid && c.IsClosed)
                .ToList();
            // Without a subject there is nothing to subtract from, so null signals no arrangement.
            if (subjects.Count == 0) return null;

            List<Curve> subtractors = (subtractorLoops ?? Enumerable.Empty<Curve>())
                .Where(c => c != null && c.IsClosed)
                .Select(c => Curve.ProjectToPlane(c, plane))
                .Where(c => c != null && c.IsValid && c.IsClosed)
                .ToList();

            var all = new List<Curve>(subjects);
            all.AddRange(subtractors);
            // Subjects and subtractors are arranged together, so every cell lies fully inside or
            // outside each of them.
            List<(Brep cell, Point3d point)> cells = TryArrangeCells(all, plane, tol);
            if (cells == null) return null;

            var result = new List<Brep>();
            foreach (var (cell, p) in cells)
            {
                // Cells are tested by region parity, not against individual loops: a cell inside a
                // subject hole is not inside the subject region.
                if (!IsPointInsideRegionLoops(p, subjects, tol)) continue;
                if (subtractors.Count > 0 && IsPointInsideRegionLoops(p, subtractors, tol)) continue;
                result.Add(cell);
            }
            // The result may be empty (not null) when an arrangement succeeded but no cell
            // remained.
            return result;
        }

        // ---------------------------------------------------------------
        // HELPERS
        // ---------------------------------------------------------------

        // Splits the level outer by its holes and the relevant circulation loops and keeps
        // the cells that are neither in a level hole nor in filled circulation.
        public static List<Brep> BuildLevelCellParentBreps(
            Curve lvlOuter,
            List<Curve> lvlHoles,
            List<(Curve outer, List<Curve> holes)> relevantCircs,
            Plane plane,
            int level,
            double tol)
        {
            var results = new List<Brep>();
            // Projection falls back to a copy of the original, so prOuter is null only for a null
            // or open outer.
            Curve prOuter = ProjectClosedCurve(lvlOuter, plane);
            if (prOuter == null) return results;

            var holeLoops = new List<Curve>();
            if (relevantCircs != null)
            {
                foreach (var (circOuter, circHoles) in relevantCircs)
                {
                    Curve prCo = ProjectClosedCurve(circOuter, plane);
                    if (prCo != null) holeLoops.Add(prCo);
                    if (circHoles != null)
                    {
                        foreach (var cirHole in circHoles)
                        {
                            Curve prCh = ProjectClosedCurve(cirHole, plane);
                            if (prCh != null) holeLoops.Add(prCh);
                        }
                    }
                }
            }

            if (lvlHoles != null)
            {
                foreach (var lvlHole in lvlHoles)
                {
                    Curve prLh = ProjectClosedCurve(lvlHole, plane);
                    if (prLh != null) holeLoops.Add(prLh);
                }
            }

            // The outer comes first, so welding in TryArrangeCells snaps every other loop onto it
            // and never the reverse.
            var all = new List<Curve>(holeLoops.Count + 1) { prOuter };
            all.AddRange(holeLoops);

            List<(Brep cell, Point3d point)> splitPieces = TryArrangeCells(all, plane, tol);
            if (splitPieces != null)
            {
                foreach (var (brep, p) in splitPieces)
                {
                    // A cell must be strictly inside the outer; cells whose probe lies on the
                    // outer boundary are dropped.
                    if (prOuter.Contains(p, plane, tol) != PointContainment.Inside) continue;
                    if (IsPointInsideAnyCurve(p, lvlHoles, plane, tol)) continue;
                    // A cell inside a circulation hole is still unit material, because
                    // IsPointInsideFilledCirculation skips points that fall in a hole of that
                    // circulation.
                    if (IsPointInsideFilledCirculation(p, relevantCircs, plane, tol)) continue;
                    results.Add(brep);
                }
                // If the arrangement kept nothing, the planar-split fallback below runs as well.
                if (results.Count > 0) return results;
            }

            {
                // The fallback starts from the bare outer and carves it with each hole loop in
                // turn.
                List<Brep> fallback = CreateMeaningfulPlanarBreps(new[] { prOuter }, tol);
                if (fallback.Count == 0) return results;

                foreach (var holeLoop in holeLoops)
                {
                    int pieceActions, splitCount;
                    // The split counts are not read here.
                    fallback = SplitCellsByLoop(fallback, holeLoop, tol, out pieceActions, out splitCount);
                }

                foreach (var brep in fallback)
                {
                    if (brep == null) continue;
                    AreaMassProperties amp = AreaMassProperties.Compute(brep);
                    double area = amp != null ? amp.Area : 0.0;
                    // Slivers from the splits are removed with the same threshold used elsewhere.
                    if (area <= tol * tol * 100.0) continue;

                    Point3d p;
                    // The interior point is preferred over the centroid, because the centroid of
                    // an L- or U-shaped cell can fall outside it.
                    if (!TryFindInteriorPoint(brep, tol, out p))
                    {
                        AreaMassProperties ampc = AreaMassProperties.Compute(brep);
                        p = ampc != null ? ampc.Centroid : Point3d.Unset;
                    }

                    if (p == Point3d.Unset) continue;
                    // There is no outer containment check here, since every piece was cut from the
                    // outer's own Brep.
                    if (IsPointInsideAnyCurve(p, lvlHoles, plane, tol)) continue;
                    if (IsPointInsideFilledCirculation(p, relevantCircs, plane, tol)) continue;

                    results.Add(brep);
                }
            }

            return results;
        }

        // Splits a list of region Breps against a single closed loop.
        // `cellsSplit` = cells that produced ≥2 pieces. `piecesAdded` = pieces those cells produced.
        public static List<Brep> SplitCellsByLoop(
            IReadOnlyList<Brep> cells,
            Curve splitter,
            double tol,
            out int cellsSplit,
            out int piecesAdded)
        {
            cellsSplit = 0;
            piecesAdded = 0;

            var result = new List<Brep>();
            if (cells == null || cells.Count == 0) return result;
            // An open or missing splitter leaves the cells as they are, minus nulls.
            if (splitter == null || !splitter.IsClosed)
            {
                result.AddRange(cells.Where(c => c != null));
                return result;
            }

            foreach (var cell in cells)
            {
                if (cell == null) continue;
                AreaMassProperties amp = AreaMassProperties.Compute(cell);
                double cellArea = amp != null ? amp.Area : 0.0;
                // Cells at or below the sliver area are dropped before splitting.
                if (cellArea <= tol * tol * 100.0) continue;

                Brep[] splitResult = null;
                try
                {
                    // A split that throws is handled like a split with no result, so the cell is
                    // kept unsplit.
                    splitResult = cell.Split(new[] { splitter }, tol);
                }
                catch
                {
                    splitResult = null;
                }

                List<Brep> pieces = FilterMeaningfulBreps(splitResult, tol);
                double pieceSum = SumBrepAreas(pieces);
                // The pieces must account for the cell's area within 3%; for example, a 100-unit
                // cell accepts pieces summing to 97–103.
                double areaTol = Math.Max(cellArea * 0.03, tol * tol * 100.0);
                // A split into a single piece, or one that loses area, counts as no split.
                if (pieces.Count >= 2 && Math.Abs(pieceSum - cellArea) <= areaTol)
                {
                    cellsSplit++;
                    piecesAdded += pieces.Count;
                    result.AddRange(pieces);
                }
                else
                {
                    result.Add(cell);
                }
            }

            return result;
        }

        // Create planar Breps from closed curves and keep only meaningful region pieces.
        // Tiny slivers / near-zero faces confuse downstream packing checks.
        public static List<Brep> CreateMeaningfulPlanarBreps(IEnumerable<Curve> curves, double tol)
        {
            // Returns the planar Breps of the given closed valid curves that exceed the sliver
            // area; failure or bad input yields an empty list.
            var result = new List<Brep>();
            List<Curve> closed = (curves ?? Enumerable.Empty<Curve>())
                .Where(c => c != null && c.IsValid && c.IsClosed)
                .ToList();
            if (closed.Count == 0) return result;

            Brep[] created = null;
            try
            {
                // Nested closed curves can become holes of one Brep, so the output count can
                // differ from the input count.
                created = Brep.CreatePlanarBreps(closed, tol);
            }
            catch
            {
                created = null;
            }

            if (created == null || created.Length == 0) return result;

            double minArea = tol * tol * 100.0;
            foreach (var brep in created)
            {
                if (brep == null) continue;
                AreaMassProperties amp = AreaMassProperties.Compute(brep);
                double area = amp != null ? amp.Area : 0.0;
                if (area <= minArea) continue;
                result.Add(brep);
            }

            return result;
        }

        /// <summary>
        /// Drops null Breps and Breps whose area is at or below tol² × 100; a null input yields an
        /// empty list.
        /// </summary>
        public static List<Brep> FilterMeaningfulBreps(IEnumerable<Brep> breps, double tol)
{
    var result = new List<Brep>();
    if (breps == null) return result;
    double minArea = tol * tol * 100.0;
    foreach (var brep in breps)
    {
        if (brep == null) continue;
        AreaMassProperties amp = AreaMassProperties.Compute(brep);
        double area = amp != null ? amp.Area : 0.0;
        if (area <= minArea) continue;
        result.Add(brep);
    }
    return result;
}

        /// <summary>
        /// Returns a projected copy of a closed curve, or an unprojected copy when projection
        /// fails; the input curve is left unchanged.
        /// </summary>
        public static Curve ProjectClosedCurve(Curve curve, Plane plane)
        {
            if (curve == null || !curve.IsClosed) return null;
            Curve copy = curve.DuplicateCurve();
            Curve projected = Curve.ProjectToPlane(copy, plane);
            return projected != null && projected.IsValid && projected.IsClosed ? projected : copy;
        }

        /// <summary>
        /// Unlike ProjectClosedCurve, curves whose projection fails are dropped rather than kept.
        /// </summary>
        public static List<Curve> ProjectCurvesToPlane(IEnumerable<Curve> curves, Plane plane)
{
    var result = new List<Curve>();
    if (curves == null) return result;
    foreach (var crv in curves)
    {
        if (crv == null) continue;
        Curve projected = Curve.ProjectToPlane(crv, plane);
        if (projected != null && projected.IsValid && projected.IsClosed)
            result.Add(projected);
    }
    return result;
}

        /// <summary>
        /// Areas that cannot be computed add zero to the sum.
        /// </summary>
        public static double SumBrepAreas(IEnumerable<Brep> breps)
{
    double sum = 0.0;
    if (breps == null) return sum;
    foreach (var brep in breps)
    {
        AreaMassProperties amp = AreaMassProperties.Compute(brep);
        sum += amp != null ? amp.Area : 0.0;
    }
    return sum;
}

        // Net area by alternating accumulation over parity-tested containment among the
        // candidate loops themselves: a loop contained by an even number of larger loops adds
        // its area, an odd number subtracts it. Each loop is probed at its centroid, or at a
        // point nudged inward from one of its edges when the centroid lies outside.
        private static double NetAreaByContainmentSamples(List<Curve> loops, double tol)
        {
            // Each entry holds the loop, its absolute area and a probe point known to lie inside
            // it.
            var cand = new List<(Curve c, double area, Point3d probe)>();
            foreach (var crv in loops ?? new List<Curve>())
            {
                if (crv == null || !crv.IsClosed) continue;
                var amp = AreaMassProperties.Compute(crv);
                if (amp == null) continue;
                double a = Math.Abs(amp.Area);
                if (a <= 0) continue;
                // The containment plane sits at the loop's own start height.
                var plane = new Plane(new Point3d(0, 0, crv.PointAtStart.Z), Vector3d.ZAxis);
                Point3d probe = amp.Centroid;
                if (crv.Contains(probe, plane, tol) != PointContainment.Inside)
                {
                    probe = Point3d.Unset;
                    if (TryGetClosedPolyline(crv, out Polyline pl) && pl != null)
                    {
                        // The inward step never goes below 0.05; for example, tol 0.001 gives 0.05
                        // and tol 0.01 gives 0.5.
                        double nudge = Math.Max(tol * 50.0, 0.05);
                        for (int i = 0; i < pl.SegmentCount && probe == Point3d.Unset; i++)
                        {
                            Line seg = pl.SegmentAt(i);
                            if (seg.Length <= tol) continue;
                            Vector3d u = seg.To - seg.From;
                            if (!u.Unitize()) continue;
                            // The edge direction crossed with Z gives an in-plane perpendicular;
                            // both sides are tried because the loop's orientation is unknown.
                            Vector3d perp = Vector3d.CrossProduct(u, Vector3d.ZAxis);
                            if (!perp.Unitize()) continue;
                            Point3d mid = seg.PointAt(0.5);
                            Point3d plus = mid + perp * nudge;
                            if (crv.Contains(plus, plane, tol) == PointContainment.Inside) probe = plus;
                            else
                            {
                                Point3d minus = mid - perp * nudge;
                                if (crv.Contains(minus, plane, tol) == PointContainment.Inside) probe = minus;
                            }
                        }
                    }
                    // A loop that yields no interior probe contributes nothing to the net area.
                    if (probe == Point3d.Unset) continue;
                }
                cand.Add((crv, a, probe));
            }
            double net = 0.0;
            for (int i = 0; i < cand.Count; i++)
            {
                int parity = 0;
                var plane = new Plane(new Point3d(0, 0, cand[i].probe.Z), Vector3d.ZAxis);
                for (int j = 0; j < cand.Count; j++)
                {
                    // Only strictly larger loops can contain a loop. For example, an outer of 100
                    // holding a hole of 20, with an island of 5 inside the hole: parities 0, 1, 2
                    // give 100 − 20 + 5 = 85.
                    if (i == j || cand[j].area <= cand[i].area) continue;
                    var pc = cand[j].c.Contains(cand[i].probe, plane, tol);
                    if (pc == PointContainment.Inside || pc == PointContainment.Coincident) parity++;
                }
                net += (parity % 2 == 0) ? cand[i].area : -cand[i].area;
            }
            // The total is clamped at zero.
            return Math.Max(net, 0.0);
        }

        // Rebuilds the cells of a region whose loops pinch (revisit a vertex): each loop is cut at
        // its repeated vertices into simple loops, the largest becomes the outer Brep, and the
        // remaining loops split it. Pieces inside an inner loop are dropped. Returns an empty list
        // when the rebuild does not account for the outer area.
        private static List<Brep> RebuildPinchedRegionCells(List<Curve> regionLoops, double tol)
        {
            // Returns an empty list on every failure, so the caller drops the region.
            var empty = new List<Brep>();
            if (regionLoops == null || regionLoops.Count == 0) return empty;

            var simpleLoops = new List<Polyline>();
            var pending = new Queue<Polyline>();
            foreach (var loop in regionLoops)
            {
                // At least four points, meaning a closed triangle or larger.
                if (TryGetClosedPolyline(loop, out Polyline pl) && pl != null && pl.Count >= 4)
                    pending.Enqueue(pl);
            }

            // The guard caps the work at 64 dequeues, so deeply pinched input stops splitting and
            // the loops still pending are left out.
            int guard = 0;
            while (pending.Count > 0 && guard++ < 64)
            {
                Polyline current = pending.Dequeue();
                // The closing point repeats the first one, so it is excluded from the
                // repeated-vertex search.
                int vertexCount = current.Count - 1;
                int first = -1;
                int second = -1;
                for (int i = 0; i < vertexCount && first < 0; i++)
                {
                    for (int j = i + 1; j < vertexCount; j++)
                    {
                        // The first pair of coincident vertices found marks the pinch.
                        if (current[i].DistanceTo(current[j]) < 1e-9)
                        {
                            first = i;
                            second = j;
                            break;
                        }
                    }
                }

                if (first < 0)
                {
                    simpleLoops.Add(current);
                    continue;
                }

                // Example: vertices A B C D B E (closed) pinch at B, at indices 1 and 4. The inner
                // loop is B C D B and the rest is B E A B; both have four points and are queued
                // for further checks.
                var inner = new List<Point3d>();
                for (int k = first; k <= second; k++) inner.Add(current[k]);
                var rest = new List<Point3d>();
                for (int k = second; k < vertexCount; k++) rest.Add(current[k]);
                for (int k = 0; k <= first; k++) rest.Add(current[k]);
                // A piece with fewer than four points is a degenerate spike and is discarded.
                if (inner.Count >= 4) pending.Enqueue(new Polyline(inner));
                if (rest.Count >= 4) pending.Enqueue(new Polyline(rest));
            }

            if (simpleLoops.Count == 0) return empty;

            Polyline outerPoly = null;
            double outerArea = 0.0;
            // The simple loop with the largest absolute area becomes the outer.
            foreach (var pl in simpleLoops)
            {
                AreaMassProperties amp = AreaMassProperties.Compute(pl.ToPolylineCurve());
                double area = amp != null ? Math.Abs(amp.Area) : 0.0;
                if (area > outerArea)
                {
                    outerArea = area;
                    outerPoly = pl;
                }
            }
            if (outerPoly == null || outerArea <= tol * tol * 100.0) return empty;

            PolylineCurve outerCurve = outerPoly.ToPolylineCurve();
            Brep[] outerBreps = null;
            try
            {
                outerBreps = Brep.CreatePlanarBreps(new Curve[] { outerCurve }, tol);
            }
            catch
            {
                outerBreps = null;
            }
            // Exactly one planar Brep is required; anything else is treated as failure.
            if (outerBreps == null || outerBreps.Length != 1 || outerBreps[0] == null) return empty;

            var splitters = new List<Curve>();
            foreach (var pl in simpleLoops)
            {
                // Compared by reference, so an inner loop identical to the outer but held as a
                // separate object is still used as a splitter.
                if (ReferenceEquals(pl, outerPoly)) continue;
                int vertexCount = pl.Count - 1;
                if (vertexCount < 3) continue;

                // Start the splitter at the vertex where it touches the outer loop.
                int touch = -1;
                // The first vertex lying within half a tolerance of the outer curve marks the
                // touch point.
                for (int k = 0; k < vertexCount; k++)
                {
                    if (outerCurve.ClosestPoint(pl[k], out double t) && outerCurve.PointAt(t).DistanceTo(pl[k]) < tol * 0.5)
                    {
                        touch = k;
                        break;
                    }
                }

                // No touch point, or a touch at index 0, means the loop is used as it stands.
                if (touch <= 0)
                {
                    splitters.Add(pl.ToPolylineCurve());
                }
                else
                {
                    var rotated = new List<Point3d>();
                    // Rotates the closed loop to begin at the touch vertex; for example, 4
                    // vertices with touch 2 give the order 2, 3, 0, 1, 2.
                    for (int k = 0; k <= vertexCount; k++) rotated.Add(pl[(touch + k) % vertexCount]);
                    splitters.Add(new Polyline(rotated).ToPolylineCurve());
                }
            }

            // With only one simple loop the outer Brep is the whole answer.
            if (splitters.Count == 0) return new List<Brep> { outerBreps[0] };

            Brep[] splitResult = null;
            try
            {
                splitResult = outerBreps[0].Split(splitters, tol);
            }
            catch
            {
                splitResult = null;
            }

            List<Brep> pieces = FilterMeaningfulBreps(splitResult, tol);
            double pieceSum = SumBrepAreas(pieces);
            double areaTol = Math.Max(outerArea * 0.03, tol * tol * 100.0);
            // Requires at least two pieces within 3% of the outer area; otherwise the rebuild is
            // abandoned.
            if (pieces.Count < 2 || Math.Abs(pieceSum - outerArea) > areaTol) return empty;

            List<Curve> innerCurves = simpleLoops
                .Where(p => !ReferenceEquals(p, outerPoly))
                .Select(p => (Curve)p.ToPolylineCurve())
                .ToList();
            var kept = new List<Brep>();
            foreach (var piece in pieces)
            {
                if (piece == null) continue;
                // Pieces inside an inner loop are holes of the region; pieces with no recoverable
                // interior point are kept.
                if (TryFindInteriorPoint(piece, tol, out Point3d ip) &&
                    IsPointInsideAnyCurve(ip, innerCurves, new Plane(ip, Vector3d.ZAxis), tol))
                    continue;
                kept.Add(piece);
            }
            return kept.Count > 0 ? kept : empty;
        }

        // True when the two closed curves share an interior region of meaningful area.
        public static bool HasInteriorOverlap(Curve a, Curve b, Plane plane, double tol)
        {
            // Null or open curves never overlap.
            if (a == null || b == null || !a.IsClosed || !b.IsClosed) return false;

            Curve[] overlap = null;
            try
            {
                // Boolean intersection failures are treated as no overlap.
                overlap = Curve.CreateBooleanIntersection(a, b, tol);
            }
            catch
            {
                overlap = null;
            }
            if (overlap == null || overlap.Length == 0) return false;

            // Only intersections larger than the sliver area count, so curves that merely touch
            // along an edge or meet at a point do not overlap.
            double minArea = tol * tol * 100.0;
            foreach (var crv in overlap)
            {
                if (crv == null || !crv.IsValid || !crv.IsClosed) continue;
                AreaMassProperties amp = AreaMassProperties.Compute(crv);
                if (amp != null && Math.Abs(amp.Area) > minArea) return true;
            }
            return false;
        }

        /// <summary>
        /// True when the inner curve lies within any closed outer, using the same sampling check as
        /// the band builder.
        /// </summary>
        public static bool IsCurveInsideAnyCurve(Curve inner, IEnumerable<Curve> outers, Plane plane, double tol)
        {
            if (inner == null || outers == null) return false;
            foreach (var outer in outers)
            {
                if (outer == null || !outer.IsClosed) continue;
                if (AFnCurve.IsCurveInsideCurveRobust(inner, outer, plane, tol, 24)) return true;
            }
            return false;
        }

        /// <summary>
        /// A point on the boundary (Coincident) counts as inside here, unlike in
        /// IsPointInsideRegionLoops.
        /// </summary>
        public static bool IsPointInsideAnyCurve(Point3d point, IEnumerable<Curve> curves, Plane plane, double tol)
        {
            if (point == Point3d.Unset || curves == null) return false;
            foreach (var crv in curves)
            {
                if (crv == null || !crv.IsClosed) continue;
                PointContainment pc = crv.Contains(point, plane, tol);
                if (pc == PointContainment.Inside || pc == PointContainment.Coincident) return true;
            }
            return false;
        }

        // True when the point lies in a circulation outer but not in one of its holes.
        public static bool IsPointInsideFilledCirculation(
            Point3d point,
            List<(Curve outer, List<Curve> holes)> relevantCircs,
            Plane plane,
            double tol)
        {
            // Each circulation group is tested on its own; a point in one group's hole can still
            // be inside another group's fill.
            if (point == Point3d.Unset || relevantCircs == null) return false;
            foreach (var (circOuter, circHoles) in relevantCircs)
            {
                if (circOuter == null || !circOuter.IsClosed) continue;
                PointContainment pc = circOuter.Contains(point, plane, tol);
                if (pc != PointContainment.Inside && pc != PointContainment.Coincident) continue;
                if (IsPointInsideAnyCurve(point, circHoles, plane, tol)) continue;
                return true;
            }
            return false;
        }

        // True when the point lies strictly inside one outer of the loops and inside none of
        // that outer's holes.
        public static bool IsPointInsideRegionLoops(Point3d point, IReadOnlyList<Curve> loops, double tol)
        {
            // The loops are regrouped into outers and holes on every call, using the same grouping
            // as the band builder.
            if (loops == null || loops.Count == 0) return false;

            List<(Curve outer, List<Curve> holes)> groups = AFnCurve.GroupCurvesWithHoles(
                loops.Where(c => c != null && c.IsClosed).ToList(), tol);
            // The plane follows the point's own Z, so the point and the loops must already share a
            // plane.
            Plane plane = new Plane(new Point3d(0, 0, point.Z), Vector3d.ZAxis);
            foreach (var (outer, holes) in groups)
            {
                if (outer == null) continue;
                // The outer test is strict, so boundary points are outside, while a point on a
                // hole's boundary still counts as inside the region.
                if (outer.Contains(point, plane, tol) != PointContainment.Inside) continue;
                bool inHole = false;
                if (holes != null)
                {
                    foreach (var hole in holes)
                    {
                        if (hole != null && hole.Contains(point, plane, tol) == PointContainment.Inside)
                        {
                            inHole = true;
                            break;
                        }
                    }
                }
                if (!inHole) return true;
            }
            return false;
        }

        // Area of the baked region weighted by the share of its sample points (centroid plus
        // render-mesh face centers, flattened to levelZ) that fall inside the piece loops.
        public static double RegionPieceOverlapScore(
            Brep bakedRegion,
            IReadOnlyList<Curve> pieceLoops,
            double levelZ,
            double tol)
        {
            // Returns 0 for a missing region or one without positive area.
            if (bakedRegion == null) return 0.0;

            double area = 0.0;
            AreaMassProperties amp = AreaMassProperties.Compute(bakedRegion);
            if (amp != null) area = amp.Area;
            if (area <= 0.0) return 0.0;

            int samples = 0;
            int hits = 0;
            // Samples are flattened to levelZ, so a region baked at another height can still be
            // scored against the level's loops.
            Point3d centroid = new Point3d(amp.Centroid.X, amp.Centroid.Y, levelZ);
            samples++;
            if (IsPointInsideRegionLoops(centroid, pieceLoops, tol)) hits++;

            // Face centers of a fast render mesh act as spread-out sample points, so the score
            // follows how much of the region's area the loops cover.
            Mesh[] meshes = Mesh.CreateFromBrep(bakedRegion, MeshingParameters.FastRenderMesh);
            if (meshes != null)
            {
                foreach (var mesh in meshes)
                {
                    if (mesh == null) continue;
                    for (int fi = 0; fi < mesh.Faces.Count; fi++)
                    {
                        Point3d center = mesh.Faces.GetFaceCenter(fi);
                        Point3d sample = new Point3d(center.X, center.Y, levelZ);
                        samples++;
                        if (IsPointInsideRegionLoops(sample, pieceLoops, tol)) hits++;
                    }
                }
            }

            if (samples == 0) return 0.0;
            // Example: area 40 with 7 of 10 samples inside gives 7/10 × 40 = 28. The centroid is
            // always sampled, so samples is at least 1 here.
            return (double)hits / samples * area;
        }

        public static List<Curve> GetClosedBoundaryLoops(Brep brep, double tol)
        {
            var loops = new List<Curve>();
            if (brep == null) return loops;

            // Asks first for outer and inner naked edges, then for outer edges only when the first
            // call returns nothing.
            Curve[] naked = brep.DuplicateNakedEdgeCurves(true, true);
            if (naked == null || naked.Length == 0) naked = brep.DuplicateNakedEdgeCurves(true, false);
            if (naked == null || naked.Length == 0) return loops;

            // If joining produces nothing, the raw edges are used, and only those already closed
            // survive.
            Curve[] joined = Curve.JoinCurves(naked, tol);
            if (joined == null || joined.Length == 0) joined = naked;
            foreach (var crv in joined)
            {
                // Duplicates are returned, so callers may change the loops without touching the
                // Brep.
                if (crv != null && crv.IsValid && crv.IsClosed) loops.Add(crv.DuplicateCurve());
            }
            return loops;
        }

        /// <summary>
        /// Returns the exact polyline when the curve is one; otherwise it returns an approximation
        /// from ToPolyline with fixed settings. It returns false only for a null curve or a failed
        /// approximation.
        /// </summary>
        public static bool TryGetClosedPolyline(Curve curve, out Polyline polyline)
        {
            polyline = null;
            if (curve == null) return false;
            if (curve.TryGetPolyline(out polyline) && polyline != null) return true;

            PolylineCurve approx = curve.ToPolyline(0.001, 0.01, 0.01, 100000.0);
            if (approx == null) return false;
            polyline = approx.ToPolyline();
            return polyline != null;
        }

        // Finds a point strictly inside the Brep's region: the centroid when it qualifies, else
        // a 13x13 bounding-box grid sample, else a point nudged inward from a boundary edge.
        public static bool TryFindInteriorPoint(Brep brep, double tol, out Point3d point)
        {
            point = Point3d.Unset;
            if (brep == null) return false;

            // Containment is judged against the Brep's own boundary loops, so a point in a trimmed
            // hole is rejected.
            List<Curve> loops = GetClosedBoundaryLoops(brep, tol);
            if (loops.Count == 0) return false;

            AreaMassProperties amp = AreaMassProperties.Compute(brep);
            // The centroid is the cheapest candidate and is used whenever it is inside the region.
            if (amp != null && amp.Centroid != Point3d.Unset && IsPointInsideRegionLoops(amp.Centroid, loops, tol))
            {
                point = amp.Centroid;
                return true;
            }

            BoundingBox bbox = brep.GetBoundingBox(true);
            if (!bbox.IsValid) return false;

            // All samples share the bounding box's mid height, which is the face's own height for
            // a horizontal planar cell.
            double z = bbox.Center.Z;
            // Samples the centers of a 13 × 13 grid over the bounding box; for example, an X range
            // of 0–13 samples at 0.5, 1.5, …, 12.5.
            for (int xi = 0; xi < 13; xi++)
            {
                double x = bbox.Min.X + (bbox.Max.X - bbox.Min.X) * ((xi + 0.5) / 13.0);
                for (int yi = 0; yi < 13; yi++)
                {
                    double y = bbox.Min.Y + (bbox.Max.Y - bbox.Min.Y) * ((yi + 0.5) / 13.0);
                    Point3d sample = new Point3d(x, y, z);
                    if (IsPointInsideRegionLoops(sample, loops, tol))
                    {
                        point = sample;
                        return true;
                    }
                }
            }

            // Same inward step as NetAreaByContainmentSamples, tried on both sides of every edge
            // longer than tol.
            double nudge = Math.Max(tol * 50.0, 0.05);
            foreach (var loop in loops)
            {
                if (!TryGetClosedPolyline(loop, out Polyline pl) || pl == null) continue;
                for (int i = 0; i < pl.SegmentCount; i++)
                {
                    Line seg = pl.SegmentAt(i);
                    if (seg.Length <= tol) continue;
                    Vector3d u = seg.To - seg.From;
                    if (!u.Unitize()) continue;
                    Vector3d perp = Vector3d.CrossProduct(u, Vector3d.ZAxis);
                    if (!perp.Unitize()) continue;
                    Point3d mid = seg.PointAt(0.5);
                    Point3d plus = mid + perp * nudge;
                    if (IsPointInsideRegionLoops(plus, loops, tol))
                    {
                        point = plus;
                        return true;
                    }
                    Point3d minus = mid - perp * nudge;
                    if (IsPointInsideRegionLoops(minus, loops, tol))
                    {
                        point = minus;
                        return true;
                    }
                }
            }

            // Failure leaves the point Unset, which callers use to drop or keep the cell.
            return false;
        }
    }
}
