/*
 * Plain data holders for mesh and boundary-representation geometry, with vertex data in flat
 * arrays and faces built from loops of integer vertex arrays.
 */
using System.Collections.Generic;

namespace TelmeLor
{
    public class AMesh
    {
        public double[] vertices { get; set; }
        public int[] triangles { get; set; }
        public double[] normals { get; set; }
    }
    public class ABrepLoop
    {
        public int[] vertices { get; set; }
    }
    public class ABrepFace
    {
        public List<ABrepLoop> loops { get; set; }
    }
    public class ABrep
    {
        public double[] vertices { get; set; }
        public List<ABrepFace> faces { get; set; }
    }
}
