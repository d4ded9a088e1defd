using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace TelmeLor.Architecture
{
    /// <summary>
    /// Unit-division solver registry.
    ///
    /// Two built-in solvers are seeded, walked in priority order (highest first):
    ///  - <see cref="UnitMixRegionSolver"/> (region strategy)
    ///  - <see cref="UnitMixComposerSolver"/> (corridor composer fallback)
    /// Each solver may return false to let the next one try. Register custom strategies via
    /// <see cref="Register"/> to inject extra layouts at runtime.
    /// </summary>
    public static class UnitMixSolvers
    {
        private static readonly object _lock = new object();
        private static readonly List<IUnitMixSolver> _solvers = new List<IUnitMixSolver>();
        private static bool _defaultsRegistered;

        /// <summary>Register a solver. Later registrations of the same name replace earlier ones.</summary>
        public static void Register(IUnitMixSolver solver)
        {
            if (solver == null) return;
            lock (_lock)
            {
                _solvers.RemoveAll(s => s.Name == solver.Name);
                _solvers.Add(solver);
            }
        }

        /// <summary>Remove a registered solver by name. No-op if absent.</summary>
        public static void Unregister(string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            lock (_lock)
            {
                _solvers.RemoveAll(s => s.Name == name);
            }
        }

        /// <summary>
        /// All registered solvers in priority (descending) order. Lazily seeds the built-in defaults on
        /// first read so static ctor ordering does not matter.
        /// </summary>
        public static IReadOnlyList<IUnitMixSolver> All
        {
            get
            {
                EnsureDefaults();
                lock (_lock)
                {
                    return _solvers.OrderByDescending(s => s.Priority).ToList();
                }
            }
        }

        private static void EnsureDefaults()
        {
            lock (_lock)
            {
                if (_defaultsRegistered) return;
                _defaultsRegistered = true;
                _solvers.Add(new UnitMixRegionSolver());
                _solvers.Add(new UnitMixComposerSolver());
            }
        }
    }

    /// <summary>
    /// Composer-style fallback for unit-delimiter generation.
    ///
    /// Composes delimiters for every level except the top one from the level outlines and circulation
    /// boundaries, then assigns them as the building's unit division boundaries, creates the units,
    /// absorbs small slivers and records the applied mix.
    /// </summary>
    public sealed class UnitMixComposerSolver : IUnitMixSolver
    {
        public string Name { get { return "composer-fallback"; } }

        /// <summary>Low priority: the region strategy owns standard mixes.</summary>
        public int Priority { get { return 10; } }

        public bool TrySolve(
            ABuildingLevelOutline b,
            AUnitSizeMix mix,
            EUnitType type,
            ISegmentAllocator allocator,
            double tol)
        {
            if (b == null || b.levels == null || b.levels.Count < 2) return false;
            if (mix == null || mix.IsEmpty || mix.TotalRatio() <= 0) return false;

            List<List<Curve>> outlines = b.GetLevelOutlines();
            List<List<Curve>> circulation = b.GetCirculationBoundaries();
            if (outlines == null || outlines.Count == 0) return false;

            int numLevels = b.levels.Count;
            int topIndex = numLevels - 1; // 옥탑 skipped
            List<List<Curve>> newBoundaries = new List<List<Curve>>(numLevels);
            int totalDelimiters = 0;

            for (int i = 0; i < numLevels; i++)
            {
                List<Curve> delims = new List<Curve>();
                if (i < topIndex)
                {
                    List<Curve> tw = i < outlines.Count ? outlines[i] : null;
                    List<Curve> circ = (circulation != null && i < circulation.Count) ? circulation[i] : new List<Curve>();
                    if (tw != null && tw.Count > 0)
                    {
                        List<Curve> mixDelims = UnitDelimiterComposer.ComposeDelimiters(tw, circ, mix, tol, allocator);
                        if (mixDelims != null)
                            delims.AddRange(mixDelims);
                    }
                }
                totalDelimiters += delims.Count;
                newBoundaries.Add(delims);
            }

            if (totalDelimiters == 0) return false;

            b.unitDivisionBoundaries = newBoundaries;
            b.CreateUnitsByType(type);
            b.AbsorbSmallSlivers(mix, tol);
            b.LastAppliedMix = mix.Clone();
            return true;
        }
    }
}
