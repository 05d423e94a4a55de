using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Ralvovel.Forms;
using Ralvovel.Utilities;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ralvovel.Tests
{
    /// <summary>
    /// Starts Ralvovel once for the test run the way Application.Main does (WhenNotStarted), on a UI thread of its own,
    /// with a fresh user profile under a temporary folder.
    /// </summary>
    public sealed class ProgramFixture : IDisposable
    {
        /// <summary>
        /// One folder per test run. The "N" format gives 32 hex digits with no hyphens, so the name
        /// stays a single path segment.
        /// </summary>
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "ralvovel-test-" + Guid.NewGuid().ToString("N"));
        public static readonly string ExeDirectory = Path.GetDirectoryName(new Uri(typeof(Application).Assembly.CodeBase).LocalPath);
        private readonly Thread thread;
        private Exception startError;

        public ProgramFixture()
        {
            // Set before the UI thread starts, so the program's profile is created under Home and
            // not in the real user's folders.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
            // The test host is the entry assembly: point the folders beside Ralvovel.exe at the test output's copy.
            SetPath("ExeDirectory", ExeDirectory);
            SetPath("DefaultConfigDirectory", Path.Combine(ExeDirectory, "DefaultConfig"));
            SetPath("LanguageDirectory", Path.Combine(ExeDirectory, "Language"));
            SetPath("ResourceDirectory", Path.Combine(ExeDirectory, "Resource"));

            ManualResetEventSlim started = new ManualResetEventSlim();
            thread = new Thread(() =>
            {
                // Idle is raised once the message loop runs, which marks the end of start-up. It
                // keeps firing afterwards, but setting an already set event changes nothing.
                System.Windows.Forms.Application.Idle += (sender, e) => started.Set();
                try
                {
                    typeof(Application).GetMethod("WhenNotStarted", BindingFlags.NonPublic | BindingFlags.Static)
                        .Invoke(null, new object[] { new CommandLine(new string[0]) });
                }
                catch (Exception e)
                {
                    // The event is set on failure too, so the constructor returns at once and
                    // rethrows the error on the test thread rather than waiting the full 60
                    // seconds.
                    startError = e;
                    started.Set();
                }
            });
            // Windows Forms needs a single-threaded apartment on the thread that owns its windows.
            thread.SetApartmentState(ApartmentState.STA);
            // A background thread cannot keep the test host alive if the loop has not ended when
            // Dispose's 20-second join gives up.
            thread.IsBackground = true;
            thread.Start();
            started.Wait(TimeSpan.FromSeconds(60));
            if (startError != null)
            {
                throw startError;
            }
        }

        private static void SetPath(string name, string value)
        {
            typeof(Resource.Path).GetField(name, BindingFlags.Public | BindingFlags.Static).SetValue(null, value);
        }

        public static MainForm MainForm
        {
            get { return Application.MainForm; }
        }

        /// <summary>Runs the code on the program's UI thread.</summary>
        public static T Invoke<T>(Func<T> func)
        {
            // Control.Invoke runs the function on the thread that created MainForm's handle and
            // rethrows any exception it throws on the calling thread.
            return (T)MainForm.Invoke(func);
        }

        public static void Invoke(Action action)
        {
            MainForm.Invoke(action);
        }

        /// <summary>Runs an action by name on the UI thread, as a key or the command bar does.</summary>
        public static void DoAction(string action, string ns, params string[] parameters)
        {
            Invoke(() => ActionManager.DoAction(action, ns, MainForm, new ActionEventArgs(parameters)));
        }

        /// <summary>Waits until the condition, checked on the UI thread, holds.</summary>
        public static void WaitFor(Func<bool> condition, string what)
        {
            // 200 checks, 50 ms apart, give the condition about 10 seconds plus the time each
            // check takes.
            for (int i = 0; i < 200; i++)
            {
                if (Invoke(condition))
                {
                    return;
                }
                Thread.Sleep(50);
            }
            Assert.Fail("Timed out waiting for " + what);
        }

        /// <summary>The names a pane lists, in list order.</summary>
        public static string[] ListedNames(Control filer)
        {
            // Single throws unless the pane holds exactly one FolderView at any depth.
            return Invoke(() => FindControls<Controls.FolderView>(filer).Single().Items.Cast<ListViewItem>().Select(item => item.Text).ToArray());
        }

        public static T[] FindControls<T>(Control parent) where T : Control
        {
            // Direct children of type T come first, then the matches under each child, to any
            // depth. The parent itself is never included.
            return parent.Controls.OfType<T>().Concat(parent.Controls.Cast<Control>().SelectMany(FindControls<T>)).ToArray();
        }

        /// <summary>Starts a program of bin/ under mono; a running instance listens in the temp folder tmp.</summary>
        public static Process Start(string program, string arguments, string tmp)
        {
            // The program path is quoted so a space in the output folder keeps it one argument.
            // The arguments are passed on as given.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(ExeDirectory, program) + "\" " + arguments);
            start.UseShellExecute = false;
            // Setting environment variables requires UseShellExecute to be false. TMPDIR sets the
            // child's temp folder, and with it where a running instance is looked for.
            start.EnvironmentVariables["TMPDIR"] = tmp;
            return Process.Start(start);
        }

        /// <summary>A new empty folder of the test run, with a trailing separator.</summary>
        public static string NewFolder(params string[] files)
        {
            // Eight hex digits of a GUID name the folder. The trailing separator lets callers
            // append file names by plain concatenation.
            string folder = Path.Combine(Home, "work", Guid.NewGuid().ToString("N").Substring(0, 8)) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(folder);
            foreach (string file in files)
            {
                // A name ending in "/" becomes a subfolder. Any other name becomes a file whose
                // content is its own name: "a.txt" holds "a.txt".
                if (file.EndsWith("/"))
                {
                    Directory.CreateDirectory(folder + file);
                }
                else
                {
                    File.WriteAllText(folder + file, file);
                }
            }
            return folder;
        }

        public void Dispose()
        {
            // Errors are swallowed, so a program that has already closed cannot fail the run at
            // teardown.
            try
            {
                Invoke(() => MainForm.Close());
                thread.Join(TimeSpan.FromSeconds(20));
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// xUnit makes one ProgramFixture for every class in the "Program" collection. With
    /// parallelization off, these tests drive the same program one after another.
    /// </summary>
    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture>
    {
    }
}
