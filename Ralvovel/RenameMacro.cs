/*
 * Turns a rename template such as "<bn>_<c:1:3>.<e>" into one new name per file. Parse splits the
 * template into literal text and bracketed macros, looks each macro name up in a shared,
 * case-insensitive table and builds the registered item type with its colon-separated parameters;
 * for nestable items the last parameter is parsed again as an inner template. The Expand overloads
 * parse the template once into a root item and ask it for a string per file, passing the file's
 * position as the index that counters use. RenameErrorsToString separately turns error flags into
 * localized text.
 */
namespace Ralvovel
{
    using System;
    using System.Linq;
    using System.Collections.Generic;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Security.Cryptography;

    using Ralvovel.IO;
    using Ralvovel.Utilities;

    using static Ralvovel.Resource;

    public static class RenameMacro
    {
        /// <summary>
        /// Maps each macro name and alias to the item type built for it; names match regardless of
        /// case, so "N" and "n" both select the file name item. Parse reads it and AddMacro and
        /// RemoveMacro change it, so registration changes affect every later parse.
        /// </summary>
        static Dictionary<string, Type> macroDictionary = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Registers the built-in macros under short and long aliases; a duplicate name here would
        /// make Dictionary.Add throw while the type initializer runs.
        /// </summary>
        static RenameMacro()
        {
            macroDictionary.Add("n", typeof(FileNameRenameMacroItem));
            macroDictionary.Add("name", typeof(FileNameRenameMacroItem));

            macroDictionary.Add("bn", typeof(FileBaseNameRenameMacroItem));
            macroDictionary.Add("basename", typeof(FileBaseNameRenameMacroItem));

            macroDictionary.Add("e", typeof(FileExtensionRenameMacroItem));
            macroDictionary.Add("ext", typeof(FileExtensionRenameMacroItem));
            macroDictionary.Add("extension", typeof(FileExtensionRenameMacroItem));

            macroDictionary.Add("c", typeof(SequentialNumberRenameMacroItem));
            macroDictionary.Add("count", typeof(SequentialNumberRenameMacroItem));

            macroDictionary.Add("size", typeof(FileSizeRenameMacroItem));
            macroDictionary.Add("s", typeof(FileSizeRenameMacroItem));

            macroDictionary.Add("dt", typeof(DateTimeRenameMacroItem));
            macroDictionary.Add("datetime", typeof(DateTimeRenameMacroItem));

            macroDictionary.Add("tr", typeof(TrimRenameMacroItem));
            macroDictionary.Add("trim", typeof(TrimRenameMacroItem));

            macroDictionary.Add("trc", typeof(TrimCharRenameMacroItem));
            macroDictionary.Add("trch", typeof(TrimCharRenameMacroItem));
            macroDictionary.Add("trimchar", typeof(TrimCharRenameMacroItem));

            macroDictionary.Add("tl", typeof(ToLowerRenameMacroItem));
            macroDictionary.Add("lower", typeof(ToLowerRenameMacroItem));
            macroDictionary.Add("tolower", typeof(ToLowerRenameMacroItem));

            macroDictionary.Add("tu", typeof(ToUpperRenameMacroItem));
            macroDictionary.Add("upper", typeof(ToUpperRenameMacroItem));
            macroDictionary.Add("toupper", typeof(ToUpperRenameMacroItem));

            macroDictionary.Add("sub", typeof(SubstringRenameMacroItem));
            macroDictionary.Add("substring", typeof(SubstringRenameMacroItem));

            macroDictionary.Add("rep", typeof(ReplaceRenameMacroItem));
            macroDictionary.Add("replace", typeof(ReplaceRenameMacroItem));

            macroDictionary.Add("md5", typeof(Md5HashRenameMacroItem));

            macroDictionary.Add("sha1", typeof(Sha1HashRenameMacroItem));
        }

        /// <summary>
        /// Types not derived from RenameMacroItem are rejected with ArgumentException, and
        /// Dictionary.Add also throws when the name, compared without case, is already taken. Parse
        /// builds the type through Activator.CreateInstance, so it needs a public parameterless
        /// constructor.
        /// </summary>
        public static void AddMacro(string name, Type type)
        {
            if (type.IsSubclassOf(typeof(RenameMacroItem)))
            {
                macroDictionary.Add(name, type);
            }
            else
            {
                throw new ArgumentException();
            }
        }

