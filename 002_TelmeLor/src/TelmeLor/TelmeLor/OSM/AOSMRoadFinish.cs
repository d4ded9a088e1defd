/*
 * Pairs a street half width with a projected flag as a value key whose equality and hash use both
 * fields, and groups road, sidewalk and curb meshes into one set that can be copied mesh by mesh.
 */
using System;
using Rhino.Geometry;

namespace TelmeLor.OSM
{
    internal struct StreetMeshKey
    {
        public readonly double HalfWidth;
        public readonly bool Projected;

        public StreetMeshKey(double halfWidth, bool projected)
        {
            HalfWidth = halfWidth;
            Projected = projected;
        }

        public override int GetHashCode()
        {
            // XOR of both field hashes; keys that are equal under Equals always hash alike.
            return HalfWidth.GetHashCode() ^ Projected.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (!(obj is StreetMeshKey)) return false;
            var o = (StreetMeshKey)obj;
            // Half widths must match exactly, so 1.5 and 1.5000001 give different keys.
            return HalfWidth.Equals(o.HalfWidth) && Projected == o.Projected;
        }
    }

    public sealed class StreetMeshSet
    {
        public Mesh Road { get; private set; }
        public Mesh Sidewalk { get; private set; }
        public Mesh Curbs { get; private set; }

        public StreetMeshSet(Mesh road, Mesh sidewalk, Mesh curbs)
        {
            Road = road;
            Sidewalk = sidewalk;
            Curbs = curbs;
        }

        public StreetMeshSet Duplicate()
        {
            // Each non-null mesh is duplicated, so editing the copy leaves this set unchanged;
            // null parts stay null.
            return new StreetMeshSet(
                Road != null ? Road.DuplicateMesh() : null,
                Sidewalk != null ? Sidewalk.DuplicateMesh() : null,
                Curbs != null ? Curbs.DuplicateMesh() : null);
        }
    }

}
