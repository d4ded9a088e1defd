/*
 * Defines the plain data shapes that the urbanism tools and their context exchange. These cover
 * whole-masterplan and per-parcel metrics, target and lock values with a tolerance, per-metric
 * gaps, and per-parcel constraints alongside nullable overrides of them. They also cover the
 * global generation parameters and the results of a regeneration or an optimization run. The
 * classes carry no logic. Defaults are limited to empty strings, empty lists, a "courtyard"
 * typology and a 10.0 tolerance, so every other number is 0 until something fills it.
 */
using System.Text.Json;

namespace PelriLin.Tools.Urbanism
{
    /// <summary>
    /// Whole-masterplan totals. LotCoverage and LotCoveragePct are separate stored fields, so
    /// whatever builds this object must fill each one; neither is derived from the other here.
    /// </summary>
    public class UrbanMetricsData
    {
        public double TotalGFA { get; set; }
        public double TotalNSA { get; set; }
        public double FAR { get; set; }
        public double LotCoverage { get; set; }
        public double LotCoveragePct { get; set; }
        public double OpenSpaceArea { get; set; }
        public double SiteArea { get; set; }
        public int BuildingCount { get; set; }
        public int ParcelCount { get; set; }
        /// <summary>
        /// Story counts are integers, unlike the metre-valued MaxHeight and MinHeight in the
        /// constraint and parameter classes.
        /// </summary>
        public int MinStories { get; set; }
        public int MaxStories { get; set; }
    }

    /// <summary>
    /// Serialisable per-parcel metrics snapshot returned after a masterplan regeneration.
    /// </summary>
    public class ParcelMetricsData
    {
        public int ParcelId { get; set; }
        public double Area { get; set; }
        public double GFA { get; set; }
        public double NSA { get; set; }
        public double FAR { get; set; }
        public double LotCoverage { get; set; }
        public double LotCoveragePct { get; set; }
        public int BuildingCount { get; set; }
        public int UnitCount { get; set; }
        public int LevelCount { get; set; }
        /// <summary>
        /// Typology starts as an empty string rather than null, so readers never need a null check.
        /// </summary>
        public string Typology { get; set; } = "";
    }

    /// <summary>
    /// Every target and lock is nullable, so an unset metric can be told apart from a target of 0.
    /// </summary>
    public class UrbanTargetsData
    {
        public double? TargetGFA { get; set; }
        public double? TargetFAR { get; set; }
        public double? TargetCoverage { get; set; }
        public double? LockGFA { get; set; }
        public double? LockFAR { get; set; }
        public double? LockCoverage { get; set; }
        /// <summary>
        /// A percentage that defaults to 10.0 rather than 0 when a caller leaves it unset.
        /// </summary>
        public double TolerancePct { get; set; } = 10.0;
    }

    /// <summary>
    /// AllOnTarget is stored, not computed from Gaps, so the two must be kept consistent by whoever
    /// fills them. Gaps starts as an empty list, never null.
    /// </summary>
    public class UrbanTargetGapData
    {
        public bool AllOnTarget { get; set; }
        public List<MetricGap> Gaps { get; set; } = new();
    }

    public class MetricGap
    {
        public string MetricName { get; set; } = "";
        public double Current { get; set; }
        public double Target { get; set; }
        /// <summary>
        /// Delta and Status are plain stored values; nothing in this class derives them from
        /// Current and Target.
        /// </summary>
        public double Delta { get; set; }
        public string Status { get; set; } = "";
    }

    /// <summary>
    /// Holds resolved, non-null values plus read-only facts such as Area, StreetEdgeCount and
    /// CurrentLevelCount. The override class has none of those facts and makes every editable field
    /// nullable, so only the fields being changed need a value.
    /// </summary>
    public class ParcelConstraintsData
    {
        public int ParcelId { get; set; }
        public double Area { get; set; }
        public double MaxHeight { get; set; }
        public double MinHeight { get; set; }
        public double Setback { get; set; }
        public double SideSetback { get; set; }
        public double RearSetback { get; set; }
        public double MaxBuildingLength { get; set; }
        public double MinBuildingLength { get; set; }
        public double UnitDepth { get; set; }
        public int StreetEdgeCount { get; set; }
        public int CurrentLevelCount { get; set; }
        public string Typology { get; set; } = "";
        public string RowPattern { get; set; } = "";
        public int RowPatternRotation { get; set; }
    }

    /// <summary>
    /// Mirrors the editable subset of ParcelConstraintsData. A null property means that field is
    /// left unspecified, while an explicit 0 is a real value.
    /// </summary>
    public class ParcelParameterOverrides
    {
        public double? MaxHeight { get; set; }
        public double? MinHeight { get; set; }
        public double? Setback { get; set; }
        public double? SideSetback { get; set; }
        public double? RearSetback { get; set; }
        public double? MaxBuildingLength { get; set; }
        public double? MinBuildingLength { get; set; }
        public double? UnitDepth { get; set; }
        public string? Typology { get; set; }
        public string? RowPattern { get; set; }
        public int? RowPatternRotation { get; set; }
    }

    /// <summary>
    /// Global masterplan generation parameters read from and written back into the MPUB.
    /// These correspond to the building-level defaults used across all parcels in the masterplan.
    /// </summary>
    public class MasterplanParametersData
    {
        /// <summary>
        /// Defaults to "courtyard" here but to an empty string in the per-parcel classes, so a
        /// newly created parameters object already names a typology.
        /// </summary>
        public string Typology { get; set; } = "courtyard";
        public double MaxHeight { get; set; }
        public double MinHeight { get; set; }
        public double MaxBuildingLength { get; set; }
        public double MinBuildingLength { get; set; }
        public double UnitDepth { get; set; }
        public double Setback { get; set; }
        public double SideSetback { get; set; }
        public double RearSetback { get; set; }
        /// <summary>
        /// StreetWidth exists only at this global level; neither the per-parcel constraints nor the
        /// overrides carry it.
        /// </summary>
        public double StreetWidth { get; set; }
        public string RowPattern { get; set; } = "";
        public int RowPatternRotation { get; set; }
    }

    /// <summary>
    /// Structured result returned by RegenerateMasterplan, containing both success status
    /// and per-parcel metrics needed by the agent to iterate toward urban targets.
    /// </summary>
    public class MasterplanRegenerationResult
    {
        /// <summary>
        /// Success and ErrorDetails are independent fields, so callers should read Success rather
        /// than infer it from ErrorDetails. Both metric payloads are nullable and may be absent.
        /// </summary>
        public bool Success { get; set; }
        public string Message { get; set; } = "";
        public UrbanMetricsData? NewMetrics { get; set; }
        public List<ParcelMetricsData>? PerParcelMetrics { get; set; }
        public string? ErrorDetails { get; set; }
    }

    public class UrbanOptimizationResult
    {
        public bool Success { get; set; }
        /// <summary>
        /// TargetsMet is separate from Success, so a run can succeed without meeting its targets.
        /// ErrorMessage is nullable while AgentExplanation defaults to an empty string.
        /// </summary>
        public bool TargetsMet { get; set; }
        public UrbanMetricsData? FinalMetrics { get; set; }
        public UrbanTargetGapData? FinalGap { get; set; }
        public int IterationsUsed { get; set; }
        public string? ErrorMessage { get; set; }
        public string AgentExplanation { get; set; } = "";
    }
}
