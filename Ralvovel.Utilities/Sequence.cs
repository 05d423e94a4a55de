/*
 * Array helpers: collecting every equal element around a binary-search hit, and turning items into
 * strings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Ralvovel.Utilities
{
    public static class Sequence
    {
        /// <summary>Every element of the sorted array equal to value under the default comparer (as Array.Sort uses).</summary>
        public static T[] BinarySearchAll<T>(T[] sorted, T value)
        {
            // Array.BinarySearch may land on any of several equal elements, so the loops below
            // widen from the hit. Example: in [1,2,2,2,3], searching 2 may hit index 2; first
            // moves to 1 and last to 3, giving three 2s.
            int index = Array.BinarySearch(sorted, value);
            if (index < 0)
            {
                return new T[0];
            }
            Comparer<T> comparer = Comparer<T>.Default;
            int first = index, last = index;
            while (first > 0 && comparer.Compare(sorted[first - 1], value) == 0)
            {
                first--;
            }
            while (last < sorted.Length - 1 && comparer.Compare(sorted[last + 1], value) == 0)
            {
                last++;
            }
            return sorted.Skip(first).Take(last - first + 1).ToArray();
        }

        public static string[] ToStringArray(IEnumerable items)
        {
            // Convert.ToString turns null items into empty strings.
            return items.Cast<object>().Select(Convert.ToString).ToArray();
        }
    }
}