        /// <summary>
        /// Returns false when no macro has that name; removing one alias leaves the others, so "n"
        /// can go while "name" still works.
        /// </summary>
        public static bool RemoveMacro(string name)
        {
            return macroDictionary.Remove(name);
        }

        /// <summary>
        /// Wraps each path in a FileInfo and delegates to the FileInfo overload, so results keep
        /// the order of files.
        /// </summary>
        static public string[] Expand(string source, string[] files)
        {
            var fileInfos = from file in files
                            select new FileInfo(file);

            return Expand(source, fileInfos.ToArray());
        }

        /// <summary>
        /// Parses source once and reuses the root for every file; the array position becomes the
        /// index, so a counter with start 1 and step 1 yields 1 for the first file and 3 for the
        /// third.
        /// </summary>
        static public string[] Expand(string source, FileInfo[] files)
        {
            if (source == null)
            {
                throw new ArgumentNullException();
            }

            NestableRenameMacroItem root = new NestableRenameMacroItem();
            root.Items.AddRange(Parse(source));

            string[] result = new string[files.Length];

            for (int i = 0; i < files.Length; i++)
            {
                var info = files[i];
                result[i] = root.GetString(info, i);
            }

            return result;
        }

        /// <summary>
        /// Writes NewName of each entry in place without touching the disk; renaming is left to
        /// RenameInfo.Rename.
        /// </summary>
        public static void Expand(string source, RenameInfo[] infos)
        {
            if (source == null)
            {
                throw new ArgumentNullException();
            }

            var fileInfos = new FileInfo[infos.Length];

            for (int i = 0; i < infos.Length; i++)
            {
                // A path the FileInfo constructor rejects is stored as null instead of stopping
                // the batch; the built-in file-based items then yield an empty string for that
                // entry, while literals and counters still contribute.
                try
                {
                    fileInfos[i] = new FileInfo(infos[i].Path);
                }
                catch
                {
                    fileInfos[i] = null;
                }
            }

            NestableRenameMacroItem root = new NestableRenameMacroItem();
            root.Items.AddRange(Parse(source));

            // The index is the position in infos even for null entries, so counters stay aligned
            // with the array.
            for (int i = 0; i < fileInfos.Length; i++)
            {
                infos[i].NewName = root.GetString(fileInfos[i], i);
            }
        }

