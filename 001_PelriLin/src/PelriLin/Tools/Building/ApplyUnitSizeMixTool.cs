/*
 * Turns a tool call's JSON arguments into a request to re-divide building floor plates into units
 * whose areas fall inside target area buckets, then renders the outcome as text for the calling
 * agent. ExecuteAsync reads optional building IDs and picks one of two modes: per-level, when a
 * non-empty scopes array is given, or whole-building, using the top-level buckets. Both modes run
 * every bucket list through ParseBuckets and send the resulting parallel arrays to the context.
 * FormatResult turns the returned UnitSizeMixResult into a report that keeps area-share figures,
 * which the targets use, apart from unit-count figures, and flags failed buildings and off-target
 * units.
 */
using System.Text;
using System.Text.Json;

namespace PelriLin.Tools.Building;

/// <summary>
/// Tool for setting a target UNIT SIZE distribution: the buildings get re-divided into
/// units whose floor areas match the requested buckets. This is the "30-45 m² units" /
/// "50% of units from 25 to 40 m²" lever — it changes unit SIZES, not unit USE TYPES.
/// </summary>
public class ApplyUnitSizeMixTool
{
    /// <summary>
    /// The only dependency; every apply call, scoped or not, goes through it.
    /// </summary>
    private readonly IBuildingToolContext _context;

    public ApplyUnitSizeMixTool(IBuildingToolContext context)
    {
        _context = context;
    }

    /// <summary>
    /// No top-level parameter is marked required, so the schema does not enforce the choice between
    /// buckets and scopes; ExecuteAsync checks it at run time.
    /// </summary>
    public ToolDefinition GetDefinition() => new ToolDefinition
    {
        Name = "apply_unit_size_mix",
        Description = "Sets the target UNIT SIZE distribution for buildings by re-dividing the floor plates " +
            "into units that match area buckets. Each bucket is a floor-area range (min..max in m²) with a " +
            "target ratio; the ratios should sum to ~1.0. Example: 35% of units at 30-55 m², 40% at 55-85 m², " +
            "25% at 85-120 m². For DIFFERENT mixes per level (e.g. lower floors all studios, upper floors all " +
            "1-beds) use the 'scopes' parameter instead of 'buckets'. Applies to outline / level_outline " +
            "buildings (not graph). This changes unit SIZES, not their use type — use compute_unit_mix for use types.",
        Parameters = new JsonSchema
        {
            Properties = new Dictionary<string, JsonSchemaProperty>
            {
                ["buckets"] = new JsonSchemaProperty
                {
                    Type = "array",
                    Description = "Area buckets. Each object: {min_area: number (m²), max_area: number (m²), " +
                        "ratio: number (0..1), name?: string}. Ratios should sum to ~1.0.",
                    Items = new JsonSchema
                    {
                        Type = "object",
                        Properties = new Dictionary<string, JsonSchemaProperty>
                        {
                            ["min_area"] = new JsonSchemaProperty { Type = "number", Description = "Lower bound of the unit floor area, m²." },
                            ["max_area"] = new JsonSchemaProperty { Type = "number", Description = "Upper bound of the unit floor area, m²." },
                            ["ratio"] = new JsonSchemaProperty { Type = "number", Description = "Target share of total saleable floor AREA for this bucket (0..1). Note: area-share, not unit-count share." },
                            ["name"] = new JsonSchemaProperty { Type = "string", Description = "Optional label (e.g. 'Studio', '1-bed')." }
                        },
                        Required = new List<string> { "min_area", "max_area", "ratio" }
                    }
                },
                ["building_ids"] = new JsonSchemaProperty
                {
                    Type = "array",
                    Description = "Optional building IDs to target. If omitted, applies to all buildings.",
                    Items = new JsonSchema { Type = "integer" }
                },
                ["scopes"] = new JsonSchemaProperty
                {
                    Type = "array",
                    Description = "Optional PER-LEVEL scoping. Each object: {levels: [int 0-based level indices], " +
                        "buckets: [{min_area, max_area, ratio, name?}]}. Use this to give different levels " +
                        "different size mixes — e.g. levels [0,1] all studios 35-50 m², levels [2,3] all 1-beds " +
                        "60-90 m². Each scope's ratios should sum to ~1.0. Levels not covered by any scope fall " +
                        "back to the whole-building envelope. When 'scopes' is given, the top-level 'buckets' " +
                        "is optional and ignored.",
                    Items = new JsonSchema
                    {
                        Type = "object",
                        Properties = new Dictionary<string, JsonSchemaProperty>
                        {
                            ["levels"] = new JsonSchemaProperty
                            {
                                Type = "array",
                                Description = "0-based level indices this mix applies to (0 = ground floor).",
                                Items = new JsonSchema { Type = "integer" }
                            },
                            ["buckets"] = new JsonSchemaProperty
                            {
                                Type = "array",
                                Description = "Area buckets for these levels (same shape as the top-level buckets).",
                                Items = new JsonSchema
                                {
                                    Type = "object",
                                    Properties = new Dictionary<string, JsonSchemaProperty>
                                    {
                                        ["min_area"] = new JsonSchemaProperty { Type = "number" },
                                        ["max_area"] = new JsonSchemaProperty { Type = "number" },
                                        ["ratio"] = new JsonSchemaProperty { Type = "number" },
                                        ["name"] = new JsonSchemaProperty { Type = "string" }
                                    },
                                    Required = new List<string> { "min_area", "max_area", "ratio" }
                                }
                            }
                        },
                        Required = new List<string> { "levels", "buckets" }
                    }
                }
            },
            Required = new List<string>()
        },
        ExecuteAsync = ExecuteAsync
    };

