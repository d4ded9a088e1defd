/*
 * Six tool objects, each wrapping an IUrbanismToolContext: GetDefinition publishes a name, a
 * description and a JSON parameter schema, and ExecuteAsync reads the JSON arguments, calls the
 * context and returns the context's data as indented JSON in a ToolResult. Three tools change
 * state: urban_set_targets stores targets and locks and then evaluates the gap;
 * urban_modify_parcel_constraint changes one parcel setting, and its reply tells the caller to run
 * urban_regenerate afterwards; urban_regenerate rebuilds one parcel or the whole masterplan. The
 * other three only read whatever the context currently holds. Every ExecuteAsync turns a thrown
 * exception into a failed ToolResult through UrbanismSchemas.Fail.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace PelriLin.Tools.Urbanism
{
    /// <summary>
    /// urban_get_metrics — current masterplan metrics summary.
    /// </summary>
    public class UrbanGetMetricsTool
    {
        /// <summary>
        /// Every query this tool makes goes through this context, so the tool keeps no metrics of
        /// its own between calls.
        /// </summary>
        private readonly IUrbanismToolContext _context;
        public UrbanGetMetricsTool(IUrbanismToolContext context) { _context = context; }

        /// <summary>
        /// A new definition is built on each call, with ExecuteAsync bound as a delegate to this
        /// instance, so running the definition queries this tool's context. The description tells
        /// the caller that LotCoverage is a 0-1 ratio and LotCoveragePct a percentage, because
        /// urban_set_targets takes coverage in percent.
        /// </summary>
        public ToolDefinition GetDefinition() => new ToolDefinition
        {
            Name = "urban_get_metrics",
            Description = "Returns current urbanism metrics for the masterplan: total GFA, NSA, FAR, lot coverage, open space, building/parcel counts. UNITS: LotCoverage is a 0-1 ratio; LotCoveragePct is the same value as a percentage — use LotCoveragePct when passing coverage to urban_set_targets (which takes percent). Optionally includes a per-parcel breakdown. Call this after modifications to verify the impact on metrics.",
            Parameters = new JsonSchema
            {
                Properties = new Dictionary<string, JsonSchemaProperty>
                {
                    {
                        "include_per_parcel", new JsonSchemaProperty
                        {
                            Type = "boolean",
                            Description = "If true, includes a per-parcel metrics breakdown alongside the site-wide totals. Default: false."
                        }
                    }
                }
            },
            ExecuteAsync = ExecuteAsync
        };

        /// <summary>
        /// Reads one optional flag and queries the context. Returns site metrics alone, or site
        /// metrics and per-parcel metrics together, as indented JSON.
        /// </summary>
        private Task<ToolResult> ExecuteAsync(JsonElement args)
        {
            try
            {
                // Only a JSON true literal turns the breakdown on; a missing property, false, the
                // string "true" or the number 1 all leave it off.
                bool includePerParcel = args.TryGetProperty("include_per_parcel", out var bVal) &&
                                        bVal.ValueKind == JsonValueKind.True;

                // Site-wide metrics are fetched before the branch, so both response shapes carry
                // them.
                var metrics = _context.GetUrbanMetrics();

                object response;
                // The two shapes use different keys for the totals: SiteMetrics when the breakdown
                // is included, Metrics when it is not. Consumers must look for either key.
                if (includePerParcel)
                {
                    // The per-parcel query runs only when the flag is set, so a plain call makes a
                    // single context request.
                    var perParcel = _context.GetPerParcelMetrics();
                    response = new { SiteMetrics = metrics, PerParcelMetrics = perParcel };
                }
                else
                {
                    response = new { Metrics = metrics };
                }

                return Task.FromResult(new ToolResult
                {
                    Success = true,
                    Content = JsonSerializer.Serialize(response, new JsonSerializerOptions { WriteIndented = true })
                });
            }
            catch (System.Exception ex)
            {
                // Any exception from argument reading, the context or serialization becomes a
                // failed result carrying only the exception message, not a faulted task.
                return UrbanismSchemas.Fail(ex.Message);
            }
        }
    }

    /// <summary>
    /// urban_set_targets — sets GFA/FAR/coverage targets and metric locks for optimization.
    /// </summary>
    public class UrbanSetTargetsTool
    {
        private readonly IUrbanismToolContext _context;
        public UrbanSetTargetsTool(IUrbanismToolContext context) { _context = context; }

        /// <summary>
        /// Coverage targets and locks are percentages (40 means 40%), matching LotCoveragePct from
        /// urban_get_metrics rather than the 0-1 LotCoverage. ExecuteAsync passes these numbers on
        /// unconverted.
        /// </summary>
        public ToolDefinition GetDefinition() => new ToolDefinition
        {
            Name = "urban_set_targets",
            Description = "Sets development targets and metric locks for masterplan optimization. Targets: metrics to converge toward (GFA, FAR, coverage). Locks: metrics that must NOT change (lock_gfa, lock_far, lock_coverage). Set lock values to the CURRENT metric value to freeze them. Example: to increase GFA without affecting coverage, set target_gfa and lock_coverage. After setting, use urban_evaluate_gap to check progress and lock violations.",
            Parameters = new JsonSchema
            {
                Properties = new Dictionary<string, JsonSchemaProperty>
                {
                    {
                        "target_gfa", new JsonSchemaProperty
                        {
                            Type = "number",
                            Description = "Target Gross Floor Area in m². Set to 0 or omit to ignore."
                        }
                    },
                    {
                        "target_far", new JsonSchemaProperty
                        {
                            Type = "number",
                            Description = "Target Floor Area Ratio. Set to 0 or omit to ignore."
                        }
                    },
                    {
                        "target_coverage", new JsonSchemaProperty
                        {
                            Type = "number",
                            Description = "Target lot coverage as a percentage (e.g. 40 for 40%). Set to 0 or omit to ignore."
                        }
                    },
                    {
                        "lock_gfa", new JsonSchemaProperty
                        {
                            Type = "number",
                            Description = "Lock GFA at this value (m²). The metric must stay within tolerance of this value. Set to the current GFA value to prevent it from changing."
                        }
                    },
                    {
                        "lock_far", new JsonSchemaProperty
                        {
                            Type = "number",
                            Description = "Lock FAR at this value. Must stay within tolerance."
                        }
                    },
                    {
                        "lock_coverage", new JsonSchemaProperty
                        {
                            Type = "number",
                            Description = "Lock lot coverage at this value (%). Must stay within tolerance."
                        }
                    },
                    {
                        "tolerance_pct", new JsonSchemaProperty
                        {
                            Type = "number",
                            Description = "Tolerance percentage for both targets and locks (default 10). A metric is 'on_target'/'lock_ok' when within ±tolerance_pct%.",
                            Minimum = 1
                        }
                    }
                }
            },
            ExecuteAsync = ExecuteAsync
        };

        /// <summary>
        /// Reads up to three targets, a tolerance and up to three locks. A call that sets no target
        /// and no lock is rejected. Otherwise the values are stored in the context and the freshly
        /// evaluated gap is returned.
        /// </summary>
        private Task<ToolResult> ExecuteAsync(JsonElement args)
        {
            try
            {
                // A new UrbanTargetsData is built on every call, so any target or lock not
                // supplied in this call is unset in the object handed to the context.
                var data = new UrbanTargetsData();

                // Each target is read only when it is a JSON number, and only strictly positive
                // values are kept. Zero or a negative number is treated like an omitted field,
                // which matches the "set to 0 to ignore" wording in the schema.
                if (args.TryGetProperty("target_gfa", out var gfa) && gfa.ValueKind == JsonValueKind.Number)
                {
                    double v = gfa.GetDouble();
                    if (v > 0) data.TargetGFA = v;
                }
                if (args.TryGetProperty("target_far", out var far) && far.ValueKind == JsonValueKind.Number)
                {
                    double v = far.GetDouble();
                    if (v > 0) data.TargetFAR = v;
                }
                if (args.TryGetProperty("target_coverage", out var cov) && cov.ValueKind == JsonValueKind.Number)
                {
                    double v = cov.GetDouble();
                    if (v > 0) data.TargetCoverage = v;
                }
                // Tolerance is stored as given, with no positive-value filter. It does not count
                // toward the at-least-one check below.
                if (args.TryGetProperty("tolerance_pct", out var tol) && tol.ValueKind == JsonValueKind.Number)
                {
                    data.TolerancePct = tol.GetDouble();
                }

                // Metric locks
                if (args.TryGetProperty("lock_gfa", out var lG) && lG.ValueKind == JsonValueKind.Number)
                {
                    double v = lG.GetDouble();
                    // Locks use the same positive-only rule as targets, so a lock of exactly 0 is
                    // dropped and cannot pin a metric at zero.
                    if (v > 0) data.LockGFA = v;
                }
                if (args.TryGetProperty("lock_far", out var lF) && lF.ValueKind == JsonValueKind.Number)
                {
                    double v = lF.GetDouble();
                    if (v > 0) data.LockFAR = v;
                }
                if (args.TryGetProperty("lock_coverage", out var lC) && lC.ValueKind == JsonValueKind.Number)
                {
                    double v = lC.GetDouble();
                    if (v > 0) data.LockCoverage = v;
                }

                // Example: {"target_far": 0, "tolerance_pct": 5} leaves both flags false, because
                // the zero target was dropped and tolerance is not counted. The call therefore
                // fails before the context is touched.
                bool hasAnything = data.TargetGFA.HasValue || data.TargetFAR.HasValue || data.TargetCoverage.HasValue;
                bool hasLocks = data.LockGFA.HasValue || data.LockFAR.HasValue || data.LockCoverage.HasValue;
                if (!hasAnything && !hasLocks)
                    return UrbanismSchemas.Fail("At least one target or lock must be set.");

                // Targets are stored before the gap is evaluated, so the returned gap is measured
                // against the values just supplied. Evaluating first would report against the
                // targets as they stood before this call.
                _context.SetUrbanTargets(data);

                var gap = _context.EvaluateTargetGap();

                // This reply nests the gap under Gap beside a literal Success flag.
                // urban_evaluate_gap instead flattens AllOnTarget and Gaps and adds the current
                // metrics.
                return Task.FromResult(new ToolResult
                {
                    Success = true,
                    Content = JsonSerializer.Serialize(new { Success = true, Gap = gap }, new JsonSerializerOptions { WriteIndented = true })
                });
            }
            catch (System.Exception ex)
            {
                return UrbanismSchemas.Fail(ex.Message);
            }
        }
    }

    /// <summary>
    /// urban_evaluate_gap — compares current metrics against the set targets.
    /// </summary>
    public class UrbanEvaluateGapTool
    {
        private readonly IUrbanismToolContext _context;
        public UrbanEvaluateGapTool(IUrbanismToolContext context) { _context = context; }

        /// <summary>
        /// Takes no arguments: an empty schema is published and ExecuteAsync never reads args.
        /// </summary>
        public ToolDefinition GetDefinition() => new ToolDefinition
        {
            Name = "urban_evaluate_gap",
            Description = "Compares current masterplan metrics against the active targets set via urban_set_targets. Returns the delta and status ('on_target', 'below_target', 'above_target') for each active metric. Call this after each modification to check convergence progress.",
            Parameters = new JsonSchema(),
            ExecuteAsync = ExecuteAsync
        };

        /// <summary>
        /// Fails when the context reports no targets. Otherwise it returns current metrics, the
        /// overall AllOnTarget flag and the per-metric gaps in one reply.
        /// </summary>
        private Task<ToolResult> ExecuteAsync(JsonElement args)
        {
            try
            {
                // A null target object is taken to mean no targets are stored, and failing here
                // keeps EvaluateTargetGap from running without any.
                var targets = _context.GetUrbanTargets();
                if (targets == null)
                    return UrbanismSchemas.Fail("No targets set. Call urban_set_targets first.");

                // Gap and metrics come from two separate context calls, and each reflects the
                // context state at the moment it is made.
                var gap = _context.EvaluateTargetGap();
                var metrics = _context.GetUrbanMetrics();

                return Task.FromResult(new ToolResult
                {
                    Success = true,
                    Content = JsonSerializer.Serialize(new
                    {
                        CurrentMetrics = metrics,
                        AllOnTarget = gap.AllOnTarget,
                        Gaps = gap.Gaps
                    }, new JsonSerializerOptions { WriteIndented = true })
                });
            }
            catch (System.Exception ex)
            {
                return UrbanismSchemas.Fail(ex.Message);
            }
        }
    }

    /// <summary>
    /// urban_get_parcel_constraints — returns constraint parameters for parcels.
    /// </summary>
    public class UrbanGetParcelConstraintsTool
    {
        private readonly IUrbanismToolContext _context;
        public UrbanGetParcelConstraintsTool(IUrbanismToolContext context) { _context = context; }

        public ToolDefinition GetDefinition() => new ToolDefinition
        {
            Name = "urban_get_parcel_constraints",
            Description = "Returns the constraint parameters for each parcel: max/min height, setback, building length range, unit depth, typology, parcel area, street edge count, and current level count. Use this to understand feasibility before modifications.",
            Parameters = new JsonSchema
            {
                Properties = new Dictionary<string, JsonSchemaProperty>
                {
                    {
                        "parcel_id", new JsonSchemaProperty
                        {
                            Type = "integer",
                            Description = "Optional: filter to a specific parcel ID. If omitted, returns all parcels."
                        }
                    }
                }
            },
            ExecuteAsync = ExecuteAsync
        };

        /// <summary>
        /// Reads an optional parcel id and returns the context's constraints for that parcel, or
        /// for all parcels, under a Parcels key.
        /// </summary>
        private Task<ToolResult> ExecuteAsync(JsonElement args)
        {
            try
            {
                // A parcel_id that is absent or not a JSON number (for example the string "3")
                // becomes null, and constraints for every parcel are returned. A number that is
                // not a whole Int32, such as 2.5, makes GetInt32 throw, and the catch reports it.
                int? parcelId = args.TryGetProperty("parcel_id", out var p) && p.ValueKind == JsonValueKind.Number
                    ? p.GetInt32()
                    : (int?)null;

                // The optional id is passed straight through. How an unknown id is answered is
                // decided by the context.
                var constraints = _context.GetParcelConstraints(parcelId);

                return Task.FromResult(new ToolResult
                {
                    Success = true,
                    Content = JsonSerializer.Serialize(new { Parcels = constraints }, new JsonSerializerOptions { WriteIndented = true })
                });
            }
            catch (System.Exception ex)
            {
                return UrbanismSchemas.Fail(ex.Message);
            }
        }
    }

    /// <summary>
    /// urban_modify_parcel_constraint — modifies a single constraint on a parcel.
    /// </summary>
    public class UrbanModifyParcelConstraintTool
    {
        private readonly IUrbanismToolContext _context;
        public UrbanModifyParcelConstraintTool(IUrbanismToolContext context) { _context = context; }

        /// <summary>
        /// The field enum is offered to the caller, but ExecuteAsync does not check the name
        /// against it. Validation is left to ModifyParcelConstraint, which reports a bad id or
        /// field by returning false.
        /// </summary>
        public ToolDefinition GetDefinition() => new ToolDefinition
        {
            Name = "urban_modify_parcel_constraint",
            Description = "Modifies a single constraint parameter on a specific parcel. After modifying constraints, call urban_regenerate with scope='parcel' to rebuild the parcel's buildings with the new constraint. Supported fields: MaxHeight, MinHeight, Setback (front), SideSetback, RearSetback, MaxBuildingLength, MinBuildingLength, UnitDepth, LotCoverage.",
            Parameters = new JsonSchema
            {
                Properties = new Dictionary<string, JsonSchemaProperty>
                {
                    {
                        "parcel_id", new JsonSchemaProperty
                        {
                            Type = "integer",
                            Description = "The parcel ID to modify."
                        }
                    },
                    {
                        "field", new JsonSchemaProperty
                        {
                            Type = "string",
                            Description = "The constraint field name to change.",
                            Enum = new List<string>
                            {
                                "MaxHeight", "MinHeight", "Setback", "SideSetback", "RearSetback",
                                "MaxBuildingLength", "MinBuildingLength", "UnitDepth", "LotCoverage"
                            }
                        }
                    },
                    {
                        "value", new JsonSchemaProperty
                        {
                            Type = "number",
                            Description = "The new value for the constraint field (in metres or ratio)."
                        }
                    }
                },
                Required = new List<string> { "parcel_id", "field", "value" }
            },
            ExecuteAsync = ExecuteAsync
        };

        /// <summary>
        /// Reads three required arguments, asks the context to change one constraint, and replies
        /// with either a failure naming the field and parcel or a confirmation that points to
        /// urban_regenerate.
        /// </summary>
        private Task<ToolResult> ExecuteAsync(JsonElement args)
        {
            try
            {
                // All three arguments are read with GetProperty. A missing one throws
                // KeyNotFoundException; a wrong JSON kind throws InvalidOperationException, or
                // FormatException for a non-integer id. The catch turns each of these into a
                // failed result.
                int parcelId = args.GetProperty("parcel_id").GetInt32();
                // A JSON null field gives null from GetString. It is replaced by an empty string
                // so the context call and the messages never receive null.
                string field = args.GetProperty("field").GetString() ?? "";
                double value = args.GetProperty("value").GetDouble();

                // This method makes no regenerate call itself, which is why the success message
                // tells the caller to run urban_regenerate.
                bool success = _context.ModifyParcelConstraint(parcelId, field, value);

                if (!success)
                    return UrbanismSchemas.Fail($"Could not modify '{field}' on parcel {parcelId}. Check that parcel ID exists and field name is valid.");

                // Example: parcel_id 4, field MaxHeight and value 30 produce the message "Set
                // MaxHeight=30 on parcel 4. Call urban_regenerate to rebuild with new constraint."
                return Task.FromResult(new ToolResult
                {
                    Success = true,
                    Content = JsonSerializer.Serialize(new
                    {
                        Success = true,
                        Message = $"Set {field}={value} on parcel {parcelId}. Call urban_regenerate to rebuild with new constraint."
                    }, new JsonSerializerOptions { WriteIndented = true })
                });
            }
            catch (System.Exception ex)
            {
                return UrbanismSchemas.Fail(ex.Message);
            }
        }
    }

    /// <summary>
    /// urban_regenerate — regenerates the full masterplan or a single parcel with optional overrides.
    /// </summary>
    public class UrbanRegenerateTool
    {
        private readonly IUrbanismToolContext _context;
        public UrbanRegenerateTool(IUrbanismToolContext context) { _context = context; }

        /// <summary>
        /// The parcel branch of ExecuteAsync reads every override listed here except street_width,
        /// including those whose descriptions say scope='all'. street_width is read only for the
        /// full rebuild.
        /// </summary>
        public ToolDefinition GetDefinition() => new ToolDefinition
        {
            Name = "urban_regenerate",
            Description = "Regenerates the masterplan (all parcels or a single parcel) and returns updated metrics. Use scope='all' for a full masterplan rebuild with optional global parameter overrides. Use scope='parcel' with parcel_id for single-parcel rebuild with optional overrides. This is the primary tool for applying constraint changes made via urban_modify_parcel_constraint." ,
            Parameters = new JsonSchema
            {
                Properties = new Dictionary<string, JsonSchemaProperty>
                {
                    {
                        "scope", new JsonSchemaProperty
                        {
                            Type = "string",
                            Description = "'all' = regenerate entire masterplan. 'parcel' = regenerate a specific parcel.",
                            Enum = new List<string> { "all", "parcel" }
                        }
                    },
                    {
                        "parcel_id", new JsonSchemaProperty
                        {
                            Type = "integer",
                            Description = "Parcel ID to regenerate. Required when scope='parcel'."
                        }
                    },
                    {
                        "max_height", new JsonSchemaProperty
                        {
                            Type = "number",
                            Description = "Override max building height (metres). Only for scope='all'."
                        }
                    },
                    {
                        "min_height", new JsonSchemaProperty
                        {
                            Type = "number",
                            Description = "Override min building height (metres). Only for scope='all'."
                        }
                    },
                    {
                        "setback", new JsonSchemaProperty
                        {
                            Type = "number",
                            Description = "Override FRONT setback distance (metres)."
                        }
                    },
                    {
                        "side_setback", new JsonSchemaProperty
                        {
                            Type = "number",
                            Description = "Override SIDE setback distance (metres). Omit to keep it following the front setback."
                        }
                    },
                    {
                        "rear_setback", new JsonSchemaProperty
                        {
                            Type = "number",
                            Description = "Override REAR setback distance (metres). Omit to keep it following the front setback."
                        }
                    },
                    {
                        "max_building_length", new JsonSchemaProperty
                        {
                            Type = "number",
                            Description = "Override max building length (metres). Only for scope='all'."
                        }
                    },
                    {
                        "min_building_length", new JsonSchemaProperty
                        {
                            Type = "number",
                            Description = "Override min building length (metres). Only for scope='all'."
                        }
                    },
                    {
                        "unit_depth", new JsonSchemaProperty
                        {
                            Type = "number",
                            Description = "Override unit depth (metres). Only for scope='all' or scope='parcel'."
                        }
                    },
                    {
                        "street_width", new JsonSchemaProperty
                        {
                            Type = "number",
                            Description = "Override street width (metres). Only for scope='all'."
                        }
                    },
                    {
                        "typology", new JsonSchemaProperty
                        {
                            Type = "string",
                            Description = "Override typology. Only for scope='all' or scope='parcel'.",
                            Enum = new List<string> { "courtyard", "detached", "row", "corner", "sketch" }
                        }
                    },
                    {
                        "row_pattern", new JsonSchemaProperty
                        {
                            Type = "string",
                            Description = "Row sub-typology — which parcel edges get a bar (row typology only). 'perimeter' builds every edge, 'u_shape' three, 'l_shape' two adjacent, 'parallel' two opposite, 'i_shape' a single bar on the frontage.",
                            Enum = new List<string> { "perimeter", "u_shape", "l_shape", "parallel", "i_shape" }
                        }
                    },
                    {
                        "row_pattern_rotation", new JsonSchemaProperty
                        {
                            Type = "integer",
                            Description = "Spins the row pattern around the parcel by N edges (0-3). 0 anchors the pattern on the parcel's street frontage."
                        }
                    }
                },
                Required = new List<string> { "scope" }
            },
            ExecuteAsync = ExecuteAsync
        };

        /// <summary>
        /// Splits on scope into one of two rebuilds: a single-parcel rebuild with
        /// ParcelParameterOverrides, or a full rebuild with MasterplanParametersData. Both return a
        /// MasterplanRegenerationResult, which is shaped into one reply below.
        /// </summary>
        private Task<ToolResult> ExecuteAsync(JsonElement args)
        {
            try
            {
                // A missing scope property throws and is reported through the catch. A JSON null
                // scope becomes "all". Any value other than exactly "parcel", including an unknown
                // string, takes the full-masterplan branch.
                string scope = args.GetProperty("scope").GetString() ?? "all";

                MasterplanRegenerationResult result;

                if (scope == "parcel")
                {
                    // parcel_id is optional in the schema but required on this path. A missing or
                    // non-numeric id fails before any override is read.
                    if (!args.TryGetProperty("parcel_id", out var pidVal) || pidVal.ValueKind != JsonValueKind.Number)
                        return UrbanismSchemas.Fail("parcel_id is required when scope='parcel'.");

                    int parcelId = pidVal.GetInt32();

                    // Overrides are collected in a new object, and hasAny records whether any
                    // field was supplied. This lets RegenerateParcel receive null, rather than an
                    // empty override set, when the call names only a parcel.
                    var overrides = new ParcelParameterOverrides();
                    bool hasAny = false;

                    // Each override is applied only when its JSON kind matches, number or string.
                    // A wrongly typed value is skipped without failing the call, but a non-integer
                    // row_pattern_rotation makes GetInt32 throw.
                    if (args.TryGetProperty("max_height", out var mh) && mh.ValueKind == JsonValueKind.Number) { overrides.MaxHeight = mh.GetDouble(); hasAny = true; }
                    if (args.TryGetProperty("min_height", out var mnh) && mnh.ValueKind == JsonValueKind.Number) { overrides.MinHeight = mnh.GetDouble(); hasAny = true; }
                    if (args.TryGetProperty("setback", out var sba) && sba.ValueKind == JsonValueKind.Number) { overrides.Setback = sba.GetDouble(); hasAny = true; }
                    if (args.TryGetProperty("side_setback", out var ssb) && ssb.ValueKind == JsonValueKind.Number) { overrides.SideSetback = ssb.GetDouble(); hasAny = true; }
                    if (args.TryGetProperty("rear_setback", out var rsb) && rsb.ValueKind == JsonValueKind.Number) { overrides.RearSetback = rsb.GetDouble(); hasAny = true; }
                    if (args.TryGetProperty("max_building_length", out var xbl) && xbl.ValueKind == JsonValueKind.Number) { overrides.MaxBuildingLength = xbl.GetDouble(); hasAny = true; }
                    if (args.TryGetProperty("min_building_length", out var nbl) && nbl.ValueKind == JsonValueKind.Number) { overrides.MinBuildingLength = nbl.GetDouble(); hasAny = true; }
                    if (args.TryGetProperty("unit_depth", out var ud) && ud.ValueKind == JsonValueKind.Number) { overrides.UnitDepth = ud.GetDouble(); hasAny = true; }
                    if (args.TryGetProperty("typology", out var t) && t.ValueKind == JsonValueKind.String) { overrides.Typology = t.GetString(); hasAny = true; }
                    if (args.TryGetProperty("row_pattern", out var rp) && rp.ValueKind == JsonValueKind.String) { overrides.RowPattern = rp.GetString(); hasAny = true; }
                    // The 0-3 range given in the schema is not checked here; the integer goes to
                    // the context as given.
                    if (args.TryGetProperty("row_pattern_rotation", out var rr) && rr.ValueKind == JsonValueKind.Number) { overrides.RowPatternRotation = rr.GetInt32(); hasAny = true; }

                    // Example: {"scope":"parcel","parcel_id":7} leaves hasAny false and rebuilds
                    // parcel 7 with null overrides. Adding "setback":5 passes an override object
                    // with Setback set to 5.
                    result = _context.RegenerateParcel(parcelId, hasAny ? overrides : null);
                }
                else // "all"
                {
                    // designParams stays null unless at least one parameter arrives, so a call
                    // that gives only scope passes null to RegenerateMasterplan.
                    MasterplanParametersData? designParams = null;
                    bool hasAny = false;

                    // Parameters are written into p as they are found, and p is handed over only
                    // when hasAny is set. A rebuild without overrides therefore never receives
                    // this object's initial values.
                    var p = new MasterplanParametersData();
                    if (args.TryGetProperty("max_height", out var mh) && mh.ValueKind == JsonValueKind.Number) { p.MaxHeight = mh.GetDouble(); hasAny = true; }
                    if (args.TryGetProperty("min_height", out var mnh) && mnh.ValueKind == JsonValueKind.Number) { p.MinHeight = mnh.GetDouble(); hasAny = true; }
                    if (args.TryGetProperty("setback", out var sba) && sba.ValueKind == JsonValueKind.Number) { p.Setback = sba.GetDouble(); hasAny = true; }
                    if (args.TryGetProperty("side_setback", out var ssb) && ssb.ValueKind == JsonValueKind.Number) { p.SideSetback = ssb.GetDouble(); hasAny = true; }
                    if (args.TryGetProperty("rear_setback", out var rsb) && rsb.ValueKind == JsonValueKind.Number) { p.RearSetback = rsb.GetDouble(); hasAny = true; }
                    if (args.TryGetProperty("max_building_length", out var xbl) && xbl.ValueKind == JsonValueKind.Number) { p.MaxBuildingLength = xbl.GetDouble(); hasAny = true; }
                    if (args.TryGetProperty("min_building_length", out var nbl) && nbl.ValueKind == JsonValueKind.Number) { p.MinBuildingLength = nbl.GetDouble(); hasAny = true; }
                    if (args.TryGetProperty("unit_depth", out var ud) && ud.ValueKind == JsonValueKind.Number) { p.UnitDepth = ud.GetDouble(); hasAny = true; }
                    // street_width is read only in this branch; a street_width sent with
                    // scope='parcel' is ignored.
                    if (args.TryGetProperty("street_width", out var sw) && sw.ValueKind == JsonValueKind.Number) { p.StreetWidth = sw.GetDouble(); hasAny = true; }
                    if (args.TryGetProperty("typology", out var t) && t.ValueKind == JsonValueKind.String) { p.Typology = t.GetString() ?? "courtyard"; hasAny = true; }
                    if (args.TryGetProperty("row_pattern", out var rp) && rp.ValueKind == JsonValueKind.String) { p.RowPattern = rp.GetString() ?? ""; hasAny = true; }
                    if (args.TryGetProperty("row_pattern_rotation", out var rr) && rr.ValueKind == JsonValueKind.Number) { p.RowPatternRotation = rr.GetInt32(); hasAny = true; }

                    if (hasAny) designParams = p;

                    result = _context.RegenerateMasterplan(designParams);
                }

                // On success, the context's message and both metric sets are returned. On failure,
                // ErrorDetails is used when it is non-null, and Message otherwise.
                if (result.Success)
                {
                    var resp = new
                    {
                        Success = true,
                        Message = result.Message,
                        NewMetrics = result.NewMetrics,
                        PerParcelMetrics = result.PerParcelMetrics
                    };
                    return Task.FromResult(new ToolResult
                    {
                        Success = true,
                        Content = JsonSerializer.Serialize(resp, new JsonSerializerOptions { WriteIndented = true })
                    });
                }
                else
                {
                    return UrbanismSchemas.Fail(result.ErrorDetails ?? result.Message);
                }
            }
            catch (System.Exception ex)
            {
                // Exceptions from argument reading, GetInt32 or the context end here as a failed
                // result holding only the exception message.
                return UrbanismSchemas.Fail(ex.Message);
            }
        }
    }

}
