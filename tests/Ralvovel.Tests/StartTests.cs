/*
 * Checks the state the fixture's program starts in: main form shown with a menu, English texts
 * loaded, global and filer actions registered, user actions read from UserAction.xml, and a filer
 * window listing a folder. A second test answers No to the exit question and expects the tray icon
 * to stay. Changed settings and files are reset before each test ends.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Ralvovel.Forms;
using Xunit;

namespace Ralvovel.Tests
{
    [Collection("Program")]
    public class StartTests
    {
        [Fact]
        public void StartsWithSettingsLanguageAndActionsThenOpensAFilerWindow()
        {
            Assert.True(ProgramFixture.Invoke(() => ProgramFixture.MainForm.Visible && ProgramFixture.MainForm.MainMenuStrip.Items.Count > 0));
            Assert.Equal("English", ApplicationConfig.General.Language);
            // The assertion expects a translated text, not the key echoed back.
            Assert.NotEqual("FilerFormCaption", Resource.Language.Get("FilerFormCaption"));
            Assert.Contains("open-filer-window", ActionManager.Global.Keys);
            Assert.Contains("goup", ActionManager.Namespace[ActionNamespaceDictionary.KeyOfFiler].Keys);

            // UserAction.xml: an unknown namespace is global, as a missing one, and the next items still load.
            string userActions = Path.Combine(Resource.Path.RalvovelAppDataDirectory, Resource.Path.UserAction);
            Directory.CreateDirectory(Resource.Path.RalvovelAppDataDirectory);
            // 'Filer' with a capital differs from the filer namespace key, so user-a is expected
            // among the global actions, while 'filer' puts user-b in the filer namespace.
            File.WriteAllText(userActions, "<root><item name='user-a' namespace='Filer'>echo a</item><item name='user-b' namespace='filer'>echo b</item></root>");
            ProgramFixture.Invoke(() => ActionManager.Refresh());
            // The file is deleted right after the first Refresh and Refresh runs again below, so
            // the two user actions do not stay loaded for other tests.
            File.Delete(userActions);
            Assert.Contains("user-a", ActionManager.Global.Keys);
            Assert.Contains("user-b", ActionManager.Namespace[ActionNamespaceDictionary.KeyOfFiler].Keys);
            ProgramFixture.Invoke(() => ActionManager.Refresh());

            // "sub/" creates a folder, and the listing is expected with folders before files.
            string folder = ProgramFixture.NewFolder("a.txt", "b.txt", "sub/");
            ProgramFixture.DoAction("open-filer-window", "global", folder);
            FilerForm filerForm = ProgramFixture.Invoke(() => ProgramFixture.MainForm.ActiveFilerForm);
            Assert.NotNull(filerForm);
            ProgramFixture.WaitFor(() => ProgramFixture.ListedNames(filerForm.LeftFiler).Length == 3, "the left pane's list");
            Assert.Equal(new[] { "sub", "a.txt", "b.txt" }, ProgramFixture.ListedNames(filerForm.LeftFiler));
        }

        [Fact]
        public void ExitAnsweredNoKeepsTheTrayIcon()
        {
            ProgramFixture.DoAction("close-all-windows", "global");
            ApplicationConfig.General.UseNotifyIcon = ApplicationConfig.General.AskWhenClose = true;
            try
            {
                ProgramFixture.Invoke(() => ProgramFixture.MainForm.IsShowNotifyIcon = true);
                // The exit action asks a modal question, so it is started with BeginInvoke,
                // answered No through DialogResult, and EndInvoke waits for the action to return.
                IAsyncResult done = ProgramFixture.MainForm.BeginInvoke(new Action(() => ActionManager.DoAction("exit")));
                ProgramFixture.WaitFor(() => System.Windows.Forms.Application.OpenForms.Cast<Form>().Any(form => form.Modal), "the question");
                ProgramFixture.Invoke(() => System.Windows.Forms.Application.OpenForms.Cast<Form>().Single(form => form.Modal).DialogResult = DialogResult.No);
                ProgramFixture.MainForm.EndInvoke(done);
                Assert.True(ProgramFixture.Invoke(() => ProgramFixture.MainForm.IsShowNotifyIcon));
            }
            finally
            {
                // Resets both flags and hides the icon for the tests that follow.
                ApplicationConfig.General.UseNotifyIcon = ApplicationConfig.General.AskWhenClose = false;
                ProgramFixture.Invoke(() => ProgramFixture.MainForm.IsShowNotifyIcon = false);
            }
        }
    }
}
