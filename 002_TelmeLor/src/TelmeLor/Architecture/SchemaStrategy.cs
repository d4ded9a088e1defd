/*
 * Builds one layout candidate for a unit per variant index. It turns the unit's boundary, facade
 * segments and circulation segments into a partition input with an entrance and a primary axis,
 * then picks a schema source. The schema comes from the unit's own layout, else from a seed
 * template matched by unit type and bedroom count, else from brief defaults. Both are handed to a
 * single SchemaRealizer held for the strategy's lifetime. Variant indices 0 to 7 map to fixed
 * tweaks, and any other index, including negatives, makes TryGenerate return null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using SpatialSlur.Meshes;
using SpatialSlur.Rhino;

namespace TelmeLor.Architecture
{
    public class SchemaStrategy : ILayoutStrategy
    {
        public string Name { get { return "Schema"; } }

        private readonly List<ALayout> _seeds;
        private readonly SchemaRealizer _realizer = new SchemaRealizer();

        public SchemaStrategy() : this(null) { }
        public SchemaStrategy(IEnumerable<ALayout> seeds)
        {
            // Null seeds are dropped here, so PickSeedForProgram can read LayoutConfigPublic
            // without null checks; a null sequence gives an empty list, which disables seed
            // matching.
            _seeds = seeds != null ? seeds.Where(s => s != null).ToList() : new List<ALayout>();
        }

        public LayoutCandidate TryGenerate(AUnit unit, AUnitBrief brief, ALayoutContext ctx, int variantIndex)
        {
            if (unit == null || brief == null) return null;
            LayoutVariant variant = VariantFor(variantIndex);
            if (variant == null) return null;

            // --- Partition input: boundary + topology cues ---
            Polyline boundary = unit.GetBoundary();
            if (boundary == null || !boundary.IsValid) return null;
            // An open boundary is closed by appending its first point to a new copy, so the
            // polyline returned by the unit is not modified; an empty polyline is left as is.
            if (!boundary.IsClosed)
            {
                Polyline closed = new Polyline(boundary);
                if (closed.Count > 0) closed.Add(closed[0]);
                boundary = closed;
            }

            PartitionInput input = new PartitionInput { Boundary = boundary };
            List<Line> facadeSegs = unit.GetFacadeSegments();
            if (facadeSegs != null && facadeSegs.Count > 0) input.FacadeSegments = facadeSegs;
            List<Line> circSegs = unit.GetCirculationSegments();
            if (circSegs != null && circSegs.Count > 0) input.CirculationSegments = circSegs;

            // An entrance spot supplies axis, entrance point and segment together. Without one,
            // only the axis is set, from the longest facade segment: with segments of length 3 and
            // 7, the 7 one wins.
            CirculationSpot entranceSpot = CirculationAnalyzer.FindEntrance(circSegs, facadeSegs);
            if (entranceSpot != null)
            {
                input.PrimaryAxis = entranceSpot.Axis;
                input.EntrancePoint = entranceSpot.Entrance;
                input.EntranceSegment = entranceSpot.Segment;
            }
            else if (facadeSegs != null && facadeSegs.Count > 0)
            {
                Line axis = facadeSegs.OrderByDescending(l => l.Length).First();
                input.PrimaryAxis = axis.Direction;
            }
            // When still no valid entrance point exists, the parameter midpoint of the circulation
            // polyline is used; reparameterising to [0,1] makes 0.5 that midpoint. Any exception
            // leaves the entrance point as it was.
            if (!input.EntrancePoint.IsValid)
            {
                try
                {
                    Polyline circ = unit.GetCirculationPolyline(true);
                    if (circ != null && circ.IsValid && circ.Count > 1)
                    {
                        NurbsCurve mid = circ.ToNurbsCurve();
                        mid.Domain = new Interval(0.0, 1.0);
                        input.EntrancePoint = mid.PointAt(0.5);
                    }
                }
                catch { /* ignore */ }
            }

            // --- Schema: from the unit's layout or a seed template (matched by unit type),
            // else from the brief. ---
            ALayout seed = unit.Layout;
            // Seeds are consulted only when the unit carries no layout of its own.
            if (seed == null && _seeds.Count > 0) seed = PickSeedForProgram(brief, unit);

            LayoutSchema schema;
            string source;
            if (seed != null)
            {
                ProgramProfile profile = TemplateProfileExtractor.Extract(seed);
                schema = LayoutSchema.FromProfile(brief, profile, variant);
                source = "template:" + (seed.LayoutConfigPublic.layoutName ?? "?");
            }
            else
            {
                schema = LayoutSchema.FromBriefDefault(brief, variant);
                source = "brief-default";
            }

            // --- Realize ---
            LayoutCandidate c = _realizer.Realize(schema, input, brief, ctx, variant);
            // Variant 0 keeps the plain name; variant 3, for example, is tagged "Schema#3".
            if (c != null) c.StrategyName = variantIndex > 0 ? Name + "#" + variantIndex : Name;
            return c;
        }

        /// <summary>
        /// Each index switches on one tweak or a fixed pair of tweaks. Index 0 is the unmodified
        /// layout.
        /// </summary>
        private static LayoutVariant VariantFor(int i)
        {
            switch (i)
            {
                case 0: return new LayoutVariant();
                case 1: return new LayoutVariant { MirrorX = true };
                case 2: return new LayoutVariant { PocketHostShift = 1 };
                case 3: return new LayoutVariant { SocialRatioShift = 0.12 };
                case 4: return new LayoutVariant { SwapWings = true };
                case 5: return new LayoutVariant { SweepAlt = true };
                case 6: return new LayoutVariant { SwapWings = true, SweepAlt = true };
                case 7: return new LayoutVariant { SweepAlt = true, SocialRatioShift = 0.12 };
                default: return null;
            }
        }

        /// <summary>
        /// With a single candidate no profile is extracted. Otherwise ties keep the earlier seed
        /// because the comparison is strict: wanting 2 bedrooms against seeds with 1 and 3, both at
        /// distance 1, the first listed wins.
        /// </summary>
        private ALayout PickSeedForProgram(AUnitBrief brief, AUnit unit)
        {
            // Match the most specific template: same unit type if available, then the seed
            // whose bedroom count is closest to the brief's bedroom demand.
            List<ALayout> sameType = _seeds.Where(s => s.LayoutConfigPublic.unitType == unit.type).ToList();
            if (sameType.Count == 0) sameType = _seeds; // no type match → use any
            if (sameType.Count == 1) return sameType[0];

            int wantBeds = BriefBedCount(brief);
            ALayout best = sameType[0];
            int bestDist = int.MaxValue;
            foreach (ALayout s in sameType)
            {
                ProgramProfile p = TemplateProfileExtractor.Extract(s);
                int bedCount = p.Has("bedroom") ? p.Get("bedroom").Count : 0;
                int d = Math.Abs(bedCount - wantBeds);
                if (d < bestDist) { bestDist = d; best = s; }
            }
            return best;
        }

        /// <summary>
        /// Counts demanded bedrooms across all requirements whose type matches "bedroom" in any
        /// case; a Count below 1 still counts as one, so counts 0 and 2 give 3. A null brief or
        /// room list gives 0.
        /// </summary>
        private static int BriefBedCount(AUnitBrief brief)
        {
            int n = 0;
            if (brief != null && brief.Rooms != null)
                foreach (ARoomRequirement r in brief.Rooms)
                    if (string.Equals(r.RoomType, "bedroom", StringComparison.OrdinalIgnoreCase))
                        n += r.Count < 1 ? 1 : r.Count;
            return n;
        }
    }
}
