using System;
using Rhino.Geometry;

namespace TelmeLor.ArchComponents
{
    /// <summary>
    /// Serializable input for a door at a specific placement point.
    /// </summary>
    [Serializable]
    public struct ADoorLayoutInput
    {
        /// <summary>Gets or sets the placement point.</summary>
        public Point3d Position { get; set;}

        /// <summary>Gets or sets whether this door should flip the template on its sill normal.</summary>
        public bool Flip { get; set; }

        /// <summary>Gets or sets whether this door should reverse the spine normal inside the wall.</summary>
        public bool Reverse { get; set; }

        /// <summary>
        /// Optional stable identifier linking this opening input to a generated unit.
        /// Use -1 when no mapping is required.
        /// </summary>
        public int UnitId { get; set; }

        /// <summary>
        /// Optional unit width value attached to this opening input.
        /// </summary>
        public double Width { get; set; }

        /// <summary>
        /// Initializes a new input with no unit mapping.
        /// </summary>
        public ADoorLayoutInput(Point3d position, bool flip = false, bool reverse = false)
        {
            Position = position;
            Flip = flip;
            Reverse = reverse;
            UnitId = -1;
            Width = 0.0;
        }

        /// <summary>
        /// Initializes a new input and binds it to a generated unit identifier.
        /// </summary>
        public ADoorLayoutInput(Point3d position, bool flip, bool reverse, int unitId)
        {
            Position = position;
            Flip = flip;
            Reverse = reverse;
            UnitId = unitId;
            Width = 0.0;
        }
    }
}