        /// <summary>
        /// Each pass of the loop takes the first top-level bracket pair: the text before it becomes
        /// a literal item, the bracket content becomes a macro item, and the text after it is
        /// scanned next. For "a&lt;n&gt;b" the result is a literal "a", a file name item and a
        /// literal "b".
        /// </summary>
        static public RenameMacroItem[] Parse(string source)
        {
            List<RenameMacroItem> result = new List<RenameMacroItem>();

            string left;
            string middle;
            string right;

            while (ParseBlacket(source, out left, out middle, out right))
            {
                // The remainder after the closing bracket feeds the next pass or, when no pair is
                // left, the trailing literal below.
                source = right;

                // The left text is added even when empty, as for a template that starts with a
                // bracket.
                RenameMacroItem item1 = new LiteralTextMacroItem();
                item1.ReceiveParameter(new string[] { left });
                result.Add(item1);

                // Splits the bracket content only on colons at nesting depth zero: depth rises on
                // '<' and falls on '>' as each character passes, and only a ':' seen at depth 0
                // becomes a null-character separator. For "rep:a:b:<tl:<n>>" this gives "rep",
                // "a", "b" and "<tl:<n>>", keeping the inner colon with its template.
                int depth = 0;
                var parameters = new string(middle.Select(ch => (depth += ch == '<' ? 1 : ch == '>' ? -1 : 0) == 0 && ch == ':' ? '\0' : ch).ToArray()).Split('\0');

                Type type;

                // parameters[0] is the macro name; a name not in the table adds no item, so that
                // bracket and its content vanish from the output while the surrounding literals
                // stay.
                if (macroDictionary.TryGetValue(parameters[0], out type))
                {
                    // Nestable items treat the last parameter as an inner template and receive the
                    // rest, name included, as parameters: for "tl:<n>" the item gets ["tl"] and
                    // its children come from parsing "<n>". With a bare name such as "<tl>", the
                    // name itself is the last parameter, so the item gets an empty array and its
                    // child is the literal "tl".
                    if (type.IsSubclassOf(typeof(NestableRenameMacroItem)))
                    {
                        NestableRenameMacroItem item = (NestableRenameMacroItem)Activator.CreateInstance(type);

                        int lastIndex = parameters.Length - 1;
                        string[] innerParameter = new string[lastIndex];
                        Array.Copy(parameters, 0, innerParameter, 0, lastIndex);

                        item.ReceiveParameter(innerParameter);
                        item.Items.AddRange(Parse(parameters[lastIndex]));
                        result.Add(item);
                    }
                    else
                    {
                        // Plain items get the full array, so their own parameters start at index
                        // 1, as every built-in ReceiveParameter loop assumes.
                        RenameMacroItem item = (RenameMacroItem)Activator.CreateInstance(type);
                        item.ReceiveParameter(parameters);
                        result.Add(item);
                    }
                }
            }

            // Text after the last closing bracket, or the whole template when no bracket pair
            // closes, becomes a final literal.
            if (!StringEx.IsNullOrEmpty(source))
            {
                RenameMacroItem item = new LiteralTextMacroItem();
                item.ReceiveParameter(new String[] { source });
                result.Add(item);
            }

            return result.ToArray();
        }

        /// <summary>
        /// Finds the first top-level '&lt;'...'&gt;' pair by counting depth, so nested brackets
        /// stay inside middle, and a '&gt;' met before any '&lt;' is skipped because it needs an
        /// open bracket. For "x&lt;tl:&lt;n&gt;&gt;y" it returns left "x", middle "tl:&lt;n&gt;"
        /// and right "y". When no pair closes, as in "a&lt;b", all three outputs are null and it
        /// returns false.
        /// </summary>
        static public bool ParseBlacket(
            string source,
            out string left,
            out string middle,
            out string right)
        {
            int blacket = 0;
            int start = -1;
            int end = -1;

            for (int j = 0; j < source.Length; j++)
            {
                if (source[j] == '<')
                {
                    if (blacket == 0)
                    {
                        // Only the outermost '<' marks the start; inner ones just raise the depth.
                        start = j;
                    }

                    blacket++;
                }
                else if (blacket > 0 && source[j] == '>')
                {
                    blacket--;

                    // Stops at the '>' that brings depth back to zero, leaving later brackets for
                    // the next call.
                    if (blacket == 0)
                    {
                        end = j;
                        break;
                    }
                }
            }

            if (start == -1 || end == -1)
            {
                right = left = middle = null;
                return false;
            }

            left = source.Substring(0, start);
            middle = source.Substring(start + 1, end - start - 1);
            right = source.Substring(end + 1);

            return true;
        }

        /// <summary>
        /// Yields the live dictionary lazily, so adding or removing a macro while enumerating makes
        /// the enumerator throw.
        /// </summary>
        static public IEnumerable<KeyValuePair<string, Type>> Macros
        {
            get
            {
                foreach (var i in macroDictionary) yield return i;
            }
        }

        /// <summary>
        /// Appends the localized message for each listed flag set in errors, in a fixed order and
        /// with no separator; when none of them is set the result is an empty string.
        /// </summary>
        static public string RenameErrorsToString(RenameErrors errors)
        {
            var result = new StringBuilder();

            if ((errors & RenameErrors.IOError) > 0)
            {
                result.Append(Language.Get("RenameIOError"));
            }

            if ((errors & RenameErrors.NotExists) > 0)
            {
                result.Append(Language.Get("RenameNotExists"));
            }

            if ((errors & RenameErrors.AlreadyExists) > 0)
            {
                result.Append(Language.Get("RenameAlreadyExists"));
            }

            if ((errors & RenameErrors.DuplicatedName) > 0)
            {
                result.Append(Language.Get("RenameDuplicatedName"));
            }

            if ((errors & RenameErrors.DuplicatedFile) > 0)
            {
                result.Append(Language.Get("RenameDuplicatedFile"));
            }

            if ((errors & RenameErrors.FileNameError) > 0)
            {
                result.Append(Language.Get("RenameFileNameError"));
            }

            return result.ToString();
        }