    /// <summary>
    /// Any exception thrown while reading arguments or applying the mix is turned into a failed
    /// result by the catch below instead of propagating, for example a building ID given as 1.5,
    /// which GetInt32 rejects.
    /// </summary>
    private async Task<ToolResult> ExecuteAsync(JsonElement args)
    {
        try
        {
            int[]? buildingIds = null;
            // Non-number entries in building_ids are dropped, so [3, "x", 5] becomes [3, 5]. A
            // missing or non-array value leaves buildingIds null, which the schema describes as
            // targeting all buildings.
            if (args.TryGetProperty("building_ids", out var bIds) && bIds.ValueKind == JsonValueKind.Array)
                buildingIds = bIds.EnumerateArray()
                    .Where(e => e.ValueKind == JsonValueKind.Number)
                    .Select(e => e.GetInt32())
                    .ToArray();

            // Per-level (scoped) mode.
            if (args.TryGetProperty("scopes", out var scopesJson)
                && scopesJson.ValueKind == JsonValueKind.Array
                && scopesJson.GetArrayLength() > 0)
            {
                // Scoped mode wins whenever scopes is a non-empty array, and the top-level buckets
                // are then never read. An empty scopes array falls through to the whole-building
                // path.
                return await ExecuteScoped(scopesJson, buildingIds);
            }

            // Reached only when no usable scopes array was given, so buckets is the last remaining
            // input.
            if (!args.TryGetProperty("buckets", out var bucketsJson))
                return Fail("Error: provide 'buckets' (whole building) or 'scopes' (per level).");

            if (!ParseBuckets(bucketsJson, out var mins, out var maxs, out var ratios, out var names, out var err))
                return Fail("Error: " + err);

            // Buckets arrive as parallel arrays: index i of mins, maxs, ratios and names describes
            // the same bucket.
            var result = await _context.ApplyUnitSizeMixAsync(mins, maxs, ratios, names, buildingIds);
            return FormatResult(result);
        }
        catch (Exception ex)
        {
            return Fail("Error applying unit size mix: " + ex.Message);
        }
    }

    /// <summary>
    /// Builds one UnitSizeScope per usable scope entry. An entry is skipped silently if it is not
    /// an object, lacks a levels array, has no numeric levels or lacks buckets. A scope whose
    /// buckets fail validation aborts the whole call, so one bad bucket list rejects every scope.
    /// </summary>
    private async Task<ToolResult> ExecuteScoped(JsonElement scopesJson, int[]? buildingIds)
    {
        var scopes = new List<UnitSizeScope>();
        foreach (var s in scopesJson.EnumerateArray())
        {
            if (s.ValueKind != JsonValueKind.Object) continue;
            if (!s.TryGetProperty("levels", out var lvlJson) || lvlJson.ValueKind != JsonValueKind.Array)
                continue;
            // Non-numeric level entries are dropped, so a levels array such as ["a"] ends up empty
            // and its scope is skipped.
            var levels = lvlJson.EnumerateArray()
                .Where(e => e.ValueKind == JsonValueKind.Number)
                .Select(e => e.GetInt32())
                .ToArray();
            if (levels.Length == 0) continue;

            if (!s.TryGetProperty("buckets", out var bJson)) continue;
            // The error names the scope by its levels. For example, levels [0,1] with ratios 0.5
            // and 0.3 fail as "Error in scope for levels [0,1]: bucket ratios must sum to ~1.0
            // (current sum: 0.80)".
            if (!ParseBuckets(bJson, out var mins, out var maxs, out var ratios, out var names, out var err))
                return Fail($"Error in scope for levels [{string.Join(",", levels)}]: {err}");

            scopes.Add(new UnitSizeScope
            {
                Levels = levels,
                MinAreas = mins,
                MaxAreas = maxs,
                Ratios = ratios,
                Names = names
            });
        }
        // Every entry may have been skipped, for instance when each scope has an empty levels
        // list. That case is reported as an error instead of calling the context with nothing to
        // apply.
        if (scopes.Count == 0)
            return Fail("Error: no valid scopes (each needs 'levels' and valid 'buckets').");

        var result = await _context.ApplyUnitSizeMixScopedAsync(scopes, buildingIds);
        return FormatResult(result);
    }

