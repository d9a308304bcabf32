// Stand-in for the outside library Galreren.Utilities (not served by any registry): only the members FenneVel calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galreren.Utilities.Extensions
{
    public static class NumericExtensions
    {
        public static bool IsOdd(this int value) => value % 2 != 0;

        public static double ToRadians(this double degrees) => degrees * Math.PI / 180.0;
    }

    public static class EnumerableExtensions
    {
        /// <summary>
        /// True when both sequences hold the same elements with the same multiplicities, in any order.
        /// </summary>
        public static bool ScrambledEquals<T>(this IEnumerable<T> list1, IEnumerable<T> list2)
        {
            var counts = new Dictionary<T, int>();
            int nulls = 0;
            foreach (T item in list1)
            {
                if (item == null) { nulls++; continue; }
                counts.TryGetValue(item, out int n);
                counts[item] = n + 1;
            }
            foreach (T item in list2)
            {
                if (item == null) { nulls--; continue; }
                if (!counts.TryGetValue(item, out int n) || n == 0)
                    return false;
                counts[item] = n - 1;
            }
            return nulls == 0 && counts.Values.All(n => n == 0);
        }

        /// <summary>
        /// Hash that ignores the order of the elements, consistent with <see cref="ScrambledEquals"/>.
        /// </summary>
        public static int GetHashCodeScrambled<T>(this IEnumerable<T> list)
        {
            int hash = 0, count = 0;
            foreach (T item in list)
            {
                hash = unchecked(hash + (item == null ? 0 : item.GetHashCode()));
                count++;
            }
            return unchecked(hash * 31 + count);
        }
    }
}