        /// <summary>
        /// Holds fixed template text; ReceiveParameter keeps only the first element, so Parse wraps
        /// the text in a one-element array.
        /// </summary>
        public sealed class LiteralTextMacroItem : RenameMacroItem
        {
            public string Text { get; set; }

            public override void ReceiveParameter(string[] prms)
            {
                Text = prms[0];
            }

            public override string GetString(FileInfo info, int index)
            {
                return Text;
            }
        }

        /// <summary>
        /// Returns an empty string for a null FileInfo, which Expand stores for paths it could not
        /// wrap; the base name and extension items below do the same.
        /// </summary>
        public class FileNameRenameMacroItem : RenameMacroItem
        {
            public override string GetString(FileInfo info, int index)
            {
                return info == null ? "" : info.Name;
            }
        }

        public class FileBaseNameRenameMacroItem : RenameMacroItem
        {
            public override string GetString(FileInfo info, int index)
            {
                return info == null ? "" : info.BaseName;
            }
        }

        public class FileExtensionRenameMacroItem : RenameMacroItem
        {
            public override string GetString(FileInfo info, int index)
            {
                return info == null ? "" : info.Extension;
            }
        }

        public class SequentialNumberRenameMacroItem : RenameMacroItem
        {
            public int StartNumber { get; set; }
            public int Digits { get; set; }
            public int Step { get; set; }

            /// <summary>
            /// Positions 1 to 3 are start, digits and step; any that do not parse as int keep the
            /// defaults 0, 0 and 1, so "&lt;c:x:3&gt;" still starts at 0 with 3 digits.
            /// </summary>
            public override void ReceiveParameter(string[] prms)
            {
                StartNumber = 0;
                Digits = 0;
                Step = 1;

                for (int i = 1; i < prms.Length; i++)
                {
                    int val;
                    if (int.TryParse(prms[i], out val))
                    {
                        switch (i)
                        {
                            case 1:
                                StartNumber = val;
                                break;
                            case 2:
                                Digits = val;
                                break;
                            case 3:
                                Step = val;
                                break;
                        }
                    }
                }
            }

            /// <summary>
            /// The value depends only on the index, never the file: "&lt;c:1:3:2&gt;" gives 1 + 2 *
            /// 2 = 5 for the third file, and that text is passed to SupplyZero with 3.
            /// </summary>
            public override string GetString(FileInfo info, int index)
            {
                return (StartNumber + Step * index).ToString().SupplyZero(Digits);
            }
        }

        public class FileSizeRenameMacroItem : RenameMacroItem
        {
            public FileSizeScale Scale { get; set; }
            public int Digits { get; set; }
            public bool SupplyComma { get; set; }

            /// <summary>
            /// Position 1 picks the unit by name in any case ("b", "byte", "bytes", "kb", "mb",
            /// "gb"), position 2 the digits, and position 3 must be "comma" to turn SupplyComma on;
            /// unknown words leave bytes, 0 and off.
            /// </summary>
            public override void ReceiveParameter(string[] prms)
            {
                Scale = FileSizeScale.Byte;
                Digits = 0;
                SupplyComma = false;

                for (int i = 1; i < prms.Length; i++)
                {
                    int val;

                    switch (i)
                    {
                        case 1:
                            switch (prms[i].ToLower())
                            {
                                case "byte":
                                case "bytes":
                                case "b":
                                    Scale = FileSizeScale.Byte;
                                    break;
                                case "kb":
                                    Scale = FileSizeScale.Kilo;
                                    break;
                                case "mb":
                                    Scale = FileSizeScale.Mega;
                                    break;
                                case "gb":
                                    Scale = FileSizeScale.Giga;
                                    break;
                            }
                            break;
                        case 2:
                            if (int.TryParse(prms[i], out val)) Digits = val;
                            break;
                        case 3:
                            if (prms[i].ToLower() == "comma") SupplyComma = true;
                            break;
                    }
                }
            }

