/*
 * Turns hand-drawn road centrelines and optional boundary rings into a connected planar network
 * and reads the enclosed blocks off it. Clean flattens everything to Z = 0, then edits the strokes
 * in place through a fixed order of passes: weld nearby ends, snap ends onto nearby roads, extend
 * still-free ends forward, then trim or drop spans that do not reach at least two junctions. Every
 * pass shares one list of working polylines and one ARoadStrokeEdit per input index, and a null
 * entry marks a dropped road. Snapshots taken before welding and before trimming feed the
 * diagnostics, which explain dropped roads, loose ends and trimmed dead ends.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using SpatialSlur.Meshes;
using SpatialSlur.Rhino;
using AFn = TelmeLor.AFnGraph;
using Mesh = Rhino.Geometry.Mesh;

namespace TelmeLor {

    /// <summary>
    /// The road graph cleaner.
    ///
    /// Each road is one centreline, so the block loops are read off the road graph itself and
    /// the work is connecting and cleaning it first.
    ///
    /// Junctions: road endpoints close to each other are welded, and a road end within the snap
    /// tolerance of another road (a known crossing or the nearest point on it) is pulled onto it.
    /// A road that crosses another mid-length is not moved.
    /// </summary>
    public static class ARoadGraph {

        /// <summary>
        /// Distance along a road within which two junction positions count as one, and how close a
        /// junction must be to a road end for that end to need no trimming.
        /// </summary>
        const double JunctionMergeTol = 0.001;
        /// <summary>
        /// Multiplier on the snap tolerance giving how far ExtendFreeEnds may push a free end
        /// forward.
        /// </summary>
        const double ExtendReach = 4.0;

        /// <summary>Normalise and connect a set of drawn strokes (<paramref name="rings"/> may be empty).</summary>
        public static ARoadGraphResult Clean(IList<Polyline> strokes, IList<Polyline> rings, ARoadGraphOptions options) {
            // A null options argument falls back to a default ARoadGraphOptions, so every later
            // pass can read its tolerances.
            if (options == null) options = new ARoadGraphOptions();
            var result = new ARoadGraphResult();
            var rawRings = new List<Polyline>();
            // Rings are flattened like strokes but need at least three points; a shorter ring is
            // skipped and gets no edit record.
            if (rings != null)
                foreach (var value in rings) {
                    var flat = Flatten(value);
                    if (flat != null && flat.Count >= 3) rawRings.Add(flat);
                }

            // One edit is created per input index, including strokes dropped at once, so
            // result.Edits[i] always lines up with strokes[i].
            int n = strokes != null ? strokes.Count : 0;
            var flatStrokes = new List<Polyline>(n);
            for (int i = 0; i < n; i++) {
                var edit = new ARoadStrokeEdit { SourceIndex = i };
                result.Edits.Add(edit);

                var flat = Flatten(strokes[i]);
                // Strokes that fail to flatten or are shorter than MinStrokeLength keep a null
                // slot, which keeps every later list indexed the same as the input.
                if (flat == null || flat.Count < 2 || flat.Length < options.MinStrokeLength) {
                    edit.Deleted = true;
                    flatStrokes.Add(null);
                    continue;
                }
                // Closed is decided once here, with the graph tolerance; closed strokes are
                // skipped by the weld, snap, extend and trim passes.
                edit.Closed = IsClosed(flat, options.GraphTolerance);
                flatStrokes.Add(flat);
            }
            // Copies of the flattened strokes before any welding; Diagnose uses them to locate a
            // dropped road where it was drawn.
            var preTrim = new List<Polyline>(n);
            for (int i = 0; i < n; i++) preTrim.Add(flatStrokes[i] != null ? new Polyline(flatStrokes[i]) : null);

            // Welding runs before junction collection, so crossings are found on the welded ends.
            WeldEndpoints(flatStrokes, result.Edits, options);

            // Road ends that stop near another road are pulled onto it, preferring a point
            // where two roads already cross.
            var roodJunctions = CollectJunctions(flatStrokes, rawRings, options.SnapTolerance);
            SnapTJunctions(flatStrokes, rawRings, roodJunctions, result.Edits, options);

            // Ends that are still free are extended along their own direction onto the
            // nearest road they reach, before any trimming.
            ExtendFreeEnds(flatStrokes, rawRings, result.Edits, options);

            // Copies taken after extension and before trimming; Diagnose checks loose ends on
            // these, because trimming would already have removed them.
            var extended = new List<Polyline>(flatStrokes.Count);
            for (int i = 0; i < flatStrokes.Count; i++) extended.Add(flatStrokes[i] != null ? new Polyline(flatStrokes[i]) : null);

            TrimDangles(flatStrokes, rawRings, result.Edits, options);

            // Cleaned keeps the surviving roads in input order but skips deleted ones, so its
            // positions do not match stroke indices; Edits[i].Cleaned holds the per-stroke result.
            for (int i = 0; i < n; i++) {
                if (flatStrokes[i] == null) continue;
                result.Cleaned.Add(flatStrokes[i]);
            }

            // Block extraction uses the cleaned network together with the rings.
            var network = new List<Polyline>(result.Cleaned);
            network.AddRange(rawRings);

            // The graph tolerance passed here is forwarded unused by ExtractBlocks, which splits
            // segments at a fixed 1e-6.
            result.Blocks = ExtractBlocks(network, options.GraphTolerance);
            Diagnose(result, preTrim, flatStrokes, extended, rawRings, options);
            return result;
        }

        /// <summary>
        /// Internal regions of a polyline set, for any caller that has already cleaned its roads.
        /// </summary>
        public static List<Polyline> ExtractBlocks(IList<Polyline> polylines, double graphTolerance = 0.01) {
            // Returns an empty list, not null, on null or empty input, on failure at any stage, or
            // when there are no faces.
            var blocks = new List<Polyline>();
            if (polylines == null || polylines.Count == 0) return blocks;

            // Null, invalid and single-point polylines are dropped before graph building.
            var lines = new List<Polyline>();
            foreach (var poly in polylines) {
                if (poly == null || !poly.IsValid || poly.Count < 2) continue;
                lines.Add(poly);
            }
            if (lines.Count == 0) return blocks;

            try {
                // The lines are split into non-overlapping segments, a planar graph is built from
                // them, and that graph becomes a half-edge mesh whose faces are the candidate
                // blocks.
                var segments = AFn.GetNonOverlappingSegments(lines, 1.0e-6);
                if (segments == null || segments.Count == 0) return blocks;

                var fn = new AFn();
                var planar = fn.GraphFromLines(segments);
                if (planar == null || planar.Halfedges.Count == 0) return blocks;

                HeMesh3d mesh = AFnMesh.CreateFromGraph(planar);
                if (mesh == null) return blocks;

                foreach (var face in mesh.Faces) {
                    var polyline = face.ToPolyline();
                    if (polyline == null || !polyline.IsValid || !polyline.IsClosed) continue;
                    // A closed polyline repeats its first point, so fewer than four points means
                    // fewer than three distinct corners and no area.
                    if (polyline.Count < 4) continue;
                    blocks.Add(polyline);
                }
            } catch (Exception) {
                return new List<Polyline>();
            }

            return blocks;
        }

        // ---------------------------------------------------------------- weld & connect

        /// <summary>
        /// Road ends within the weld distance (the larger of the graph and snap tolerance) of
        /// each other are moved to the centroid of their cluster. A whole cluster of ends, not
        /// just a pair.
        /// </summary>
        static void WeldEndpoints(List<Polyline> work, List<ARoadStrokeEdit> edits, ARoadGraphOptions options) {
            // End slots are 2*i for the start and 2*i+1 for the end of stroke i; null and closed
            // strokes leave their slots invalid so they never join a cluster.
            int n = work.Count;
            var ends = new Point3d[n * 2];
            var valid = new bool[n * 2];
            for (int i = 0; i < n; i++) {
                if (work[i] == null) continue;
                if (edits[i].Closed) continue;
                ends[2 * i] = work[i][0];
                ends[2 * i + 1] = work[i][work[i].Count - 1];
                valid[2 * i] = valid[2 * i + 1] = true;
            }

            // Union-find over the ends, so A~B and B~C merge into one junction.
            var parent = new int[n * 2];
            for (int i = 0; i < parent.Length; i++) parent[i] = i;
            // Example: with graph tolerance 0.01 and snap tolerance 0.5 the weld distance is 0.5,
            // so ends at (0,0) and (0.3,0) join one cluster.
            double weld = Math.Max(options.GraphTolerance, options.SnapTolerance);
            // All pairs of valid ends are compared, O(k²) in the number of ends, and any pair
            // within the weld distance is unioned.
            for (int i = 0; i < valid.Length; i++) {
                if (!valid[i]) continue;
                for (int j = i + 1; j < valid.Length; j++) {
                    if (!valid[j]) continue;
                    if (ends[i].DistanceTo(ends[j]) <= weld) Union(parent, i, j);
                }
            }

            // Sums and counts per cluster root give the centroid; continuing the example, (0,0)
            // and (0.3,0) average to (0.15,0).
            var sum = new Dictionary<int, Point3d>();
            var count = new Dictionary<int, int>();
            for (int i = 0; i < valid.Length; i++) {
                if (!valid[i]) continue;
                int root = Find(parent, i);
                if (!sum.ContainsKey(root)) { sum[root] = Point3d.Origin; count[root] = 0; }
                sum[root] = sum[root] + (Vector3d)ends[i];
                count[root]++;
            }

            for (int i = 0; i < n; i++) {
                if (work[i] == null) continue;
                if (edits[i].Closed) continue;

                int startRoot = Find(parent, 2 * i);
                int endRoot = Find(parent, 2 * i + 1);

                // A count above one means the end shares a cluster with at least one other end,
                // possibly the same road's other end; a lone end stays where it is.
                if (count[startRoot] > 1) {
                    var target = Centroid(sum[startRoot], count[startRoot]);
                    // NewStart and NewEnd are recorded only when MoveEnd actually changed the
                    // polyline.
                    if (MoveEnd(work[i], true, target)) edits[i].NewStart = target;
                }
                if (count[endRoot] > 1) {
                    var target = Centroid(sum[endRoot], count[endRoot]);
                    if (MoveEnd(work[i], false, target)) edits[i].NewEnd = target;
                }

                // A road drawn onto its own start (a near-ring that closed on itself) became
                // the closed ring it was always meant to be.
                if (startRoot == endRoot) {
                    var poly = work[i];
                    // A road of only two or three points is not closed even if its ends welded
                    // together, since it could not enclose an area.
                    if (poly.Count >= 4) {
                        poly[poly.Count - 1] = poly[0];
                        edits[i].Closed = true;
                        edits[i].NewEnd = poly[0];
                    }
                }
            }
        }

        /// <summary>Snap a road end landing mid-length on the nearest other road or road boundary ring.</summary>
        static void SnapTJunctions(List<Polyline> work, List<Polyline> rings, List<RoadJunction> junctions, List<ARoadStrokeEdit> edits, ARoadGraphOptions options) {
            // Only open roads are handled, one end at a time; junctions were collected once before
            // this pass and are not refreshed as ends move.
            int n = work.Count;
            for (int i = 0; i < n; i++) {
                if (work[i] == null) continue;
                if (edits[i].Closed) continue;

                for (int end = 0; end < 2; end++) {
                    bool first = end == 0;
                    var poly = work[i];
                    var point = first ? poly[0] : poly[poly.Count - 1];
                    // An end the edit already marks as moved is left where it is.
                    if (first && edits[i].StartMoved) continue;
                    if (!first && edits[i].EndMoved) continue;
                    // An end that already lies within the graph tolerance of another road or ring
                    // is connected and is not snapped.
                    if (TouchesOther(point, work, rings, i, options.GraphTolerance)) continue;

                    // A known crossing of two other roads within reach wins; otherwise the
                    // nearest point on any other road or ring.
                    var target = Point3d.Unset;
                    // Both searches start with the snap tolerance as the bound, so a target is
                    // accepted only if it is strictly closer than that.
                    double best = options.SnapTolerance;
                    foreach (var junction in junctions) {
                        // Junctions on the road itself are ignored; a ring junction has index -1
                        // on its ring side, so it can still be chosen.
                        if (junction.A == i || junction.B == i) continue;
                        double d = junction.Point.DistanceTo(point);
                        if (d < best) { best = d; target = junction.Point; }
                    }
                    // The nearest-point search on other roads and rings runs only when no junction
                    // is within reach, so a junction wins even if a road segment lies closer.
                    if (!target.IsValid) {
                        for (int j = 0; j < n; j++) {
                            if (j == i || work[j] == null) continue;
                            ClosestOn(work[j], point, ref best, ref target);
                        }
                        foreach (var ring in rings) ClosestOn(ring, point, ref best, ref target);
                    }
                    if (!target.IsValid) continue;
                    // A move that would leave nothing (a two-point road collapsing) or change
                    // nothing is skipped without recording an edit.
                    if (!MoveEnd(poly, first, target)) continue;

                    if (first) edits[i].NewStart = target; else edits[i].NewEnd = target;
                }
            }
        }

        /// <summary>
        /// Extend a free end along its own direction, up to four times the snap tolerance,
        /// onto the first road or ring the extension crosses.
        /// </summary>
        static void ExtendFreeEnds(List<Polyline> work, List<Polyline> rings, List<ARoadStrokeEdit> edits, ARoadGraphOptions options) {
            // Example: a snap tolerance of 0.5 gives a probe length of 2.0; a zero or negative
            // tolerance turns the pass off.
            double reach = options.SnapTolerance * ExtendReach;
            if (reach <= 0) return;
            int n = work.Count;
            for (int i = 0; i < n; i++) {
                if (work[i] == null || edits[i].Closed) continue;
                for (int end = 0; end < 2; end++) {
                    bool first = end == 0;
                    var poly = work[i];
                    if (poly.Count < 2) continue;
                    if (first && edits[i].StartMoved) continue;
                    if (!first && edits[i].EndMoved) continue;
                    var point = first ? poly[0] : poly[poly.Count - 1];
                    if (TouchesOther(point, work, rings, i, options.GraphTolerance)) continue;

                    // The direction comes from the last segment at that end, with Z cleared, so
                    // the probe continues the road straight on in plan.
                    var previous = first ? poly[1] : poly[poly.Count - 2];
                    var direction = point - previous;
                    direction.Z = 0;
                    // A zero-length direction cannot be unitized and that end is left alone.
                    if (!direction.Unitize()) continue;
                    var probe = new Line(point, point + direction * reach);

                    var hit = Point3d.Unset;
                    double nearest = double.MaxValue;
                    for (int j = 0; j < n; j++) {
                        if (j == i || work[j] == null) continue;
                        // Every other road and every ring is tested, and only the hit nearest the
                        // end along the probe is kept.
                        RayHit(probe, work[j], options.GraphTolerance, ref nearest, ref hit);
                    }
                    foreach (var ring in rings) RayHit(probe, ring, options.GraphTolerance, ref nearest, ref hit);

                    if (!hit.IsValid) continue;
                    if (!MoveEnd(poly, first, hit)) continue;
                    if (first) edits[i].NewStart = hit; else edits[i].NewEnd = hit;
                }
            }
        }

        /// <summary>
        /// Nearest crossing of <paramref name="probe"/> with <paramref name="poly"/>, by the
        /// probe's parameter. A crossing at the probe's own start does not count.
        /// </summary>
        static void RayHit(Line probe, Polyline poly, double tol, ref double nearest, ref Point3d hit) {
            // The probe parameter runs from 0 at the road end to 1 at full reach, so comparing it
            // directly compares distance along the probe.
            if (poly == null || poly.Count < 2) return;
            for (int j = 0; j + 1 < poly.Count; j++) {
                var seg = new Line(poly[j], poly[j + 1]);
                if (seg.Length <= 1e-9) continue;
                double paramProbe, paramSeg;
                // Intersection.LineLine is called with finite segments and the graph tolerance,
                // and both parameters are then checked again against the 0..1 range.
                if (!Intersection.LineLine(probe, seg, out paramProbe, out paramSeg, tol, true)) continue;
                // A parameter at or near zero is the probe's own start, which touches the road
                // being extended and must not count.
                if (paramProbe <= 1e-9 || paramProbe > 1.0 + 1e-9) continue;
                if (paramSeg < -1e-9 || paramSeg > 1.0 + 1e-9) continue;
                if (paramProbe < nearest) { nearest = paramProbe; hit = probe.PointAt(paramProbe); }
            }
        }

        /// <summary>
        /// Finds every point where two roads, a road and a ring, or two rings cross or touch within
        /// tol, as candidate targets for SnapTJunctions.
        /// </summary>
        static List<RoadJunction> CollectJunctions(List<Polyline> work, List<Polyline> rings, double tol) {
            var lines = new List<Polyline>();
            var source = new List<int>();
            for (int i = 0; i < work.Count; i++) {
                if (work[i] == null) continue;
                lines.Add(work[i]);
                source.Add(i);
            }
            foreach (var ring in rings) {
                lines.Add(ring);
                source.Add(-1);
            }
            var result = new List<RoadJunction>();
            // Each unordered pair of polylines is tested segment against segment, O(n²·m²) in
            // roads and segments.
            for (int i = 0; i < lines.Count; i++) {
                for (int j = i + 1; j < lines.Count; j++) {
                    var a = lines[i]; var b = lines[j];
                    for (int ai = 0; ai + 1 < a.Count; ai++) {
                        var at = new Line(a[ai], a[ai + 1]);
                        if (at.Length <= 1e-9) continue;
                        for (int bi = 0; bi + 1 < b.Count; bi++) {
                            var bt = new Line(b[bi], b[bi + 1]);
                            if (bt.Length <= 1e-9) continue;

                            double ta, tb;
                            if (!Intersection.LineLine(at, bt, out ta, out tb, tol, true)) continue;
                            if (ta < -1e-9 || ta > 1.0 + 1e-9 || tb < -1e-9 || tb > 1.0 + 1e-9) continue;

                            // The crossing point is taken on the first segment, with its parameter
                            // clamped to 0..1.
                            var point = at.PointAt(Math.Max(0, Math.Min(1, ta)));
                            bool duplicate = false;
                            // A crossing within tol of one already recorded is dropped, so only
                            // the first pair found is kept for that point.
                            foreach (var known in result) {
                                if (known.Point.DistanceTo(point) > tol) continue;
                                duplicate = true;
                                break;
                            }
                            if (duplicate) continue;
                            result.Add(new RoadJunction { Point = point, A = source[i], B = source[j] });
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// A crossing point with the source indices of the two polylines meeting there; -1 stands
        /// for a ring.
        /// </summary>
        struct RoadJunction {
            public Point3d Point;
            public int A;
            public int B;
        }

        // ---------------------------------------------------------------- trimming

        /// <summary>
        /// Trim each open road to the span between its first and last junction, and drop a road
        /// that meets the network in fewer than two places. Passes repeat because a trimmed end
        /// can leave another road dangling.
        /// </summary>
        static void TrimDangles(List<Polyline> work, List<Polyline> rings, List<ARoadStrokeEdit> edits, ARoadGraphOptions options) {
            // At most 64 passes; each pass that deletes or trims something can take away another
            // road's junction, so passes repeat until one changes nothing.
            for (int pass = 0; pass < 64; pass++) {
                bool changed = false;
                for (int i = 0; i < work.Count; i++) {
                    if (work[i] == null) continue;
                    if (edits[i].Closed) continue;

                    var junctions = JunctionLengths(work, rings, i, options.GraphTolerance);
                    // Fewer than two junction positions means the road meets the network at most
                    // at one point and can bound no block, so it is dropped whatever its length.
                    if (junctions.Count < 2) {
                        // Attached at most at one end: a spur hanging off another road and
                        // nothing else — dead in itself regardless of length.
                        edits[i].Deleted = true;
                        edits[i].Cleaned = null;
                        work[i] = null;
                        changed = true;
                        continue;
                    }

                    double from = junctions[0];
                    double to = junctions[junctions.Count - 1];
                    // Both ends already within JunctionMergeTol of a junction means there is
                    // nothing to trim.
                    if (from <= JunctionMergeTol && work[i].Length - to <= JunctionMergeTol) continue;

                    // The road is cut to the span from its first junction to its last, which
                    // removes the overhang beyond both.
                    var trimmed = SubCurveByLength(work[i], from, to);
                    // A trim that leaves less than MinStrokeLength deletes the road, as in the
                    // first flattening step.
                    if (trimmed == null || trimmed.Count < 2 || trimmed.Length < options.MinStrokeLength) {
                        edits[i].Deleted = true;
                        edits[i].Cleaned = null;
                        work[i] = null;
                        changed = true;
                        continue;
                    }
                    // Trim amounts add up across passes; TrimEnd is measured on the road before
                    // the trimmed copy replaces it.
                    edits[i].TrimStart += from;
                    edits[i].TrimEnd += work[i].Length - to;
                    work[i] = trimmed;
                    changed = true;
                }
                if (!changed) break;
            }

            // After the loop each edit receives its final polyline, and any null slot is marked
            // deleted, including slots nulled before trimming.
            for (int i = 0; i < work.Count; i++) {
                edits[i].Cleaned = work[i];
                if (work[i] == null) edits[i].Deleted = true;
            }
        }

        /// <summary>
        /// Positions along the road, measured from its start, where it crosses or touches the
        /// other roads and rings, sorted and merged within <see cref="JunctionMergeTol"/>.
        /// </summary>
        static List<double> JunctionLengths(List<Polyline> work, List<Polyline> rings, int index, double tol) {
            // Returns distances from the road's start where it meets any other non-null road or
            // any ring, both crossings along its length and touching ends.
            var poly = work[index];
            var junctions = new List<double>();
            var all = new List<Polyline>();
            for (int j = 0; j < work.Count; j++) if (j != index && work[j] != null) all.Add(work[j]);
            all.AddRange(rings);

            // Cumulative lengths convert a segment index and segment parameter into a distance
            // along the whole road.
            var cumulative = Cumulative(poly);
            for (int a = 0; a + 1 < poly.Count; a++) {
                var seg = new Line(poly[a], poly[a + 1]);
                double segLength = seg.Length;
                if (segLength <= 1e-9) continue;
                foreach (var other in all) {
                    for (int b = 0; b + 1 < other.Count; b++) {
                        var bt = new Line(other[b], other[b + 1]);
                        if (bt.Length <= 1e-9) continue;
                        double ta, tb;
                        if (!Intersection.LineLine(seg, bt, out ta, out tb, tol, true)) continue;
                        if (ta < -1e-9 || ta > 1.0 + 1e-9 || tb < -1e-9 || tb > 1.0 + 1e-9) continue;
                        // Example: a crossing at ta = 0.25 on a 4-unit segment that starts 10
                        // units along the road records 11.
                        ta = Math.Max(0, Math.Min(1, ta));
                        junctions.Add(cumulative[a] + ta * segLength);
                    }
                }
            }

            // Ends that only touch within tol, without a segment crossing, are added explicitly as
            // positions 0 and the full length.
            if (TouchesOther(poly[0], work, rings, index, tol)) junctions.Add(0);
            if (TouchesOther(poly[poly.Count - 1], work, rings, index, tol)) junctions.Add(poly.Length);

            junctions.Sort();
            var merged = new List<double>();
            foreach (var value in junctions) {
                // After sorting, each value within JunctionMergeTol of the last kept value is
                // dropped; for example 0, 0.0005, 7.3 becomes 0, 7.3.
                if (merged.Count == 0 || value - merged[merged.Count - 1] > JunctionMergeTol) merged.Add(value);
            }
            return merged;
        }

        // ---------------------------------------------------------------- diagnostics

        static void Diagnose(ARoadGraphResult result, List<Polyline> originals, List<Polyline> work, List<Polyline> preTrim, List<Polyline> rings, ARoadGraphOptions options) {
            // Here originals holds the strokes as flattened before welding and preTrim holds them
            // after extension and before trimming.
            var issues = new List<ARoadGraphIssue>();

            // Loose ends are measured on the roads as they were before dangles were trimmed.
            for (int i = 0; i < preTrim.Count; i++) {
                var poly = preTrim[i];
                if (poly == null || result.Edits[i].Closed) continue;
                for (int end = 0; end < 2; end++) {
                    var point = end == 0 ? poly[0] : poly[poly.Count - 1];
                    // An end still not touching another road or ring on the pre-trim network is a
                    // loose end, reported with the distance to the nearest road or ring.
                    if (TouchesOther(point, preTrim, rings, i, options.GraphTolerance)) continue;
                    int other;
                    double gap;
                    NearestPoint(point, preTrim, rings, i, out other, out gap);
                    issues.Add(new ARoadGraphIssue {
                        Kind = ERoadGraphIssue.Unconnected,
                        StrokeIndex = i,
                        OtherIndex = other,
                        Location = point,
                        Distance = gap,
                        IsError = true,
                        Message = other >= 0 ? $"Road {i + 1} ends {gap:0.#} m short of Road {other + 1} — extend it so the two meet."
                                              : $"Road {i + 1} ends {gap:0.#} m from anything else.",
                    });
                }
            }
            // Sorting by gap before de-duplication makes the first issue kept for each road its
            // smallest gap.
            issues.Sort((a, b) => a.Distance.CompareTo(b.Distance));

            // One road can have both ends loose; report it once, at its smaller gap,
            // so the list names roads rather than restating them.
            var reported = new List<ARoadGraphIssue>();
            var seen = new HashSet<int>();
            foreach (var issue in issues) {
                if (!seen.Add(issue.StrokeIndex)) continue;
                reported.Add(issue);
            }
            issues = reported;

            var unconnected = new HashSet<int>();
            // Loose ends are only reported when no blocks were found; they are also remembered so
            // the same roads are not reported again as isolated.
            if (!result.HasBlocks) {
                result.Issues.AddRange(issues);
                foreach (var issue in issues) unconnected.Add(issue.StrokeIndex);
            }

            for (int i = 0; i < result.Edits.Count; i++) {
                var edit = result.Edits[i];
                if (edit.Deleted && originals[i] != null) {
                    // A dropped road already reported as a loose end gets no second issue.
                    if (unconnected.Contains(i)) continue;
                    int other;
                    double gap;
                    // The dropped road's location and nearest road are measured on the pre-weld
                    // strokes, where it was drawn.
                    var location = NearestOther(originals[i], originals, rings, i, out other, out gap);
                    result.Issues.Add(new ARoadGraphIssue {
                        Kind = ERoadGraphIssue.Isolated,
                        StrokeIndex = i,
                        OtherIndex = other,
                        Location = location,
                        Distance = gap,
                        IsError = true,
                        Message = other >= 0 && gap > options.GraphTolerance
                            ? $"Road {i + 1} meets the network in only one place, so it encloses nothing. Nearest is Road {other + 1}, {gap:0.#} m away."
                            : $"Road {i + 1} meets the network in only one place, so it encloses nothing — it was dropped.",
                    });
                    continue;
                }

                // A dead end is reported when the larger of the two accumulated trims exceeds
                // DeadEndLimit, placed at the end where more was cut.
                double trimmed = Math.Max(edit.TrimStart, edit.TrimEnd);
                if (trimmed > options.DeadEndLimit && edit.Cleaned != null) {
                    var location = edit.TrimStart >= edit.TrimEnd ? edit.Cleaned[0] : edit.Cleaned[edit.Cleaned.Count - 1];
                    result.Issues.Add(new ARoadGraphIssue {
                        Kind = ERoadGraphIssue.DeadEnd,
                        StrokeIndex = i,
                        Location = location,
                        Distance = trimmed,
                        IsError = false,
                        Message = $"Road {i + 1} dead-ends; {trimmed:0.#} m trimmed so the block could close. Dead-end streets do not split blocks yet.",
                    });
                }
            }

            // When blocks exist, the catch-all message below is not needed.
            if (result.HasBlocks) return;
            // The no-loop message is added only when no other issue explains the missing blocks
            // and at least one road survived.
            if (result.Issues.Count == 0 && result.Cleaned.Count > 0) {
                result.Issues.Add(new ARoadGraphIssue {
                    Kind = ERoadGraphIssue.NoBlocks,
                    IsError = true,
                    Message = "The roads all connect but they do not enclose anything — no loop closes. Add a road that completes a ring, or switch on Close against site boundary.",
                });
            }
        }

        // ---------------------------------------------------------------- geometry helpers

        static Polyline Flatten(Polyline source) {
            // Returns null for invalid or single-point input, and also when all points collapse to
            // one after flattening.
            if (source == null || !source.IsValid || source.Count < 2) return null;
            var points = new List<Point3d>(source.Count);
            foreach (var pt in source) {
                var flat = new Point3d(pt.X, pt.Y, 0);
                // Points that land within 1e-9 of the previous one after dropping Z are removed,
                // so no zero-length segments remain.
                if (points.Count > 0 && points[points.Count - 1].DistanceTo(flat) < 1e-9) continue;
                points.Add(flat);
            }
            return points.Count >= 2 ? new Polyline(points) : null;
        }

        static bool IsClosed(Polyline poly, double tol) {
            // At least four points, three corners plus the repeated start, and ends within tol.
            return poly != null && poly.Count >= 4 && poly[0].DistanceTo(poly[poly.Count - 1]) <= tol;
        }

        /// <summary>
        /// Moves the first or last vertex to target and reports whether the polyline changed.
        /// </summary>
        static bool MoveEnd(Polyline poly, bool start, Point3d target) {
            if (poly == null || poly.Count < 2) return false;
            int anchor = start ? 0 : poly.Count - 1;
            int next = start ? 1 : poly.Count - 2;
            if (poly[anchor].DistanceTo(target) < 1e-9) return false;
            // If the target falls on the neighbouring vertex, the end vertex is removed instead of
            // duplicating a point, unless only two points remain.
            if (poly[next].DistanceTo(target) < 1e-6) {
                if (poly.Count <= 2) return false;   // collapsing the whole road
                poly.RemoveAt(anchor);
                anchor = start ? 0 : poly.Count - 1;
            }
            poly[anchor] = target;
            return true;
        }

        /// <summary>
        /// Lowers best and sets target only when a segment's closest point is strictly nearer than
        /// the current best, so callers set the search radius through the starting value of best.
        /// </summary>
        static void ClosestOn(Polyline poly, Point3d p, ref double best, ref Point3d target) {
            if (poly == null || poly.Count < 2) return;
            for (int i = 0; i + 1 < poly.Count; i++) {
                var seg = new Line(poly[i], poly[i + 1]);
                if (seg.Length <= 1e-9) continue;
                var c = seg.ClosestPoint(p, true);
                double d = c.DistanceTo(p);
                if (d >= best) continue;
                best = d; target = c;
            }
        }

        static bool TouchesOther(Point3d p, List<Polyline> work, List<Polyline> rings, int skip, double tol) {
            for (int i = 0; i < work.Count; i++) {
                if (i == skip || work[i] == null) continue;
                // Starting best at tol turns ClosestOn into a within-tolerance test: target stays
                // unset unless some segment lies closer than tol.
                double d = tol; Point3d c = Point3d.Unset;
                ClosestOn(work[i], p, ref d, ref c);
                if (c.IsValid) return true;
            }
            foreach (var ring in rings) {
                double d = tol; Point3d c = Point3d.Unset;
                ClosestOn(ring, p, ref d, ref c);
                if (c.IsValid) return true;
            }
            return false;
        }

        /// <summary>
        /// Reports the smallest distance to any other road or ring; the index is that of the
        /// nearest road and stays -1 when a ring is nearest.
        /// </summary>
        static void NearestPoint(Point3d p, List<Polyline> work, List<Polyline> rings, int skip, out int nearestIndex, out double gap) {
            nearestIndex = -1;
            gap = double.MaxValue;
            for (int i = 0; i < work.Count; i++) {
                if (i == skip || work[i] == null) continue;
                double d = double.MaxValue; Point3d c = Point3d.Unset;
                ClosestOn(work[i], p, ref d, ref c);
                if (d < gap) { gap = d; nearestIndex = i; }
            }
            foreach (var ring in rings) {
                double d = double.MaxValue; Point3d c = Point3d.Unset;
                ClosestOn(ring, p, ref d, ref c);
                if (d < gap) { gap = d; }
            }
            // With nothing else in the network the gap is reported as zero, not as the sentinel.
            if (gap == double.MaxValue) gap = 0;
        }

        /// <summary>The road's end nearest the network, preferring an end that does not touch it, for the report on a dropped road.</summary>
        static Point3d NearestOther(Polyline poly, List<Polyline> all, List<Polyline> rings, int skip, out int nearestIndex, out double gap) {
            nearestIndex = -1;
            gap = double.MaxValue;
            Point3d location = poly[0];
            // The first round skips ends lying within 1e-6 of the network; if neither end
            // qualifies, the second round accepts either end.
            for (int end = 0; end < 2; end++) {
                bool first = end == 0;
                for (int e = 0; e < 2; e++) {
                    var point = e == 0 ? poly[0] : poly[poly.Count - 1];
                    int other;
                    double d;
                    NearestPoint(point, all, rings, skip, out other, out d);
                    if (first && d <= 1e-6) continue;   // an end that touches the network is not the report
                    if (d >= gap) continue;
                    gap = d; nearestIndex = other; location = point;
                }
                // The first round that finds any end returns its nearest end.
                if (gap < double.MaxValue) return location;
            }
            if (gap == double.MaxValue) gap = 0;
            return location;
        }

        /// <summary>
        /// Entry i is the length from the first point to vertex i, so the last entry is the total
        /// length.
        /// </summary>
        static double[] Cumulative(Polyline poly) {
            var values = new double[poly.Count];
            values[0] = 0;
            for (int i = 1; i < poly.Count; i++) values[i] = values[i - 1] + poly[i - 1].DistanceTo(poly[i]);
            return values;
        }

        /// <summary>
        /// Example: for (0,0),(10,0),(10,10), from 2 and to 15 give (2,0),(10,0),(10,5).
        /// </summary>
        static Polyline SubCurveByLength(Polyline poly, double from, double to) {
            if (poly == null || poly.Count < 2) return null;
            // An empty or reversed range yields null, which TrimDangles treats as a deleted road.
            if (to - from < 1e-9) return null;
            var cumulative = Cumulative(poly);
            double total = cumulative[cumulative.Length - 1];
            from = Math.Max(0, from);
            to = Math.Min(total, to);

            var points = new List<Point3d> { PointAtLength(poly, cumulative, from) };
            for (int i = 0; i < poly.Count; i++) {
                // Only vertices strictly inside the range are kept; the two ends come from
                // interpolation.
                if (cumulative[i] <= from + 1e-9 || cumulative[i] >= to - 1e-9) continue;
                points.Add(poly[i]);
            }
            points.Add(PointAtLength(poly, cumulative, to));

            var deduped = new List<Point3d>();
            foreach (var pt in points) {
                if (deduped.Count > 0 && deduped[deduped.Count - 1].DistanceTo(pt) < 1e-9) continue;
                deduped.Add(pt);
            }
            return deduped.Count >= 2 ? new Polyline(deduped) : null;
        }

        static Point3d PointAtLength(Polyline poly, double[] cumulative, double length) {
            // Lengths outside 0..total clamp to the first or last point.
            if (length <= 0) return poly[0];
            double total = cumulative[cumulative.Length - 1];
            if (length >= total) return poly[poly.Count - 1];
            for (int i = 1; i < poly.Count; i++) {
                // The first vertex whose cumulative length reaches the target ends the segment
                // that holds it.
                if (cumulative[i] < length) continue;
                double span = cumulative[i] - cumulative[i - 1];
                if (span <= 1e-12) return poly[i];
                double t = (length - cumulative[i - 1]) / span;
                return poly[i - 1] + (poly[i] - poly[i - 1]) * t;
            }
            return poly[poly.Count - 1];
        }

        static Point3d Centroid(Point3d sum, int count) {
            // The averaged point is placed at Z = 0, matching the flattened strokes.
            return new Point3d(sum.X / count, sum.Y / count, 0);
        }

        static int Find(int[] parent, int i) {
            while (parent[i] != i) {
                // Path halving: each visited node is pointed at its grandparent, shortening later
                // searches.
                parent[i] = parent[parent[i]];
                i = parent[i];
            }
            return i;
        }

        static void Union(int[] parent, int a, int b) {
            int ra = Find(parent, a), rb = Find(parent, b);
            // The second root is attached under the first; no rank is kept.
            if (ra != rb) parent[rb] = ra;
        }
    }
}
