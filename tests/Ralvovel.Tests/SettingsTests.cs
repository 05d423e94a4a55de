/*
 * Tests that settings survive being saved and loaded: live sections of ApplicationConfig reloaded
 * through the reload-config action, standalone sections round-tripped through their files, user
 * key maps and menus in the config folder taking precedence over defaults, a -safe start leaving
 * the files untouched, and the font text converter. Tests that change shared settings or files
 * reset them in finally, since the other tests use the same program and config folder. Changes to
 * live settings run on the UI thread through ProgramFixture.Invoke.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Ralvovel.Controls;
using Ralvovel.Forms;
using Ralvovel.Utilities;
using Xunit;
using View = Ralvovel.Controls.View;

namespace Ralvovel.Tests
{
    [Collection("Program")]
    public class SettingsTests
    {
        private static string UserFile(string name)
        {
            // Joins a file name onto the config folder, where the user files in the tests below
            // are written.
            return StringEx.JoinPath(Resource.Path.ConfigDirectory, name);
        }

        [Fact]
        public void SavedSettingsAreReadBackByReloadConfigAndUsedByTheNextFilerWindow()
        {
            ProgramFixture.DoAction("close-all-windows", "global");
            ConfigFilerOption filer = ApplicationConfig.FilerOption;
            ConfigMainForm main = ApplicationConfig.MainForm;
            // Clones are kept so the finally block can put the live sections back as they were.
            var oldFiler = (ConfigBase)filer.Clone();
            var oldMain = (ConfigBase)main.Clone();
            try
            {
                ProgramFixture.Invoke(() =>
                {
                    filer.ViewStyle = View.Details;
                    filer.BackColor = new ConfigColor(255, 255, 128);
                    filer.FilerFont = new ConfigFont("DejaVu Sans Mono", 11, FontStyle.Bold);
                    filer.ColumnOrder = new[] { Column.FileName, Column.Size };
                    filer.ColumnWidths = new[] { 200, 90 };
                    main.OutputHeight = 150;
                    // Saves, then changes the in-memory values, so only a real reload from the
                    // files can bring the saved ones back.
                    ApplicationConfig.Save();
                    filer.ViewStyle = View.List;
                    filer.BackColor = null;
                    main.OutputHeight = 10;
                });
                ProgramFixture.DoAction("reload-config", "global");
                Assert.Equal(View.Details, filer.ViewStyle);
                Assert.Equal(150, main.OutputHeight);
                // The output pane is laid out by the form, so only a range up to the saved 150 is
                // asserted.
                Assert.InRange(ProgramFixture.Invoke(() => ProgramFixture.MainForm.Output.Height), 100, 150);

                ProgramFixture.DoAction("open-filer-window", "global", ProgramFixture.NewFolder("a.txt"));
                FilerForm form = ProgramFixture.Invoke(() => ProgramFixture.MainForm.ActiveFilerForm);
                // The window fills its list asynchronously, so the test waits for the one file
                // before checking the view.
                ProgramFixture.WaitFor(() => ProgramFixture.ListedNames(form.LeftFiler).Length == 1, "the left pane's list");
                ProgramFixture.Invoke(() =>
                {
                    Assert.Equal(View.Details, form.LeftFiler.View);
                    // Colors are compared by ToArgb because Color equality also compares names,
                    // and a named color differs from the same ARGB value.
                    Assert.Equal(Color.FromArgb(255, 255, 128).ToArgb(), form.RightFiler.BackColor.ToArgb());
                    Assert.True(form.LeftFiler.Font.Bold);
                    // Only the two saved columns are expected, with the saved widths.
                    Assert.Equal(new[] { 200, 90 }, form.LeftFiler.Columns.Cast<ColumnHeader>().Select(c => c.Width));
                    form.Close();
                });
            }
            finally
            {
                ProgramFixture.Invoke(() =>
                {
                    // Puts the cloned values back, saves them over the test's values, then applies
                    // the main-form section again.
                    filer.Apply(oldFiler);
                    main.Apply(oldMain);
                    ApplicationConfig.Save();
                    main.Apply();
                });
            }
        }

        [Fact]
        public void SectionsRoundTripThroughTheirFilesIncludingTheFilerWindowsToRestore()
        {
            var forms = new ConfigChildForms();
            // Only the left lock path is left unset, to check that a null survives the round trip.
            forms.Add(new ConfigFilerForm
            {
                LeftFilerPath = "/tmp/left/", RightFilerPath = "/tmp/right/", RightNavigationLockPath = "/tmp/right/",
                Actived = true, WindowState = FormWindowState.Maximized
            });
            var main = new ConfigMainForm { Location = new Point(12, 34), Size = new Size(700, 500), ShowStatusBar = false };
            ProgramFixture.Invoke(() =>
            {
                // Save writes into the config folder, which may not exist yet on a fresh run.
                Directory.CreateDirectory(Resource.Path.ConfigDirectory);
                forms.Save();
                main.Save();
            });
            try
            {
                var loadedForms = new ConfigChildForms();
                var loadedMain = new ConfigMainForm();
                // Fresh instances load from the files alone, so nothing carries over in memory.
                ProgramFixture.Invoke(() => { loadedForms.Load(); loadedMain.Load(); });

                ConfigFilerForm filer = Assert.IsType<ConfigFilerForm>(loadedForms.Single());
                Assert.Equal(new[] { "/tmp/left/", "/tmp/right/", null, "/tmp/right/" },
                    new[] { filer.LeftFilerPath, filer.RightFilerPath, filer.LeftNavigationLockPath, filer.RightNavigationLockPath });
                Assert.True(filer.Actived);
                Assert.Equal(FormWindowState.Maximized, filer.WindowState);
                Assert.Equal(new Rectangle(12, 34, 700, 500), new Rectangle(loadedMain.Location, loadedMain.Size));
                Assert.False(loadedMain.ShowStatusBar);
                // ShowOutput was never set, so its default true is expected after loading.
                Assert.True(loadedMain.ShowOutput);
            }
            finally
            {
                // Overwrites both files with an empty window list and the live main-form section.
                ProgramFixture.Invoke(() => { new ConfigChildForms().Save(); ApplicationConfig.MainForm.Save(); });
            }
        }

        [Fact]
        public void KeyMapInTheConfigFolderWinsOverDefaultConfigButNotWithSafe()
        {
            var keyboard = new ConfigGlobalKeyboard();
            string file = UserFile(Resource.Path.GlobalKeyboard);
            // Without a user file the defaults apply: Ctrl+N opens a filer window and F9 is
            // unbound.
            File.Delete(file);
            keyboard.Load();
            Assert.Equal("open-filer-window", ActionManager.GetActionNameByKeys(keyboard, Keys.Control | Keys.N));
            Assert.Null(ActionManager.GetActionNameByKeys(keyboard, Keys.F9));

            Directory.CreateDirectory(Resource.Path.ConfigDirectory);
            // A user map binding F9 and an action name that exists nowhere.
            File.WriteAllText(file, "<root><item action=\"toggle-output\" keys=\"F9\"/><item action=\"no-such-action\" keys=\"Control F10\"/></root>");
            try
            {
                keyboard.Load();
                // The unknown name is kept as written, and Ctrl+N is no longer bound, so the user
                // file replaces the default map instead of merging into it.
                Assert.Equal("toggle-output", ActionManager.GetActionNameByKeys(keyboard, Keys.F9));
                Assert.Equal("no-such-action", ActionManager.GetActionNameByKeys(keyboard, Keys.Control | Keys.F10));
                Assert.Null(ActionManager.GetActionNameByKeys(keyboard, Keys.Control | Keys.N));

                // With Safe set, Load is expected to ignore the user file, so the default Ctrl+N
                // comes back.
                ApplicationConfig.Safe = true;
                keyboard.Load();
                Assert.Equal("open-filer-window", ActionManager.GetActionNameByKeys(keyboard, Keys.Control | Keys.N));
            }
            finally
            {
                ApplicationConfig.Safe = false;
                File.Delete(file);
            }
        }

        [Fact]
        public void SafeStartAndExitLeaveTheSavedSettingsFilesAsTheyWere()
        {
            ConfigGeneral general = ApplicationConfig.General;
            string format = general.DateTimeFormat;
            // A non-default value is saved first, so the files hold something a default write
            // would change.
            ProgramFixture.Invoke(() => { general.DateTimeFormat = "dd.MM.yyyy"; ApplicationConfig.Save(); });
            try
            {
                // Snapshot of every config file's bytes before the -safe run.
                string[] files = Directory.GetFiles(Resource.Path.ConfigDirectory);
                byte[][] saved = files.Select(File.ReadAllBytes).ToArray();
                // Its own temp folder: the -safe instance listens there and -exit finds it, not the fixture's program.
                string tmp = ProgramFixture.NewFolder();
                using (Process safe = ProgramFixture.Start("Ralvovel.exe", "-safe", tmp))
                {
                    // Up to 30 rounds: wait a second for the -safe instance to end, else send
                    // -exit through the same temp folder; repeating covers an instance not
                    // listening yet.
                    for (int i = 0; i < 30 && !safe.WaitForExit(1000); i++)
                    {
                        ProgramFixture.Start("Ralvovel.exe", "-exit", tmp).WaitForExit(30000);
                    }
                    // HasExited decides, not the loop count; an instance still running is killed
                    // before the assertion so it does not outlive the test.
                    bool ended = safe.HasExited;
                    if (!ended)
                    {
                        safe.Kill();
                    }
                    Assert.True(ended, "the -safe instance ends");
                }
                // xUnit compares the nested byte arrays element by element, file by file in the
                // snapshot's order.
                Assert.Equal(saved, files.Select(File.ReadAllBytes).ToArray());
            }
            finally
            {
                ProgramFixture.Invoke(() => { general.DateTimeFormat = format; ApplicationConfig.Save(); });
            }
        }

        [Fact]
        public void MenuInTheConfigFolderWinsAndUnknownActionsGivePlainItems()
        {
            string file = UserFile(Resource.Path.FilerMenu);
            Directory.CreateDirectory(Resource.Path.ConfigDirectory);
            // A user menu with one submenu of two items, one naming an action that does not exist.
            File.WriteAllText(file, "<root><item text=\"UserFiler\"><item text=\"Up\" action=\"goup\"/><item text=\"Nothing\" action=\"no-such-action\"/></item></root>");
            try
            {
                ProgramFixture.DoAction("open-filer-window", "global", ProgramFixture.NewFolder());
                ProgramFixture.Invoke(() =>
                {
                    FilerForm form = ProgramFixture.MainForm.ActiveFilerForm;
                    // The top-level item is searched for on both the filer window's strip and the
                    // main form's, and Single requires exactly one UserFiler item.
                    var menu = form.MainMenuStrip.Items.Cast<ToolStripItem>().Concat(ProgramFixture.MainForm.MainMenuStrip.Items.Cast<ToolStripItem>())
                        .OfType<ToolStripMenuItem>().Single(i => i.Text == "UserFiler");
                    Assert.Equal("UserFiler", menu.Text);
                    // The unknown action still yields a plain item with its text, in file order.
                    Assert.Equal(new[] { "Up", "Nothing" }, menu.DropDownItems.Cast<ToolStripItem>().Select(i => i.Text));
                    form.Close();
                });
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Theory]
        [InlineData("DejaVu Sans Mono 12pt Bold", "DejaVu Sans Mono", 12f, FontStyle.Bold)]
        [InlineData("Sans 9 Italic", "Sans", 9f, FontStyle.Italic)]
        [InlineData("DejaVu Serif 10.5pt Bold, Italic", "DejaVu Serif", 10.5f, FontStyle.Bold | FontStyle.Italic)]
        public void FontConverterReadsFamilyNamesWithSpacesBackFromItsText(string text, string name, float size, FontStyle style)
        {
            // Cases cover a size with and without "pt", family names of several words and
            // comma-joined styles.
            var converter = new ConfigFontConverter();
            var font = (ConfigFont)converter.ConvertFrom(null, System.Globalization.CultureInfo.InvariantCulture, text);
            Assert.Equal(new object[] { name, size, style }, new object[] { font.Name, font.Size, font.Style });

            // Converting the parsed font back to text and parsing that again must give the same
            // name, size and style.
            var again = (ConfigFont)converter.ConvertFrom(converter.ConvertTo(font, typeof(string)));
            Assert.Equal(new object[] { name, size, style }, new object[] { again.Name, again.Size, again.Style });
        }
    }
}
