/*
 * Runs xUnit tests against the one running program held by ProgramFixture, aliased P. Sharing the
 * "Program" collection keeps these tests from running in parallel with others that touch it. Each
 * test drives the program through actions, the command bar or direct calls, and checks the output
 * panel, the MDI windows or the expanded strings. Reads and writes of controls go through
 * P.Invoke.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Ralvovel.Controls;
using Ralvovel.Forms;
using Xunit;
using P = Ralvovel.Tests.ProgramFixture;

namespace Ralvovel.Tests
{
    /// <summary>Command bar, scripting, action utilities and window management (jobs 8-11).</summary>
    [Collection("Program")]
    public class CommandBarTests
    {
        /// <summary>
        /// Joins the output panel's lines with "\n", so a check such as "\n42" means the text began
        /// a line of its own.
        /// </summary>
        private static string Output()
        {
            return P.Invoke(() => string.Join("\n", P.MainForm.Output.Items.Cast<object>()));
        }

        /// <summary>
        /// Sets the command bar text and executes it, as if the user had typed the line.
        /// </summary>
        private static void Type(string line)
        {
            P.Invoke(() =>
            {
                P.MainForm.CommandBar.Text = line;
                P.MainForm.CommandBar.Execute();
            });
        }

        [Fact]
        public void CommandBarRunsActionsPythonAndPowerShell()
        {
            // The "!" prefix runs an action. The two macros expand to "AB", which fills {0} and
            // gives "bar AB".
            Type("!echo \"bar {0}\" $(ToUpper:a)$(ToUpper:b)");
            Assert.Contains("bar AB", Output());
            // After a successful action only the "!" prefix stays in the bar.
            Assert.Equal("!", P.Invoke(() => P.MainForm.CommandBar.Text));

            // The ">" prefix evaluates Python, and the value 42 appears on a new output line.
            Type(">6*7");
            Assert.Contains("\n42", Output());

            // A line without a prefix goes to PowerShell and finishes later, so the test waits for
            // the bar to clear.
            Type("echo ps-line");
            P.WaitFor(() => P.MainForm.CommandBar.Text == "", "the PowerShell line");
            Assert.Contains("ps-line", Output());
            P.Invoke(() =>
            {
                OutputPanel output = P.MainForm.Output;
                int limit = output.LimitLines;
                // Lowering the limit trims the lines already in the panel down to two.
                output.LimitLines = 2;
                Assert.Equal(2, output.Items.Count);
                output.LimitLines = limit;
            });
        }

        [Fact]
        public void CommandBarReportsUnknownActionsAndPythonErrors()
        {
            Type("!no-such-action x");
            Assert.Contains("Action not found: no-such-action", Output());
            // On failure the whole line stays in the bar so it can be corrected.
            Assert.Equal("!no-such-action x", P.Invoke(() => P.MainForm.CommandBar.Text));

            // With no filer window open, $(Filer:dir) cannot expand, so the echo never runs.
            P.DoAction("close-all-windows", "global");
            Type("!echo cancelled $(Filer:dir)");
            Assert.DoesNotContain("cancelled", Output());

            Type(">1/0");
            Assert.Contains("Attempted to divide by zero.", Output());
            Exception error = Assert.ThrowsAny<Exception>(() => IronPythonHandler.Execute("undefined_name"));
            Assert.Contains("NameError", IronPythonHandler.FormatException(error));
        }

        [Fact]
        public void ScriptsRunActionsAndAddMacros()
        {
            string folder = P.NewFolder();
            Environment.SetEnvironmentVariable("RALVOVEL_TEST_SCRIPTS", folder);
            // print returns None, so the lambda's or yields "hi " plus Parameters[1], which is
            // "you" for $(Greet:you).
            File.WriteAllText(folder + "s.py",
                "from Ralvovel import ActionManager, ReplacementMacro, ReplacementMacroItem, ReplacementMacroCallback\n" +
                "ActionManager.DoAction('echo \"script {0}\" ran')\n" +
                "ReplacementMacro.MacroDictionary['Greet'] = ReplacementMacroItem(ReplacementMacroCallback(lambda a: print('greeting') or 'hi ' + a.Parameters[1]))\n" +
                "print('captured')\n");
            // The script path is given through the $(Env:...) macro, so run-script expands macros
            // in its argument. In the echo, "ran" fills {0}, giving "script ran".
            P.DoAction("run-script", "global", "$(Env:RALVOVEL_TEST_SCRIPTS)s.py");
            Assert.Contains("script ran", Output());
            Assert.Equal("hi you", ReplacementMacro.Expand("$(Greet:you)"));

            P.DoAction("eval-script", "global", "ActionManager.DoAction('echo evaluated')");
            Assert.Contains("evaluated", Output());
            // Only the script's print goes to the captured stream, because the echo goes to the
            // output panel. Trim drops the trailing newline.
            Assert.Equal("captured", P.Invoke(() => IronPythonHandler.ExecuteFile(folder + "s.py")).Trim());
        }

        [Fact]
        public void PowerShellStandInKeepsLocationAliasesAndErrors()
        {
            string folder = P.NewFolder();
            P.Invoke(() => PowerShellHandler.SetCurrentDirectory(folder));
            // The current location comes back without the trailing slash that NewFolder paths
            // carry.
            Assert.Equal(folder.TrimEnd('/'), P.Invoke(() => PowerShellHandler.GetCurrentDirectory()));
            Assert.Equal("Set-Location", P.Invoke(() => PowerShellHandler.GetAlias("cd")));
            Assert.Equal("Clear-Host", P.Invoke(() => PowerShellHandler.GetAlias("cls")));
            Assert.Null(P.Invoke(() => PowerShellHandler.GetAlias("no-such")));
            P.Invoke(() => PowerShellHandler.ExecuteCommand("no-such-cmdlet"));
            // An unknown command is reported as an ERROR line in the output panel and not thrown.
            Assert.Contains("ERROR: The term 'no-such-cmdlet' is not recognized", Output());
        }

        [Fact]
        public void UtilitiesEchoAndExecuteExpandMacros()
        {
            P.DoAction("echo", "global", "{0}-{1}", "$(ToLower:AB)", "c");
            Assert.Contains("ab-c", Output());
            // A macro with an empty name is left exactly as written.
            P.DoAction("echo", "global", "{0}-{1}", "a$()b", "c");
            Assert.Contains("a$()b-c", Output());
            // $(Dialog:list) opens a modal dialog that blocks the call. The action therefore runs
            // through BeginInvoke, the test cancels the modal form once it appears, and EndInvoke
            // then waits for the action to finish.
            IAsyncResult done = P.MainForm.BeginInvoke(new Action(() => ActionManager.DoAction("echo", "global", null, new ActionEventArgs("list {0}", "$(Dialog:list)"))));
            P.WaitFor(() => System.Windows.Forms.Application.OpenForms.Cast<Form>().Any(form => form.Modal), "the list");
            P.Invoke(() => System.Windows.Forms.Application.OpenForms.Cast<Form>().Single(form => form.Modal).DialogResult = DialogResult.Cancel);
            P.MainForm.EndInvoke(done);

            string folder = P.NewFolder();
            // The quotes keep "made X.txt" as one argument. The program starts in the folder and
            // runs separately, so the test waits for the file.
            P.DoAction("execute", "global", "touch", "\"made $(ToUpper:x).txt\"", folder);
            P.WaitFor(() => File.Exists(folder + "made X.txt"), "the started program's file");
        }

        [Fact]
        public void WindowManagementArrangesSwitchesAndClosesFilerWindows()
        {
            // Closing every window first makes the count exactly two.
            P.DoAction("close-all-windows", "global");
            P.DoAction("open-filer-window", "global", P.NewFolder());
            P.DoAction("open-filer-window", "global", P.NewFolder());
            Form[] forms = P.Invoke(() => P.MainForm.MdiChildren);
            Assert.Equal(2, forms.Length);
            Assert.True(P.Invoke(() => P.MainForm.WindowBar.Items.Cast<ToolStripItem>().All(b => b.Placement == ToolStripItemPlacement.Main)));

            P.DoAction("tile-vertically", "global");
            // Vertical tiling puts the windows side by side: the same top and different lefts.
            Assert.True(P.Invoke(() => forms[0].Top == forms[1].Top && forms[0].Left != forms[1].Left));
            Form active = P.Invoke(() => P.MainForm.ActiveMdiChild);
            P.DoAction("next-window", "global");
            Assert.NotSame(active, P.Invoke(() => P.MainForm.ActiveMdiChild));

            P.DoAction("close-inactive-windows", "global");
            Assert.Single(P.Invoke(() => P.MainForm.MdiChildren));
            P.DoAction("close-active-window", "global");
            Assert.Empty(P.Invoke(() => P.MainForm.MdiChildren));
            // When the filer macro cannot expand, the whole expansion is null.
            Assert.Null(ReplacementMacro.Expand("cd $(Filer:dir)"));

            P.DoAction("hide-output", "global");
            P.Invoke(() =>
            {
                ToolStripMenuItem item = ActionManager.Global["toggle-output"].GetMenuItem("Output", null);
                ContextMenuStrip menu = new ContextMenuStrip();
                menu.Items.Add(item);
                item.Checked = true;
                // While the output is hidden, showing the menu clears the item's check mark even
                // though it was set just before.
                menu.Show(P.MainForm, Point.Empty);
                Assert.False(item.Checked);
                menu.Close();
                item.PerformClick();
                Assert.True(P.MainForm.Output.Visible);
            });
        }

        [Fact]
        public void ActionsResolveInTheirNamespaceThenGlobal()
        {
            P.DoAction("echo", "renamer", "from renamer");
            Assert.Contains("from renamer", Output());
            // The "global:" prefix picks the namespace no matter which one the call comes from.
            P.DoAction("global:echo", "filer", "prefixed");
            Assert.Contains("prefixed", Output());
            // With an explicit namespace there is no fallback to global, so the lookup fails.
            Assert.Throws<ActionNotFoundException>(() => ActionManager.DoAction("renamer:no-such", "global", null, new ActionEventArgs()));
        }

        [Fact]
        public void DirectoryTreeViewListsRootAndExpandsOnTheFirstClick()
        {
            P.Invoke(() =>
            {
                using (Form form = new Form())
                {
                    DirectoryTreeView tree = new DirectoryTreeView("/");
                    form.Controls.Add(tree);
                    form.Show();
                    TreeNode usr = tree.Nodes[0].Nodes["usr"];
                    // An unexpanded node holds a single placeholder child with empty text, which
                    // the first expand replaces with the real entries.
                    Assert.Equal("", usr.Nodes.Cast<TreeNode>().Single().Text);
                    usr.Expand();
                    Assert.Contains("bin", usr.Nodes.Cast<TreeNode>().Select(n => n.Text));

                    string folder = P.NewFolder("y/z/") + "y";
                    DirectoryTreeView below = new DirectoryTreeView(folder);
                    form.Controls.Add(below);
                    Assert.Equal(folder, below.SelectedNode.FullPath);
                    DirectoryTreeView picker = new DirectoryTreeView(folder, DirectoryTreeViewMode.Picker);
                    form.Controls.Add(picker);
                    // In Picker mode the child z of the given folder is selected instead of the
                    // folder itself.
                    Assert.Equal(folder + "/z", picker.SelectedNode.FullPath);
                    string single = P.NewFolder("y/z/w/") + "y";
                    DirectoryTreeView onlyChild = new DirectoryTreeView(single, DirectoryTreeViewMode.Picker);
                    form.Controls.Add(onlyChild);
                    // Even with w below z, the picker stops at z, one level down.
                    Assert.Equal(single + "/z", onlyChild.SelectedNode.FullPath);
                }
            });
        }

        /// <summary>
        /// An unknown macro is kept with its inner macros expanded. A missing variable becomes
        /// %NAME%. An unclosed "$(" stays as it is. The first ")" ends a macro, so "f(x" becomes
        /// "F(X" followed by "y)". $(EndParenthesis) and $($Parenthesis) escape the parentheses.
        /// </summary>
        [Theory]
        [InlineData("x$(ToLower:ABC)y", "xabcy")]
        [InlineData("$(ToCamel:hELLO wORLD)", "Hello world")]
        [InlineData("$(Replace:a-b-c:-:+)", "a+b+c")]
        [InlineData("$(RegExp:abc123:[0-9]+:#)", "abc#")]
        [InlineData("$(RegExp:ABCb:b:x:i)", "AxCx")]
        [InlineData("$(Path:namenoext:/data/dir/file.tar.gz)", "file.tar")]
        [InlineData("$(Env:NO_SUCH_VAR_X)", "%NO_SUCH_VAR_X%")]
        [InlineData("a$(:)b", "a:b")]
        [InlineData("$($Parenthesis)x$(EndParenthesis)", "$(x)")]
        [InlineData("$(ToUpper:$(ToLower:AbC))", "ABC")]
        [InlineData("$(Unknown:$(ToUpper:a))", "$(Unknown:A)")]
        [InlineData("$(ToUpper:f(x)y)", "F(Xy)")]
        [InlineData("$(ToUpper:f(x$(EndParenthesis)y)", "F(X)Y")]
        [InlineData("$(Echo:msg {0}:ret {0}:X)", "ret X")]
        [InlineData("$(ToUpper:a) $(Env:HOME", "A $(Env:HOME")]
        [InlineData("$(ToUpper:a)$(ToUpper:b)", "AB")]
        [InlineData("$(Echo:x)$(ToUpper:b)", "B")]
        public void ReplacementMacrosExpand(string source, string expected)
        {
            // Echo returns its second argument formatted with the third. With one argument it
            // returns empty, as the "B" case shows.
            Assert.Equal(expected, ReplacementMacro.Expand(source));
        }
    }
}
