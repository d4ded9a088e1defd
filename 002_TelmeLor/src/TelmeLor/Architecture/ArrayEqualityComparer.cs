/*
 * Lets int arrays serve as value keys in hashed collections: arrays are equal when they hold the
 * same values in order, and the hash folds each element in order.
 */
using System.Collections.Generic;
using System.Linq;

namespace TelmeLor.Architecture
{
    /// <summary>
    /// Compares integer arrays by their contents.
    /// </summary>
    public class ArrayEqualityComparer : IEqualityComparer<int[]>
    {
        public bool Equals(int[] x, int[] y)
        {
            if (x == y) return true;
            if (x == null || y == null) return false;
            return x.SequenceEqual(y);
        }

        public int GetHashCode(int[] obj)
        {
            if (obj == null) return 0;

            int hash = 17;
            foreach (int value in obj)
                hash = hash * 31 + value.GetHashCode();
            return hash;
        }
    }
}
