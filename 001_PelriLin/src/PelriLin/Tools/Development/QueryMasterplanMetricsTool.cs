/*
 * Exposes the query_masterplan_metrics tool: its handler gets the masterplan metrics and the
 * development targets from the context, then builds one JSON entry per masterplan with rounded
 * figures, a per-building breakdown and, when targets exist, a comparison for each target that is
 * set. Totals across the masterplans, and an overall FAR from summed GFA over summed site area,
 * wrap the entries. Any exception becomes a failed result.
 */
using System.Text.Json;

namespace PelriLin.Tools.Building
{
    /// <summary>
    /// Reports aggregate development metrics for a masterplan, optionally comparing
    /// them against targets set earlier with <c>urban_set_targets</c>.
    ///
    /// This is the masterplan-level analogue of query_development_metrics.
    /// </summary>
    public class QueryMasterplanMetricsTool
    {
        private readonly IBuildingToolContext _context;

        public QueryMasterplanMetricsTool(IBuildingToolContext context)
        {
            _context = context;
        }

        public ToolDefinition GetDefinition() => new ToolDefinition
        {
            Name = "query_masterplan_metrics",
            Description = @"Query aggregate development metrics for a masterplan: total GFA, NSA, FAR, and building coverage computed against the masterplan site area (sum of all parcel areas). Includes a per-building breakdown, and a comparison to stored targets when urban_set_targets has been called. Use this in urban/masterplan mode instead of query_development_metrics.",
            Parameters = new JsonSchema
            {
                Properties = new Dictionary<string, JsonSchemaProperty>
                {
                    ["masterplan_id"] = new JsonSchemaProperty
                    {
                        Type = "integer",
                        Description = "Optional masterplan ID. If omitted, aggregates all masterplans."
                    }
                },
                Required = new List<string>()
            },
            ExecuteAsync = ExecuteAsync
        };

        private Task<ToolResult> ExecuteAsync(JsonElement args)
        {
            try
            {
                int? masterplanId = null;
                // A missing or non-number masterplan_id passes null, which the context treats as
                // masterplan 0.
                if (args.TryGetProperty("masterplan_id", out var idElement) &&
                    idElement.ValueKind == JsonValueKind.Number)
                {
                    masterplanId = idElement.GetInt32();
                }

                var metrics = _context.GetMasterplanMetrics(masterplanId);
                // Targets set directly on the context take precedence over those stored with the
                // urbanism context; with neither, no comparison is made.
                var targets = _context.GetDevelopmentTargets();

                var masterplanResults = metrics.Select(mp =>
                {
                    // With no targets, targetComparison is serialised as null rather than as an
                    // empty list.
                    List<object>? comparisons = targets != null
                        ? BuildTargetComparisons(mp, targets)
                        : null;

                    return new
                    {
                        masterplanId = mp.MasterplanId,
                        siteAreaM2 = Math.Round(mp.SiteArea, 1),
                        totalGFA_m2 = Math.Round(mp.TotalGFA, 1),
                        totalNSA_m2 = Math.Round(mp.TotalNSA, 1),
                        FAR = Math.Round(mp.FAR, 3),
                        buildingCoveragePct = Math.Round(mp.BuildingCoverage, 1),
                        totalBuildings = mp.TotalBuildings,
                        totalUnits = mp.TotalUnits,
                        targetComparison = comparisons,
                        buildingBreakdown = mp.BuildingBreakdown.Select(b => new
                        {
                            buildingId = b.BuildingId,
                            gfa_m2 = Math.Round(b.GFA, 1),
                            nsa_m2 = Math.Round(b.NSA, 1),
                            levels = b.LevelCount,
                            units = b.UnitCount,
                            roofArea_m2 = Math.Round(b.RoofArea, 1)
                        }).ToList()
                    };
                }).ToList();

                // An empty metrics list gives zero totals, an FAR of 0 and an empty masterplans
                // array, still reported as a success.
                var totalMetrics = new
                {
                    totalMasterplans = metrics.Count,
                    totalSiteAreaM2 = Math.Round(metrics.Sum(m => m.SiteArea), 1),
                    totalGFA_m2 = Math.Round(metrics.Sum(m => m.TotalGFA), 1),
                    totalNSA_m2 = Math.Round(metrics.Sum(m => m.TotalNSA), 1),
                    overallFAR = metrics.Sum(m => m.SiteArea) > 0
                        ? Math.Round(metrics.Sum(m => m.TotalGFA) / metrics.Sum(m => m.SiteArea), 3)
                        : 0.0,
                    masterplans = masterplanResults
                };

                var result = new ToolResult
                {
                    Success = true,
                    Content = JsonSerializer.Serialize(totalMetrics, new JsonSerializerOptions { WriteIndented = true })
                };

                return Task.FromResult(result);
            }
            catch (Exception ex)
            {
                return Task.FromResult(new ToolResult
                {
                    Success = false,
                    Content = $"Error querying masterplan metrics: {ex.Message}"
                });
            }
        }

        /// <summary>
        /// Adds one comparison per target that has a value, in the order GFA, NSA, FAR, coverage; a
        /// unit target is not compared.
        /// </summary>
        private static List<object> BuildTargetComparisons(MasterplanMetricsData mp, DevelopmentTargetData targets)
        {
            var comparisons = new List<object>();

            if (targets.TargetGFA.HasValue)
                comparisons.Add(Comparison("gfa_m2", mp.TotalGFA, targets.TargetGFA.Value, targets.TolerancePct));
            if (targets.TargetNSA.HasValue)
                comparisons.Add(Comparison("nsa_m2", mp.TotalNSA, targets.TargetNSA.Value, targets.TolerancePct));
            if (targets.TargetFAR.HasValue)
                comparisons.Add(Comparison("far", mp.FAR, targets.TargetFAR.Value, targets.TolerancePct));
            if (targets.TargetCoverage.HasValue)
                comparisons.Add(Comparison("coverage_pct", mp.BuildingCoverage, targets.TargetCoverage.Value, targets.TolerancePct));

            return comparisons;
        }

        private static object Comparison(string metric, double actual, double target, double tolerancePct)
        {
            // A positive delta means the actual figure falls short of the target.
            var delta = target - actual;
            // The percentage is taken against the target: target 10000 with actual 9600 gives 4%,
            // on target within 5%, while actual 9000 gives 10%, below target.
            var deltaPct = target > 0 ? (delta / target) * 100.0 : 0.0;
            // A target of 0 or less gives a 0% deviation, so it always reads as on target.
            var status = Math.Abs(deltaPct) <= tolerancePct
                ? "on_target"
                : (delta > 0 ? "below_target" : "above_target");

            return new
            {
                metric,
                actual = Math.Round(actual, 2),
                target = Math.Round(target, 2),
                delta = Math.Round(delta, 2),
                deltaPercent = Math.Round(deltaPct, 1),
                status
            };
        }
    }
}
