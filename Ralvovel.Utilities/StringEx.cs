/*
 * Static helpers for paths, command lines and shown strings. They mostly stand alone:
 * ExpandSequentialNumbers pads its numbers with SupplyZero, and the one-argument GetFileSizeString
 * calls the full form with Dynamic scale and Binary units.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Ralvovel.Utilities
{
    /// <summary>String and path helpers.</summary>
    public static class StringEx
    {
        public static string JoinPath(string path1, string path2)
        {
            return Path.Combine(path1, path2);
        }

        public static string CombinePath(string path1, string path2)
        {
            return Path.Combine(path1, path2);
        }

        /// <summary>Cuts s to at most max characters, ending with "..." when cut.</summary>
        public static string Abbreviate(string s, int max)
        {
            // Example: Abbreviate("abcdefgh", 6) gives "abc..."; a max below 3 makes Substring
            // throw when the string has to be cut.
            return s.Length <= max ? s : s.Substring(0, max - 3) + "...";
        }

        public static bool ContainsChar(string s, params char[] chars)
        {
            return s.IndexOfAny(chars) >= 0;
        }

        public static bool IsNullOrEmpty(string s)
        {
            return string.IsNullOrEmpty(s);
        }

        /// <summary>Whether the path is a root: "/", "\", "C:" or "C:\".</summary>
        public static bool IsRootPath(string path)
        {
            // Examples: "C:\" trims to "C:" and is a root; "/" trims to "" and is a root; "" fails
            // the length check; "C:\x" is not a root.
            string trimmed = path.TrimEnd('/', '\\');
            return path.Length > 0 && (trimmed.Length == 0 || (trimmed.Length == 2 && trimmed[1] == ':'));
        }

        /// <summary>Appends c unless s already ends with it; null counts as empty.</summary>
        public static string Postfix(string s, char c)
        {
            s = s ?? "";
            return s.Length > 0 && s[s.Length - 1] == c ? s : s + c;
        }

        /// <summary>Replaces %NAME% with the environment variable; unknown names stay.</summary>
        public static string ExpandEnvironmentStrings(string s)
        {
            return Environment.ExpandEnvironmentVariables(s);
        }

        /// <summary>Expands each [from-to] range of numbers: "img[01-03].png" gives img01.png, img02.png, img03.png.</summary>
        public static string[] ExpandSequentialNumbers(string s)
        {
            // Only the first [from-to] group is matched here; the remainder is expanded
            // recursively, so each group multiplies the results: "a[1-2]b[1-2]" gives a1b1, a1b2,
            // a2b1, a2b2.
            Match m = Regex.Match(s, @"\[(\d+)-(\d+)\]");
            if (!m.Success)
            {
                return new[] { s };
            }
            string head = s.Substring(0, m.Index);
            string[] tails = ExpandSequentialNumbers(s.Substring(m.Index + m.Length));
            // Digit runs too long for an int make int.Parse throw an OverflowException.
            int from = int.Parse(m.Groups[1].Value), to = int.Parse(m.Groups[2].Value);
            List<string> result = new List<string>();
            // The step follows the direction, so [3-1] counts 3, 2, 1; moving by one toward to, i
            // reaches it and the loop returns.
            for (int i = from; ; i += from <= to ? 1 : -1)
            {
                // Numbers are padded to the width of the from digits: [08-10] gives 08, 09, 10,
                // while [8-10] gives 8, 9, 10.
                string number = i.ToString().SupplyZero(m.Groups[1].Length);
                result.AddRange(tails.Select(tail => head + number + tail));
                if (i == to)
                {
                    return result.ToArray();
                }
            }
        }

        public static string GetFileSizeString(decimal size)
        {
            return GetFileSizeString(size, FileSizeScale.Dynamic, ByteScalePrefix.Binary);
        }

        /// <summary>Formats a size in bytes: "999 B", "1.5 KiB" (Binary, 1024) or "1.5 kB" (SI, 1000).</summary>
        public static string GetFileSizeString(decimal size, FileSizeScale scale, ByteScalePrefix prefix)
        {
            decimal unit = prefix == ByteScalePrefix.SI ? 1000 : 1024;
            // A fixed scale maps straight to a power: Byte gives 0, Kilo 1, Mega 2, Giga 3.
            int power = scale == FileSizeScale.Dynamic ? 0 : (int)scale - 1;
            // Dynamic divides a copy until it drops below unit, up to power 4. Example: 1536 in
            // Binary reaches 1.5 after one division, so power is 1 and the result is "1.5 KiB".
            for (decimal rest = size; scale == FileSizeScale.Dynamic && rest >= unit && power < 4; rest /= unit)
            {
                power++;
            }
            for (int i = 0; i < power; i++)
            {
                size /= unit;
            }
            string[] units = prefix == ByteScalePrefix.SI
                ? new[] { "B", "kB", "MB", "GB", "TB" }
                : new[] { "B", "KiB", "MiB", "GiB", "TiB" };
            // Bytes are shown without decimals and larger units with at most two; the invariant
            // culture makes the separators "," and "." whatever the user's locale.
            return size.ToString(power == 0 ? "#,0" : "#,0.##", CultureInfo.InvariantCulture) + " " + units[power];
        }

        public static string Join(this string[] values, string separator)
        {
            return string.Join(separator, values);
        }

        /// <summary>Splits at blanks; a "quoted part" belongs to one token and loses its quotes.</summary>
        public static string[] ParseCommandLineString(string s)
        {
            List<string> tokens = new List<string>();
            StringBuilder token = new StringBuilder();
            // pending marks that a token has started even with no characters yet, so a bare ""
            // yields an empty token.
            bool quoted = false, pending = false;
            foreach (char c in s)
            {
                if (c == '"')
                {
                    // A quote switches quoting on or off but is not kept: a"b c"d gives the single
                    // token ab cd.
                    quoted = !quoted;
                    pending = true;
                }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (pending)
                    {
                        tokens.Add(token.ToString());
                    }
                    token.Length = 0;
                    // Whitespace outside quotes ends the current token; further blanks add nothing
                    // because pending is false.
                    pending = false;
                }
                else
                {
                    token.Append(c);
                    pending = true;
                }
            }
            if (pending)
            {
                tokens.Add(token.ToString());
            }
            return tokens.ToArray();
        }

        /// <summary>Encloses s in q when it holds a blank, or always; an enclosed s stays as it is.</summary>
        public static string SupplyQuote(string s, char q, bool always)
        {
            // Examples with q '"' and always false: "a b" becomes "\"a b\"", "\"x\"" stays as it
            // is, and "x" stays unquoted.
            bool enclosed = s.Length > 1 && s[0] == q && s[s.Length - 1] == q;
            return !enclosed && (always || s.Any(char.IsWhiteSpace)) ? q + s + q : s;
        }

        public static string SupplyZero(this string s, int digits)
        {
            // PadLeft never shortens: "123" with 2 digits stays "123".
            return s.PadLeft(digits, '0');
        }

        /// <summary>Puts thousands separators into the leading digits: "1234567" gives "1,234,567".</summary>
        public static string SupplyComma(this string s)
        {
            int end = 0;
            while (end < s.Length && char.IsDigit(s[end]))
            {
                end++;
            }
            // Commas are inserted from the right end of the digit run toward the left, so the
            // earlier indexes stay valid. Example: "1234567.8" has end 7, gets commas at 4 and
            // then 1, and becomes "1,234,567.8"; a leading sign gives end 0 and leaves the string
            // as it is.
            for (int i = end - 3; i > 0; i -= 3)
            {
                s = s.Insert(i, ",");
            }
            return s;
        }
    }
}