            /// <summary>
            /// Length is divided by 1024 once per unit step above bytes, so megabytes are Length /
            /// 1024 / 1024; SupplyZero is applied before SupplyComma.
            /// </summary>
            public override string GetString(FileInfo info, int index)
            {
                string result;

                if (info == null) return "";

                switch (Scale)
                {
                    case FileSizeScale.Byte:
                        result = info.Length.ToString();
                        break;
                    case FileSizeScale.Kilo:
                        result = (info.Length / 1024).ToString();
                        break;
                    case FileSizeScale.Mega:
                        result = (info.Length / 1024 / 1024).ToString();
                        break;
                    case FileSizeScale.Giga:
                        result = (info.Length / 1024 / 1024 / 1024).ToString();
                        break;
                    // A Scale value outside the four handled units yields an empty string.
                    default:
                        return "";
                }

                result = result.SupplyZero(Digits);
                if (SupplyComma) result = result.SupplyComma();

                return result;
            }
        }

        public class DateTimeRenameMacroItem : RenameMacroItem
        {
            public DateType Type { get; set; }
            public string Format { get; set; }

            public enum DateType
            {
                LastWriteTime,
                LastAccessTime,
                CreationTime
            }

            /// <summary>
            /// Position 1 selects the timestamp ("m" or "modified", "a" or "accessed", "c" or
            /// "created", any case) and position 2 is the format used as is. Because colons at
            /// depth zero split parameters, in "&lt;dt:m:HH:mm&gt;" the format is just "HH" and
            /// "mm" is ignored.
            /// </summary>
            public override void ReceiveParameter(string[] prms)
            {
                Type = DateType.LastWriteTime;
                Format = "yyyy-MM-dd";

                for (int i = 1; i < prms.Length; i++)
                {
                    switch (i)
                    {
                        case 1:
                            switch (prms[i].ToLower())
                            {
                                case "m":
                                case "modified":
                                    Type = DateType.LastWriteTime;
                                    break;
                                case "a":
                                case "accessed":
                                    Type = DateType.LastAccessTime;
                                    break;
                                case "c":
                                case "created":
                                    Type = DateType.CreationTime;
                                    break;
                            }
                            break;
                        case 2:
                            Format = prms[i];
                            break;
                    }
                }
            }

            /// <summary>
            /// Returns an empty string for a null FileInfo or a DateType outside the three handled
            /// values.
            /// </summary>
            public override string GetString(FileInfo info, int index)
            {
                if (info == null) return "";

                switch (Type)
                {
                    case DateType.LastWriteTime:
                        return info.LastWriteTime.ToString(Format);
                    case DateType.LastAccessTime:
                        return info.LastAccessTime.ToString(Format);
                    case DateType.CreationTime:
                        return info.CreationTime.ToString(Format);
                }

                return "";
            }
        }

        public class TrimRenameMacroItem : NestableRenameMacroItem
        {
            public int TrimStartLength { get; set; }
            public int TrimEndLength { get; set; }

            /// <summary>
            /// Positions 1 and 2 count characters cut from the start and the end; negative or
            /// non-numeric values leave 0.
            /// </summary>
            public override void ReceiveParameter(string[] prms)
            {
                TrimStartLength = TrimEndLength = 0;

                for (int i = 1; i < prms.Length; i++)
                {
                    int val;
                    if (int.TryParse(prms[i], out val) && val >= 0)
                    {
                        switch (i)
                        {
                            case 1:
                                TrimStartLength = val;
                                break;
                            case 2:
                                TrimEndLength = val;
                                break;
                        }
                    }
                }
            }

