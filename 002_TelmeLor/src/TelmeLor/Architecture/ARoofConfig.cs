using System;

namespace TelmeLor.Architecture
{
    /// <summary>
    /// UserText-style storage for roof intent on an ABuilding.
    /// </summary>
    public class ARoofConfig
    {
        public ERoofStyle Style = ERoofStyle.Flat;

        /// <summary>Slope angle in degrees from horizontal. Used for Gable and Shed.</summary>
        public double PitchDegrees = 30.0;

        /// <summary>Per-building eave overhang distance.</summary>
        public double Overhang = 0.0;

        /// <summary>
        /// When true, only the topmost level receives a pitched cap; intermediate stories
        /// stay flat. When false, every level's roof follows the configured style.
        /// </summary>
        public bool TopLevelOnly = true;

        /// <summary>
        /// Gable-specific cap on the eave length.
        /// </summary>
        public double GableMaxEaveLength = 12.0;

        /// <summary>
        /// Optional shed-direction hint (degrees, 0 = +X, 90 = +Y).
        /// </summary>
        public double ShedDirectionDegrees = 0.0;

        public ARoofConfig()
        {
        }

        public static ARoofConfig Flat()
        {
            var c = new ARoofConfig();
            c.Style = ERoofStyle.Flat;
            return c;
        }

        public ARoofConfig Clone()
        {
            var c = new ARoofConfig();
            c.Style = Style;
            c.PitchDegrees = PitchDegrees;
            c.Overhang = Overhang;
            c.TopLevelOnly = TopLevelOnly;
            c.GableMaxEaveLength = GableMaxEaveLength;
            c.ShedDirectionDegrees = ShedDirectionDegrees;
            return c;
        }

        public bool Matches(ARoofConfig other)
        {
            if (other == null) return false;
            return Style == other.Style
                && TopLevelOnly == other.TopLevelOnly
                && Math.Abs(PitchDegrees - other.PitchDegrees) < 1e-9
                && Math.Abs(Overhang - other.Overhang) < 1e-9
                && Math.Abs(GableMaxEaveLength - other.GableMaxEaveLength) < 1e-9
                && Math.Abs(ShedDirectionDegrees - other.ShedDirectionDegrees) < 1e-9;
        }
    }
}
