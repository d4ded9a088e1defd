/*
 * Builds a stack of per-level copies of a building footprint. Each curve constructor duplicates
 * the outline, circulation and unit-separator curves, lifts each copy to its level's elevation,
 * and records the elevations in levels. levels holds one entry more than there are storeys because
 * its top entry is the roof, and units gets one empty list per storey. The facade overloads run
 * the matching curve constructor first and then copy the facade curves onto each storey. The
 * UpdateOutline overloads reuse the stored levels to lift new curves and pass flat,
 * level-concatenated lists to the inherited UpdateOutline, so they need an object whose
 * constructor got past its input checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace TelmeLor.Architecture
{
    public class ABuildingOutline : ABuildingLevelOutline
    {

        /// <summary>
        /// With fewer than one level or a non-positive height, the constructor returns before
        /// assigning any of the fields below, so levels, units and the curve lists are never built.
        /// </summary>
        public ABuildingOutline(Curve outline_, List<Curve> circulation, int levelNum_, double levelHeight_, int buildingId_, List<Curve> unitSeparators)
        {
            if (levelNum_ < 1 || levelHeight_ <= 0)
            {
                return; // if less than 1 level is being asked then return
            }
            buildingId = buildingId_;
            buildingType = EBuildingType.outline;

            levelOutlines = new List<List<Curve>>();
            circulationOutlines = new List<List<Curve>>();
            unitDivisionBoundaries = new List<List<Curve>>();


            // The height is given the bounds 1 and 20. The level count only needs an upper bound
            // of 100, because counts below 1 have already returned. Adding one gives the roof
            // elevation: 3 storeys at 3.5 give levels 0, 3.5, 7 and 10.5, and four outline copies.
            levelHeight_ = AMath.Clamp(levelHeight_, 1.0, 20.0);
            levelNum_ = (int)AMath.Clamp(levelNum_, 1.0, 100.0) + 1;
            levels = new List<double>();
            for (int i = 0; i < levelNum_; i++)
            {

                levels.Add(levelHeight_ * i);

                // Each level gets its own duplicate, so translating it leaves outline_ and the
                // other levels' copies unmoved.
                Curve newCrv = outline_.DuplicateCurve();
                Transform MoveUp = Transform.Translation(new Vector3d(0, 0, levelHeight_ * i));
                newCrv.Transform(MoveUp);
                levelOutlines.Add(new List<Curve> { newCrv });

                // Without circulation input, circulationOutlines stays an empty list rather than
                // one list per level.
                if (circulation != null && circulation.Count > 0)
                {
                    var newCirc = new List<Curve>();
                    foreach (var crv in circulation)
                    {
                        var newLine = crv.DuplicateCurve();
                        newLine.Transform(MoveUp);
                        newCirc.Add(newLine);
                    }
                    circulationOutlines.Add(newCirc);
                }
                // Without separators, unitDivisionBoundaries is set to null on each pass, unlike
                // circulationOutlines, which stays empty.
                if (unitSeparators != null && unitSeparators.Count > 0)
                {
                    var newUnitSeparators = new List<Curve>();
                    foreach (var crv in unitSeparators)
                    {
                        var newLine = crv.DuplicateCurve();
                        newLine.Transform(MoveUp);
                        newUnitSeparators.Add(newLine);
                    }
                    unitDivisionBoundaries.Add(newUnitSeparators);
                }
                else
                    unitDivisionBoundaries = null;

            }

            // creating empty list of units
            units = new List<List<AUnit>>();
            // One unit list per storey, so the count is levels.Count minus one: four elevations
            // give three lists.
            for (int i = 0; i < levels.Count - 1; i++)
            {
                units.Add(new List<AUnit>());
            }
        }

        /// <summary>
        /// Copy constructor for gene-cloning. Units are duplicated; the outline,
        /// circulation and unit-division lists are copied as new lists holding
        /// the same curve lists.
        /// </summary>
        public ABuildingOutline(ABuildingOutline other)
        {
            // A null source gives id -1, type none and null lists.
            buildingId = other?.buildingId ?? -1;
            buildingType = other?.buildingType ?? EBuildingType.none;

            levelOutlines = other?.levelOutlines != null
                ? new List<List<Curve>>(other.levelOutlines)
                : null;
            circulationOutlines = other?.circulationOutlines != null
                ? new List<List<Curve>>(other.circulationOutlines)
                : null;
            // Units are cloned one by one through Duplicate, and a null inner list stays null in
            // the copy.
            units = other?.units != null
                ? new List<List<AUnit>>(other.units.Select(
                    u => u != null ? new List<AUnit>(u.Select(unit => unit.Duplicate())) : null))
                : null;
            levels = other?.levels != null ? new List<double>(other.levels) : null;
            unitDivisionBoundaries = other?.unitDivisionBoundaries != null
                ? new List<List<Curve>>(other.unitDivisionBoundaries)
                : null;
        }

        // Multi-outline constructor

        public ABuildingOutline(List<Curve> outlines_, List<Curve> circulation, int levelNum_, double levelHeight_, int buildingId_, List<Curve> unitSeparators)
        {
            // Same stacking as the single-outline constructor, but every level holds all non-null
            // curves from outlines_. Null entries are skipped, so a level can hold fewer curves
            // than outlines_.
            if (outlines_ == null || outlines_.Count == 0) return;
            if (levelNum_ < 1 || levelHeight_ <= 0)
            {
                return;
            }

            buildingId = buildingId_;
            buildingType = EBuildingType.outline;
            levelOutlines = new List<List<Curve>>();
            circulationOutlines = new List<List<Curve>>();
            unitDivisionBoundaries = new List<List<Curve>>();

            levelHeight_ = AMath.Clamp(levelHeight_, 1.0, 20.0);
            levelNum_ = (int)AMath.Clamp(levelNum_, 1.0, 100.0) + 1;
            levels = new List<double>();
            for (int i = 0; i < levelNum_; i++)
            {
                levels.Add(levelHeight_ * i);

                Transform MoveUp = Transform.Translation(new Vector3d(0, 0, levelHeight_ * i));

                var newCrvs = new List<Curve>();
                foreach (var crv in outlines_)
                {
                    if (crv == null) continue;
                    Curve newCrv = crv.DuplicateCurve();
                    newCrv.Transform(MoveUp);
                    newCrvs.Add(newCrv);
                }
                levelOutlines.Add(newCrvs);

                if (circulation != null && circulation.Count > 0)
                {
                    var newCirc = new List<Curve>();
                    foreach (var crv in circulation)
                    {
                        if (crv == null) continue;
                        var newCrv = crv.DuplicateCurve();
                        newCrv.Transform(MoveUp);
                        newCirc.Add(newCrv);
                    }
                    circulationOutlines.Add(newCirc);
                }

                if (unitSeparators != null && unitSeparators.Count > 0)
                {
                    var newUnitSeparators = new List<Curve>();
                    foreach (var crv in unitSeparators)
                    {
                        if (crv == null) continue;
                        var newCrv = crv.DuplicateCurve();
                        newCrv.Transform(MoveUp);
                        newUnitSeparators.Add(newCrv);
                    }
                    unitDivisionBoundaries.Add(newUnitSeparators);
                }
                else
                {
                    unitDivisionBoundaries = null;
                }
            }

            units = new List<List<AUnit>>();
            for (int i = 0; i < levels.Count - 1; i++)
            {
                units.Add(new List<AUnit>());
            }
        }

        /// <summary>
        /// Single-outline variant that additionally records a facade curve,
        /// replicated at the elevation of each storey.
        /// </summary>
        public ABuildingOutline(Curve outline_, List<Curve> circulation, int levelNum_, double levelHeight_, int buildingId_, List<Curve> unitSeparators, Curve facadeOutline_)
            : this(outline_, circulation, levelNum_, levelHeight_, buildingId_, unitSeparators)
        {
            // facadeOutline_ may be null, in which case no facade is recorded.
            if (facadeOutline_ == null || levels == null || levels.Count < 2) return;
            // Facades need at least two elevations, meaning one storey; a constructor that
            // returned early leaves levels null, and then no facade is recorded.
            facadeOutlines = ReplicateFacadeAtEachStory(new List<Curve> { facadeOutline_ });
        }

        /// <summary>
        /// Multi-polyline + facade overload  - mirror of the single-outline
        /// + facade pair.
        /// </summary>
        public ABuildingOutline(List<Curve> outlines_, List<Curve> circulation, int levelNum_, double levelHeight_, int buildingId_, List<Curve> unitSeparators, List<Curve> facadeOutlines_)
            : this(outlines_, circulation, levelNum_, levelHeight_, buildingId_, unitSeparators)
        {
            if (facadeOutlines_ == null || facadeOutlines_.Count == 0 || levels == null || levels.Count < 2) return;
            // An empty or null facade list records nothing, the same as a null facade curve in the
            // single-curve overload.
            facadeOutlines = ReplicateFacadeAtEachStory(facadeOutlines_);
        }

        // Copies the facade curves up to the elevation of every storey
        // (one entry per storey, the top roof level excluded).
        private List<List<PolyCurve>> ReplicateFacadeAtEachStory(List<Curve> sourceFacades)
        {
            // Facades use storey floors only, not the roof: levels 0, 3.5, 7 and 10.5 give three
            // storeys, with facade copies at 0, 3.5 and 7.
            var storyCount = levels.Count - 1;
            var replicated = new List<List<PolyCurve>>(storyCount);
            for (int s = 0; s < storyCount; s++)
            {
                double elevation = levels[s];
                var transform = Transform.Translation(new Vector3d(0, 0, elevation));
                var storyFacades = new List<PolyCurve>(sourceFacades.Count);
                foreach (var source in sourceFacades)
                {
                    // Null or invalid curves are skipped, so a storey list can be shorter than
                    // sourceFacades. Each kept duplicate is wrapped in its own PolyCurve.
                    if (source == null || !source.IsValid) continue;
                    var dup = source.DuplicateCurve();
                    dup.Transform(transform);
                    var pc = new PolyCurve();
                    pc.Append(dup);
                    storyFacades.Add(pc);
                }
                replicated.Add(storyFacades);
            }
            return replicated;
        }

        public void UpdateOutline(Curve levelOutline_, List<Curve> circulationOutlines_, List<Curve> roomSeparators_)
        {
            if (levelOutline_ == null) return;
            // A null outline does nothing; otherwise the curve is wrapped and handled by the list
            // overload.
            UpdateOutline(new List<Curve> { levelOutline_ }, circulationOutlines_, roomSeparators_);
        }

        public void UpdateOutline(List<Curve> outlines_, List<Curve> circulationOutlines_, List<Curve> roomSeparators_)
        {
            // Needs non-empty outlines and the levels built by a constructor; otherwise the
            // inherited outline data is left unchanged.
            if (outlines_ == null || outlines_.Count == 0 || levels == null || levels.Count == 0) return;
            // Each argument is one flat list covering every level, including the roof elevation.
            // An empty or null circulation or separator list arrives as null.
            base.UpdateOutline(
                ReplicateAtEachLevel(outlines_),
                ReplicateAtEachLevel(circulationOutlines_),
                ReplicateAtEachLevel(roomSeparators_));
        }

        /// <summary>
        /// Translates the source curves to each level's elevation and concatenates
        /// them into a single list. Returns null if the source is null or empty.
        /// Internal helper for the UpdateOutline overloads above.
        /// </summary>
        private List<Curve> ReplicateAtEachLevel(List<Curve> source)
        {
            if (source == null || source.Count == 0) return null;

            // Curves are grouped by level: all curves at the first elevation, then all at the
            // next. Two curves and four levels give eight curves, and null entries are dropped.
            var combined = new List<Curve>(source.Count * levels.Count);
            foreach (var z in levels)
            {
                var move = Transform.Translation(new Vector3d(0, 0, z));
                foreach (var crv in source)
                {
                    if (crv == null) continue;
                    var newCrv = crv.DuplicateCurve();
                    newCrv.Transform(move);
                    combined.Add(newCrv);
                }
            }
            return combined;
        }
    }
}
