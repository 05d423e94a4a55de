/*
 * Tests the rename window and the macro language behind it. A shared pair of files with fixed
 * sizes and write times feeds RenameMacro.Expand, while the window tests open real windows over
 * fresh folders through the open-rename-window action. Open sets the macro in the window's only
 * combo box and Items reads the list on the UI thread, so previews, the current-name column and
 * the errors column are compared as arrays. Renames run through renamer actions or ExecuteRename,
 * and RenameInfo is also driven directly to check repeated renames and undo.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Ralvovel.Controls;
using Ralvovel.Forms;
using Xunit;
using FileInfo = Ralvovel.IO.FileInfo;

namespace Ralvovel.Tests
{
    [Collection("Program")]
    public class RenameTests
    {
        /// <summary>
        /// Built once when the class is first used; the macro theory only reads these files.
        /// </summary>
        private static readonly string[] Files = MakeFiles();

        private static string[] MakeFiles()
        {
            string folder = ProgramFixture.NewFolder();
            File.WriteAllText(folder + "abc.txt", "abc");
            // 1234567 zero bytes give the size macros a multi-digit value, against 3 bytes for
            // abc.txt.
            File.WriteAllBytes(folder + "Hello World.JPG", new byte[1234567]);
            string[] files = { folder + "abc.txt", folder + "Hello World.JPG" };
            // Equal write times make both files expand to the same date text.
            foreach (string file in files)
            {
                File.SetLastWriteTime(file, new DateTime(2020, 1, 2, 3, 4, 5));
            }
            return files;
        }

        /// <summary>Opens the rename window as the action does, sets the macro and returns the window.</summary>
        private static RenameForm Open(string macro, params string[] files)
        {
            ProgramFixture.DoAction("open-rename-window", "global", files);
            RenameForm form = ProgramFixture.Invoke(() => ProgramFixture.MainForm.ActiveRenameForm);
            Assert.NotNull(form);
            if (macro != null)
            {
                // Typing the macro into the only ComboBox is expected to refresh the preview in
                // the list.
                ProgramFixture.Invoke(() => ProgramFixture.FindControls<ComboBox>(form).Single().Text = macro);
            }
            return form;
        }

        /// <summary>The list's items, seen on the UI thread.</summary>
        private static T[] Items<T>(RenameForm form, Func<ListViewItem, T> select)
        {
            // The selector runs on the UI thread, so it can also change items, as the selection
            // step in the renumbering test does.
            return ProgramFixture.Invoke(() => ProgramFixture.FindControls<ListViewEx>(form).Single().Items.Cast<ListViewItem>().Select(select).ToArray());
        }

        [Fact]
        public void RenameWindowRenamesTheFilesOnDiskByAMacro()
        {
            string folder = ProgramFixture.NewFolder("abc.txt", "Hello World.JPG");
            // Counter starting at 1 with 3 digits and the extension lowercased: "Hello World.JPG"
            // becomes img_002.jpg.
            RenameForm form = Open("img_<c:1:3><tl:<e>>", folder + "abc.txt", folder + "Hello World.JPG");
            Assert.Equal(new[] { "img_001.txt", "img_002.jpg" }, Items(form, item => item.Text));
            ProgramFixture.DoAction("execute-rename", "renamer");
            Assert.Equal(new[] { "img_001.txt", "img_002.jpg" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name));
            // Column 1 holds each file's current name, so it shows the new names once the rename
            // has run.
            Assert.Equal(new[] { "img_001.txt", "img_002.jpg" }, Items(form, item => item.SubItems[1].Text));

            // A name taken after the preview: the failed file stays listed, the other one is renamed.
            ProgramFixture.Invoke(() => ProgramFixture.FindControls<ComboBox>(form).Single().Text = "x<e>");
            // Created after the preview, so abc.txt's target x.txt is only found taken when the
            // rename runs.
            File.WriteAllText(folder + "x.txt", "");
            // ExecuteRename shows a modal warning that would block a synchronous Invoke, so it is
            // started with BeginInvoke, the dialog is closed with OK, and EndInvoke waits for the
            // rename to finish.
            IAsyncResult done = ProgramFixture.MainForm.BeginInvoke(new Action(() => form.ExecuteRename()));
            ProgramFixture.WaitFor(() => System.Windows.Forms.Application.OpenForms.Cast<Form>().Any(f => f.Modal), "the warning");
            ProgramFixture.Invoke(() => System.Windows.Forms.Application.OpenForms.Cast<Form>().Single(f => f.Modal).DialogResult = DialogResult.OK);
            ProgramFixture.MainForm.EndInvoke(done);
            Assert.Equal(new[] { "img_001.txt", "x.jpg" }, Items(form, item => item.SubItems[1].Text));
            ProgramFixture.Invoke(() => form.Close());

            // Renamed twice, then undone: each step starts from where the file is now.
            RenameInfo info = new RenameInfo(folder + "x.jpg") { NewName = "y.jpg" };
            info.Rename();
            info.NewName = "z.jpg";
            // The second rename starts from y.jpg, so it is expected to report no error.
            Assert.False(info.Rename().IsErrored);
            // Undo reverts only the latest step, z.jpg back to y.jpg; the earlier name x.jpg does
            // not come back.
            Assert.True(info.Undo());
            Assert.Equal(new[] { "img_001.txt", "x.txt", "y.jpg" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name));
        }

        [Theory]
        [InlineData("<bn><ext>", "abc.txt", "Hello World.JPG")]
        [InlineData("<name>|<basename>|<e>|<extension>", "abc.txt|abc|.txt|.txt", "Hello World.JPG|Hello World|.JPG|.JPG")]
        [InlineData("<c:1:3>", "001", "002")]
        [InlineData("<count:1:3:2>", "001", "003")]
        [InlineData("<c:x>", "0", "1")]
        [InlineData("img_<c:1:3><tl:<e>>", "img_001.txt", "img_002.jpg")]
        [InlineData("<tu:<bn>><e>", "ABC.txt", "HELLO WORLD.JPG")]
        [InlineData("<lower:<n>>", "abc.txt", "hello world.jpg")]
        [InlineData("<sub:0:2:<n>>", "ab", "He")]
        [InlineData("<substring:6:5:<n>>", "", "World")]
        [InlineData("<tu:<sub:0:2:<n>>>", "AB", "HE")]
        [InlineData("<trc:::<rep:c: :g:<bn>>>", "ab", "Hello World")]
        [InlineData("<rep:l:L:g:<n>>", "abc.txt", "HeLLo WorLd.JPG")]
        [InlineData("<rep: :_:g:<bn>><e>", "abc.txt", "Hello_World.JPG")]
        [InlineData("<rep:[aeiou]:#:rg:<bn>>", "#bc", "H#ll# W#rld")]
        [InlineData("<replace:L:x:i:<n>>", "abc.txt", "Hexlo World.JPG")]
        [InlineData("<rep:l:$0:g:<bn>>", "abc", "He$0$0o Wor$0d")]
        [InlineData("<rep:[a:x:r:<n>>", "abc.txt", "Hello World.JPG")]
        [InlineData("<tr:1:0:<bn>>", "bc", "ello World")]
        [InlineData("<trim:0:10:<bn>>", "", "H")]
        [InlineData("<trc:a:c:<bn>>", "b", "Hello World")]
        [InlineData("<s:kb>", "0", "1205")]
        [InlineData("<size:b:0:comma>", "3", "1,234,567")]
        [InlineData("<s:b:8>", "00000003", "01234567")]
        [InlineData("<dt:m:yyyyMMdd>", "20200102", "20200102")]
        [InlineData("<datetime>", "2020-01-02", "2020-01-02")]
        [InlineData("<md5>", "900150983CD24FB0D6963F7D28E17F72", "EC1FF735D4ABE9C0B1B1200FEACE0932")]
        [InlineData("<sha1>", "A9993E364706816ABA3E25717850C26C9CD0D89D", "A20B52D9A89685A20C44B4AE5E1CE2D55E2EA277")]
        [InlineData("x<unknown>y", "xy", "xy")]
        [InlineData("a>b", "a>b", "a>b")]
        [InlineData("a<b", "a<b", "a<b")]
        [InlineData("<tu>", "TU", "TU")]
        public void RenameMacrosGiveWhatTheirCodeComputes(string macro, string first, string second)
        {
            // Each path is wrapped in the program's own FileInfo, aliased above, and Expand
            // returns one name per file in the same order.
            Assert.Equal(new[] { first, second }, RenameMacro.Expand(macro, Files.Select(file => new FileInfo(file)).ToArray()));
        }

        /// <summary>
        /// Expected: &lt;n&gt; keeps each name and is no error; c.txt for both files hits the
        /// existing c.txt and collides twice; a slash gives FileNameError; one file listed twice is
        /// both DuplicatedName and DuplicatedFile; a missing z.txt is NotExists.
        /// </summary>
        [Theory]
        [InlineData("a.txt b.txt", "<n>", "|")]
        [InlineData("a.txt b.txt", "c.txt", "AlreadyExists DuplicatedName |AlreadyExists DuplicatedName ")]
        [InlineData("a.txt b.txt", "x/<n>", "FileNameError |FileNameError ")]
        [InlineData("a.txt a.txt", "<n>", "DuplicatedName DuplicatedFile |DuplicatedName DuplicatedFile ")]
        [InlineData("a.txt z.txt", "<bn>", "|NotExists ")]
        public void ErrorsAreMarkedInTheErrorsColumnAndInRed(string files, string macro, string errors)
        {
            string folder = ProgramFixture.NewFolder("a.txt", "b.txt", "c.txt");
            RenameForm form = Open(macro, files.Split(' ').Select(file => folder + file).ToArray());
            // Column 3 holds the errors, each followed by a space, and rows are joined with |, so
            // "|NotExists " means the first row is clean and the second file is missing.
            Assert.Equal(errors, string.Join("|", Items(form, item => item.SubItems[3].Text)));
            // A row is expected red exactly when its error text is not empty.
            Assert.Equal(errors.Split('|').Select(text => text != ""), Items(form, item => item.ForeColor == Color.Red));
            ProgramFixture.Invoke(() => form.Close());
        }

        [Fact]
        public void MovingAndRemovingItemsRenumbersTheCounter()
        {
            string folder = ProgramFixture.NewFolder("a.txt", "b.txt", "c.txt", "d.txt");
            RenameForm form = Open("<bn><c:1>", folder + "a.txt", folder + "b.txt", folder + "c.txt", folder + "d.txt");
            // Expected to move the first item down; the counter follows list order, so b becomes
            // b1 and a becomes a2.
            ProgramFixture.DoAction("move-down-item", "renamer");
            Assert.Equal(new[] { "b1", "a2", "c3", "d4" }, Items(form, item => item.Text));
            // Selects b1 and c3 through the selector; removing them renumbers the rest to a1 and
            // d2.
            Items(form, item => item.Selected = item.Text != "a2" && item.Text != "d4");
            ProgramFixture.DoAction("remove-item", "renamer");
            Assert.Equal(new[] { "a1", "d2" }, Items(form, item => item.Text));
            ProgramFixture.DoAction("clear-list", "renamer");
            Assert.Empty(Items(form, item => item));
            ProgramFixture.Invoke(() => form.Close());
        }
    }
}
