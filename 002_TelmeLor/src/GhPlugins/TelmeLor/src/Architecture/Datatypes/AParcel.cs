using Rhino.Geometry;
using System.Collections.Generic;

namespace TelmeLor.Architecture
{
    public class AParcelAttributes
    {
        public Polyline Boundary { get; set; }
        /// <summary>
        /// Indices of the edges of the boundary polygon that lie on a street (i.e., face a road).
        /// </summary>
        public List<int> StreetEdgeIndices { get; set; }
        public bool IsCore { get; set; }

        // Constructor
        public AParcelAttributes(Polyline boundary, List<int> streetEdgeIndices)
        {
            Boundary = boundary;
            StreetEdgeIndices = streetEdgeIndices ?? new List<int>();
        }

        /// <summary>
        /// Retrieves the Line segments of the boundary that lie on a street.
        /// </summary>
        public List<Line> GetStreetEdges()
        {
            List<Line> edges = new List<Line>();
            if (Boundary == null || StreetEdgeIndices == null)
                return edges;

            foreach (int index in StreetEdgeIndices)
            {
                if (index >= 0 && index < Boundary.SegmentCount)
                {
                    edges.Add(Boundary.SegmentAt(index));
                }
            }
            return edges;
        }
    }
}