    /// <summary>
    /// Parses a buckets JSON array into parallel arrays, validating each bucket and the
    /// ratio sum. Shared by both the whole-building and per-level (scoped) modes.
    /// </summary>
    private static bool ParseBuckets(JsonElement bucketsJson,
        out double[] mins, out double[] maxs, out double[] ratios, out string[] names,
        out string? error)
    {
        // The out arrays mean something only when the method returns true; on every false path
        // they stay null and error holds the reason.
        mins = maxs = ratios = null!;
        names = null!;
        error = null;

        // A buckets value that is not an array, such as an object or a string, is rejected before
        // any bucket is read.
        if (bucketsJson.ValueKind != JsonValueKind.Array)
        {
            error = "'buckets' must be an array";
            return false;
        }

        var bMins = new List<double>();
        var bMaxs = new List<double>();
        var bRatios = new List<double>();
        var bNames = new List<string>();

        foreach (var b in bucketsJson.EnumerateArray())
        {
            // Non-object entries are skipped. A missing or non-numeric min_area, max_area or ratio
            // reads as 0, which the check below mostly drops: a bucket with no ratio has ratio 0,
            // and one with no max_area has max 0. A missing min_area alone is kept as a 0 lower
            // bound.
            if (b.ValueKind != JsonValueKind.Object) continue;
            var min = b.TryGetProperty("min_area", out var mJson) && mJson.ValueKind == JsonValueKind.Number
                ? mJson.GetDouble() : 0;
            var max = b.TryGetProperty("max_area", out var xJson) && xJson.ValueKind == JsonValueKind.Number
                ? xJson.GetDouble() : 0;
            var ratio = b.TryGetProperty("ratio", out var rJson) && rJson.ValueKind == JsonValueKind.Number
                ? rJson.GetDouble() : 0;
            var name = b.TryGetProperty("name", out var nJson) && nJson.ValueKind == JsonValueKind.String
                ? nJson.GetString() : null;
            // Invalid buckets are dropped, not reported. For example, {min_area: 55, max_area: 30,
            // ratio: 0.4} is skipped, and its 0.4 then no longer counts toward the ratio sum
            // checked below.
            if (ratio <= 0 || max <= min) continue;

            bMins.Add(min);
            bMaxs.Add(max);
            bRatios.Add(ratio);
            // An unnamed bucket is labelled from its bounds with no decimals, so bounds 30..55
            // become "30-55" and 29.6..55.4 also print as "30-55".
            bNames.Add(name ?? $"{min:F0}-{max:F0}");
        }

        if (bMins.Count == 0)
        {
            error = "no valid buckets (each needs max_area > min_area and ratio > 0)";
            return false;
        }

        // The ratio sum may be off by at most 0.05: 0.35 + 0.40 + 0.25 = 1.00 passes, 0.96 passes
        // and 0.94 fails. Ratios are passed on as given, not rescaled to 1.
        var sum = bRatios.Sum();
        if (Math.Abs(sum - 1.0) > 0.05)
        {
            error = $"bucket ratios must sum to ~1.0 (current sum: {sum:F2})";
            return false;
        }

        mins = bMins.ToArray();
        maxs = bMaxs.ToArray();
        ratios = bRatios.ToArray();
        names = bNames.ToArray();
        return true;
    }

