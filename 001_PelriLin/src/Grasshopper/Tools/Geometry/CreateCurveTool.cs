/*
 * Exposes a "create_curve" tool that parses a point list and three optional flags from JSON,
 * rejects fewer than two points, and asks the geometry context to draw the curve. GetDefinition
 * ties the schema to the private ExecuteAsync delegate. A null result from the context and any
 * thrown exception both become failure results. A successful curve record is serialized unchanged
 * as the tool's content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using PelriLin.Schema;

namespace PelriLin.Tools.Geometry
{
    /// <summary>
    /// Draws a smooth curve (open or closed) through a point list, or from control points.
    /// Used to author footprints (closed) and circulation spines (open) that flow into the
    /// building flows.
    /// </summary>
    public class CreateCurveTool
    {
        /// <summary>
        /// Performs the document work; injected once and shared by every call.
        /// </summary>
        private readonly IGeometryAuthoringToolContext _context;

        public CreateCurveTool(IGeometryAuthoringToolContext context) => _context = context;

        public ToolDefinition GetDefinition() => new ToolDefinition
        {
            Name = "create_curve",
            Description = "Draw a SMOOTH curve and return its GUID. closed=true builds a closed PERIODIC NURBS that is curvature-continuous at the seam (no kink) — use it for organic/fluid footprint outlines (feeds 'outline' or 'level_outline'); closed=false makes a curved circulation spine (feeds 'graph'). By default the curve interpolates THROUGH your points (fit points). Set control_points=true to treat the points as NURBS control points instead (precise hull control for asymmetric rounded plates, notches, wrap-arounds). Provide 6+ points to shape it well. Coordinates in meters.",
            Parameters = new JsonSchema
            {
                Properties = new Dictionary<string, JsonSchemaProperty>
                {
                    ["points"] = GeometryToolHelpers.PointsProperty("Points defining the curve (fit points it passes through, or control points if control_points=true). Meters."),
                    ["closed"] = new JsonSchemaProperty
                    {
                        Type = "boolean",
                        Description = "True for a closed periodic loop (footprint); false for an open curve. Defaults to false."
                    },
                    ["degree"] = new JsonSchemaProperty
                    {
                        Type = "integer",
                        Description = "Curve degree (1=polyline, 3=smooth). Defaults to 3."
                    },
                    ["control_points"] = new JsonSchemaProperty
                    {
                        Type = "boolean",
                        Description = "If true, 'points' are NURBS control points (the curve does not pass through them); if false (default) they are fit points the curve passes through."
                    }
                },
                Required = new List<string> { "points" }
            },
            ExecuteAsync = ExecuteAsync
        };

        /// <summary>
        /// Runs synchronously and returns completed tasks, so callers can await it while no real
        /// asynchronous work takes place.
        /// </summary>
        private Task<ToolResult> ExecuteAsync(JsonElement args)
        {
            try
            {
                // The presence check comes first so that a missing key gets a clear message rather
                // than an exception.
                if (!args.TryGetProperty("points", out var pointsEl))
                    return Task.FromResult(new ToolResult { Success = false, Content = "Missing 'points'." });

                var points = GeometryToolHelpers.ParsePoints(pointsEl);
                // Two points is only the floor checked here. Whether that count suits the
                // requested degree is left to the context.
                if (points.Count < 2)
                    return Task.FromResult(new ToolResult { Success = false, Content = "A curve needs at least 2 points." });

                // Only a JSON true closes the curve; a missing flag, null or the string "true" all
                // give an open curve.
                var closed = args.TryGetProperty("closed", out var closedEl) && closedEl.ValueKind == JsonValueKind.True;
                // Defaults to 3 when absent or not a number. A fractional value such as 2.5 makes
                // GetInt32 throw, and the catch reports that as an error. No range check happens
                // here.
                var degree = args.TryGetProperty("degree", out var degEl) && degEl.ValueKind == JsonValueKind.Number ? degEl.GetInt32() : 3;
                // Follows the same rule as closed: only JSON true switches the points to control
                // points, so by default the curve passes through them.
                var useControlPoints = args.TryGetProperty("control_points", out var cpEl) && cpEl.ValueKind == JsonValueKind.True;

                var result = _context.CreateCurve(points, closed, degree, useControlPoints);
                // The context signals failure with null rather than by throwing.
                if (result == null)
                    return Task.FromResult(new ToolResult { Success = false, Content = "Failed to create curve." });

                return Task.FromResult(new ToolResult
                {
                    Success = true,
                    Content = GeometryToolHelpers.Serialize(result)
                });
            }
            catch (Exception ex)
            {
                return Task.FromResult(new ToolResult { Success = false, Content = "Error creating curve: " + ex.Message });
            }
        }
    }
}
