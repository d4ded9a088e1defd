using System;
using System.Collections.Generic;

namespace TelmeLor.Architecture
{
    /// <summary>
    /// One required room type in the program, e.g. "living room 30-40 m2".
    /// </summary>
    public class ARoomRequirement
    {
        public string RoomType { get; set; }

        /// <summary>Minimum acceptable room area in m² (0 = none).</summary>
        public double MinArea { get; set; }

        /// <summary>Maximum acceptable room area in m².</summary>
        public double MaxArea { get; set; }

        /// <summary>Short side / long side lower bound. Default 0.4.</summary>
        public double MinAspectRatio { get; set; } = 0.4;

        /// <summary>Hard rule: rooms of this type must touch the building facade.</summary>
        public bool RequiresFacade { get; set; } = false;

        /// <summary>Soft rule: facade adjacency of this room type is rewarded.</summary>
        public bool RequiresDaylight { get; set; } = false;

        /// <summary>How many instances of this room type exist. Default 1.</summary>
        public int Count { get; set; } = 1;

        public ARoomRequirement() { }

        public ARoomRequirement(string type, double minA, double maxA)
        {
            RoomType = type;
            MinArea = minA;
            MaxArea = maxA;
        }
    }

    /// <summary>Adjacency constraint between two room types.</summary>
    public class AAdjacencyRequirement
    {
        public string RoomA { get; set; }
        public string RoomB { get; set; }
        public EAdjacencyKind Kind { get; set; }

        public AAdjacencyRequirement() { }

        public AAdjacencyRequirement(string a, string b, EAdjacencyKind k)
        {
            RoomA = a;
            RoomB = b;
            Kind = k;
        }
    }

    /// <summary>
    /// Architectural brief: what the client wants INSIDE this zone.
    /// </summary>
    public class AUnitBrief
    {
        public EUnitType UnitType { get; set; } = EUnitType.none;

        /// <summary>Human label, e.g. "2-bed-60m2", "studio".</summary>
        public string ProgramName { get; set; } = "generic";

        /// <summary>Total minimum area required across all rooms (m²).</summary>
        public double TotalMinArea
        {
            get
            {
                double total = 0;
                foreach (var r in Rooms)
                    total += r.MinArea * (r.Count < 1 ? 1 : r.Count);
                return total;
            }
        }

        /// <summary>List of room requirements.</summary>
        public List<ARoomRequirement> Rooms { get; set; } = new List<ARoomRequirement>();

        /// <summary>Adjacency pairs requested for this unit.</summary>
        public List<AAdjacencyRequirement> Adjacencies { get; set; } = new List<AAdjacencyRequirement>();

        /// <summary>Circulation rule.</summary>
        public ECirculationRule Circulation { get; set; } = ECirculationRule.Auto;

        public EEntranceConstraint Entrance { get; set; } = EEntranceConstraint.Any;

        /// <summary>Checks the brief has rooms with consistent area ranges; reason explains a failure.</summary>
        public bool IsValid(out string reason)
        {
            reason = "ok";
            if (Rooms == null || Rooms.Count == 0)
            {
                reason = "no rooms";
                return false;
            }
            foreach (var r in Rooms)
            {
                if (r.MinArea > r.MaxArea)
                {
                    reason = $"room {r.RoomType} minArea>maxArea";
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>Scored outcome of one candidate layout vs the brief.</summary>
    public struct LayoutScore
    {
        public bool TypeMatch;
        public bool GeometryFits;
        public bool ProgramFits;
        public double Total;
        public List<string> Violations;

        public bool IsValid => TypeMatch && GeometryFits && ProgramFits;

        public static LayoutScore Invalid(string why)
        {
            return new LayoutScore
            {
                TypeMatch = false,
                GeometryFits = false,
                ProgramFits = false,
                Total = 0,
                Violations = new List<string> { why },
            };
        }
    }
}