    /// <summary>
    /// Renders the context's result as agent-facing text, and the Data field carries the full
    /// result object alongside it. A failed result with no message becomes a generic error.
    /// </summary>
    private static ToolResult FormatResult(UnitSizeMixResult result)
    {
        if (!result.Success)
            return Fail(result.ErrorMessage ?? "Unknown error applying unit size mix.");

        var sb = new StringBuilder();
        sb.AppendLine("Unit size mix applied:");
        sb.AppendLine($"- Buildings updated: {result.BuildingsUpdated} [{string.Join(", ", result.UpdatedBuildingIds)}]");
        // Success and a non-empty FailedBuildingIds can both hold, so this warning appears inside
        // an otherwise successful report.
        if (result.FailedBuildingIds.Count > 0)
        {
            sb.AppendLine($"- WARNING: building(s) [{string.Join(", ", result.FailedBuildingIds)}] could NOT " +
                "be re-subdivided — their existing units were preserved unchanged (most common cause: no " +
                "closed circulation loop). Report this to the user; do not claim the mix was applied to them.");
        }
        if (result.ActualDistributionByArea.Count > 0)
        {
            sb.AppendLine("- Achieved distribution by AREA share (targets are area-share — judge success by this):");
            foreach (var kvp in result.ActualDistributionByArea)
            {
                // Each achieved area share is paired with its target through the same dictionary
                // key; a key with no target entry prints without the suffix. With P1 formatting,
                // 0.352 prints as 35.2 %.
                var tag = result.TargetDistribution.TryGetValue(kvp.Key, out var target)
                    ? $" (target {target:P1})"
                    : "";
                sb.AppendLine($"  {kvp.Key}: {kvp.Value:P1}{tag}");
            }
        }
        // MixDeviationL1 defaults to -1, so a negative value means no deviation was supplied and
        // the line is left out. A value of 0.12 prints as 12.0 %.
        if (result.MixDeviationL1 >= 0)
            sb.AppendLine($"- Total deviation from target (sum of per-bucket area-share error): {result.MixDeviationL1:P1}");
        if (result.ActualDistribution.Count > 0)
        {
            sb.AppendLine("- Distribution by unit COUNT share (for context):");
            foreach (var kvp in result.ActualDistribution)
                sb.AppendLine($"  {kvp.Key}: {kvp.Value:P1}");
        }
        // Off-target units make the report warn against claiming success even though Success stays
        // true. Example areas are listed only when the context supplied them.
        if (result.UnitsOutsideTarget > 0)
        {
            var areaNote = result.OutsideTargetAreas.Count > 0
                ? $" (e.g. {string.Join(", ", result.OutsideTargetAreas.Select(a => $"{a:F0} m²"))})"
                : "";
            sb.AppendLine($"- WARNING: {result.UnitsOutsideTarget} unit(s) are OUTSIDE every target range{areaNote}. " +
                "The mix was NOT fully achieved — these regions were left as oversized units (often deep regions " +
                "the solver can't cut to the target without going below minimum unit width). Do NOT report " +
                "success as-is: verify with query_units_data and tell the user which units are off-target " +
                "(or adjust the target / building geometry).");
        }
        return new ToolResult { Success = true, Content = sb.ToString(), Data = result };
    }

    private static ToolResult Fail(string message) => new ToolResult { Success = false, Content = message };
}

/// <summary>
/// One per-level unit-size scope: a set of 0-based level indices and the area buckets
/// that apply on exactly those levels.
/// </summary>
public class UnitSizeScope
{
    /// <summary>0-based level indices this scope covers (0 = ground floor).</summary>
    public int[] Levels { get; set; }
    /// <summary>Minimum floor area (m²) per bucket, parallel to <see cref="MaxAreas"/>.</summary>
    public double[] MinAreas { get; set; }
    /// <summary>Maximum floor area (m²) per bucket, parallel to <see cref="MinAreas"/>.</summary>
    public double[] MaxAreas { get; set; }
    /// <summary>Target area-share per bucket (0..1), parallel to <see cref="MinAreas"/>.</summary>
    public double[] Ratios { get; set; }
    /// <summary>Optional human label per bucket, parallel to <see cref="MinAreas"/>.</summary>
    public string[] Names { get; set; }
}

/// <summary>
/// Outcome of an apply call, filled by the context and read by FormatResult, which prints each
/// collection only when it is non-empty.
/// </summary>
public class UnitSizeMixResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public int BuildingsUpdated { get; set; }
    public List<int> UpdatedBuildingIds { get; set; } = new();
    /// <summary>Achieved distribution by unit COUNT share (kept for compatibility / context).</summary>
    public Dictionary<string, double> ActualDistribution { get; set; } = new();
    /// <summary>Achieved distribution by AREA share — the metric the targets are expressed in.</summary>
    public Dictionary<string, double> ActualDistributionByArea { get; set; } = new();
    /// <summary>
    /// Target share per key. FormatResult looks entries up by the keys of ActualDistributionByArea,
    /// so both dictionaries need matching keys for a target to show.
    /// </summary>
    public Dictionary<string, double> TargetDistribution { get; set; } = new();
    /// <summary>
    /// -1 means no deviation was computed; FormatResult prints the value only when it is zero or
    /// more.
    /// </summary>
    public double MixDeviationL1 { get; set; } = -1;
    /// <summary>Number of units whose floor area falls outside EVERY target bucket (left as oversized).</summary>
    public int UnitsOutsideTarget { get; set; }
    /// <summary>Building IDs that could not be re-subdivided (their units were preserved unchanged).</summary>
    public List<int> FailedBuildingIds { get; set; } = new();
    /// <summary>Floor areas of the units that ended up outside every target bucket.</summary>
    public List<double> OutsideTargetAreas { get; set; } = new();
}
