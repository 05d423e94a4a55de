/*
 * Tests how command-line options reach a running program: a second process started against the
 * fixture's listening instance, a second executable that starts the program when nothing listens,
 * and ApplicationProcess.ExecuteCommandLine run on either a real RemoteControler or a Recorder
 * that logs each call. Execute builds the process object without its constructor and plants the
 * controller, so the option rules are checked inside this test process. Started processes are
 * waited on with timeouts and killed if still running. Pane contents are read on the UI thread
 * through ProgramFixture.Invoke as "left/ | right/" strings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Ralvovel.Forms;
using Ralvovel.Remoting;
using Ralvovel.Utilities;
using Xunit;

namespace Ralvovel.Tests
{
    /// <summary>
    /// The xUnit collection keeps these tests from running in parallel with the other classes of
    /// the "Program" collection, which drive the same main form.
    /// </summary>
    [Collection("Program")]
    public class RemotingTests
    {
        // The fixture's program registers its RemoteControler as Main does (the nested Application.Process).
        // The socket lies in Path.GetTempPath(), which Mono reads once per process: an instance already
        // listening there is not ours, so stop rather than drive it; the second process gets the same folder.
        private static void Register()
        {
            // The nested type is non-public, so it is reached by name through reflection.
            Type process = typeof(Application).GetNestedType("Process", BindingFlags.NonPublic);
            // RunClassConstructor runs the static constructor at most once per type, so each
            // theory case can call Register without registering twice.
            RuntimeHelpers.RunClassConstructor(process.TypeHandle);
            // IsStarted is a static property, hence GetValue(null); the message names the temp
            // folder so a failure shows where the other instance listens.
            Assert.False((bool)process.GetProperty("IsStarted").GetValue(null), "another Ralvovel listens in " + Path.GetTempPath());
        }

        // A process holds either the server or the client channel on Mono, so the rules run on a controller directly.
        private static void Execute(IRemoteControler controler, params string[] arguments)
        {
            // GetUninitializedObject allocates without running any constructor, so the only state
            // the object gets is the controler field set next.
            ApplicationProcess process = (ApplicationProcess)FormatterServices.GetUninitializedObject(typeof(ApplicationProcess));
            typeof(ApplicationProcess).GetField("controler", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(process, controler);
            // CommandLine parses the arguments, and ExecuteCommandLine turns its options into
            // calls on the planted controller.
            process.ExecuteCommandLine(new CommandLine(arguments));
        }

        private static string Panes(FilerForm form)
        {
            // Filer paths carry no trailing slash while NewFolder's folders end in one, so a slash
            // is appended to each to compare them directly.
            return ProgramFixture.Invoke(() => form.LeftFiler.Path + "/ | " + form.RightFiler.Path + "/");
        }

        private static FilerForm OpenFilerWindow()
        {
            // Opens a window on two fresh folders and reads the now active filer window back on
            // the UI thread.
            ProgramFixture.DoAction("open-filer-window", "global", ProgramFixture.NewFolder(), ProgramFixture.NewFolder());
            return ProgramFixture.Invoke(() => ProgramFixture.MainForm.ActiveFilerForm);
        }

        [Theory]
        [InlineData("Ralvovel.exe")]
        [InlineData("DaldaTec.exe")]
        public void SecondProcessHandsItsFolderToTheRunningInstance(string program)
        {
            // Fails early if a foreign instance already listens in the shared temp folder.
            Register();
            string folder = ProgramFixture.NewFolder("a.txt");
            // The folder is quoted so a path with spaces stays one argument, and the shared temp
            // folder lets the second process find the fixture's instance, hand the folder over and
            // exit with code 0.
            using (Process second = ProgramFixture.Start(program, "\"" + folder + "\"", Path.GetTempPath()))
            {
                bool ended = second.WaitForExit(30000);
                // Killing an unfinished process keeps it from outliving the test; ended still
                // records the timeout for the assertion.
                if (!ended)
                {
                    second.Kill();
                }
                Assert.True(ended, "the second process ends");
                Assert.Equal(0, second.ExitCode);
            }
            // The window appears asynchronously after the hand-over, so the test polls instead of
            // asserting at once.
            ProgramFixture.WaitFor(() => ProgramFixture.MainForm.FilerForms.Any(form => form.LeftFiler.Path + "/" == folder), "a filer window on " + folder);
        }

        // With no instance listening, DaldaTec starts Ralvovel.exe beside it with the arguments that follow its own name,
        // also when that name holds a ".." that the full executable path does not.
        [Fact]
        public void DaldaTecWithNoInstanceStartsRalvovelWithItsArguments()
        {
            string folder = ProgramFixture.NewFolder();
            // The executable is reached by going up with .. and back into its own folder, so the
            // name it is started by contains a .. that its full path lacks.
            string daldaTec = Path.Combine("..", Path.GetFileName(ProgramFixture.ExeDirectory), "DaldaTec.exe");
            // A fresh temp folder means no instance listens there; only the starter process is
            // awaited, not the program it starts.
            ProgramFixture.Start(daldaTec, "-safe -hide \"" + folder + "\"", ProgramFixture.NewFolder()).WaitForExit(30000);
            string started = null;
            // Polls /proc for up to 100 rounds of 100 ms, about 10 seconds; Contains on the split
            // array matches the folder only as a whole argument.
            for (int i = 0; i < 100 && started == null; i++)
            {
                System.Threading.Thread.Sleep(100);
                started = Directory.GetDirectories("/proc").FirstOrDefault(process => CommandLineOf(process).Contains(folder));
            }
            Assert.NotNull(started);
            // Drops everything up to and including the argument ending in the executable name,
            // leaving only the arguments it was started with.
            string[] arguments = CommandLineOf(started).SkipWhile(argument => !argument.EndsWith("Ralvovel.exe")).Skip(1).ToArray();
            // The found process is killed before the comparison so a failing assertion does not
            // leave it running.
            Process.GetProcessById(int.Parse(Path.GetFileName(started))).Kill();
            // /proc/<pid>/cmdline ends every argument with a NUL byte, so splitting
            // "-safe\0-hide\0<folder>\0" yields a trailing empty string.
            Assert.Equal(new[] { "-safe", "-hide", folder, "" }, arguments);
        }

        private static string[] CommandLineOf(string process)
        {
            try
            {
                // Entries such as /proc/sys have no cmdline file, and a process may exit between
                // listing and reading; either throws, and the empty result makes the search skip
                // that entry.
                return File.ReadAllText(Path.Combine(process, "cmdline")).Split('\0');
            }
            catch (Exception)
            {
                return new string[0];
            }
        }

        // The first folder goes to the pane the mode names, the second to the other one.
        [Theory]
        [InlineData("-cd", "active")]
        [InlineData("-cd=lr", "left")]
        [InlineData("-cd=rl", "right")]
        [InlineData("-cd=ia", "inactive")]
        public void ChangeDirectoryModesFillThePanesInTheirOrder(string option, string firstPane)
        {
            FilerForm form = OpenFilerWindow();
            // Making the right pane active first gives "active" and "inactive" distinct sides:
            // active is right, inactive is left.
            ProgramFixture.DoAction("focus-right-filer", "filer");
            ProgramFixture.WaitFor(() => form.ActiveFiler == form.RightFiler, "the right pane to be active");
            string a = ProgramFixture.NewFolder(), b = ProgramFixture.NewFolder();
            // Example: with -cd=rl the first folder a goes right and b left, so the expected panes
            // read "b | a".
            bool firstLeft = firstPane == "left" || firstPane == "inactive";

            // A real RemoteControler forwards the calls to the fixture's main form instead of
            // recording them.
            Execute(new RemoteControler(), option, a, b);
            ProgramFixture.WaitFor(() => Panes(form) == (firstLeft ? a + " | " + b : b + " | " + a), option + " on the panes");
        }

        [Fact]
        public void ChangeDirectoryWithoutFilerWindowOpensOneAndPairOpensAnOddFolderAlone()
        {
            ProgramFixture.DoAction("close-all-windows", "global");
            ProgramFixture.WaitFor(() => ProgramFixture.MainForm.ActiveFilerForm == null, "no filer window");
            string a = ProgramFixture.NewFolder(), b = ProgramFixture.NewFolder(), c = ProgramFixture.NewFolder();

            // With no filer window open, the new window is expected to show a on the left and b on
            // the right, not in the rl order.
            Execute(new RemoteControler(), "-cd=rl", a, b);
            ProgramFixture.WaitFor(() => ProgramFixture.MainForm.FilerForms.Length == 1, "a filer window");
            Assert.Equal(a + " | " + b, Panes(ProgramFixture.MainForm.FilerForms[0]));

            // Pair mode with three folders opens two windows, b with a, and the odd folder c
            // alone, whose right pane is expected to show a.
            Execute(new RemoteControler(), "-fopen=pair", b, a, c);
            ProgramFixture.WaitFor(() => ProgramFixture.MainForm.FilerForms.Length == 3, "two more filer windows");
            string[] panes = ProgramFixture.MainForm.FilerForms.Select(Panes).ToArray();
            Assert.Contains(b + " | " + a, panes);
            Assert.Contains(c + " | " + a, panes);
        }

        /// <summary>
        /// Implements IRemoteControler by appending one text per call, in call order, so a test can
        /// compare the whole sequence as one space-joined string.
        /// </summary>
        private class Recorder : IRemoteControler
        {
            public readonly List<string> Calls = new List<string>();
            public void ActivateMainForm() { Calls.Add("activate"); }
            public void ShowMainForm() { Calls.Add("show"); }
            public void HideMainForm() { Calls.Add("hide"); }
            public void DoAction(string action) { Calls.Add("action " + action); }
            public void OpenFilerWindow(params string[] files) { Calls.Add("open " + string.Join(",", files)); }
            /// <summary>
            /// The mode is written by its enum name, for example "ActiveFollowedByInactive
            /// /dir/a,/dir/b".
            /// </summary>
            public void ChangeDirectory(ChangeDirectoryMode mode, params string[] files) { Calls.Add(mode + " " + string.Join(",", files)); }
            public void Exit() { Calls.Add("exit"); }
            public void Kill() { Calls.Add("kill"); }
        }

        /// <summary>
        /// Expected: -exit or -kill ends the list so later options add nothing; no arguments gives
        /// show then activate; -hide stands in for both; an -action value keeps its inner quotes;
        /// plain folders open one window each; pair mode joins two folders per call; an unknown -cd
        /// mode becomes ActiveFollowedByInactive.
        /// </summary>
        [Theory]
        [InlineData("exit", "-exit", "-hide", "a")]
        [InlineData("kill", "-kill", "-action=x", "a")]
        [InlineData("show activate")]
        [InlineData("hide action echo \"x y\"", "-hide", "-action=echo \"x y\"")]
        [InlineData("show activate open {0}a open {0}b", "a", "b")]
        [InlineData("show activate open {0}a,{0}b open {0}c", "-fopen=pair", "a", "b", "c")]
        [InlineData("show activate ActiveFollowedByInactive {0}a,{0}b", "-cd=xy", "a", "b")]
        public void CommandLineOptionsBecomeControllerCalls(string calls, params string[] arguments)
        {
            Recorder recorder = new Recorder();
            // Bare names such as a reach the controller as absolute paths under the current
            // directory.
            Execute(recorder, arguments);
            // {0}: the folder the second start runs in, against which it makes relative folders absolute.
            Assert.Equal(string.Format(calls, Environment.CurrentDirectory + "/"), string.Join(" ", recorder.Calls));
        }
    }
}
