namespace TelmeLor.Architecture
{
    /// <summary>
    /// An axis-aligned rectangle with four per-side facade and circulation
    /// values. The best side is the one whose value is greatest above 0.2,
    /// or −1 when none is.
    /// </summary>
    public class LayoutRegion
    {
        public double X0, Y0, X1, Y1;
        public double[] Facade = new double[4];
        public double[] Circ = new double[4];

        public double W { get { return X1 - X0; } }
        public double H { get { return Y1 - Y0; } }
        public double Area { get { return W * H; } }
        public double CircTotal { get { return Circ[0] + Circ[1] + Circ[2] + Circ[3]; } }

        public int BestFacadeSide() { return BestSide(Facade); }
        public int BestCircSide() { return BestSide(Circ); }

        private static int BestSide(double[] v)
        {
            int best = -1;
            double bv = 0.2;
            for (int i = 0; i < 4; i++) if (v[i] > bv) { bv = v[i]; best = i; }
            return best;
        }
    }
}
