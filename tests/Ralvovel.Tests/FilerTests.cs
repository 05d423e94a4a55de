/*
 * Drives the running program through its named filer actions on folders made fresh for each test,
 * then checks the panes, the disk, the clipboard and the output list. Every action and every read
 * goes through the shared fixture onto the program's UI thread. Listing, icon loading and disk
 * watching finish later, so checks poll with WaitFor instead of asserting at once. A test starts
 * with Open, and the helpers then act on whichever filer the main form reports as active, so focus
 * actions change what later calls touch.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Ralvovel.Controls;
using Ralvovel.Forms;
using Xunit;

namespace Ralvovel.Tests
{
    /// <summary>Filer jobs 3-6: actions run by name on a filer window opened on temporary folders.</summary>
    [Collection("Program")]
    public class FilerTests
    {
        /// <summary>
        /// Read again on each use, so it follows focus moves made by actions such as
        /// focus-right-filer.
        /// </summary>
        static Filer Active => ProgramFixture.Invoke(() => ProgramFixture.MainForm.ActiveFiler);

        static string[] Listed => ProgramFixture.ListedNames(Active);

        static void Do(string action, params string[] parameters) => ProgramFixture.DoAction(action, "filer", parameters);

        static string PathOf(Filer filer) => ProgramFixture.Invoke(() => filer.Path);

        /// <summary>
        /// Names only, in the filer's selection order; the tests compare this order exactly.
        /// </summary>
        static string[] Selected => ProgramFixture.Invoke(() => Active.SelectedFiles.Select(Path.GetFileName).ToArray());

        /// <summary>Opens a filer window on two folders and waits for both lists.</summary>
        static FilerForm Open(string left, string right)
        {
            ProgramFixture.DoAction("open-filer-window", "global", left, right);
            FilerForm form = ProgramFixture.Invoke(() => ProgramFixture.MainForm.ActiveFilerForm);
            // Filer paths drop the trailing separator that NewFolder adds, so the folder is
            // trimmed before comparing. Matching the disk's entry count makes the left list fully
            // loaded before any action runs.
            ProgramFixture.WaitFor(() => form.LeftFiler.Path == left.TrimEnd('/') && form.ActiveFiler == form.LeftFiler
                && ProgramFixture.ListedNames(form.LeftFiler).Length == Directory.GetFileSystemEntries(left).Length, "the left list");
            return form;
        }

        static void WaitListed(params string[] names) =>
            ProgramFixture.WaitFor(() => ProgramFixture.ListedNames(ProgramFixture.MainForm.ActiveFiler).SequenceEqual(names), string.Join(",", names));

        /// <summary>
        /// Focusing works by searching for the exact name.
        /// </summary>
        static void Focus(string name) => Do("find-next", name, "Exact");

        /// <summary>
        /// Newest first: the items are reversed before taking, so Output(3) holds the three latest
        /// lines joined by newlines.
        /// </summary>
        static string Output(int lines) => ProgramFixture.Invoke(() => string.Join("\n", ProgramFixture.MainForm.Output.Items.Cast<object>().Reverse().Take(lines)));

        /// <summary>Runs a filer action that asks a question and gives it the answer.</summary>
        static void Answer(string action, DialogResult answer)
        {
            // BeginInvoke, not Invoke: the action opens a modal dialog that holds the UI thread
            // until it is answered, so this thread must stay free to answer it.
            IAsyncResult done = ProgramFixture.MainForm.BeginInvoke(new Action(() => ActionManager.DoAction(action, "filer", ProgramFixture.MainForm, new ActionEventArgs())));
            ProgramFixture.WaitFor(() => System.Windows.Forms.Application.OpenForms.Cast<Form>().Any(form => form.Modal), "the question");
            // Setting DialogResult on a modal form closes it, which lets the blocked action go on.
            ProgramFixture.Invoke(() => System.Windows.Forms.Application.OpenForms.Cast<Form>().Single(form => form.Modal).DialogResult = answer);
            // Waits for the action itself to end, so later checks see its effects.
            ProgramFixture.MainForm.EndInvoke(done);
        }

        [Fact]
        public void NavigateOpensGoesUpToTheOldFolderAndTheRootAndKeepsHistoryStackAndLock()
        {
            // Entries ending in a slash become folders; the others become files whose content is
            // their own name.
            string left = ProgramFixture.NewFolder("sub/", "sub/k.txt", "f.txt"), right = ProgramFixture.NewFolder();
            FilerForm form = Open(left, right);
            Focus("sub");
            Do("open");
            WaitListed("k.txt");
            Do("goup");
            WaitListed("sub", "f.txt");
            // Going up focuses the folder just left.
            Assert.Equal(left + "sub", ProgramFixture.Invoke(() => Active.FocusedFile));
            Do("go-back-history");
            WaitListed("k.txt");
            Do("go-forward-history");
            WaitListed("sub", "f.txt");
            // push-dir stores this folder so that pop-dir can return to it after the jump to the
            // root.
            Do("push-dir");
            Do("goto-root");
            // The root shows as an empty path; finding tmp in the list proves the root was read.
            ProgramFixture.WaitFor(() => Active.Path == "" && ProgramFixture.ListedNames(Active).Contains("tmp"), "the root");
            Assert.StartsWith("/ | ", ProgramFixture.Invoke(() => form.Text));
            Do("pop-dir");
            WaitListed("sub", "f.txt");
            Do("exchange-current-directory");
            ProgramFixture.WaitFor(() => PathOf(form.RightFiler) == left.TrimEnd('/') && PathOf(form.LeftFiler) == right.TrimEnd('/'), "swapped panes");
            Do("focus-right-filer");
            // With navigation locked on the right pane, goup and goto-root leave its path alone,
            // so the check can run at once without waiting.
            Do("lock-navigation");
            Do("goup");
            Do("goto-root");
            Assert.Equal(left.TrimEnd('/'), PathOf(form.RightFiler));
            Do("toggle-navigation");
            // The right pane is active, so its folder is copied to the left pane.
            Do("sync-current-directory-as-active-filer");
            ProgramFixture.WaitFor(() => PathOf(form.LeftFiler) == left.TrimEnd('/'), "the synced left pane");
            Do("focus-opposite-filer");
            Assert.Same(form.LeftFiler, Active);
        }

        [Theory]
        [InlineData("/usr/lib/", "/usr", "lib")]
        [InlineData("/usr/", "", "usr")]
        public void GoUpJoinsTheParentWithoutUncPathsAndFocusesTheOldFolder(string from, string parent, string focused)
        {
            Open(ProgramFixture.NewFolder(), ProgramFixture.NewFolder());
            ProgramFixture.Invoke(() => Active.Path = from);
            Do("goup");
            // Case traces: /usr/lib/ goes to /usr and focuses /usr/lib, and /usr/ goes to the root
            // "" and focuses /usr. Joining the empty root with a slash gives a single leading
            // slash, not a double one.
            ProgramFixture.WaitFor(() => Active.Path == parent && Active.FocusedFile == parent + "/" + focused, "the parent " + parent);
        }

        [Fact]
        public void ListingSortsFiltersAndFollowsTheDisk()
        {
            // Content is the file's own name, so a.txt and c.png are 5 bytes each; b.txt and A.TXT
            // are rewritten next to 14 and 8 bytes.
            string left = ProgramFixture.NewFolder("b.txt", "A.TXT", "a.txt", "c.png", "d/");
            File.WriteAllText(left + "b.txt", "longer content");
            File.WriteAllText(left + "A.TXT", "12345678");
            Open(left, ProgramFixture.NewFolder());
            Do("change-sorttype", "RaiseDirectory", "Size:Descending:FileName:Ascending");
            // The folder is raised, then sizes descend (14, 8, 5, 5), and the 5-byte tie is broken
            // by file name ascending: a.txt before c.png.
            WaitListed("d", "b.txt", "A.TXT", "a.txt", "c.png");
            // The parameters alternate a directory flag and a sort spec, in the same form that
            // change-sorttype takes.
            Do("toggle-sorttype", "", "FileName:Descending:Size:Ascending", "RaiseDirectory", "FileName:Ascending");
            WaitListed("d", "c.png", "b.txt", "a.txt", "A.TXT");
            Do("set-filefilter", "Images");
            WaitListed("c.png");
            // The inverted filter shows everything except the image, folder included.
            Do("toggle-filefilter-mode");
            WaitListed("d", "b.txt", "a.txt", "A.TXT");
            Do("clear-filefilter");
            WaitListed("d", "c.png", "b.txt", "a.txt", "A.TXT");
            File.WriteAllText(left + "e.txt", "e");
            File.Delete(left + "c.png");
            File.Move(left + "b.txt", left + "B2.txt");
            // Sorted ordinally here so the check does not depend on where the pane places files
            // that arrive from the watcher.
            ProgramFixture.WaitFor(() => ProgramFixture.ListedNames(Active).OrderBy(n => n, StringComparer.Ordinal)
                .SequenceEqual(new[] { "A.TXT", "B2.txt", "a.txt", "d", "e.txt" }), "the list after changes on disk");
            File.Delete(left + "a.txt");
            // After the deletion the entries are A.TXT, B2.txt, d and e.txt, so the status bar
            // shows a total of 4.
            ProgramFixture.WaitFor(() => ProgramFixture.FindControls<StatusStrip>(Active).Single().Text.Contains(" / 4 ("), "the status total");
            Focus("d");
            Do("open");
            // The open folder is removed under the pane, and refresh and goup must still reach the
            // parent listing.
            Directory.Delete(left + "d");
            Do("refresh");
            Do("goup");
            ProgramFixture.WaitFor(() => ProgramFixture.ListedNames(Active).Contains("e.txt"), "the list after the open folder was removed");
        }

        [Fact]
        public void IconsReachAPaneWhileTheOtherPaneChangesFolder()
        {
            // A hundred .exe files give the left pane a long run of icon work.
            FilerForm form = Open(ProgramFixture.NewFolder(Enumerable.Range(0, 100).Select(i => i + ".exe").ToArray()), ProgramFixture.NewFolder("b.exe"));
            // Reads the right pane's first item again on each call, because a refresh replaces the
            // items.
            Func<ListViewItem> b = () => ProgramFixture.FindControls<FolderView>(form.RightFiler).Single().Items[0];
            ProgramFixture.WaitFor(() => b().ImageKey == "b.exe", "the first icon of b.exe");
            // The sleeps hold the UI thread so that the right refresh falls inside the left pane's
            // icon batch, and the left path change happens before that batch is applied.
            ProgramFixture.Invoke(() =>
            {
                form.LeftFiler.RefreshList();
                Thread.Sleep(300);
                form.RightFiler.RefreshList(); // b.exe joins the batch of the left pane's icons
                Thread.Sleep(300);
            });
            ProgramFixture.Invoke(() =>
            {
                Thread.Sleep(1000);
                form.LeftFiler.Path = ProgramFixture.NewFolder(); // the left items leave before the batch is set
            });
            // The right pane must still get its icon after the left items are gone.
            ProgramFixture.WaitFor(() => b().ImageKey == "b.exe", "the icon of b.exe");
        }

        /// <summary>
        /// With the folder raised, traces run as follows: extension ascending puts .log first and
        /// then orders the .txt files by name descending (c, a); extension descending puts .txt
        /// first with names ascending (a, c), then .log.
        /// </summary>
        [Theory]
        [InlineData("FileName:Descending", "d,c.txt,b.log,a.txt")]
        [InlineData("Extension:Ascending:FileName:Descending", "d,b.log,c.txt,a.txt")]
        [InlineData("Extension:Descending:FileName:Ascending", "d,a.txt,c.txt,b.log")]
        public void ChangeSortTypeTakesTheSecondaryOrderFromTheFourthToken(string spec, string order)
        {
            Open(ProgramFixture.NewFolder("a.txt", "b.log", "c.txt", "d/"), ProgramFixture.NewFolder());
            Do("change-sorttype", "RaiseDirectory", spec);
            WaitListed(order.Split(','));
        }

        [Fact]
        public void CalcDirSizeReachesTheFoldersAfterFilesAndAutoRefreshReportsChanges()
        {
            string left = ProgramFixture.NewFolder("a.txt", "d/", "d/k.txt");
            FilerForm form = Open(left, ProgramFixture.NewFolder());
            // An empty directory flag sorts the folder by name, so d comes after a.txt at index 1.
            Do("change-sorttype", "", "FileName:Ascending");
            WaitListed("a.txt", "d");
            Do("calc-dir-size");
            // Size column of d: its single file holds its own relative name d/k.txt, which is 7
            // bytes.
            ProgramFixture.WaitFor(() => ProgramFixture.FindControls<FolderView>(form.LeftFiler).Single().Items[1].SubItems[FolderView.SizeColumnName].Text == "7 B", "the folder size");
            // With the message on, watcher changes are written to the output list.
            ProgramFixture.Invoke(() => Active.ShowAutoRefreshMessage = true);
            File.WriteAllText(left + "e.txt", "e");
            ProgramFixture.WaitFor(() => Output(3).Contains("Created: " + left + "e.txt"), "the auto-refresh message");
        }

        [Fact]
        public void SelectAndSearchPickTheRightItemsAndCopyTheirPathsAndNames()
        {
            string left = ProgramFixture.NewFolder("a.txt", "b.txt", "c.png", "d/");
            Open(left, ProgramFixture.NewFolder());
            Do("select-files");
            // The folder d is left out of select-files.
            Assert.Equal(new[] { "c.png", "a.txt", "b.txt" }, Selected);
            Do("clear-selection");
            Do("select-dirs");
            Assert.Equal(new[] { "d" }, Selected);
            Do("clear-selection");
            Do("find-next", "b", "StartWith");
            // Focused on b.txt, select-same-ext picks every .txt file.
            Do("select-same-ext");
            Assert.Equal(new[] { "a.txt", "b.txt" }, Selected);
            Do("copy-filepath");
            // Paths are joined by newlines with none after the last.
            Assert.Equal(left + "a.txt\n" + left + "b.txt", ProgramFixture.Invoke(() => Clipboard.GetText()));
            Do("copy-filename");
            // Names each end with CRLF, the last included.
            Assert.Equal("a.txt\r\nb.txt\r\n", ProgramFixture.Invoke(() => Clipboard.GetText()));
            Do("clear-selection");
            Do("find-back", "c", "StartWith");
            // check-and-down marks the focused c.png and moves the focus to the next item, a.txt.
            Do("check-and-down");
            Assert.Equal("a.txt", ProgramFixture.Invoke(() => Path.GetFileName(Active.FocusedFile)));
            Assert.Equal(new[] { "c.png" }, Selected);
            Do("check-and-down");
            Do("check-and-down");
            Assert.Equal(new[] { "c.png", "a.txt", "b.txt" }, Selected);
            Do("select-all");
            // select-all includes the folder, so all 4 entries.
            Assert.Equal(4, Selected.Length);
        }

        [Fact]
        public void FileOperationsChangeTheDiskRefreshThePanesAndWriteTheOutput()
        {
            string left = ProgramFixture.NewFolder("a.txt", "b.txt", "c.txt", "d/", "d/k.txt"), right = ProgramFixture.NewFolder();
            // The setting belongs to the program shared by every test, so it is saved here and put
            // back in the finally block.
            bool confirm = ApplicationConfig.General.NoShellConfirmationDialogs;
            ApplicationConfig.General.NoShellConfirmationDialogs = true;
            try {
                FilerForm form = Open(left, right);
                Focus("a.txt");
                Do("copyto-otherside");
                ProgramFixture.WaitFor(() => ProgramFixture.ListedNames(form.RightFiler).Contains("a.txt"), "the copy");
                // A copy leaves the source in place.
                Assert.True(File.Exists(left + "a.txt"));
                Focus("b.txt");
                Do("moveto-otherside");
                WaitListed("d", "a.txt", "c.txt");
                Assert.True(File.Exists(right + "b.txt"));
                Focus("c.txt");
                Do("delete");
                WaitListed("d", "a.txt");
                Focus("a.txt");
                Do("moveto-recyclebin");
                WaitListed("d");
                // The trash sits under the fixture's data home.
                Func<int> trashed = () => Directory.GetFileSystemEntries(ProgramFixture.Home + "/data/Trash", "*", SearchOption.AllDirectories).Length;
                int entries = trashed();
                // Answering No leaves the trash untouched.
                Answer("empty-recyclebin", DialogResult.No);
                Assert.Equal(entries, trashed());
                Answer("empty-recyclebin", DialogResult.Yes);
                Assert.Equal(2, trashed()); // files/ and info/
                // rename takes the full old path and the new bare name.
                Do("rename", left + "d", "e");
                WaitListed("e");
                Assert.True(File.Exists(left + "e/k.txt"));
                // The renamed folder e is the only item, so copy takes it, and paste then puts it
                // into the right pane.
                Do("copy");
                Do("focus-right-filer");
                Do("paste");
                ProgramFixture.WaitFor(() => File.Exists(right + "e/k.txt"), "the pasted folder");
                // A missing source writes an error line to the output rather than failing the
                // action.
                Do("rename", left + "missing", "x");
                ProgramFixture.WaitFor(() => Output(2).Contains("Failed to rename " + left + "missing"), "the error line");
                // Output(12) looks back past later lines to the earlier delete and trash reports.
                Assert.Contains("Deleted " + left + "c.txt", Output(12));
                Assert.Contains("Moved " + left + "a.txt to the trash", Output(12));
            }
            finally {
                ApplicationConfig.General.NoShellConfirmationDialogs = confirm;
            }
        }

        [Fact]
        public void WhenADialogClosesTheFocusIsBackOnTheActivePane()
        {
            FilerForm form = Open(ProgramFixture.NewFolder("a.txt"), ProgramFixture.NewFolder("b.txt"));
            Do("focus-right-filer");
            Answer("change-sorttype", DialogResult.Cancel);
            // After the dialog is cancelled, the right pane that was active before it opened must
            // become active again.
            ProgramFixture.WaitFor(() => form.RightFiler.Activated, "the focus on the right pane");
        }
    }
}