            /// <summary>
            /// Cuts from the start first, then from what remains, each clamped to the current
            /// length: "abcdef" with 2 and 1 becomes "cdef" then "cde", and "ab" with 0 and 5
            /// removes 2 characters from index 0, leaving an empty string.
            /// </summary>
            public override string GetString(FileInfo info, int index)
            {
                var str = new StringBuilder(base.GetString(info, index));
                str.Remove(0, Math.Min(str.Length, TrimStartLength));
                str.Remove(Math.Max(0, str.Length - TrimEndLength), Math.Min(str.Length, TrimEndLength));
                return str.ToString();
            }
        }

        public class TrimCharRenameMacroItem : NestableRenameMacroItem
        {
            public char[] TrimStartChars { get; set; }
            public char[] TrimEndChars { get; set; }

            /// <summary>
            /// Positions 1 and 2 are each a set of characters, not a sequence; an empty or missing
            /// one leaves an empty array.
            /// </summary>
            public override void ReceiveParameter(string[] prms)
            {
                TrimStartChars = TrimEndChars = new char[] { };

                for (int i = 1; i < prms.Length; i++)
                {
                    if (prms[i].Length > 0)
                    {
                        switch (i)
                        {
                            case 1:
                                TrimStartChars = prms[i].ToCharArray();
                                break;
                            case 2:
                                TrimEndChars = prms[i].ToCharArray();
                                break;
                        }
                    }
                }
            }

            /// <summary>
            /// TrimStart and TrimEnd with an empty array remove white space, so an empty set trims
            /// spaces on that side rather than nothing; "&lt;trc:_-:.:&lt;bn&gt;&gt;" strips
            /// leading '_' and '-' and trailing '.' from the base name.
            /// </summary>
            public override string GetString(FileInfo info, int index)
            {
                return base.GetString(info, index).TrimStart(TrimStartChars).TrimEnd(TrimEndChars);
            }
        }

        public class ToLowerRenameMacroItem : NestableRenameMacroItem
        {
            public override string GetString(FileInfo info, int index)
            {
                // String.ToLower without arguments applies the current culture's casing rules, as
                // ToUpper does below.
                return base.GetString(info, index).ToLower();
            }
        }

        public class ToUpperRenameMacroItem : NestableRenameMacroItem
        {
            public override string GetString(FileInfo info, int index)
            {
                return base.GetString(info, index).ToUpper();
            }
        }

        public class SubstringRenameMacroItem : NestableRenameMacroItem
        {
            public int StartIndex { get; set; }
            public int Length { get; set; }

            /// <summary>
            /// Position 1 is the start index and position 2 the length; length defaults to 0, so
            /// without it the result is always empty.
            /// </summary>
            public override void ReceiveParameter(string[] prms)
            {
                Length = StartIndex = 0;

                for (int i = 1; i < prms.Length; i++)
                {
                    int val;
                    if (int.TryParse(prms[i], out val))
                    {
                        switch (i)
                        {
                            case 1:
                                StartIndex = val;
                                break;
                            case 2:
                                Length = val;
                                break;
                        }
                    }
                }
            }

            /// <summary>
            /// Any range outside the inner string yields an empty string instead of an exception:
            /// "report" with start 1 and length 3 gives "epo", while start 4 with length 5 gives
            /// "".
            /// </summary>
            public override string GetString(FileInfo info, int index)
            {
                try
                {
                    return base.GetString(info, index).Substring(StartIndex, Length);
                }
                catch (ArgumentOutOfRangeException)
                {
                    return "";
                }
            }
        }

        public class ReplaceRenameMacroItem : NestableRenameMacroItem
        {
            public string SearchText { get; set; }
            public string ReplaceText { get; set; }
            public ReplaceOptions Options { get; set; }

            [Flags]
            public enum ReplaceOptions
            {
                /// <summary>
                /// デフォルト値(指定なし)です。
                /// </summary>
                None = 0x0,
                /// <summary>
                /// 正規表現で文字列を検索ます。
                /// </summary>
                RegExp = 0x1,
                /// <summary>
                /// 大文字、小文字を区別せず検索します。
                /// </summary>
                IgnoreCase = 0x2,
                /// <summary>
                /// すべての文字列を置換します。
                /// </summary>
                Global = 0x4,
            }

