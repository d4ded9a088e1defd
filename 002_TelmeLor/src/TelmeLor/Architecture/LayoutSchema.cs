using System;
using System.Collections.Generic;
using System.Linq;

namespace TelmeLor.Architecture
{
    /// <summary>
    /// Data-driven space-program tree.
    ///
    /// Every leaf comes from the brief's room requirements; an optional
    /// <see cref="ProgramProfile"/> supplies the facade access, the instance
    /// count and the area weight of each room type.
    ///
    /// Structure:
    ///   root         = social (living/dining/kitchen) | private (all other rooms)
    ///   private      = with bedrooms: a corridor leaf followed by the facade rooms
    ///                   chained perpendicular to the facade, the non-facade rooms
    ///                   attached as pockets to one host wing;
    ///                   without bedrooms: grouped like the social rooms
    ///   social       = facade rooms split from non-facade rooms, then balanced by weight
    /// </summary>
    public class LayoutSchema
    {
        public string ProgramName { get; set; } = "generic";
        public PartitionNode Root { get; set; }
        public LayoutEntranceSpec Entrance { get; set; } = new LayoutEntranceSpec();
        public LayoutCirculation Circulation { get; set; } = new LayoutCirculation();
        public List<string> Notes { get; set; } = new List<string>();

        public static LayoutSchema FromBriefDefault(AUnitBrief brief)
        {
            return Build(brief, null, null);
        }

        public static LayoutSchema FromBriefDefault(AUnitBrief brief, LayoutVariant variant)
        {
            return Build(brief, null, variant);
        }

        /// <summary>Build the tree from the brief and the program profile.</summary>
        public static LayoutSchema FromProfile(AUnitBrief brief, ProgramProfile profile)
        {
            return Build(brief, profile, null);
        }

        /// <summary>Build the tree from the brief and the program profile plus a variant.</summary>
        public static LayoutSchema FromProfile(AUnitBrief brief, ProgramProfile profile, LayoutVariant variant)
        {
            return Build(brief, profile, variant);
        }

        private static LayoutSchema Build(AUnitBrief brief, ProgramProfile profile, LayoutVariant variant)
        {
            if (variant == null) variant = new LayoutVariant();
            var schema = new LayoutSchema();
            if (brief == null) return schema;
            schema.ProgramName = brief.ProgramName;

            // --- all rooms come from the brief requirements; the profile, when
            // given, supplies facade access, instance count and area weight. -------
            var rooms = new List<PartitionNode>();
            int bedroomCount = 0;
            foreach (var req in brief.Rooms)
            {
                if (req == null || string.IsNullOrWhiteSpace(req.RoomType)) continue;
                int count = req.Count < 1 ? 1 : req.Count;

                // facade/access preference comes from the data profile
                bool facade = ResolveFacade(req, profile);

                // duplicate-instance count from the data profile (non-facade rooms only)
                if (profile != null && !facade && profile.Has(req.RoomType))
                {
                    int fc = profile.Get(req.RoomType).Count;
                    if (fc > count) count = fc;
                }
                double weight = ResolveWeight(req, profile);
                // variant weight shift applied to social rooms
                if (variant.SocialRatioShift != 0 && IsSocial(req.RoomType)) weight = weight * (1.0 + variant.SocialRatioShift);
                double minA = req.MinArea > 0 ? req.MinArea : weight * 0.6;

                for (int i = 0; i < count; i++)
                {
                    rooms.Add(PartitionNode.Leaf(
                        req.RoomType,
                        weight,
                        minA,
                        facade: facade,
                        service: !facade));

                    if (IsType(req.RoomType, "bedroom")) bedroomCount++;
                }
            }
            if (rooms.Count == 0) return schema;

            var social = rooms.Where(n => IsSocial(n.RoomType)).ToList();
            var privateRooms = rooms.Where(n => !IsSocial(n.RoomType)).ToList();

            // a single circulation spine when there are bedrooms, none otherwise
            schema.Circulation.Topology = bedroomCount > 0 ? "single" : "none";
            schema.Circulation.WidthM = bedroomCount > 0
                ? Math.Max(1.0, Math.Min(1.3, 0.85 + 0.15 * bedroomCount)) : 0.0;

            PartitionNode socialNode = social.Count > 0 ? BuildGroup(social) : null;
            PartitionNode privateNode = null;
            if (privateRooms.Count > 0)
            {
                // private columns are parcelled perpendicular to the facade;
                // the non-facade rooms hang off one wing as pockets
                PartitionNode privateCore = bedroomCount > 0
                    ? BuildPrivateRooms(privateRooms, variant)
                    : BuildGroup(privateRooms);

                if (bedroomCount > 0)
                {
                    // corridor leaf in front of the private rooms
                    var corridor = PartitionNode.Leaf("circulation", 2.0, 1.5, false, true);
                    privateNode = PartitionNode.Split("circulation|rooms", corridor, privateCore);
                }
                else
                {
                    privateNode = privateCore;
                }
            }

            // root: social | private
            if (socialNode != null && privateNode != null)
                schema.Root = PartitionNode.Split("social|private", socialNode, privateNode);
            else
                schema.Root = socialNode ?? privateNode;

            return schema;
        }

