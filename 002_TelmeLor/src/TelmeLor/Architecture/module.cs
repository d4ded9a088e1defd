/*
 * Plain data holder: integer node type plus list of widths.
 */
using System.Collections.Generic;

namespace TelmeLor.Architecture
{
    public class AiModularBuildingFixedLength
    {
        public int nodeType;
        public List<double> moduleWidth;
    }
}
