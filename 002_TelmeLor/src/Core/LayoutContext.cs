using System;
using Rhino;

namespace TelmeLor.Architecture
{
    /// <summary>
    /// Shared context for rule-based layout: tolerance, seed, RNG.
    /// The same seed always yields the same random sequence, so results are reproducible.
    /// </summary>
    public class ALayoutContext
    {
        public double Tolerance { get; set; }

        public int Seed { get; set; }

        public System.Random Rng { get; private set; }

        public ALayoutContext(double tolerance, int seed)
        {
            Tolerance = tolerance;
            Seed = seed;
            Rng = new System.Random(seed);
        }

        /// <summary>
        /// Default context from the active Rhino document (no-throw if doc is null).
        /// </summary>
        public static ALayoutContext FromActiveDoc(int seed = 12345)
        {
            double tol = 0.001;
            try
            {
                tol = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            }
            catch
            {
                // No active document: keep default tolerance.
            }

            return new ALayoutContext(tol, seed);
        }

        public void Reseed()
        {
            Rng = new System.Random(Seed);
        }
    }
}
