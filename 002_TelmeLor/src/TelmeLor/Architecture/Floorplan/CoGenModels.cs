/*
 * Plain data holders for a step that produces parcels and streets as Rhino polylines. An options
 * object carries tunable numbers and flags with their defaults, and a per-level snapshot stores
 * parcel and street outlines. A statistics record keeps counts, measures and timings, and a result
 * bundles the final parcels, streets, prescribed streets, level snapshots and one statistics
 * record. Only the two copy methods hold logic, and all fields are public and mutable.
 */
using System.Collections.Generic;
using Rhino.Geometry;
using Rhino;

namespace TelmeLor.Architecture
{
    public sealed class CoGenOptions
    {
        /// <summary>
        /// MemberwiseClone makes a shallow copy, but every field here is a number, flag or enum, so
        /// the copy can be edited without touching the source.
        /// </summary>
        public CoGenOptions Clone() => (CoGenOptions)MemberwiseClone();
        public double Gamma1 = 0.75, Gamma2 = 0.25;
        public double Lambda1 = 0.30, Lambda2 = 0.50, Lambda3 = 0.20;
        public double Tau = 0.50;
        public double CollinearAngleDeg = 135.0;
        public double ShortEdgeFactor = 0.20;
        public ECoGenStreetPattern StreetPattern = ECoGenStreetPattern.Loop;
        public bool BoundaryIsStreet = true;
        public int CandidateCap = 40;
        public int MaxLevels = 32;
        public double SplitFloorMargin = 1.03;
        public double JunctionPenalty = 50.0;
        public bool Optimize = true;
        public int OptIterations = 60;
        public double OptDamping = 0.6;
        public double WSide = 1.0, WStreet = 1.0, WJunc = 3.0, WRegu = 0.0;
        public double WClose = 0.05;

        public double WArea = 0.8;
        public double AreaDriftCap = 0.01;

        public bool RecordSnapshots = false;
    }

    /// <summary>
    /// Both lists start empty rather than null, so a new snapshot can be filled at once.
    /// </summary>
    public sealed class CoGenLevelSnapshot
    {
        public int Level;
        public List<Polyline> Parcels = new List<Polyline>();
        public List<Polyline> Streets = new List<Polyline>();
    }

    public sealed class CoGenStats
    {
        public int ParcelCount;
        public int Tri, Quad, Pent, Hex, Other;
        public double IMin, IMax, IAvg;
        public int StreetCount;
        public int JunctionCount;
        public int StreetEndCount;
        public double TotalStreetLength;
        public double AvgStreetLength;
        public double JunctionDevAvg, JunctionDevMax;
        public int MaxLevel;
        public int ShortEdgeMerges;
        public double WatertightErrPct;
        public double MinAreaFrac, MedAreaFrac, MaxAreaFrac;
        public int BelowFloor;
        public int UnreachableParcels;
        public int StreetComponents;
        public double PreOptIAvg, PostOptIAvg;
        public double PreOptJuncDev, PostOptJuncDev;
        public double MaxAreaDriftPct;
        public int OptBisections;
        public bool OptReverted;
        public double GenMs, OptMs;
        /// <summary>
        /// This is also a shallow copy, but its only reference field, PrescribedNotes, is an
        /// immutable string, so the copy stays independent.
        /// </summary>
        public CoGenStats Snapshot() => (CoGenStats)MemberwiseClone();
        public string PrescribedNotes = "";
    }

    /// <summary>
    /// Every new result gets its own empty lists and a fresh statistics record, so a caller can
    /// append without null checks.
    /// </summary>
    public sealed class CoGenResult
    {
        public List<Polyline> Parcels = new List<Polyline>();
        public List<Polyline> Streets = new List<Polyline>();
        public List<Polyline> PrescribedStreets = new List<Polyline>();
        public List<CoGenLevelSnapshot> LevelSnapshots = new List<CoGenLevelSnapshot>();
        public CoGenStats Stats = new CoGenStats();
    }
}