            /// <summary>
            /// Positions are search text, replacement and an option word; the word is scanned for
            /// the letters r, i and g in any case or order, so "gi" means global and
            /// case-insensitive.
            /// </summary>
            public override void ReceiveParameter(string[] prms)
            {
                SearchText = ReplaceText = "";
                Options = ReplaceOptions.None;

                for (int i = 1; i < prms.Length; i++)
                {
                    switch (i)
                    {
                        case 1:
                            SearchText = prms[i];
                            break;
                        case 2:
                            ReplaceText = prms[i];
                            break;
                        case 3:
                            var lower = prms[i].ToLower();
                            if (lower.Contains("r")) Options |= ReplaceOptions.RegExp;
                            if (lower.Contains("i")) Options |= ReplaceOptions.IgnoreCase;
                            if (lower.Contains("g")) Options |= ReplaceOptions.Global;
                            break;
                    }
                }
            }

            public override string GetString(FileInfo info, int idx)
            {
                string source = base.GetString(info, idx);
                // Without RegExp the search text is escaped to match literally, and below each '$'
                // in the replacement is doubled so Regex.Replace does not read it as a group
                // reference.
                string pttn = (Options & ReplaceOptions.RegExp) > 0 ? SearchText : Regex.Escape(SearchText);
                var opt = (Options & ReplaceOptions.IgnoreCase) > 0 ? RegexOptions.IgnoreCase : RegexOptions.None;
                Regex rgx;
                try
                {
                    rgx = new Regex(pttn, opt);
                }
                catch (ArgumentException)
                {
                    // An invalid regular expression returns the inner string unchanged rather than
                    // throwing.
                    return source;
                }
                // A count of -1 replaces every match; 1 replaces only the first, the default when
                // "g" is absent.
                int cnt = (Options & ReplaceOptions.Global) > 0 ? -1 : 1;
                return rgx.Replace(source, (Options & ReplaceOptions.RegExp) > 0 ? ReplaceText : ReplaceText.Replace("$", "$$"), cnt);
            }
        }

        public class Md5HashRenameMacroItem : RenameMacroItem
        {
            /// <summary>
            /// Reads the whole file through MD5 and returns the digest as uppercase hex, two
            /// characters per byte, so 32 characters. A null FileInfo or a file that cannot be
            /// opened for an I/O or access reason yields an empty string.
            /// </summary>
            public override string GetString(FileInfo info, int index)
            {
                if (info != null)
                {
                    System.IO.Stream stream;

                    try
                    {
                        stream = System.IO.File.Open(info.FullName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                    }
                    catch (System.IO.IOException)
                    {
                        return "";
                    }
                    catch (UnauthorizedAccessException)
                    {
                        return "";
                    }

                    // The using blocks dispose the stream and the hash object even if hashing
                    // throws.
                    using (stream)
                    using (var md5 = new MD5CryptoServiceProvider())
                    {
                        var hashBytes = md5.ComputeHash(stream);
                        var builder = new StringBuilder(hashBytes.Length * 2);

                        foreach (var aByte in hashBytes)
                        {
                            builder.Append(aByte.ToString("X2"));
                        }

                        return builder.ToString();
                    }
                }

                return "";
            }
        }

        public class Sha1HashRenameMacroItem : RenameMacroItem
        {
            /// <summary>
            /// Same flow as the MD5 item with SHA-1, giving 40 uppercase hex characters, and an
            /// empty string for a null FileInfo or a file that cannot be opened.
            /// </summary>
            public override string GetString(FileInfo info, int index)
            {
                if (info != null)
                {
                    System.IO.Stream stream;

                    try
                    {
                        stream = System.IO.File.Open(info.FullName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                    }
                    catch (System.IO.IOException)
                    {
                        return "";
                    }
                    catch (UnauthorizedAccessException)
                    {
                        return "";
                    }

                    using (stream)
                    using (var sha1 = new SHA1CryptoServiceProvider())
                    {
                        var hashBytes = sha1.ComputeHash(stream);
                        var builder = new StringBuilder(hashBytes.Length * 2);

                        foreach (var aByte in hashBytes)
                        {
                            builder.Append(aByte.ToString("X2"));
                        }

                        return builder.ToString();
                    }
                }

                return "";
            }
        }
    }
}
