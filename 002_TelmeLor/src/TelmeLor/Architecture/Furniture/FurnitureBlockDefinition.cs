/*
 * Defines the data a furniture block carries once read from the catalog JSON: size, clearances,
 * placement rules and free-form affordances.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace TelmeLor.Architecture.Furniture
{
    public class PlacementConstraints
    {
        public bool RequiresWall { get; set; }
        public double MinWallLength { get; set; }
        public bool AvoidDoorProximity { get; set; }
        public bool AvoidWindowProximity { get; set; }
        public double MinDoorDistance { get; set; }
        public string PreferredOrientation { get; set; }
        public string PlacementPreference { get; set; }
        /// <summary>
        /// Four quarter turns, unless the catalog entry supplies its own list.
        /// </summary>
        public double[] AllowedRotationsDeg { get; set; } = new double[] { 0, 90, 180, 270 };
    }

    public class FurnitureBlock
    {
        public string Id { get; set; }
        public string RoomType { get; set; }
        public EPlacementType PlacementType { get; set; }
        public string SizeCategory { get; set; }

        public double BboxX { get; set; }
        public double BboxY { get; set; }
        public double BboxZ { get; set; }

        public double ClearanceFront { get; set; }
        public double ClearanceBack { get; set; }
        public double ClearanceLeft { get; set; }
        public double ClearanceRight { get; set; }

        /// <summary>
        /// Both start non-null, so callers can read Constraints and Affordances even on a block
        /// built without them.
        /// </summary>
        public PlacementConstraints Constraints { get; set; } = new PlacementConstraints();
        public Dictionary<string, object> Affordances { get; set; } = new Dictionary<string, object>();

        public double GetEffectiveFootprintX()
        {
            return BboxX + ClearanceLeft + ClearanceRight;
        }

        public double GetEffectiveFootprintY()
        {
            return BboxY + ClearanceFront + ClearanceBack;
        }

        /// <summary>
        /// The bounding box is grown by the clearance on each side: a 2 by 1 box with 0.5 clearance
        /// all round gives 3 by 2, area 6.
        /// </summary>
        public double GetEffectiveArea()
        {
            return GetEffectiveFootprintX() * GetEffectiveFootprintY();
        }
    }
}
