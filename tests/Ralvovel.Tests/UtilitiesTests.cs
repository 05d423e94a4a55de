/*
 * Exercises the utility library through xUnit tests: wildcard matching, command-line splitting,
 * numbered-range expansion, byte-size formatting, digit padding, natural file-name ordering, a
 * bounded navigation history, XML string-table round trips, Migemo query-to-regex conversion and
 * icon extraction. The string-table test writes to its own temporary folder and removes it
 * afterwards. The Migemo match test reads a dictionary from a fixed system path, and the icon test
 * calls into the shell, so both depend on the machine they run on.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Ralvovel.Utilities;
using Xunit;

namespace Ralvovel.Tests
{
    /// <summary>
    /// The XmlRoot attribute names "root", the element the test file uses, so loading can be
    /// checked on a subclass of StringTable.
    /// </summary>
    [System.Xml.Serialization.XmlRoot("root")]
    public class DerivedStringTable : StringTable
    {
    }

    public class UtilitiesTests
    {
        /// <summary>
        /// Rows expect case-insensitive matching and specs split on semicolons with surrounding
        /// spaces. They expect "?" to stand for exactly one character and "*" to span dots, so
        /// "*.gz" needs the name to end in ".gz".
        /// </summary>
        [Theory]
        [InlineData("readme", "*.*", true)]
        [InlineData("a.TXT", "*.doc; *.txt", true)]
        [InlineData("a.txt", "*.doc", false)]
        [InlineData("abc", "a?c", true)]
        [InlineData("ac", "a?c", false)]
        [InlineData("x.tar.gz", "*.gz", true)]
        [InlineData("x.gz.tar", "*.gz", false)]
        [InlineData("Photo1.JPG", "photo*.jpg", true)]
        [InlineData("a.txt", "b*;*.c", false)]
        public void PathMatchSpec(string name, string spec, bool expected)
        {
            Assert.Equal(expected, Win32.PathMatchSpec(name, spec));
        }

        /// <summary>
        /// Expected tokens are joined with "|". Quotes group spaces and vanish, a quoted part glues
        /// to the text that follows ("x yz"), an empty quote pair still yields one empty token, and
        /// blank input yields none.
        /// </summary>
        [Theory]
        [InlineData("a \"b c\" d", "a|b c|d")]
        [InlineData("\"x y\"z   w ", "x yz|w")]
        [InlineData("\"\" e", "|e")]
        [InlineData("   ", "")]
        public void ParseCommandLineString(string line, string expected)
        {
            Assert.Equal(expected, string.Join("|", StringEx.ParseCommandLineString(line)));
        }

        /// <summary>
        /// Each bracketed range expands once per number, keeping the width of zero-padded bounds
        /// ("01" gives "01", "02", "03"). It counts down when the first bound is larger and forms
        /// the cross product when several ranges appear. Non-numeric brackets leave the pattern
        /// unchanged.
        /// </summary>
        [Theory]
        [InlineData("img[01-03].png", "img01.png|img02.png|img03.png")]
        [InlineData("a[9-11]", "a9|a10|a11")]
        [InlineData("[3-1]", "3|2|1")]
        [InlineData("x[1-2]y[1-2]", "x1y1|x1y2|x2y1|x2y2")]
        [InlineData("plain[a-b].txt", "plain[a-b].txt")]
        public void ExpandSequentialNumbers(string pattern, string expected)
        {
            Assert.Equal(expected, string.Join("|", StringEx.ExpandSequentialNumbers(pattern)));
        }

        /// <summary>
        /// Dynamic scale is expected to pick a unit by size, e.g. 1536/1024 = 1.5 KiB. Fixed scales
        /// force a unit, so 1234567/1024 ≈ 1205.63 KiB, while 1048576 shows as "1 MiB" with no
        /// trailing zeros.
        /// </summary>
        [Theory]
        [InlineData(0, FileSizeScale.Dynamic, ByteScalePrefix.Binary, "0 B")]
        [InlineData(1023, FileSizeScale.Dynamic, ByteScalePrefix.Binary, "1,023 B")]
        [InlineData(1536, FileSizeScale.Dynamic, ByteScalePrefix.Binary, "1.5 KiB")]
        [InlineData(1048576, FileSizeScale.Dynamic, ByteScalePrefix.Binary, "1 MiB")]
        [InlineData(1500, FileSizeScale.Dynamic, ByteScalePrefix.SI, "1.5 kB")]
        [InlineData(1234567, FileSizeScale.Byte, ByteScalePrefix.Binary, "1,234,567 B")]
        [InlineData(1234567, FileSizeScale.Kilo, ByteScalePrefix.Binary, "1,205.63 KiB")]
        [InlineData(3000000000, FileSizeScale.Giga, ByteScalePrefix.SI, "3 GB")]
        public void FileSizeString(long size, FileSizeScale scale, ByteScalePrefix prefix, string expected)
        {
            Assert.Equal(expected, StringEx.GetFileSizeString(size, scale, prefix));
        }

        [Fact]
        public void DigitPaddingAndThousandsSeparators()
        {
            Assert.Equal("00042", "42".SupplyZero(5));
            Assert.Equal("1,234,567", "1234567".SupplyComma());
            Assert.Equal("123", "123".SupplyComma());
        }

        [Fact]
        public void FileNamesSortInNaturalOrderIgnoringCase()
        {
            // The expected order compares digit runs by numeric value and letters ignoring case,
            // so "img1" precedes "IMG2" and "img02b", which precede "img10".
            string[] names = { "img10.png", "IMG2.png", "b.txt", "img1.png", "A.txt", "img02b.png" };
            Array.Sort(names, new FileNameStringComparer());
            Assert.Equal(new[] { "A.txt", "b.txt", "img1.png", "IMG2.png", "img02b.png", "img10.png" }, names);
            Assert.True(FileNameStringComparer.CompareNumeric("v9", "v10") < 0);
        }

        [Fact]
        public void HistoryMovesBackAndForwardWithinItsLimit()
        {
            // With a limit of 2, adding D leaves only C and B behind, so A is dropped. Back(3)
            // then fails because only two steps exist, and Back(2) lands on B with C and D ahead.
            // A single Forward leaves only B behind, and adding E clears the forward stack.
            History<string> history = new History<string>(2);
            history.Current = "A";
            history.Add("B");
            history.Add("C");
            history.Add("D");
            Assert.Equal(new[] { "C", "B" }, history.BackStack.ToArray());
            Assert.False(history.Back(3));
            Assert.True(history.Back(2));
            Assert.Equal("B", history.Current);
            Assert.Equal(new[] { "C", "D" }, history.ForwardStack.ToArray());
            Assert.False(history.Back());
            Assert.True(history.Forward());
            Assert.Equal("C", history.Current);
            history.Add("E");
            Assert.False(history.CanGoForward);
            Assert.Equal(new[] { "C", "B" }, history.BackStack.ToArray());
        }

        [Fact]
        public void StringTableLoadsThroughBothSerializers()
        {
            // A GUID-named folder keeps runs apart. The final recursive delete also removes the
            // ".copy" subfolder that Save is expected to create.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "Language.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The file holds a comment node, an escaped ampersand and a self-closing item, which
            // are expected to be skipped, unescaped and read as an empty string respectively.
            File.WriteAllText(path, "<?xml version=\"1.0\"?>\n<root>\n  <!-- note -->\n  <item key=\"Caption\">{0} &amp; {1}</item>\n  <item key=\"Empty\"/>\n</root>");
            DerivedStringTable table = Serializer.Load<DerivedStringTable>(path);
            Assert.Equal("{0} & {1}", table["Caption"]);
            Assert.Equal("", table["Empty"]);
            XmlSerializer.Save(table, path + ".copy/again.xml");
            // The reloaded base StringTable is expected to equal the derived instance.
            Assert.Equal(table, XmlSerializer.Load<StringTable>(path + ".copy/again.xml"));
            Directory.Delete(Path.GetDirectoryName(path), true);
        }

        [Theory]
        [InlineData("kanji", "漢字")]
        [InlineData("kanji", "かんじ")]
        [InlineData("nihon", "日本")]
        [InlineData("(a+", "(a+")]
        public void MigemoPatternMatchesKanaAndKanjiAsDotNetRegex(string query, string text)
        {
            using (Migemo migemo = new Migemo("/usr/share/cmigemo/utf-8/migemo-dict"))
            {
                // The pattern must compile as a .NET regex. Romaji queries should match kana and
                // kanji, and metacharacters such as "(a+" must match literally.
                Assert.Matches(new Regex(migemo.GetPattern(query), RegexOptions.IgnoreCase), text);
            }
        }

        [Fact]
        public void MigemoWithoutDictionaryThrowsFileNotFound()
        {
            Assert.Throws<FileNotFoundException>(() => new Migemo("/nonexistent/migemo-dict"));
        }

        [Fact]
        public void ExtractedIconsReleaseTheirImageWhenDisposed()
        {
            // Index 1 takes the second icon returned. After it is disposed, converting it to a
            // bitmap must throw.
            System.Drawing.Icon icon = Shell.ExtractIcon("shell32.dll", 3)[1];
            icon.Dispose();
            Assert.Throws<ObjectDisposedException>(() => icon.ToBitmap());
        }
    }
}
