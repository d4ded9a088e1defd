using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace TelmeLor.Architecture
{
    /// <summary>
    /// Region-tree realizer: descends the compiled partition tree, recursively splitting the
    /// axis-aligned working frame — area by node weight, widths by child MinAreaSum. A circulation
    /// node becomes a fixed-depth band spanning its region; boundaries deeper than DeepDepth get a
    /// double-loaded corridor band; boundaries that decompose into two wings realize each wing on
    /// its own, orthogonal or oblique.
    /// </summary>
    public class SchemaRealizer
    {
        private const double MinCell = 0.8;          // smallest allocatable strip
        private const double MinRoomWidth = 1.5;     // minimum habitable room width
        private const double MinCorridorRoomDepth = 2.2; // minimum room depth to justify a corridor band
        private const double DoorWall = 0.6;


        private struct RectF
        {
            public double X0, Y0, X1, Y1;
            public double W => X1 - X0;
            public double H => Y1 - Y0;
            public double Area => W * H;
        }

        private class CellF
        {
            public RectF R;
            public string Type;
            public int Id;
        }

        private class PolyCell
        {
            public Polyline PolyF;
            public string Type;
            public int Id;
        }

        private int _nextId;
        private double _socialSplitX = double.NaN;       // working-frame x of the social/private cut, for the entrance door
        private Point3d _wingsEntranceF = Point3d.Unset; // working-frame point for explicit wing realization
        private Line _entranceSegF = Line.Unset; // working-frame entrance opening

        // Deep-building threshold: boundaries deeper than this get the double-loaded
        // corridor band instead of the recursive descent.
        private const double DeepDepth = 6.5;
        // Maximum living-chain room depth.
        private const double MaxRoomDepth = 4.5;
        private const double MinServiceDepth = 1.8;
        // Minimum column width for service and circulation columns.
        private const double MinServiceWidth = 1.2;

        /// <param name="variant">Non-null during search: applies an iteration's parameter tweaks
        /// (mirroring, wing swap, sweep alternative, required wings). null maps the partition tree
        /// onto the buildable-zone frame in one pass.</param>
        public LayoutCandidate Realize(LayoutSchema schema, PartitionInput input,
                                       AUnitBrief brief, ALayoutContext ctx,
                                       LayoutVariant variant = null)
        {
            var cand = new LayoutCandidate { StrategyName = "Schema" };
            if (schema == null || schema.Root == null || input == null || input.Boundary == null || !input.Boundary.IsValid)
            {
                cand.Violations.Add("invalid schema/input");
                return cand;
            }

            Polyline boundary = input.Boundary;

            // Working frame: x' along the building's primary axis, y' perpendicular (the band axis).
            Vector3d xs = input.PrimaryAxis;
            if (!xs.IsValid || xs.IsZero) xs = LongestEdgeDirection(boundary);
            xs.Unitize();
            // search variant: lateral mirror flips which end hosts the corridor band / entrance wall
            if (variant != null && variant.MirrorX) xs = -xs;
            Vector3d ys = Vector3d.CrossProduct(Vector3d.ZAxis, xs);
            ys.Unitize();

            Point3d centroid = PolylineCentroid(boundary);

            // Orient the band (circulation) side toward the face the entrance wall is on.
            Point3d facadeMid = FacadeMidpoint(input.FacadeSegments);
            Vector3d sideTarget;
            if (facadeMid.IsValid)
                sideTarget = ((facadeMid - centroid) * ys) >= 0 ? ys : -ys;
            else if (input.EntranceSegment.IsValid && input.EntranceSegment.Length > 1e-6)
            {
                Point3d ep = input.EntranceSegment.PointAt(0.5);
                sideTarget = ((ep - centroid) * ys) >= 0 ? -ys : ys;  // circulation goes AWAY from street-facing entry
            }
            else sideTarget = ys;

            var working = new Plane(centroid, xs, sideTarget);
            Transform w2f = Transform.PlaneToPlane(working, Plane.WorldXY);
            Transform f2w = Transform.PlaneToPlane(Plane.WorldXY, working);

            Polyline flat = new Polyline(boundary);
            flat.Transform(w2f);
            BoundingBox bb = flat.BoundingBox;
            var root = new RectF { X0 = bb.Min.X, Y0 = bb.Min.Y, X1 = bb.Max.X, Y1 = bb.Max.Y };
            if (root.W < 0.5 || root.H < 0.5)
            {
                cand.Violations.Add("degenerate boundary");
                return cand;
            }

            double entranceX = (root.X0 + root.X1) * 0.5; // door-splitter center, overridden by entrance point
            if (input.EntrancePoint.IsValid)
            {
                Point3d ep = input.EntrancePoint;
                ep.Transform(w2f);
                entranceX = Math.Max(root.X0, Math.Min(root.X1, ep.X));
            }

            // Circulation band depth, used by the band and deep paths.
            double corridorW = schema.Circulation != null ? schema.Circulation.WidthM : 0.0;

            _nextId = 0;
            _socialSplitX = double.NaN;
            _wingsEntranceF = Point3d.Unset;
            _entranceSegF = Line.Unset;
            if (input.EntranceSegment.IsValid && input.EntranceSegment.Length > 1e-6)
            {
                Point3d es0 = input.EntranceSegment.From, es1 = input.EntranceSegment.To;
                es0.Transform(w2f); es1.Transform(w2f);
                _entranceSegF = new Line(es0, es1);
            }
            var cells = new List<CellF>();

            // Explicit two-wing assignment when the boundary decomposes into two regions.
            bool handled = false;
            string panicReason = null;
            string multiWingReason = null;
            var facadeF = TransformLines(input.FacadeSegments, w2f);
            var circF = TransformLines(input.CirculationSegments, w2f);
            var regions = RegionDecomposer.Decompose(
                flat, facadeF, circF,
                variant != null && variant.SweepAlt, out multiWingReason);
            Point3d entranceF = Point3d.Unset;
            if (input.EntrancePoint.IsValid)
            {
                entranceF = input.EntrancePoint;
                entranceF.Transform(w2f);
            }
            if (regions != null && regions.Count == 2)
                handled = TryRealizeWings(schema.Root, regions, corridorW, variant,
                    entranceX, entranceF, cells, out panicReason);
            string obliqueReason = null;
            if (!handled && regions == null
                && string.Equals(multiWingReason, "non-orthogonal boundary", StringComparison.Ordinal))
            {
                if (TryRealizeObliqueWings(schema.Root, flat, facadeF, circF, entranceF,
                                           corridorW, variant, cand, f2w, out obliqueReason))
                    return cand;
            }
            if (!handled && variant != null && variant.RequiresWings) return null;

            // A boundary too deep for the recursive descent: realize it as one
            // double-loaded band instead.
            if (!handled && root.H > DeepDepth && corridorW > 0.05)
                DeepBandRealize(schema.Root, root, corridorW, entranceX, cells);
            else if (!handled)
                Descend(schema.Root, root, true, corridorW, cells);

            cand.RoomSeparationLines.AddRange(ComputeWalls(cells, f2w));
            foreach (var c in cells) AddCell(cand, c, f2w);
            BuildDoors(cand, cells, root, entranceX, f2w, boundary);
            return cand;
        }

        /// <summary>
        /// Recursive region-tree descent. Circulation nodes become fixed-depth bands spanning the
        /// region; perpendicular nodes cut across; otherwise a facade-capable child keeps the
        /// exterior strip over an all-service sibling, two facade-capable children get side-by-side
        /// columns, and remaining nodes cut across wide regions and along deep ones.
        /// </summary>
        private void Descend(PartitionNode node, RectF region, bool touchesFacade, double corridorW, List<CellF> cells)
        {
            if (node == null) return;

            if (node.IsLeaf || (region.W < MinCell && region.H < MinCell))
            {
                if (node.IsLeaf) EmitLeaf(node, region, cells);
                else cells.Add(new CellF { R = region, Type = node.FirstRoomType(), Id = _nextId++ });
                return;
            }

            PartitionNode childA = node.A;
            PartitionNode childB = node.B;
            if (childA == null || childB == null) // degenerate single-child node
            {
                Descend(childA ?? childB, region, touchesFacade, corridorW, cells);
                return;
            }

            double regionArea = Math.Max(0.01, region.Area);

            // Circulation band: child A takes a band of the circulation width at the region's
            // low edge; child B takes the remaining depth.
            if (node.Label == "circulation|rooms" && corridorW > 0.05
                && region.H > corridorW + MinCorridorRoomDepth)
            {
                double rem = region.Y0 + corridorW;
                Descend(childA, new RectF { X0 = region.X0, Y0 = region.Y0, X1 = region.X1, Y1 = rem },
                        false, corridorW, cells);
                Descend(childB, new RectF { X0 = region.X0, Y0 = rem, X1 = region.X1, Y1 = region.Y1 },
                        touchesFacade, corridorW, cells);
                return;
            }

            if (node.Orientation == "perpendicular")
            {
                CutPerp(node, region, touchesFacade, corridorW, cells, regionArea);
                return;
            }

            // When one child is facade-capable and the other is all-service, the facade-capable
            // child owns the exterior strip.
            bool leftFacade = childA.AnyFacade();
            bool rightFacade = childB.AnyFacade();
            bool leftService = childA.AllService();
            bool rightService = childB.AllService();
            bool mixedService = (leftFacade && rightService) || (rightFacade && leftService);

            if (touchesFacade && mixedService)
            {
                PartitionNode strip = leftFacade ? childA : childB; // owns the exterior face
                PartitionNode core = leftFacade ? childB : childA;
                double stripFrac = FeasibleFrac(strip.AreaSum() / node.AreaSum(), strip.MinAreaSum(), core.MinAreaSum(), regionArea, region.H, 1.0);
                double cutY = region.Y1 - region.H * stripFrac;
                Descend(strip, new RectF { X0 = region.X0, Y0 = cutY, X1 = region.X1, Y1 = region.Y1 }, true, corridorW, cells);
                Descend(core, new RectF { X0 = region.X0, Y0 = region.Y0, X1 = region.X1, Y1 = cutY }, false, corridorW, cells);
                return;
            }

            if (touchesFacade && leftFacade && rightFacade)
            {
                // both children demand the exterior strip: split ACROSS instead, so the children
                // get side-by-side columns that each keep their own facade edge.
                CutPerp(node, region, touchesFacade, corridorW, cells, regionArea);
                return;
            }

            // wide regions cut across; deep regions stack child A below child B.
            if (region.W >= region.H)
            {
                CutPerp(node, region, touchesFacade, corridorW, cells, regionArea);
                return;
            }

            double bandFrac = FeasibleFrac(childA.AreaSum() / node.AreaSum(), childA.MinAreaSum(), childB.MinAreaSum(), regionArea, region.H, 1.0);
            double bandCutY = region.Y0 + region.H * bandFrac;
            Descend(childA, new RectF { X0 = region.X0, Y0 = region.Y0, X1 = region.X1, Y1 = bandCutY }, false, corridorW, cells);
            Descend(childB, new RectF { X0 = region.X0, Y0 = bandCutY, X1 = region.X1, Y1 = region.Y1 }, touchesFacade, corridorW, cells);
        }

        /// <summary>
        /// Cut across the region (a vertical cut in the working frame): the fraction follows the
        /// children's area weights, clamped so both keep their MinAreaSum and MinRoomWidth.
        /// </summary>
        private void CutPerp(PartitionNode node, RectF region, bool touchesFacade, double corridorW, List<CellF> cells, double regionArea)
        {
            PartitionNode childA = node.A;
            PartitionNode childB = node.B;
            double childFrac = FeasibleFrac(childA.AreaSum() / node.AreaSum(), childA.MinAreaSum(), childB.MinAreaSum(), regionArea, region.W, MinRoomWidth);
            double cutX = region.X0 + region.W * childFrac;
            if (node.Label == "social|private")
                _socialSplitX = cutX; // door-to-habitable-only split line
            double childFACut = cutX;
            var cutA = new RectF { X0 = region.X0, Y0 = region.Y0, X1 = childFACut, Y1 = region.Y1 };
            var cutB = new RectF { X0 = childFACut, Y0 = region.Y0, X1 = region.X1, Y1 = region.Y1 };
            Descend(childA, cutA, touchesFacade, corridorW, cells);
            Descend(childB, cutB, touchesFacade, corridorW, cells);
        }

        /// <summary>
        /// Pocket + chain realization of a leaf region: service pockets become columns at the
        /// region's far end below the pocket depth; the habitable chain keeps the rest of the width
        /// and wraps over the pockets. Without pockets the leaf is a single cell.
        /// </summary>
        private void EmitLeaf(PartitionNode node, RectF region, List<CellF> cells)
        {
            if (node.Pockets == null || node.Pockets.Count == 0)
            {
                cells.Add(new CellF { R = region, Type = node.RoomType, Id = _nextId++ });
                return;
            }

            var svc = node.Pockets;
            double pocketDepth = Clamp(region.H * 0.42, MinRoomWidth, region.H - MinRoomWidth);
            double colW = region.W - MinRoomWidth;
            if (pocketDepth <= 0 || colW <= MinRoomWidth)
            {
                FallbackColumns(node, svc, region, cells);
                return;
            }

            // each pocket gets a proportional column; overflow rescales to fit
            var colWidths = new List<double>();
            foreach (var s in svc)
                colWidths.Add(Clamp(s.AreaWeight / pocketDepth, 1.0, colW));
            double sum = colWidths.Sum();
            if (sum > colW)
            {
                double scale = colW / sum;
                for (int i = 0; i < colWidths.Count; i++) colWidths[i] *= scale;
                sum = colW;
            }

            // living chain: full depth beside the pockets plus the strip above them
            int chainId = _nextId++;
            double chainRight = region.X1 - sum;
            cells.Add(new CellF { R = new RectF { X0 = region.X0, Y0 = region.Y0, X1 = chainRight, Y1 = region.Y1 },
                                  Type = node.RoomType, Id = chainId });
            cells.Add(new CellF { R = new RectF { X0 = chainRight, Y0 = region.Y0 + pocketDepth, X1 = region.X1, Y1 = region.Y1 },
                                  Type = node.RoomType, Id = chainId });

            // pockets: placed from the far end inward, in input order
            double cursorX = region.X1;
            for (int i = 0; i < svc.Count; i++)
            {
                double w = colWidths[i];
                cells.Add(new CellF { R = new RectF { X0 = cursorX - w, Y0 = region.Y0, X1 = cursorX, Y1 = region.Y0 + pocketDepth },
                                      Type = svc[i].RoomType, Id = _nextId++ });
                cursorX -= w;
            }
        }

        /// <summary>
        /// Too narrow for pocket + chain: the habitable room keeps a weight share of the width at
        /// full depth, and the service pockets split the rest into proportional columns.
        /// </summary>
        private void FallbackColumns(PartitionNode node, List<PartitionNode> svc, RectF region, List<CellF> cells)
        {
            double serviceWeight = node.AreaWeight + svc.Sum(s => s.AreaWeight);
            double habW = region.W * (node.AreaWeight / Math.Max(0.1, serviceWeight));
            habW = Clamp(habW, MinRoomWidth, region.W - MinRoomWidth);
            double cut = region.X0 + habW;

            cells.Add(new CellF { R = new RectF { X0 = region.X0, Y0 = region.Y0, X1 = cut, Y1 = region.Y1 },
                                  Type = node.RoomType, Id = _nextId++ });

            double serviceWidth = region.X1 - cut;
            double svcWeight = Math.Max(0.1, svc.Sum(s => s.AreaWeight));
            double x = cut;
            for (int i = 0; i < svc.Count; i++)
            {
                double w = i == svc.Count - 1 ? region.X1 - x : serviceWidth * (svc[i].AreaWeight / svcWeight);
                cells.Add(new CellF { R = new RectF { X0 = x, Y0 = region.Y0, X1 = x + w, Y1 = region.Y1 },
                                      Type = svc[i].RoomType, Id = _nextId++ });
                x += w;
            }
        }

        /// <summary>
        /// Double-loaded band realization of a deep region: social rooms (living | dining | kitchen)
        /// stack in a full-depth column on the entrance side, bedrooms form a strip along the far
        /// edge, a corridor slab runs in front of them, and service rooms share the near strip.
        /// Without social rooms the bedrooms are reached through a circulation column under the
        /// entrance. Everything is laid out left-to-right and mirrored when the entrance is on the right.
        /// </summary>
        private void DeepBandRealize(PartitionNode root, RectF region, double corridorW, double entranceX, List<CellF> cells)
        {
            var backLeaves = new List<PartitionNode>();
            var serviceLeaves = new List<PartitionNode>();
            CollectLeaves(root, backLeaves, serviceLeaves);
            var livingLeaves = backLeaves.Where(r => IsSocialType(r.RoomType)).OrderByDescending(r => r.AreaWeight).ToList();
            var bedroomLeaves = backLeaves.Where(r => !IsSocialType(r.RoomType)).OrderBy(r => r.AreaWeight).ToList();

            if (bedroomLeaves.Count == 0) { Descend(root, region, true, corridorW, cells); return; }

            double W = region.W, H = region.H;

            // living column width: the requested living area over the depth, clamped to the width
            // the bedrooms and a service column leave.
            double sumOn = 0;
            foreach (var r in livingLeaves) sumOn += Math.Max(0.1, r.AreaWeight);
            double livingW = 0.0;
            if (livingLeaves.Count > 0)
            {
                double livingRoomH = W - (bedroomLeaves.Count * MinRoomWidth) - MinServiceWidth;
                if (livingRoomH < MinRoomWidth) { Descend(root, region, true, corridorW, cells); return; }
                livingW = Clamp(sumOn / H, Math.Min(3.0, livingRoomH), livingRoomH);
            }
            else if (W < (bedroomLeaves.Count * MinRoomWidth) + MinServiceWidth)
            {
                Descend(root, region, true, corridorW, cells);
                return;
            }

            // the entrance side decides where the living column goes; ties go left.
            bool livingLeft = entranceX <= (region.X0 + region.X1) * 0.5;
            double x0 = region.X0;
            double x1 = region.X1;

            RectF Mirror(RectF rect)
            {
                if (livingLeft) return rect;
                return new RectF { X0 = x0 + x1 - rect.X1, Y0 = rect.Y0, X1 = x0 + x1 - rect.X0, Y1 = rect.Y1 };
            }

            void mirOpen(double ax0, double ay0, double ax1, double ay1, string type, int id)
            {
                cells.Add(new CellF { R = Mirror(new RectF { X0 = ax0, Y0 = ay0, X1 = ax1, Y1 = ay1 }), Type = type, Id = id });
            }

            double livingSplit = x0 + livingW;
            double cursor = region.Y1;
            for (int i = 0; i < livingLeaves.Count; i++)
            {
                double h = (i == livingLeaves.Count - 1)
                    ? cursor - region.Y0
                    : H * (Math.Max(0.1, livingLeaves[i].AreaWeight) / sumOn);
                mirOpen(x0, cursor - h, livingSplit, cursor, livingLeaves[i].RoomType, _nextId++);
                cursor -= h;
            }

            // split near strip, corridor and bedroom depth in working-frame terms.
            double roomH = Clamp(H - MaxRoomDepth - corridorW, 1.6, 2.4);
            double circH = H - corridorW - roomH;
            double circRoomSplit = region.Y1 - circH;
            double bedroomSpineSplit = circRoomSplit - corridorW;

            if (livingLeaves.Count == 0)
            {
                if (serviceLeaves.Count == 0)
                {
                    Descend(root, region, true, corridorW, cells);
                    return;
                }

                // circulation column under the entrance.
                double doorX = livingLeft ? entranceX : (x0 + x1 - entranceX);
                doorX = Math.Max(x0, Math.Min(x1, doorX));

                // bedroom order: second largest first, then the rest ascending, the largest last.
                var sorted = new List<PartitionNode>(bedroomLeaves);
                var ordered = new List<PartitionNode>();
                PartitionNode lastBed = sorted[sorted.Count - 1];   // largest
                sorted.RemoveAt(sorted.Count - 1);
                if (sorted.Count > 0) { ordered.Add(sorted[sorted.Count - 1]); sorted.RemoveAt(sorted.Count - 1); ordered.AddRange(sorted); }
                ordered.Add(lastBed);

                double[] wsB = ProportionalWidths(ordered, W, MinRoomWidth);

                var xB = new double[ordered.Count + 1];
                xB[0] = x0;
                for (int i = 0; i < ordered.Count; i++) xB[i + 1] = xB[i] + wsB[i];

                int[] bedIds = new int[ordered.Count];
                for (int i = 0; i < ordered.Count; i++)
                {
                    bedIds[i] = _nextId++;
                    mirOpen(xB[i], circRoomSplit, xB[i + 1], region.Y1, ordered[i].RoomType, bedIds[i]);
                }

                // circulation column centered on the door, snapped to a bedroom boundary when close
                double colHalf = MinRoomWidth;
                double colL = Clamp(doorX - colHalf * 0.5, x0, x1 - colHalf);
                colL = Clamp(SnapNear(colL, xB, 0.05), x0, x1 - colHalf);
                int cbId = _nextId++;
                mirOpen(colL, region.Y0, colL + colHalf, bedroomSpineSplit, "circulation", cbId);
                if (ordered.Count == 1)
                    mirOpen(x0, bedroomSpineSplit, x1, circRoomSplit, lastBed.RoomType, bedIds[0]);
                else if (ordered.Count == 2)
                {
                    double doorP = colL + colHalf / 2.0;
                    doorP = SnapNear(doorP, new double[] { xB[1] }, 0.05);
                    mirOpen(x0, bedroomSpineSplit, doorP, circRoomSplit, ordered[0].RoomType, bedIds[0]);
                    mirOpen(doorP, bedroomSpineSplit, x1, circRoomSplit, ordered[1].RoomType, bedIds[1]);
                }
                else
                {
                    double colLeft = Math.Min(xB[1], colL);
                    double colRight = Math.Max(xB[ordered.Count - 1], colL + colHalf);
                    if (colLeft - x0 > 0.3)
                        mirOpen(x0, bedroomSpineSplit, colLeft, circRoomSplit,
                                        ordered[0].RoomType, bedIds[0]);
                    mirOpen(colLeft, bedroomSpineSplit, colRight, circRoomSplit, "circulation", cbId);
                    if (x1 > colRight + 0.3)
                        mirOpen(colRight, bedroomSpineSplit, x1, circRoomSplit,
                                        ordered[ordered.Count - 1].RoomType, bedIds[ordered.Count - 1]);
                }

                if (roomH > 0.4)
                {
                    // service rooms fill the near strip on both sides of the column; each goes to
                    // the side with more free width left. An empty side joins its end bedroom.
                    var svcOrdered = serviceLeaves.OrderByDescending(r => r.AreaWeight).ToList();
                    double leftSpan = colL - x0;
                    double rightSpan = x1 - colL - colHalf;
                    var leftSvc = new List<PartitionNode>();
                    var rightSvc = new List<PartitionNode>();
                    double leftLoad = 0.0, rightLoad = 0.0;
                    foreach (var sv in svcOrdered)
                    {
                        bool preferLeft = leftSpan - leftLoad >= rightSpan - rightLoad;
                        double need = Math.Max(0.1, sv.AreaWeight) / roomH;
                        if (preferLeft && leftSpan > MinCell) { leftSvc.Add(sv); leftLoad += need; }
                        else if (rightSpan > MinCell) { rightSvc.Add(sv); rightLoad += need; }
                        else if (leftSpan > MinCell) { leftSvc.Add(sv); leftLoad += need; }
                    }

                    if (leftSvc.Count > 0)
                    {
                        double[] lw = ProportionalWidths(leftSvc, leftSpan, Math.Min(1.4, leftSpan / leftSvc.Count));
                        double lx = x0;
                        for (int k = 0; k < leftSvc.Count; k++)
                        {
                            double nx = k == leftSvc.Count - 1 ? colL : SnapNear(lx + lw[k], xB, 0.05);
                            if (nx <= lx + 0.05) continue;
                            mirOpen(lx, region.Y0, nx, bedroomSpineSplit, leftSvc[k].RoomType, _nextId++);
                            lx = nx;
                        }
                    }
                    else if (leftSpan > 0.3)
                        mirOpen(x0, region.Y0, colL, bedroomSpineSplit, ordered[0].RoomType, bedIds[0]);

                    if (rightSvc.Count > 0)
                    {
                        double[] rw = ProportionalWidths(rightSvc, rightSpan, Math.Min(1.4, rightSpan / rightSvc.Count));
                        double rx = colL + colHalf;
                        for (int k = 0; k < rightSvc.Count; k++)
                        {
                            double nx = k == rightSvc.Count - 1 ? x1 : SnapNear(rx + rw[k], xB, 0.05);
                            if (nx <= rx + 0.05) continue;
                            mirOpen(rx, region.Y0, nx, bedroomSpineSplit, rightSvc[k].RoomType, _nextId++);
                            rx = nx;
                        }
                    }
                    else if (rightSpan > 0.3)
                        mirOpen(colL + colHalf, region.Y0, x1, bedroomSpineSplit,
                                ordered[ordered.Count - 1].RoomType, bedIds[ordered.Count - 1]);
                }
                return;
            }

            // bedroom strip beside the living column, split among the bedrooms
            double[] wBd = ProportionalWidths(bedroomLeaves, x1 - livingSplit, MinRoomWidth);
            double bx = livingSplit, partialMillX = livingSplit;
            int sharedId = -1;
            int si = 0;
            while (si < bedroomLeaves.Count)
            {
                int ri = _nextId++;
                mirOpen(bx, circRoomSplit, bx + wBd[si], region.Y1, bedroomLeaves[si].RoomType, ri);
                if (si == bedroomLeaves.Count - 1) { sharedId = ri; partialMillX = bx; }
                bx += wBd[si];
                si += 1;
            }

            // corridor slab from the living column to the last bedroom; the rest of the slab
            // depth joins the last bedroom.
            _socialSplitX = livingLeft ? livingSplit : (x0 + x1 - livingSplit); // door-to-habitable-only split line
            double midX2 = partialMillX;
            if (midX2 - livingSplit < DoorWall)
                midX2 = Math.Min(livingSplit + MinServiceWidth, x1 - MinRoomWidth);

            int circRoomId = _nextId++;
            if (midX2 - livingSplit > DoorWall)
                mirOpen(livingSplit, bedroomSpineSplit, midX2, circRoomSplit, "circulation", circRoomId);
            if (x1 - midX2 > 0.3)
                mirOpen(midX2, bedroomSpineSplit, x1, circRoomSplit, bedroomLeaves[bedroomLeaves.Count - 1].RoomType, sharedId);

            // near strip: a circulation column beside the living column joins the corridor,
            // the service rooms share the remaining width.
            if (roomH < 0.4 || x1 - livingSplit < MinServiceWidth) return;

            double circW = Math.Min(MinServiceWidth, (x1 - livingSplit) * 0.30);
            mirOpen(livingSplit, region.Y0, livingSplit + circW, bedroomSpineSplit, "circulation", circRoomId);
            double rX0 = x1 - livingSplit - circW;
            if (rX0 < MinServiceWidth) return;

            var services = serviceLeaves.OrderByDescending(r => r.AreaWeight).ToList();
            var wLv = new List<double>();
            double sumA = 0;
            foreach (var r in services)
            {
                double raw = Math.Max(0.1, r.AreaWeight) / roomH;
                double w = Clamp(raw, 1.4, 3.5);
                wLv.Add(w);
                sumA += w;
            }
            if (sumA > rX0)
            {
                double s = rX0 / sumA;
                for (int i = 0; i < wLv.Count; i++) wLv[i] *= s;
                sumA = rX0;
            }
            double leftover = rX0 - sumA;
            if (leftover < 1.0 && sumA > 1e-6)
            {
                double s = rX0 / sumA;
                for (int i = 0; i < wLv.Count; i++) wLv[i] *= s;
                leftover = 0;
            }

            // the second service room goes last; a leftover of at least 1 m before it joins the
            // last bedroom.
            var reordered = new List<string>();
            var don = new List<int>();
            var dwn = new List<double>();
            for (int i = 0; i < services.Count; i++)
            {
                if (i == 1) continue;
                reordered.Add(services[i].RoomType);
                don.Add(_nextId++);
                dwn.Add(wLv[i]);
            }
            if (leftover >= 1.0)
            {
                reordered.Add(bedroomLeaves[bedroomLeaves.Count - 1].RoomType);
                don.Add(sharedId);
                dwn.Add(leftover);
            }
            if (services.Count > 1)
            {
                reordered.Add(services[1].RoomType);
                don.Add(_nextId++);
                dwn.Add(wLv[1]);
            }

            double[] xCandidates = new double[] { livingSplit, midX2, partialMillX, x1 };
            double xCur = livingSplit + circW;
            for (int i = 0; i < dwn.Count; i++)
            {
                double xOther = (i == dwn.Count - 1) ? x1 : SnapNear(xCur + dwn[i], xCandidates, 0.05);
                if (xOther <= xCur + 0.05) continue;
                mirOpen(xCur, region.Y0, xOther, bedroomSpineSplit, reordered[i], don[i]);
                xCur = xOther;
            }
        }

        /// <summary>
        /// Visit tree leaves in order, collecting facade-access leaves and service leaves
        /// (leaves without facade access plus every pocket). Circulation leaves are skipped.
        /// </summary>
        private static void CollectLeaves(PartitionNode n, List<PartitionNode> facadeRooms, List<PartitionNode> serviceRooms)
        {
            if (n == null) return;
            if (n.IsLeaf)
            {
                if (!String.Equals(n.RoomType, "circulation", StringComparison.OrdinalIgnoreCase))
                {
                    if (n.FacadeAccess) facadeRooms.Add(n);
                    else serviceRooms.Add(n);
                }
                if (n.Pockets != null)
                    foreach (var s in n.Pockets)
                        if (s != null) serviceRooms.Add(s);
            }
            else
            {
                CollectLeaves(n.A, facadeRooms, serviceRooms);
                CollectLeaves(n.B, facadeRooms, serviceRooms);
            }
        }

        /// <summary>
        /// Weight-proportional widths over totalW. Shares below minW are raised to it and the
        /// excess is taken from the shares above the floor, for up to four passes.
        /// </summary>
        private static double[] ProportionalWidths(List<PartitionNode> rooms, double totalW, double minW)
        {
            int n = rooms.Count;
            var ws = new double[n];
            double s = 0.0;
            for (int i = 0; i < n; i++) { ws[i] = Math.Max(0.1, rooms[i].AreaWeight); s += ws[i]; }
            for (int i = 0; i < n; i++) ws[i] = (ws[i] / s) * totalW;

            for (int iter = 0; iter < 4; iter++)
            {
                double over = 0.0, under = 0.0;
                for (int i = 0; i < n; i++)
                {
                    if (ws[i] < minW) { over += (minW - ws[i]); ws[i] = minW; }
                    else under += (ws[i] - minW);
                }
                if (over < 1e-6 || under < 1e-6) break;
                double sc = (under - over) / under;
                for (int i = 0; i < n; i++)
                    if (ws[i] > minW) ws[i] = minW + (ws[i] - minW) * sc;
            }
            return ws;
        }

        /// <summary>Social room types: living | dining | kitchen.</summary>
        private static bool IsSocialType(string t)
        {
            var lower = (t ?? "").ToLowerInvariant();
            return lower == "livingroom" || lower == "diningroom" || lower == "kitchen";
        }

        /// <summary>
        /// Snap x onto the first anchor closer than tol.
        /// </summary>
        private static double SnapNear(double x, double[] anchors, double tol)
        {
            foreach (var a in anchors)
                if (Math.Abs(x - a) < tol) return a;
            return x;
        }

        /// <summary>
        /// Explicit two-wing realization. A leaf root becomes one room over both regions. A
        /// social|private root puts A in the region holding the entrance and B in the other
        /// (swapped by the variant); an assignment that does not fit is retried swapped unless the
        /// variant already forced the swap.
        /// </summary>
        private bool TryRealizeWings(PartitionNode root, List<LayoutRegion> regions, double corridorW,
                                     LayoutVariant variant, double entranceX, Point3d entranceF,
                                     List<CellF> cells, out string reason)
        {
            reason = null;
            if (root == null) { reason = "no schema root"; return false; }

            LayoutRegion entReg = PickEntranceRegion(regions, entranceX, entranceF);
            LayoutRegion privReg = (entReg == regions[0]) ? regions[1] : regions[0];

            if (root.IsLeaf)
            {
                int id = _nextId++;
                foreach (var r in regions)
                    cells.Add(new CellF { R = new RectF { X0 = r.X0, Y0 = r.Y0, X1 = r.X1, Y1 = r.Y1 }, Type = root.RoomType, Id = id });
                _wingsEntranceF = entranceF.IsValid ? entranceF : EntranceOnRegion(entReg);
                return true;
            }
            if (root.Label != "social|private" || root.A == null || root.B == null)
            { reason = "root '" + (root.Label ?? root.RoomType) + "' is not social|private"; return false; }

            LayoutRegion sReg = entReg, pReg = privReg;
            bool swap = variant != null && variant.SwapWings;
            if (swap) { sReg = privReg; pReg = entReg; }
            if (!Fits(root.A, sReg) || !Fits(root.B, pReg))
            {
                if (swap) { reason = "swapped assignment does not fit"; return false; }
                var t = sReg; sReg = pReg; pReg = t;
                if (!Fits(root.A, sReg) || !Fits(root.B, pReg))
                {
                    reason = "fit: social min=" + Math.Round(root.A.MinAreaSum(), 1) + " priv min=" + Math.Round(root.B.MinAreaSum(), 1) +
                             " vs wings " + Math.Round(regions[0].Area, 1) + "/" + Math.Round(regions[1].Area, 1);
                    return false;
                }
            }

            // each wing anchors its door on the seam between the wings, or on the entrance when
            // the social wing contains it
            bool sharesEntrance = entranceF.IsValid
                && entranceF.X >= sReg.X0 - 0.05 && entranceF.X <= sReg.X1 + 0.05
                && entranceF.Y >= sReg.Y0 - 0.05 && entranceF.Y <= sReg.Y1 + 0.05;
            Point3d seam = SeamMidpoint(sReg, pReg);
            RealizeRegion(root.A, sReg, corridorW, cells, sharesEntrance ? entranceF : seam);
            RealizeRegion(root.B, pReg, corridorW, cells, seam);
            var sr = EntranceOnRegion(sReg);
            _wingsEntranceF = sharesEntrance ? entranceF : (sr.IsValid ? sr : entranceF);
            return true;
        }

        /// <summary>The whole partition tree fits inside the wing (min area + service ceiling).</summary>
        private static bool Fits(PartitionNode tree, LayoutRegion region)
        {
            if (region.Area < tree.MinAreaSum())
                return false;
            if (tree.AllService() && region.Area > Math.Max(0.1, tree.AreaSum()) * 3.0)
                return false;
            return true;
        }

        /// <summary>The region containing the entrance point; otherwise the region with the most
        /// circulation contact (above 0.2) that spans the entrance x; otherwise the region with the
        /// most circulation contact.</summary>
        private static LayoutRegion PickEntranceRegion(List<LayoutRegion> regions, double entranceX, Point3d entranceF)
        {
            if (entranceF.IsValid)
                foreach (var r in regions)
                    if (entranceF.X >= r.X0 - 0.05 && entranceF.X <= r.X1 + 0.05
                        && entranceF.Y >= r.Y0 - 0.05 && entranceF.Y <= r.Y1 + 0.05)
                        return r;
            LayoutRegion best = null;
            foreach (var r in regions)
                if (r.CircTotal > 0.2 && entranceX >= r.X0 - 0.01 && entranceX <= r.X1 + 0.01)
                    if (best == null || r.CircTotal > best.CircTotal)
                        best = r;
            if (best == null)
                foreach (var r in regions)
                    if (best == null || r.CircTotal > best.CircTotal)
                        best = r;
            return best;
        }

        /// <summary>Realizes one wing's partition tree in a local frame whose span axis runs along
        /// the wing's facade side (or the side opposite its circulation), then maps the cells back
        /// into the working frame. Deep wings use the double-loaded band.</summary>
        private void RealizeRegion(PartitionNode tree, LayoutRegion reg, double corridorW,
                                   List<CellF> cells, Point3d anchorF)
        {
            int facadeSide = reg.BestFacadeSide();
            if (facadeSide < 0) { int cs = reg.BestCircSide(); facadeSide = (cs >= 0) ? (cs ^ 1) : 0; }
            bool hSide = (facadeSide >= 2);
            double spanX = hSide ? reg.H : reg.W;
            double spanY = hSide ? reg.W : reg.H;
            // door anchor projected onto the local span axis, clamped to the span
            double anchorU = spanX * 0.5;
            if (anchorF.IsValid)
                anchorU = Math.Max(0, Math.Min(spanX, FrameToLocalU(anchorF.X, anchorF.Y, reg, facadeSide)));
            var wcs = new List<CellF>();
            var rr = new RectF { X0 = 0, Y0 = 0, X1 = spanX, Y1 = spanY };
            if (spanY > DeepDepth && corridorW > 0.05)
                DeepBandRealize(tree, rr, corridorW, anchorU, wcs);
            else
                Descend(tree, rr, true, corridorW, wcs);
            foreach (var c in wcs)
            {
                var mr = MapLocalRect(c.R, reg, facadeSide);
                c.R = mr;
                cells.Add(c);
            }
        }

        /// <summary>Projects a working-frame point onto the local span axis of a wing side:
        /// x-based for sides 0 and 1, y-based for the others.</summary>
        private static double FrameToLocalU(double x, double y, LayoutRegion reg, int side)
        {
            switch (side)
            {
                case 0:
                case 1: return x - reg.X0;
                default: return y - reg.Y0;
            }
        }

        /// <summary>Midpoint of the seam shared by two touching regions (within 0.35),
        /// or Unset when they share no seam.</summary>
        private static Point3d SeamMidpoint(LayoutRegion a, LayoutRegion b)
        {
            const double tol = 0.35;
            if (Math.Abs(a.X1 - b.X0) < tol || Math.Abs(b.X1 - a.X0) < tol)
            {
                double x = Math.Abs(a.X1 - b.X0) < tol ? (a.X1 + b.X0) * 0.5 : (a.X0 + b.X1) * 0.5;
                double y0 = Math.Max(a.Y0, b.Y0), y1 = Math.Min(a.Y1, b.Y1);
                if (y1 > y0) return new Point3d(x, (y0 + y1) * 0.5, 0);
            }
            if (Math.Abs(a.Y1 - b.Y0) < tol || Math.Abs(b.Y1 - a.Y0) < tol)
            {
                double y = Math.Abs(a.Y1 - b.Y0) < tol ? (a.Y1 + b.Y0) * 0.5 : (a.Y0 + b.Y1) * 0.5;
                double x0 = Math.Max(a.X0, b.X0), x1 = Math.Min(a.X1, b.X1);
                if (x1 > x0) return new Point3d((x0 + x1) * 0.5, y, 0);
            }
            return Point3d.Unset;
        }

        private static RectF MapLocalRect(RectF r, LayoutRegion reg, int side)
        {
            double ax, ay, bx, by;
            MapLocalPt(r.X0, r.Y0, reg, side, out ax, out ay);
            MapLocalPt(r.X1, r.Y1, reg, side, out bx, out by);
            return new RectF { X0 = Math.Min(ax, bx), Y0 = Math.Min(ay, by), X1 = Math.Max(ax, bx), Y1 = Math.Max(ay, by) };
        }

        private static void MapLocalPt(double u, double v, LayoutRegion reg, int side, out double x, out double y)
        {
            switch (side)
            {
                case 0: x = reg.X0 + u; y = reg.Y0 + v; break;
                case 1: x = reg.X0 + u; y = reg.Y1 - v; break;
                case 2: x = reg.X1 - v; y = reg.Y0 + u; break;
                default: x = reg.X0 + v; y = reg.Y0 + u; break;
            }
        }

        private static Point3d EntranceOnRegion(LayoutRegion reg)
        {
            int cs = reg.BestCircSide();
            if (cs < 0) return Point3d.Unset;
            double midX = (reg.X0 + reg.X1) * 0.5, midY = (reg.Y0 + reg.Y1) * 0.5;
            switch (cs)
            {
                case 0: return new Point3d(midX, reg.Y1 - 0.001, 0);
                case 1: return new Point3d(midX, reg.Y0 + 0.001, 0);
                case 2: return new Point3d(reg.X0 + 0.001, midY, 0);
                default: return new Point3d(reg.X1 - 0.001, midY, 0);
            }
        }

        private static List<Line> TransformLines(List<Line> lines, Transform t)
        {
            var outLines = new List<Line>();
            if (lines == null) return outLines;
            foreach (var line in lines)
            {
                Point3d p0 = line.From, p1 = line.To;
                p0.Transform(t); p1.Transform(t);
                outLines.Add(new Line(p0, p1));
            }
            return outLines;
        }

        /// <summary>Oblique split of a non-orthogonal boundary into two wings. Each wing realizes
        /// in its own long-axis aligned frame via RealizeObliqueWing; cells are clipped back to the
        /// wing polygon, and walls/doors are assembled from polygon seams.</summary>
        private bool TryRealizeObliqueWings(PartitionNode root, Polyline flat, List<Line> facadeF, List<Line> circF,
                                            Point3d entranceF, double corridorW, LayoutVariant variant,
                                            LayoutCandidate cand, Transform f2w, out string reason)
        {
            reason = null;
            if (root == null) { reason = "no schema root"; return false; }
            Polyline wingA, wingB;
            if (!RegionDecomposer.TryObliqueSplit(flat, variant != null && variant.SweepAlt,
                                                   out wingA, out wingB, out reason))
                return false;
            bool entranceInA = entranceF.IsValid
                ? PointInPolyF(entranceF, wingA)
                : OverlapWithSegments(wingA, circF) >= OverlapWithSegments(wingB, circF);
            Polyline privW = entranceInA ? wingA : wingB;
            Polyline socW = entranceInA ? wingB : wingA;

            var polyCells = new List<PolyCell>();
            Polyline realizeWing;
            if (root.IsLeaf)
            {
                int id = _nextId++;
                polyCells.Add(new PolyCell { PolyF = wingA, Type = root.RoomType, Id = id });
                polyCells.Add(new PolyCell { PolyF = wingB, Type = root.RoomType, Id = id });
                realizeWing = privW;
            }
            else
            {
                if (root.Label != "social|private" || root.A == null || root.B == null)
                { reason = "root '" + (root.Label ?? root.RoomType) + "' is not social|private"; return false; }
                bool swap = variant != null && variant.SwapWings;
                Polyline sW = swap ? socW : privW, pW = swap ? privW : socW;
                if (Math.Abs(AreaF(sW)) < root.A.MinAreaSum() || Math.Abs(AreaF(pW)) < root.B.MinAreaSum())
                {
                    if (swap) { reason = "swapped assignment does not fit"; return false; }
                    var t = sW; sW = pW; pW = t;
                    if (Math.Abs(AreaF(sW)) < root.A.MinAreaSum() || Math.Abs(AreaF(pW)) < root.B.MinAreaSum())
                    { reason = "wings too small for the program"; return false; }
                }
                RealizeObliqueWing(root.A, sW, facadeF, entranceF, corridorW, polyCells);
                RealizeObliqueWing(root.B, pW, facadeF, entranceF, corridorW, polyCells);
                realizeWing = sW;
            }
            if (polyCells.Count == 0) { reason = "no cells produced"; return false; }

            foreach (var pc in polyCells)
            {
                var world = new Polyline(pc.PolyF);
                world.Transform(f2w);
                cand.Rooms.Add(new ARoomCell
                {
                    RoomType = String.IsNullOrWhiteSpace(pc.Type) ? "room" : pc.Type,
                    Boundary = world, Area = Math.Abs(AreaF(pc.PolyF)), RoomId = pc.Id
                });
            }
            BuildWallsPoly(cand, polyCells, f2w);
            // entrance = the wing's own edge with circulation contact; degenerate -> given entrance.
            Point3d pubEnt = PublicEntrance(realizeWing, circF, entranceF);
            BuildDoorsPoly(cand, polyCells, flat, pubEnt.IsValid ? pubEnt : entranceF, f2w);
            return true;
        }

        /// <summary>Point on a wing edge with circulation contact of at least DoorWall, nearest
        /// the given spot and kept away from the edge's ends.</summary>
        private static Point3d PublicEntrance(Polyline wing, List<Line> circF, Point3d spot)
        {
            var best = Point3d.Unset;
            double bestD = double.MaxValue;
            for (int e = 0; e < wing.Count - 1; e++)
            {
                if (SegOverlapWithList(wing[e], wing[e + 1], circF) < DoorWall) continue;
                Point3d target = spot.IsValid ? spot
                    : wing[e] + (wing[e + 1] - wing[e]) * 0.5;
                Point3d q = ClosestOnSegF(target, wing[e], wing[e + 1]);
                double d = spot.IsValid ? q.DistanceTo(spot) : 0.0;
                if (d < bestD) { bestD = d; best = q; }
            }
            return best;
        }

        private static Point3d ClosestOnSegF(Point3d p, Point3d a, Point3d b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, len2 = dx * dx + dy * dy;
            double u = len2 < 1e-18 ? 0.0 : ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2;
            if (u < 0.05) u = 0.05; else if (u > 0.95) u = 0.95;
            return a + (b - a) * u;
        }

        /// <summary>Rotates the wing onto its axis (flipped so the facade reference lies on the +y'
        /// side of the centroid), realizes the tree inside the rotated bounding rectangle, and clips
        /// every cell back to the wing polygon, dropping slivers under 0.5 m².</summary>
        private void RealizeObliqueWing(PartitionNode tree, Polyline wing, List<Line> facadeF,
                                        Point3d entranceF, double corridorW, List<PolyCell> cellsPoly)
        {
            double axisA = WingAxisAngle(wing, facadeF);
            Transform rotW2L = Transform.Rotation(-axisA, Vector3d.ZAxis, Point3d.Origin);
            Polyline loc = new Polyline(wing);
            loc.Transform(rotW2L);
            var ref0 = WingFacadeRef(wing, facadeF);
            if (ref0.IsValid)
            {
                Point3d cent = PolylineCentroid(wing);
                Point3d rl = ref0; rl.Transform(rotW2L);
                Point3d cl = cent; cl.Transform(rotW2L);
                if (rl.Y < cl.Y) // facade reference on the internal side -> flip
                {
                    axisA += Math.PI;
                    rotW2L = Transform.Rotation(-axisA, Vector3d.ZAxis, Point3d.Origin);
                    loc = new Polyline(wing);
                    loc.Transform(rotW2L);
                }
            }
            Transform rotL2W = Transform.Rotation(axisA, Vector3d.ZAxis, Point3d.Origin);
            BoundingBox lb = loc.BoundingBox;
            var sf = new RectF { X0 = lb.Min.X, Y0 = lb.Min.Y, X1 = lb.Max.X, Y1 = lb.Max.Y };
            if (sf.W < 1.0 || sf.H < 1.0) return;

            // door anchor: the entrance when it lies in this wing, else the midpoint of the
            // wing's first and last vertices.
            Point3d instAnchor = entranceF.IsValid && PointInPolyF(entranceF, wing) ? entranceF
                : (wing[0] + wing[wing.Count - 2]) * 0.5;
            Point3d instLoc = instAnchor;
            instLoc.Transform(rotW2L);
            double anchorLoc = Math.Max(sf.X0, Math.Min(sf.X1, instLoc.X));

            var wcs = new List<CellF>();
            if (sf.H > DeepDepth && corridorW > 0.05)
                DeepBandRealize(tree, sf, corridorW, anchorLoc, wcs);
            else
                Descend(tree, sf, true, corridorW, wcs);

            foreach (var c in wcs)
            {
                var quad = new Polyline {
                    new Point3d(c.R.X0, c.R.Y0, 0), new Point3d(c.R.X1, c.R.Y0, 0),
                    new Point3d(c.R.X1, c.R.Y1, 0), new Point3d(c.R.X0, c.R.Y1, 0),
                    new Point3d(c.R.X0, c.R.Y0, 0) };
                quad.Transform(rotL2W);
                Polyline clip = CandidateClipper.IntersectRegionWithConvex(wing, quad);
                if (clip == null || Math.Abs(AreaF(clip)) < 0.5) continue;
                cellsPoly.Add(new PolyCell { PolyF = clip, Type = c.Type, Id = c.Id });
            }
        }

        /// <summary>Wing axis angle. An edge overlapping the facade by more than 0.3 wins, the
        /// one with the most overlap first; otherwise the longest edge.</summary>
        private static double WingAxisAngle(Polyline wing, List<Line> facadeF)
        {
            Vector3d best = Vector3d.Unset;
            double bestScore = -1.0;
            for (int e = 0; e < wing.Count - 1; e++)
            {
                Vector3d d = wing[e + 1] - wing[e];
                double len = d.Length;
                if (len < 0.3) continue;
                double ov = SegOverlapWithList(wing[e], wing[e + 1], facadeF);
                double score = ov > 0.3 ? 1000.0 + ov : len;
                if (score > bestScore) { bestScore = score; best = d; }
            }
            if (!best.IsValid || best.IsZero) return 0.0;
            return Math.Atan2(best.Y, best.X);
        }

        /// <summary>Orientation reference when the wing touches the facade:
        /// overlap-weighted midpoint of facade coverage. Unset means no usable overlap.</summary>
        private static Point3d WingFacadeRef(Polyline wing, List<Line> facadeF)
        {
            double wsum = 0.0, mx = 0.0, my = 0.0;
            for (int e = 0; e < wing.Count - 1; e++)
            {
                double ov = SegOverlapWithList(wing[e], wing[e + 1], facadeF);
                if (ov < 0.3) continue;
                Point3d mid = wing[e] + (wing[e + 1] - wing[e]) * 0.5;
                mx += mid.X * ov; my += mid.Y * ov; wsum += ov;
            }
            return wsum > 0.0 ? new Point3d(mx / wsum, my / wsum, 0.0) : Point3d.Unset;
        }

        /// <summary>Walls from polygon seams (shared segments of adjacent cells of different rooms).</summary>
        private void BuildWallsPoly(LayoutCandidate cand, List<PolyCell> cells, Transform f2w)
        {
            for (int a = 0; a < cells.Count; a++)
            for (int b = a + 1; b < cells.Count; b++)
            {
                if (cells[a].Id == cells[b].Id) continue;
                foreach (var sp in SharedSegments(cells[a].PolyF, cells[b].PolyF, 0.05))
                {
                    Point3d p0 = sp.From, p1 = sp.To;
                    p0.Transform(f2w); p1.Transform(f2w);
                    cand.RoomSeparationLines.Add(new Line(p0, p1));
                }
            }
        }

        /// <summary>Doors and reachability for polygon cells: a door on the longest seam between
        /// two rooms when it is at least DoorWall long, a breadth-first walk from circulation, and
        /// the entrance door (given point, entrance segment midpoint, or longest boundary edge midpoint).</summary>
        private void BuildDoorsPoly(LayoutCandidate cand, List<PolyCell> cells, Polyline flat, Point3d entranceF, Transform f2w)
        {
            var ids = new List<int>();
            foreach (var c in cells)
                if (!ids.Contains(c.Id)) ids.Add(c.Id);
            int rn = ids.Count;
            if (rn == 0) return;

            var roomCells = new List<List<PolyCell>>();
            var roomType = new string[rn];
            for (int i = 0; i < rn; i++) roomCells.Add(new List<PolyCell>());
            foreach (var c in cells) { int i = ids.IndexOf(c.Id); roomCells[i].Add(c); roomType[i] = c.Type; }

            var adj = new List<int>[rn];
            for (int i = 0; i < rn; i++) adj[i] = new List<int>();
            var doorAt = new Dictionary<long, Point3d>(); // door point (world frame) keyed by ordered pair
            for (int a = 0; a < rn; a++)
            {
                for (int b = a + 1; b < rn; b++)
                {
                    Line bestSeg = Line.Unset;
                    double bestLen = 0.0;
                    foreach (var ca in roomCells[a])
                        foreach (var cb in roomCells[b])
                            foreach (var seg in SharedSegments(ca.PolyF, cb.PolyF, 0.0))
                                if (seg.Length > bestLen) { bestLen = seg.Length; bestSeg = seg; }
                    if (bestLen < DoorWall) continue;
                    adj[a].Add(b); adj[b].Add(a);
                    Point3d dp = bestSeg.PointAt(0.5);
                    dp.Transform(f2w);
                    doorAt[(long)a * rn + b] = dp;
                    doorAt[(long)b * rn + a] = dp;
                }
            }

            int start = FindRoom(roomType, "circulation");
            if (start < 0) start = FindRoom(roomType, "livingRoom");
            if (start < 0)
            {
                double best = -1.0;
                for (int i = 0; i < rn; i++)
                {
                    double area = 0.0;
                    foreach (var pc in roomCells[i]) area += Math.Abs(AreaF(pc.PolyF));
                    if (area > best) { best = area; start = i; }
                }
            }

            var reached = new bool[rn];
            var queue = new Queue<int>();
            queue.Enqueue(start); reached[start] = true;
            while (queue.Count > 0)
            {
                int i = queue.Dequeue();
                if (IsServiceRoom(roomType[i])) continue;
                foreach (int j in adj[i])
                {
                    if (reached[j]) continue;
                    if (IsHabitable(roomType[i]) && IsHabitable(roomType[j])) continue;
                    reached[j] = true; queue.Enqueue(j);
                    if (doorAt.TryGetValue((long)i * rn + j, out Point3d dp))
                        cand.DoorPoints.Add(dp);
                }
            }

            for (int i = 0; i < rn; i++)
                if (!reached[i])
                    cand.Violations.Add("room " + roomType[i] + " not reachable from circulation");

            Point3d ent = entranceF;
            if (!ent.IsValid && _entranceSegF.IsValid) ent = _entranceSegF.PointAt(0.5);
            if (!ent.IsValid)
            {
                double longest = -1.0;
                for (int e = 0; e < flat.Count - 1; e++)
                {
                    double len = flat[e].DistanceTo(flat[e + 1]);
                    if (len > longest)
                    {
                        longest = len;
                        ent = flat[e] + (flat[e + 1] - flat[e]) * 0.5;
                    }
                }
            }
            ent.Transform(f2w);
            cand.DoorPoints.Add(ent);
        }

        /// <summary>Shared seam segments of two polygons: collinear overlapping edge parts,
        /// each at least minLen long.</summary>
        private static List<Line> SharedSegments(Polyline a, Polyline b, double minLen)
        {
            var out2 = new List<Line>();
            for (int e = 0; e < a.Count - 1; e++)
            {
                Point3d A0 = a[e], A1 = a[e + 1];
                double ax = A1.X - A0.X, ay = A1.Y - A0.Y;
                double alen = Math.Sqrt(ax * ax + ay * ay);
                if (alen < 1e-9) continue;
                double ux = ax / alen, uy = ay / alen;
                for (int f = 0; f < b.Count - 1; f++)
                {
                    Point3d B0 = b[f], B1 = b[f + 1];
                    double bx = B1.X - B0.X, by = B1.Y - B0.Y;
                    double blen = Math.Sqrt(bx * bx + by * by);
                    if (blen < 1e-9) continue;
                    if (Math.Abs(ux * (by / blen) - uy * (bx / blen)) > 0.02) continue; // parallel
                    double d1 = Math.Abs((B0.X - A0.X) * uy - (B0.Y - A0.Y) * ux);
                    double d2 = Math.Abs((B1.X - A0.X) * uy - (B1.Y - A0.Y) * ux);
                    if (d1 > 0.02 || d2 > 0.02) continue; // not collinear
                    double t1 = ((B0.X - A0.X) * ux + (B0.Y - A0.Y) * uy) / alen;
                    double t2 = ((B1.X - A0.X) * ux + (B1.Y - A0.Y) * uy) / alen;
                    double lo = Math.Max(0, Math.Min(t1, t2)), hi = Math.Min(1, Math.Max(t1, t2));
                    if ((hi - lo) * alen < Math.Max(minLen, 1e-6)) continue;
                    out2.Add(new Line(
                        new Point3d(A0.X + ux * lo * alen, A0.Y + uy * lo * alen, 0),
                        new Point3d(A0.X + ux * hi * alen, A0.Y + uy * hi * alen, 0)));
                }
            }
            return out2;
        }

        private static double OverlapWithSegments(Polyline wing, List<Line> segs)
        {
            double t = 0.0;
            for (int e = 0; e < wing.Count - 1; e++)
                t += SegOverlapWithList(wing[e], wing[e + 1], segs);
            return t;
        }

        private static double SegOverlapWithList(Point3d a, Point3d b, List<Line> segs)
        {
            if (segs == null) return 0.0;
            double ux = b.X - a.X, uy = b.Y - a.Y;
            double len = Math.Sqrt(ux * ux + uy * uy);
            if (len < 1e-9) return 0.0;
            ux /= len; uy /= len;
            double total = 0.0;
            foreach (var s in segs)
            {
                double sx = s.To.X - s.From.X, sy = s.To.Y - s.From.Y;
                double slen = Math.Sqrt(sx * sx + sy * sy);
                if (slen < 1e-9) continue;
                if (Math.Abs(ux * (sy / slen) - uy * (sx / slen)) > 0.05) continue; // parallel
                double d1 = Math.Abs((s.From.X - a.X) * uy - (s.From.Y - a.Y) * ux);
                double d2 = Math.Abs((s.To.X - a.X) * uy - (s.To.Y - a.Y) * ux);
                if (d1 > 0.1 && d2 > 0.1) continue; // not collinear
                double t1 = ((s.From.X - a.X) * ux + (s.From.Y - a.Y) * uy) / len;
                double t2 = ((s.To.X - a.X) * ux + (s.To.Y - a.Y) * uy) / len;
                double lo = Math.Max(0, Math.Min(t1, t2)), hi = Math.Min(1, Math.Max(t1, t2));
                if (hi > lo) total += (hi - lo) * len;
            }
            return total;
        }

        private static bool PointInPolyF(Point3d p, Polyline poly)
        {
            bool inside = false;
            for (int e = 0; e < poly.Count - 1; e++)
            {
                Point3d a = poly[e], b = poly[e + 1];
                double dx = b.X - a.X, dy = b.Y - a.Y, len2 = dx * dx + dy * dy;
                double u = len2 < 1e-18 ? 0.0 : ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2;
                if (u < 0) u = 0; else if (u > 1) u = 1;
                double fx = a.X + u * dx - p.X, fy = a.Y + u * dy - p.Y;
                if (fx * fx + fy * fy < 1e-4) return true; // on the border counts as inside
                if ((a.Y > p.Y) != (b.Y > p.Y))
                {
                    double xc = a.X + (p.Y - a.Y) / (b.Y - a.Y) * (b.X - a.X);
                    if (xc > p.X) inside = !inside;
                }
            }
            return inside;
        }

        private static double AreaF(Polyline poly)
        {
            double twice = 0.0;
            int n = poly.Count;
            if (n < 3) return 0.0;
            int last = (poly[0].DistanceTo(poly[n - 1]) <= 1e-9) ? n - 1 : n;
            for (int j = 0; j < last; j++)
            {
                Point3d p = poly[j], q = poly[(j + 1) % last];
                twice += p.X * q.Y - q.X * p.Y;
            }
            return twice * 0.5;
        }

        private List<Line> ComputeWalls(List<CellF> cells, Transform f2w)
        {
            var lines = new List<Line>();
            for (int a = 0; a < cells.Count; a++)
            {
                for (int b = a + 1; b < cells.Count; b++)
                {
                    if (cells[a].Id == cells[b].Id) continue; // cells of one room get no wall
                    if (SharedEdge(cells[a].R, cells[b].R, 0.05, out double x0, out double y0, out double x1, out double y1))
                        lines.Add(new Line(Pt(x0, y0, f2w), Pt(x1, y1, f2w)));
                }
            }
            return lines;
        }

        private bool SharedEdge(RectF a, RectF b, double minLen, out double x0, out double y0, out double x1, out double y1)
        {
            x0 = y0 = x1 = y1 = 0;
            if (Math.Abs(a.X1 - b.X0) < 1e-4 || Math.Abs(a.X0 - b.X1) < 1e-4)
            {
                double x = Math.Abs(a.X1 - b.X0) < 1e-4 ? a.X1 : a.X0;
                double y0b = Math.Max(a.Y0, b.Y0), y1b = Math.Min(a.Y1, b.Y1);
                if (y1b - y0b > minLen) { x0 = x; y0 = y0b; x1 = x; y1 = y1b; return true; }
            }
            if (Math.Abs(a.Y1 - b.Y0) < 1e-4 || Math.Abs(a.Y0 - b.Y1) < 1e-4)
            {
                double y = Math.Abs(a.Y1 - b.Y0) < 1e-4 ? a.Y1 : a.Y0;
                double x0b = Math.Max(a.X0, b.X0), x1b = Math.Min(a.X1, b.X1);
                if (x1b - x0b > minLen) { x0 = x0b; y0 = y; x1 = x1b; y1 = y; return true; }
            }
            return false;
        }

        private void BuildDoors(LayoutCandidate cand, List<CellF> cells, RectF root, double entranceFallbackX, Transform f2w, Polyline boundary)
        {
            var ids = cells.Select(c => c.Id).Distinct().ToList();
            int rn = ids.Count;
            if (rn == 0) return;

            var idx = new Dictionary<int, int>();
            for (int i = 0; i < rn; i++) idx[ids[i]] = i;
            var roomCells = new List<List<CellF>>();
            var roomType = new string[rn];
            for (int i = 0; i < rn; i++) roomCells.Add(new List<CellF>());
            foreach (var c in cells) { int i = idx[c.Id]; roomCells[i].Add(c); roomType[i] = c.Type; }

            var adj = new List<int>[rn];
            for (int i = 0; i < rn; i++) adj[i] = new List<int>();
            var doorAt = new Dictionary<long, Point3d>(); // door point (world frame) keyed by ordered pair
            for (int a = 0; a < rn; a++)
            {
                for (int b = a + 1; b < rn; b++)
                {
                    if (BestSharedEdge(roomCells[a], roomCells[b], out Point3d mid, out double len) && len >= DoorWall)
                    {
                        adj[a].Add(b); adj[b].Add(a);
                        Point3d w = Pt(mid.X, mid.Y, f2w);
                        doorAt[(long)a * (long)rn + (long)b] = w;
                        doorAt[(long)b * (long)rn + (long)a] = w;
                    }
                }
            }

            // BFS from circulation; service rooms are dead ends and two habitable rooms never
            // open into each other.
            int start = FindRoom(roomType, "circulation");
            if (start < 0) start = FindRoom(roomType, "livingRoom");
            if (start < 0)
            {
                double best = -1.0;
                for (int i = 0; i < rn; i++)
                {
                    double a = roomCells[i].Sum(c => c.R.Area);
                    if (a > best) { best = a; start = i; }
                }
            }

            var reached = new bool[rn];
            var queue = new Queue<int>();
            queue.Enqueue(start); reached[start] = true;
            while (queue.Count > 0)
            {
                int i = queue.Dequeue();
                bool trans = IsServiceRoom(roomType[i]);
                if (trans) continue;
                foreach (int j in adj[i])
                {
                    if (reached[j]) continue;
                    bool n = IsHabitable(roomType[j]);
                    if (IsHabitable(roomType[i]) && n) { continue; }
                    reached[j] = true; queue.Enqueue(j);
                    if (doorAt.TryGetValue((long)i * (long)rn + (long)j, out Point3d dp))
                        cand.DoorPoints.Add(dp);
                }
            }

            for (int i = 0; i < rn; i++)
                if (!reached[i])
                    cand.Violations.Add("room " + roomType[i] + " not reachable from circulation");

            cand.DoorPoints.Add(EntrancePoint(roomCells, roomType, root, entranceFallbackX, f2w, boundary));
        }

        private Point3d EntrancePoint(List<List<CellF>> roomCells, string[] roomType, RectF root, double fallbackX, Transform f2w, Polyline boundary)
        {
            if (_wingsEntranceF.IsValid)
            {
                var wpt = Pt(_wingsEntranceF.X, _wingsEntranceF.Y, f2w);
                if (boundary != null && boundary.Count > 1)
                {
                    Point3d bp = boundary.ClosestPoint(wpt);
                    if (wpt.DistanceTo(bp) > 0.05) return bp; // snap to the building boundary
                }
                return wpt;
            }

            int liv = FindRoom(roomType, "livingRoom");
            double ex = fallbackX;
            if (liv >= 0)
            {
                double lmx = roomCells[liv].Min(c => c.R.X0), lmxx = roomCells[liv].Max(c => c.R.X1);
                double lmid = (lmx + lmxx) * 0.5;
                if (!double.IsNaN(_socialSplitX))
                    ex = (lmid <= _socialSplitX) ? (_socialSplitX - DoorWall) : (_socialSplitX + DoorWall);
                else
                    ex = lmid;
                ex = Math.Max(lmx + 0.30, Math.Min(lmxx - 0.30, ex));
            }
            ex = Math.Max(root.X0, Math.Min(root.X1, ex));

            if (_entranceSegF.IsValid && _entranceSegF.Length > 1e-6)
            {
                double tSeg = _entranceSegF.ClosestParameter(new Point3d(ex, _entranceSegF.PointAt(0.5).Y, 0.0));
                double inset = Math.Min(0.45, 0.3 / _entranceSegF.Length);
                tSeg = Math.Max(inset, Math.Min(1.0 - inset, tSeg));
                var segPoint = _entranceSegF.PointAt(tSeg);
                return Pt(segPoint.X, segPoint.Y, f2w);
            }

            var ptF = Pt(ex, root.Y0 + 0.001, f2w);
            if (boundary != null && boundary.Count > 1)
            {
                Point3d bp = boundary.ClosestPoint(ptF);
                if (ptF.DistanceTo(bp) > 0.05) return bp; // snap to the building boundary
            }
            return ptF;
        }

        private bool BestSharedEdge(List<CellF> a, List<CellF> b, out Point3d mid, out double bestLen)
        {
            mid = Point3d.Unset; bestLen = 0.0;
            foreach (var ca in a)
                foreach (var cb in b)
                    if (SharedEdge(ca.R, cb.R, 0.0, out double ex0, out double ey0, out double ex1, out double ey1))
                    {
                        double L = Math.Sqrt((ex1 - ex0) * (ex1 - ex0) + (ey1 - ey0) * (ey1 - ey0));
                        if (L > bestLen) { bestLen = L; mid = new Point3d((ex0 + ex1) * 0.5, (ey0 + ey1) * 0.5, 0); }
                    }
            return bestLen > 0;
        }

        private static int FindRoom(string[] types, string t)
        {
            for (int i = 0; i < types.Length; i++)
                if (string.Equals(types[i], t, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        private static bool IsHabitable(string t)
        {
            var l = (t ?? "").ToLowerInvariant();
            return l == "livingroom" || l == "diningroom" || l == "bedroom";
        }

        private static bool IsServiceRoom(string t)
        {
            var l = (t ?? "").ToLowerInvariant();
            return l == "bathroom" || l == "storage" || l == "wc" || l == "toilet";
        }

        /// <summary>
        /// Proportional fraction clamped so both children keep their area floors at this node's
        /// region area and at least minDim along the span. Falls back to 0.5 when no value fits.
        /// </summary>
        private static double FeasibleFrac(double weightFrac, double minA, double minB, double regionArea, double span, double minDim)
        {
            double lo = Math.Max(0.05, Math.Max(regionArea > 0 ? minA / regionArea : 0, span > 0 ? minDim / span : 0));
            double hi = Math.Min(0.95, Math.Min(regionArea > 0 ? 1.0 - minB / regionArea : 1.0, span > 0 ? 1.0 - minDim / span : 1.0));
            if (lo > hi) return 0.5;
            return Math.Max(lo, Math.Min(hi, weightFrac));
        }

        private static double Clamp(double v, double lo, double hi)
        {
            return v < lo ? lo : (v > hi ? hi : v);
        }

        private void AddCell(LayoutCandidate cand, CellF c, Transform f2w)
        {
            RectF r = c.R;
            var quad = new[]
            {
                Pt(r.X0, r.Y0, f2w), Pt(r.X1, r.Y0, f2w),
                Pt(r.X1, r.Y1, f2w), Pt(r.X0, r.Y1, f2w), Pt(r.X0, r.Y0, f2w)
            };
            cand.Rooms.Add(new ARoomCell
            {
                RoomType = String.IsNullOrWhiteSpace(c.Type) ? "room" : c.Type,
                Boundary = new Polyline(quad), Area = r.Area, RoomId = c.Id
            });
        }

        private static Point3d Pt(double x, double y, Transform f2w)
        {
            var p = new Point3d(x, y, 0.0);
            p.Transform(f2w);
            return p;
        }

        private static Vector3d LongestEdgeDirection(Polyline p)
        {
            Vector3d best = Vector3d.XAxis;
            double bestLen = -1.0;
            for (int i = 0; i < p.Count - 1; i++)
            {
                Vector3d e = p[i + 1] - p[i];
                double l = e.Length;
                if (l > bestLen) { bestLen = l; best = e; }
            }
            best.Unitize();
            return best;
        }

        private static Point3d FacadeMidpoint(List<Line> facade)
        {
            if (facade == null || facade.Count == 0) return Point3d.Unset;
            double total = 0.0, mx = 0, my = 0, mz = 0;
            foreach (var l in facade)
            {
                double len = l.Length;
                if (len < 1e-6) continue;
                Point3d mid = l.From + (l.To - l.From) * 0.5;
                mx += mid.X * len; my += mid.Y * len; mz += mid.Z * len;
                total += len;
            }
            return total > 0 ? new Point3d(mx / total, my / total, mz / total) : Point3d.Unset;
        }

        private static Point3d PolylineCentroid(Polyline p)
        {
            var amp = AreaMassProperties.Compute(p.ToNurbsCurve());
            return amp != null ? amp.Centroid : p.CenterPoint();
        }
    }
}
