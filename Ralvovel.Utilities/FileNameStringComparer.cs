/*
 * Orders file names naturally: CompareNumeric walks both strings with separate indexes, compares
 * digit runs by numeric value and other characters one at a time ignoring case, and Equals and
 * GetHashCode are built on top of it.
 */
using System;

namespace Ralvovel.Utilities
{
    /// <summary>Compares file names in natural order: runs of digits by their value, the rest ignoring case.</summary>
    [Serializable]
    public class FileNameStringComparer : StringComparer
    {
        public override int Compare(string x, string y)
        {
            return CompareNumeric(x, y);
        }

        public override bool Equals(string x, string y)
        {
            return Compare(x, y) == 0;
        }

        public override int GetHashCode(string obj)
        {
            // The name is upper-cased before hashing, so names that differ only in case hash
            // alike.
            return obj.ToUpperInvariant().GetHashCode();
        }

        public static int CompareNumeric(string x, string y)
        {
            if (x == null || y == null)
            {
                // Null sorts before any string, and two nulls are equal.
                return x == y ? 0 : (x == null ? -1 : 1);
            }
            int i = 0, j = 0;
            while (i < x.Length && j < y.Length)
            {
                if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
                {
                    int si = i, sj = j;
                    while (i < x.Length && char.IsDigit(x[i])) i++;
                    while (j < y.Length && char.IsDigit(y[j])) j++;
                    // Leading zeros are dropped so "007" and "7" compare alike; after that a
                    // longer run is the larger number, so "10" follows "9" without parsing, and
                    // long runs cannot overflow.
                    string a = x.Substring(si, i - si).TrimStart('0');
                    string b = y.Substring(sj, j - sj).TrimStart('0');
                    int r = a.Length != b.Length ? a.Length.CompareTo(b.Length) : string.CompareOrdinal(a, b);
                    if (r != 0)
                    {
                        return r;
                    }
                }
                else
                {
                    int r = string.Compare(x, i, y, j, 1, StringComparison.OrdinalIgnoreCase);
                    if (r != 0)
                    {
                        return r;
                    }
                    i++;
                    j++;
                }
            }
            // When one string runs out first, the one with more left sorts later. Otherwise the
            // whole strings decide: "a7" and "a07" tie digit-wise, and "a07" comes first because
            // '0' < '7'.
            int rest = (x.Length - i).CompareTo(y.Length - j);
            return rest != 0 ? rest : string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
        }
    }
}
