using System.Linq;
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
            Assert.NotEqual("FilerFormCaption", Resource.Language.Get("FilerFormCaption"));
            Assert.Contains("open-filer-window", ActionManager.Global.Keys);
            Assert.Contains("goup", ActionManager.Namespace[ActionNamespaceDictionary.KeyOfFiler].Keys);

            string folder = ProgramFixture.NewFolder("a.txt", "b.txt", "sub/");
            ProgramFixture.DoAction("open-filer-window", "global", folder);
            FilerForm filerForm = ProgramFixture.Invoke(() => ProgramFixture.MainForm.ActiveFilerForm);
            Assert.NotNull(filerForm);
            ProgramFixture.WaitFor(() => ProgramFixture.ListedNames(filerForm.LeftFiler).Length == 3, "the left pane's list");
            Assert.Equal(new[] { "sub", "a.txt", "b.txt" }, ProgramFixture.ListedNames(filerForm.LeftFiler));
        }
    }
}