        /// <summary>A general region of rooms. Splits facade-accessible rooms
        /// from non-facade rooms, otherwise balances them by weight.</summary>
        private static PartitionNode BuildGroup(List<PartitionNode> rooms)
        {
            if (rooms == null || rooms.Count == 0) return null;
            if (rooms.Count == 1) return rooms[0];

            var face = rooms.Where(r => r.FacadeAccess).ToList();
            var serv = rooms.Where(r => !r.FacadeAccess).ToList();
            if (face.Count > 0 && serv.Count > 0)
                return PartitionNode.Split("rooms|service", BuildGroup(face), BuildGroup(serv));

            return BalancedSplit(rooms);
        }

        /// <summary>
        /// Private (bedroom / bath …) rooms: the facade-accessible rooms are
        /// chained perpendicular to the facade; all non-facade rooms are
        /// attached as pockets to one host wing, by default the last one.
        /// Without facade rooms all rooms become columns.
        /// </summary>
        private static PartitionNode BuildPrivateRooms(List<PartitionNode> privateRooms, LayoutVariant variant)
        {
            var face = privateRooms.Where(r => r.FacadeAccess).ToList();
            var serv = privateRooms.Where(r => !r.FacadeAccess).ToList();

            if (face.Count == 0)
                return BuildColumns(privateRooms);

            if (serv.Count > 0)
            {
                // host wing for the pockets: the last wing, moved forward by PocketHostShift
                int hostIdx = face.Count - 1 - (variant != null ? variant.PocketHostShift : 0);
                if (hostIdx < 0) hostIdx = 0;
                if (hostIdx >= face.Count) hostIdx = face.Count - 1;
                face[hostIdx].Pockets = new List<PartitionNode>(serv);
            }

            return ChainPerp(face);
        }

        /// <summary>Parallel columns — for when there is no facade split yet.
        /// Facade-accessible (wing) rooms get the band first, then by weight.</summary>
        private static PartitionNode BuildColumns(List<PartitionNode> rooms)
        {
            if (rooms == null || rooms.Count == 0) return null;
            if (rooms.Count == 1) return rooms[0];

            var ordered = rooms.OrderByDescending(r => r.FacadeAccess).ThenByDescending(r => r.AreaWeight).ToList();
            return ChainPerp(ordered);
        }

        /// <summary>Columns laid out perpendicular to the facade (interior partition bands).</summary>
        private static PartitionNode ChainPerp(List<PartitionNode> rooms)
        {
            if (rooms.Count == 1) return rooms[0];
            var head = rooms[0];
            var tail = ChainPerp(rooms.Skip(1).ToList());
            var node = PartitionNode.Split("columns", head, tail);
            node.Orientation = "perpendicular";
            return node;
        }

        private static PartitionNode BalancedSplit(List<PartitionNode> rooms)
        {
            if (rooms.Count == 1) return rooms[0];
            var byW = rooms.OrderByDescending(r => r.AreaWeight).ToList();
            var a = new List<PartitionNode>();
            var b = new List<PartitionNode>();
            double wa = 0, wb = 0;
            foreach (var n in byW)
            {
                if (wa <= wb) { a.Add(n); wa += n.AreaWeight; }
                else { b.Add(n); wb += n.AreaWeight; }
            }
            if (a.Count == 0) { a.Add(b[0]); b.RemoveAt(0); }
            if (b.Count == 0) { b.Add(a[0]); a.RemoveAt(0); }
            return PartitionNode.Split("split", BuildGroup(a), BuildGroup(b));
        }

        // ---------------- helpers ----------------

