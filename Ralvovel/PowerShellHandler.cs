/*
 * Hosts one PowerShell runspace inside the application and sends PowerShell's host output to the
 * main form's Output control. LoadRunspace registers the program's assemblies, opens the runspace
 * with the custom host defined below, runs an initialization script and hooks application exit so
 * the runspace gets closed. The static runspace field is shared state: every command and location
 * method dereferences it without a check, so LoadRunspace must run first. The nested host, UI and
 * raw UI classes turn host calls into form actions: writes go to Output, choices to a list dialog,
 * reads to an input box, and buffer edits rewrite Output's items as text rows.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Management.Automation.Runspaces;
using System.Text;
using System.Windows.Forms;
using Ralvovel.Dialogs;
using Ralvovel.Utilities;
using System.Security;
using System.Globalization;
using System.Threading;
using Color = System.Drawing.Color;

namespace Ralvovel
{
    public static class PowerShellHandler
    {
        /// <summary>
        /// The one runspace for the process; null means none is loaded, which is what
        /// IsAvailableRunspace tests.
        /// </summary>
        private static Runspace runspace;

        /// <summary>
        /// Runs on the Application class's ApplicationExit event; it closes the runspace only if
        /// one is still loaded, because CloseRunspace throws otherwise, then removes its own
        /// subscription.
        /// </summary>
        private static void ApplicationExitEventListener(object sender, EventArgs e)
        {
            if (IsAvailableRunspace)
            {
                CloseRunspace();
            }

            Application.ApplicationExit -= ApplicationExitEventListener;
        }

        /// <summary>
        /// Throws InvalidOperationException when a runspace is already loaded. The executable and
        /// three DLLs beside it are registered as configuration assemblies so the runspace loads
        /// them when it is created.
        /// </summary>
        public static void LoadRunspace()
        {
            if (IsAvailableRunspace)
                throw new InvalidOperationException();

            RunspaceConfiguration configuration = RunspaceConfiguration.Create();
            configuration.Assemblies.Append(new AssemblyConfigurationEntry("Ralvovel", Application.ExecutablePath));
            configuration.Assemblies.Append(new AssemblyConfigurationEntry("Ralvovel.IO", StringEx.CombinePath(Resource.Path.ExeDirectory, "Ralvovel.IO.dll")));
            configuration.Assemblies.Append(new AssemblyConfigurationEntry("Ralvovel.Utilities", StringEx.CombinePath(Resource.Path.ExeDirectory, "Ralvovel.Utilities.dll")));
            configuration.Assemblies.Append(new AssemblyConfigurationEntry("Ralvovel.Remoting", StringEx.CombinePath(Resource.Path.ExeDirectory, "Ralvovel.Remoting.dll")));

            // Passing RalvovelPSHost here routes every host UI call made by scripts in this
            // runspace to the classes below; the runspace must be opened before any pipeline is
            // created on it.
            runspace = RunspaceFactory.CreateRunspace(new RalvovelPSHost(), configuration);
            runspace.Open();

            // Initialize runspace
            try
            {
                // The initialization script path comes from configuration. Any exception (missing
                // file, script failure) is caught and only its message is added to output, so the
                // runspace stays loaded and usable even when initialization fails.
                using (Pipeline pipeline = runspace.CreatePipeline())
                {
                    pipeline.Commands.AddScript(File.ReadAllText(ApplicationConfig.General.PowerShellInitializationScriptPath));
                    pipeline.Invoke();
                }
            }
            catch (Exception e)
            {
                Application.AddOutput(e.Message);
            }

            // Subscribed after the try block, so the exit hook is installed whether or not
            // initialization succeeded.
            Application.ApplicationExit += ApplicationExitEventListener;
        }

        /// <summary>
        /// Closes and disposes the runspace, then clears the field so IsAvailableRunspace becomes
        /// false and LoadRunspace may run again; with no runspace loaded it throws
        /// InvalidOperationException, so callers test IsAvailableRunspace first as the exit handler
        /// does.
        /// </summary>
        public static void CloseRunspace()
        {
            if (IsAvailableRunspace)
            {
                runspace.Close();
                runspace.Dispose();
                runspace = null;
                return;
            }

            throw new InvalidOperationException();
        }

        public static bool IsAvailableRunspace => runspace != null;

        /// <summary>
        /// Runs the text as a script piped into out-default, so results are formatted and written
        /// through the host UI into Output rather than handled by the caller. Exceptions thrown by
        /// Invoke, such as parse errors, reach the caller.
        /// </summary>
        public static Collection<PSObject> ExecuteCommand(string commandString)
        {
            Collection<PSObject> result;

            using (Pipeline pipeline = runspace.CreatePipeline())
            {
                pipeline.Commands.AddScript(commandString);
                pipeline.Commands.Add("out-default");
                // Merges the script command's error records into its output stream so out-default
                // formats errors together with normal results instead of leaving them on the
                // pipeline's error stream.
                pipeline.Commands[0].MergeMyResults(PipelineResultTypes.Error, PipelineResultTypes.Output);

                result = pipeline.Invoke();
            }

            return result;
        }

        /// <summary>
        /// Builds the same pipeline as ExecuteCommand but starts it with InvokeAsync and returns at
        /// once; the pipeline is not disposed here because it is still running. A runspace runs one
        /// pipeline at a time, so other calls in this class made while it runs can throw.
        /// </summary>
        public static void ExecuteCommandAsync(string commandString)
        {
            Pipeline pipeline = runspace.CreatePipeline();
            pipeline.Commands.AddScript(commandString);
            pipeline.Commands.Add("out-default");
            pipeline.Commands[0].MergeMyResults(PipelineResultTypes.Error, PipelineResultTypes.Output);

            pipeline.InvokeAsync();
        }

        /// <summary>
        /// Get-Location returns a single location object; ToString on the first result yields the
        /// path text.
        /// </summary>
        public static string GetCurrentDirectory()
        {
            Collection<PSObject> result;

            using (Pipeline pipeline = runspace.CreatePipeline())
            {
                pipeline.Commands.Add("Get-Location");

                result = pipeline.Invoke();
            }

            return result[0].ToString();
        }

        /// <summary>
        /// Set-Location treats square brackets in the path as wildcard characters, so each is
        /// prefixed with a backtick; for example "C:\a[1]" becomes "C:\a`[1`]" and names that
        /// literal folder.
        /// </summary>
        public static void SetCurrentDirectory(string directory)
        {
            StringBuilder escapedDirectory = new StringBuilder(directory);
            escapedDirectory.Replace("[", "`[");
            escapedDirectory.Replace("]", "`]");

            using (Pipeline pipeline = runspace.CreatePipeline())
            {
                Command command = new Command("Set-Location");
                // Parameter names are matched without regard to case, so "path" binds to
                // Set-Location's Path parameter.
                command.Parameters.Add("path", escapedDirectory.ToString());
                pipeline.Commands.Add(command);
                pipeline.Invoke();
            }
        }

        /// <summary>
        /// Returns what the first alias matching the name points to, for example "ls" gives
        /// "Get-ChildItem". An unknown name makes Get-Alias report a non-terminating error instead
        /// of throwing, so the result is empty and null is returned; null is also returned when the
        /// first object is not an AliasInfo.
        /// </summary>
        public static string GetAlias(string commandString)
        {
            using (Pipeline pipeline = runspace.CreatePipeline())
            {
                Command command = new Command("Get-Alias");
                command.Parameters.Add("name", commandString);
                pipeline.Commands.Add(command);

                Collection<PSObject> result = pipeline.Invoke();
                if (result.Count > 0)
                {
                    var alias = result[0].BaseObject as AliasInfo;
                    if (alias != null)
                        return alias.Definition;

                }

            }

            return null;
        }

        /// <summary>
        /// Host object handed to the runspace. Nested prompts and application begin/end
        /// notifications are accepted as no-ops.
        /// </summary>
        internal class RalvovelPSHost : PSHost
        {
            /// <summary>
            /// Static, so every instance of this host reports the same identifier for the life of
            /// the process.
            /// </summary>
            private static Guid myId = Guid.NewGuid();

            private RalvovelPSHostUserInterface hostUserInterface = new RalvovelPSHostUserInterface();

            public RalvovelPSHost()
            {
            }

            /// <summary>
            /// Both cultures are read from the calling thread each time they are requested, not
            /// captured when the host is created.
            /// </summary>
            public override CultureInfo CurrentCulture => Thread.CurrentThread.CurrentCulture;

            public override CultureInfo CurrentUICulture => Thread.CurrentThread.CurrentUICulture;

            public override void EnterNestedPrompt()
            {
            }

            public override void ExitNestedPrompt()
            {
            }

            public override Guid InstanceId => myId;

            public override string Name => "RalvovelPowerShellConsoleHost";

            public override void NotifyBeginApplication()
            {
            }

            public override void NotifyEndApplication()
            {
            }

            /// <summary>
            /// The exit code is ignored; any request from PowerShell to exit closes the
            /// application, which in turn closes the runspace through the exit handler.
            /// </summary>
            public override void SetShouldExit(int exitCode)
            {
                Application.Exit();
            }

            public override PSHostUserInterface UI => hostUserInterface;

            public override Version Version => new Version("1.0.0.0");
        }

        /// <summary>
        /// User interface half of the host: text output goes to the main form's Output control, and
        /// the prompts that need richer input than a line of text throw NotSupportedException.
        /// </summary>
        internal class RalvovelPSHostUserInterface : PSHostUserInterface
        {
            private readonly RalvovelPSHostRawUserInterface rawUI = new RalvovelPSHostRawUserInterface();

            public override Dictionary<string, PSObject> Prompt(string caption, string message, Collection<FieldDescription> descriptions)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Shows one row per choice with its label and help message, focuses the default row,
            /// and returns the Index of the first item the dialog returns, or -1 when it returns
            /// none.
            /// </summary>
            public override int PromptForChoice(string caption, string message, Collection<ChoiceDescription> choices, int defaultChoice)
            {
                ListViewContents contents = new ListViewContents();
                contents.Columns.Add(new ColumnHeader { Name = "Label", Text = "Label", Width = 120 });
                contents.Columns.Add(new ColumnHeader { Name = "Message", Text = "Message" });
                foreach (var choice in choices)
                    contents.Items.Add(new ListViewItem(new[] { choice.Label, choice.HelpMessage }));
                contents.DefaultFocusedIndex = defaultChoice;

                var results = ListViewBox.Show(contents, caption, message, MessageBoxButtons.OK, false, new System.Drawing.Size(360, 240));

                return results.Length > 0 ? results[0].Index : -1;
            }

            public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName)
            {
                throw new NotSupportedException();
            }
            
            public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName, PSCredentialTypes allowedCredentialTypes, PSCredentialUIOptions options)
            {
                throw new NotSupportedException();
            }

            public override PSHostRawUserInterface RawUI => rawUI;

            /// <summary>
            /// Uses a fixed prompt and title whatever the script asked for; the input box's result
            /// may be null, which ReadLineAsSecureString allows for.
            /// </summary>
            public override string ReadLine()
            {
                return InputBox.Show("Input string.", "Ralvovel PowerShell Console Host");
            }

            /// <summary>
            /// Copies the typed characters one by one into a new SecureString; a null input yields
            /// an empty SecureString instead of null.
            /// </summary>
            public override SecureString ReadLineAsSecureString()
            {
                var input = ReadLine();
                var result = new SecureString();
                if (input != null)
                    foreach (var c in input)
                        result.AppendChar(c);
                return result;
            }

            public override void Write(string value)
            {
                Application.MainForm.Output.Write(value);
            }

            /// <summary>
            /// Both colors are ignored; the text is written in Output's current colors.
            /// </summary>
            public override void Write(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value)
            {
                Application.MainForm.Output.Write(value);
            }
            
            /// <summary>
            /// Debug and error lines get a text prefix and a fixed color, while verbose and warning
            /// lines below get only a prefix.
            /// </summary>
            public override void WriteDebugLine(string message)
            {
                Application.MainForm.Output.WriteLine(string.Format("DEBUG: {0}", message), System.Drawing.Color.Blue);
            }
            
            public override void WriteErrorLine(string message)
            {
                Application.MainForm.Output.WriteLine(string.Format("ERROR: {0}", message), System.Drawing.Color.Red);
            }
            
            public override void WriteLine()
            {
                Application.MainForm.Output.WriteLine("");
            }

            public override void WriteLine(string value)
            {
                Application.MainForm.Output.WriteLine(value);
            }

            public override void WriteLine(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value)
            {
                Application.MainForm.Output.WriteLine(value);
            }

            /// <summary>
            /// Progress records are discarded, so progress bars never appear.
            /// </summary>
            public override void WriteProgress(long sourceId, ProgressRecord record)
            {
            }

            public override void WriteVerboseLine(string message)
            {
                Application.MainForm.Output.WriteLine(string.Format("VERBOSE: {0}", message));
            }

            public override void WriteWarningLine(string message)
            {
                Application.MainForm.Output.WriteLine(string.Format("WARNING: {0}", message));
            }
        }

        /// <summary>
        /// Raw console half of the host. Output's items are treated as buffer rows; cursor and
        /// window position are always (0,0) and their setters are ignored.
        /// </summary>
        internal class RalvovelPSHostRawUserInterface : PSHostRawUserInterface
        {
            public RalvovelPSHostRawUserInterface()
            {
            }

            /// <summary>
            /// Starts as White, but Output's color changes only when a script sets this property;
            /// foregroundColor has no initializer and so starts as Black, the enum's zero value.
            /// </summary>
            private ConsoleColor backgroundColor = ConsoleColor.White;

            public override ConsoleColor BackgroundColor
            {
                get { return backgroundColor; }
                set
                {
                    backgroundColor = value;
                    Application.MainForm.Output.BackColor = ConsoleColorToColor(value);
                }
            }

            /// <summary>
            /// Converts between pixels and character cells: columns are the client width divided by
            /// the font's point size times 1.2777777777777777, rows are the client height divided
            /// by the font's pixel height. With a 10-point font, a 460-pixel width gives 460 /
            /// 12.78 = 36 columns; a 300-pixel height with font height 15 gives 20 rows. The setter
            /// applies the inverse.
            /// </summary>
            public override Size BufferSize
            {
                get
                {
                    var clientSize = Application.MainForm.Output.ClientSize;
                    return new Size((int)(clientSize.Width / (Application.MainForm.Output.Font.SizeInPoints * 1.2777777777777777)),
                        Application.MainForm.Output.ClientSize.Height / Application.MainForm.Output.Font.Height);
                }
                set { Application.MainForm.Output.ClientSize = new System.Drawing.Size((int)(value.Width * Application.MainForm.Output.Font.SizeInPoints * 1.2777777777777777), value.Height * Application.MainForm.Output.Font.Height); }
            }

            public override Coordinates CursorPosition
            {
                get { return new Coordinates(0, 0); }
                set { }
            }

            public override int CursorSize
            {
                get { return 10; }
                set { }
            }

            public override void FlushInputBuffer()
            {

            }

            private ConsoleColor foregroundColor;

            public override ConsoleColor ForegroundColor
            {
                get { return foregroundColor; }
                set
                {
                    foregroundColor = value;
                    Application.MainForm.Output.ForeColor = ConsoleColorToColor(value);
                }
            }

            public override BufferCell[,] GetBufferContents(Rectangle rectangle)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// No keys are ever reported, and ReadKey throws NotSupportedException.
            /// </summary>
            public override bool KeyAvailable => false;

            /// <summary>
            /// Uses the control's outer Width and Height rather than ClientSize, so it can differ
            /// from BufferSize by the control's border.
            /// </summary>
            public override Size MaxPhysicalWindowSize 
            {
                get
                {
                    return new Size((int)(Application.MainForm.Output.Width / (Application.MainForm.Output.Font.SizeInPoints * 1.2777777777777777)),
                        Application.MainForm.Output.Height / Application.MainForm.Output.Font.Height);
                }
            }

            public override Size MaxWindowSize
            {
                get
                {
                    return new Size((int)(Application.MainForm.Output.Width / (Application.MainForm.Output.Font.SizeInPoints * 1.2777777777777777)),
                        Application.MainForm.Output.Height / Application.MainForm.Output.Font.Height);
                }
            }

            public override KeyInfo ReadKey(ReadKeyOptions options)
            {
                throw new NotSupportedException();
            }

            public override void ScrollBufferContents(Rectangle source, Coordinates destination, Rectangle clip, BufferCell fill)
            {

            }

            /// <summary>
            /// Writes only each cell's Character; colors are dropped. Missing rows are added as
            /// empty strings and short rows padded with spaces before overwriting. Example: origin
            /// (2,1), a one-row array of X, Y, Z, and Output holding only "ab": an empty item 1 is
            /// added, padded to three spaces, and after the writes item 1 is "  XYZ".
            /// </summary>
            public override void SetBufferContents(Coordinates origin, BufferCell[,] contents)
            {
                var output = Application.MainForm.Output;
                for (int i = origin.Y; i < origin.Y + contents.GetLength(0); i++)
                {
                    if (i >= output.Items.Count)
                        for (int j = output.Items.Count; j <= i; j++)
                            output.Items.Add("");

                    var text = new StringBuilder(output.Items[i].ToString());
                    for (int j = origin.X; j < origin.X + contents.GetLength(1); j++)
                    {
                        if (text.Length <= j)
                            text.Append(new string(' ', j - text.Length + 1));

                        // The array is indexed row first, so dimension 0 is rows and dimension 1
                        // is columns.
                        text[j] = contents[i - origin.Y, j - origin.X].Character;
                    }
                    
                    output.Items[i] = text.ToString();
                }

            }

            /// <summary>
            /// Fills the rectangle with one character using the same row-adding and padding rules;
            /// the loops cover rows from Top up to but not including Bottom, and columns from Left
            /// up to but not including Right.
            /// </summary>
            public override void SetBufferContents(Rectangle rectangle, BufferCell fill)
            {
                var output = Application.MainForm.Output;
                for (int i = rectangle.Top; i < rectangle.Bottom; i++)
                {
                    if (i >= output.Items.Count)
                        for (int j = output.Items.Count; j <= i; j++)
                            output.Items.Add("");

                    var text = new StringBuilder(output.Items[i].ToString());
                    for (int j = rectangle.Left; j < rectangle.Right; j++)
                    {
                        if (text.Length <= j)
                            text.Append(new string(' ', j - text.Length + 1));

                        text[j] = fill.Character;
                    }

                    output.Items[i] = text.ToString();
                }
            }

            public override Coordinates WindowPosition
            {
                get { return new Coordinates(0, 0); }
                set { }
            }

            /// <summary>
            /// Uses the same character-cell conversion as BufferSize but on the outer size; the
            /// setter resizes the Output control itself.
            /// </summary>
            public override Size WindowSize
            {
                get { return new Size((int)(Application.MainForm.Output.Width / (Application.MainForm.Output.Font.SizeInPoints * 1.2777777777777777)), Application.MainForm.Output.Height / Application.MainForm.Output.Font.Height); }
                set
                {
                    Application.MainForm.Output.Width = (int)(value.Width * Application.MainForm.Output.Font.SizeInPoints * 1.2777777777777777);
                    Application.MainForm.Output.Height = value.Height * Application.MainForm.Output.Font.Height;
                }
            }

            /// <summary>
            /// Reports the main form's caption; scripts cannot change it because the setter does
            /// nothing.
            /// </summary>
            public override string WindowTitle
            {
                get { return Application.MainForm.Text;}
                set { }
            }
        }

        /// <summary>
        /// Maps each console color to the System.Drawing color of the same name, except DarkYellow,
        /// which becomes Olive; any value outside the listed cases falls back to Black.
        /// </summary>
        private static Color ConsoleColorToColor(ConsoleColor color)
        {
            switch (color)
            {
                case ConsoleColor.Black:
                    return Color.Black;
                case ConsoleColor.Blue:
                    return Color.Blue;
                case ConsoleColor.Cyan:
                    return Color.Cyan;
                case ConsoleColor.DarkBlue:
                    return Color.DarkBlue;
                case ConsoleColor.DarkCyan:
                    return Color.DarkCyan;
                case ConsoleColor.DarkGray:
                    return Color.DarkGray;
                case ConsoleColor.DarkGreen:
                    return Color.DarkGreen;
                case ConsoleColor.DarkMagenta:
                    return Color.DarkMagenta;
                case ConsoleColor.DarkRed:
                    return Color.DarkRed;
                case ConsoleColor.DarkYellow:
                    return Color.Olive;
                case ConsoleColor.Gray:
                    return Color.Gray;
                case ConsoleColor.Green:
                    return Color.Green;
                case ConsoleColor.Magenta:
                    return Color.Magenta;
                case ConsoleColor.Red:
                    return Color.Red;
                case ConsoleColor.White:
                    return Color.White;
                case ConsoleColor.Yellow:
                    return Color.Yellow;
            }

            return Color.Black;
        }

        /// <summary>
        /// Inverse of ConsoleColorToColor. Color equality compares the named-color state as well as
        /// ARGB, so only these named colors match; for example Color.FromArgb(0, 0, 255) is not
        /// equal to Color.Blue and falls through to Black.
        /// </summary>
        private static ConsoleColor ColorToConsoleColor(Color color)
        {
            if(color == Color.Black)
                return ConsoleColor.Black;
            if (color == Color.Blue)
                return ConsoleColor.Blue;
            if (color == Color.Cyan)
                return ConsoleColor.Cyan;
            if (color == Color.DarkBlue)
                return ConsoleColor.DarkBlue;
            if (color == Color.DarkCyan)
                return ConsoleColor.DarkCyan;
            if (color == Color.DarkGray)
                return ConsoleColor.DarkGray;
            if (color == Color.DarkGreen)
                return ConsoleColor.DarkGreen;
            if (color == Color.DarkMagenta)
                return ConsoleColor.DarkMagenta;
            if (color == Color.DarkRed)
                return ConsoleColor.DarkRed;
            if (color == Color.Olive)
                return ConsoleColor.DarkYellow;
            if (color == Color.Gray)
                return ConsoleColor.Gray;
            if (color == Color.Green)
                return ConsoleColor.Green;
            if (color == Color.Magenta)
                return ConsoleColor.Magenta;
            if (color == Color.Red)
                return ConsoleColor.Red;
            if (color == Color.White)
                return ConsoleColor.White;
            if (color == Color.Yellow)
                return ConsoleColor.Yellow;

            return ConsoleColor.Black;
        }
    }
}