        private static bool IsType(string t, string k)
        {
            return string.Equals(t, k, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Social rooms: living room, dining room and kitchen.</summary>
        private static bool IsSocial(string t)
        {
            string k = (t ?? "").ToLowerInvariant();
            return k == "livingroom" || k == "diningroom" || k == "kitchen";
        }

        /// <summary>Facade preference: the data profile is the authority
        /// when it actually carries facade data; otherwise the room type decides.</summary>
        private static bool ResolveFacade(ARoomRequirement req, ProgramProfile profile)
        {
            if (profile != null && profile.HasFacadeData && profile.Has(req.RoomType))
                return profile.Get(req.RoomType).FacadeAccess;

            return DefaultFacade(req.RoomType, req);
        }

        /// <summary>Area budget for a leaf: the data profile's average area if
        /// present, otherwise the brief requirement's mid-point.</summary>
        private static double ResolveWeight(ARoomRequirement req, ProgramProfile profile)
        {
            if (profile != null && profile.Has(req.RoomType))
            {
                double d = profile.Get(req.RoomType).AvgArea;
                if (d > 0) return d;
            }
            double mid = (req.MinArea + req.MaxArea) * 0.5;
            return mid <= 0 ? 1.0 : mid;
        }

        private static bool DefaultFacade(string type, ARoomRequirement req)
        {
            switch ((type ?? "").ToLowerInvariant())
            {
                case "livingroom": case "diningroom": case "bedroom": case "kitchen": return true;
                case "bathroom": case "storage": case "circulation": return false;
                default:
                    return req != null && (req.RequiresFacade || req.RequiresDaylight);
            }
        }
    }

    /// <summary>Binary partition node: either a leaf (has RoomType) or an interior split.</summary>
    public class PartitionNode
    {
        public string RoomType { get; set; }
        public double AreaWeight { get; set; } = 1.0;
        /// <summary>Split orientation; "perpendicular" for columns chained across the facade.</summary>
        public string Orientation { get; set; } = "auto";
        public double MinArea { get; set; }
        public bool FacadeAccess { get; set; }
        public bool IsService { get; set; }
        /// <summary>Non-facade rooms hanging off this wing.</summary>
        public List<PartitionNode> Pockets { get; set; }
        public string Label { get; set; }
        public PartitionNode A { get; set; }
        public PartitionNode B { get; set; }

        public bool IsLeaf { get { return !string.IsNullOrEmpty(RoomType); } }

        public static PartitionNode Leaf(string type, double area, double minArea, bool facade, bool service)
        {
            return new PartitionNode { RoomType = type, AreaWeight = area, MinArea = minArea, FacadeAccess = facade, IsService = service };
        }

        public static PartitionNode Split(string label, PartitionNode a, PartitionNode b)
        {
            return new PartitionNode { Label = label, A = a, B = b };
        }

        /// <summary>Total target area of this subtree (leaf weights).</summary>
        public double AreaSum()
        {
            if (IsLeaf) return Math.Max(0.1, AreaWeight);
            double s = 0;
            if (A != null) s += A.AreaSum();
            if (B != null) s += B.AreaSum();
            return s <= 0 ? 0.1 : s;
        }

        public double MinAreaSum()
        {
            if (IsLeaf)
            {
                double s = MinArea;
                if (Pockets != null) foreach (var p in Pockets) s += p.MinArea;
                return s;
            }
            double t = 0;
            if (A != null) t += A.MinAreaSum();
            if (B != null) t += B.MinAreaSum();
            return t;
        }

        public bool AnyFacade()
        {
            if (IsLeaf) return FacadeAccess;
            return (A != null && A.AnyFacade()) || (B != null && B.AnyFacade());
        }

        public bool AllService()
        {
            if (IsLeaf) return IsService;
            return (A == null || A.AllService()) && (B == null || B.AllService());
        }

        public string FirstRoomType()
        {
            if (IsLeaf) return RoomType;
            if (A != null) return A.FirstRoomType();
            if (B != null) return B.FirstRoomType();
            return "room";
        }
    }

    public class LayoutEntranceSpec
    {
        public string Side { get; set; } = "circulation";
        public double Param { get; set; } = 0.5;
    }

    public class LayoutCirculation
    {
        public string Topology { get; set; } = "single"; // single | none
        public double WidthM { get; set; } = 1.1;
    }

    public class LayoutVariant
    {
        public bool MirrorX;
        public bool SwapWings;
        public bool SweepAlt;
        /// <summary>How many wings the pocket host moves forward from the last wing.</summary>
        public int PocketHostShift;
        /// <summary>Relative weight increase applied to social rooms.</summary>
        public double SocialRatioShift;
        public bool RequiresWings => SwapWings || SweepAlt;
    }
}
