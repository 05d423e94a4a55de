// Stand-in for Windows PowerShell 5.1's System.Management.Automation.Runspaces: a runspace keeping a current location whose
// pipelines carry out the few commands Ralvovel sends; PowerShell itself does not run on Mono.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Management.Automation.Host;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management.Automation.Runspaces
{
    public sealed class RunspaceConfiguration
    {
        public static RunspaceConfiguration Create() => new RunspaceConfiguration();

        // Kept, never loaded: the stand-in finds no cmdlets there.
        public RunspaceConfigurationEntryCollection<AssemblyConfigurationEntry> Assemblies { get; } =
            new RunspaceConfigurationEntryCollection<AssemblyConfigurationEntry>();
    }

    public sealed class RunspaceConfigurationEntryCollection<T> : Collection<T>
    {
        public void Append(T item) => Add(item);
    }

    public sealed class AssemblyConfigurationEntry
    {
        /// <summary>
        /// Both arguments are dropped in this stub; PowerShell keeps them as the entry's Name and
        /// FileName.
        /// </summary>
        public AssemblyConfigurationEntry(string name, string fileName) { }
    }

    public static class RunspaceFactory
    {
        /// <summary>
        /// Builds a runspace from the host alone; the configuration, and so any assembly appended
        /// to it, is ignored here, whereas PowerShell loads those assemblies' cmdlets into the
        /// runspace.
        /// </summary>
        public static Runspace CreateRunspace(PSHost host, RunspaceConfiguration configuration) => new Runspace { Host = host };
    }

    public sealed class Runspace : IDisposable
    {
        internal PSHost Host;
        internal volatile string Location = Environment.CurrentDirectory;

        internal Runspace() { }

        /// <summary>
        /// Open does nothing here, so pipelines run on an unopened runspace; PowerShell throws when
        /// a pipeline is invoked before Open.
        /// </summary>
        public void Open() { }

        public void Close() { }

        public void Dispose() { }

        public Pipeline CreatePipeline() => new Pipeline(this);
    }

    public enum PipelineResultTypes
    {
        Output = 1,
        Error = 2,
    }

    public sealed class Command
    {
        internal readonly string Text;
        internal readonly bool IsScript;
        internal readonly List<string> Arguments = new List<string>();
        internal bool MergeErrors;

        public Command(string command) : this(command, false) { }

        internal Command(string text, bool isScript)
        {
            Text = text;
            IsScript = isScript;
        }

        public CommandParameterCollection Parameters { get; } = new CommandParameterCollection();

        public void MergeMyResults(PipelineResultTypes myResult, PipelineResultTypes toResult) =>
            MergeErrors = myResult == PipelineResultTypes.Error && toResult == PipelineResultTypes.Output;
    }

    /// <summary>
    /// A dictionary in this stub, so adding a parameter name twice throws; PowerShell's class is a
    /// collection of CommandParameter items that accepts repeats.
    /// </summary>
    public sealed class CommandParameterCollection : Dictionary<string, object>
    {
        public CommandParameterCollection() : base(StringComparer.OrdinalIgnoreCase) { }
    }

    public sealed class CommandCollection : Collection<Command>
    {
        public void Add(string command) => Add(new Command(command));

        public void AddScript(string scriptContents) => Add(new Command(scriptContents, true));
    }

    // The commands run one after another; a closing out-default writes their output through the host.
    // An error is an Exception item, dropped unless merged into the output (PowerShell's unread pipeline.Error).
    public sealed class Pipeline : IDisposable
    {
        private static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["cd"] = "Set-Location", ["cls"] = "Clear-Host", ["clear"] = "Clear-Host", ["pwd"] = "Get-Location", ["echo"] = "Write-Output",
        };

        private readonly Runspace runspace;

        internal Pipeline(Runspace runspace)
        {
            this.runspace = runspace;
        }

        public CommandCollection Commands { get; } = new CommandCollection();

        public Collection<PSObject> Invoke()
        {
            var items = new List<object>();
            foreach (Command command in Commands)
            {
                foreach (Command statement in command.IsScript ? Parse(command.Text) : new List<Command> { command })
                {
                    foreach (object item in Run(statement))
                    {
                        if (command.MergeErrors || !(item is Exception))
                            items.Add(item);
                    }
                }
            }
            if (Commands.Count > 0 && Commands[Commands.Count - 1].Text.Equals("out-default", StringComparison.OrdinalIgnoreCase))
            {
                PSHostUserInterface ui = runspace.Host.UI;
                foreach (object item in items)
                {
                    if (item is Exception e)
                        ui.WriteErrorLine(e.Message);
                    else if (item is PathInfo)
                        Array.ForEach(new[] { "", "Path", "----", item.ToString(), "" }, ui.WriteLine);
                    else
                        ui.WriteLine(item.ToString());
                }
                items.Clear();
            }
            return new Collection<PSObject>(items.ConvertAll(item => new PSObject(item)));
        }

        // A failure is dropped: PowerShell only records it in the pipeline's state.
        public void InvokeAsync() => ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                Invoke();
            }
            catch (Exception) { }
        });

        public void Dispose() { }

        /// <summary>
        /// Only these six cmdlets and their aliases are known; any other name yields a
        /// not-recognized error item, where PowerShell would run the command.
        /// </summary>
        private IEnumerable<object> Run(Command command)
        {
            string name = (Aliases.TryGetValue(command.Text, out string cmdlet) ? cmdlet : command.Text).ToLowerInvariant();
            command.Parameters.TryGetValue(name == "get-alias" ? "name" : "path", out object value);
            string argument = value?.ToString() ?? (command.Arguments.Count > 0 ? command.Arguments[0] : null);
            switch (name)
            {
                case "set-location" when argument != null:
                    string path = Path.GetFullPath(Path.Combine(runspace.Location, Regex.Replace(argument, "`(.)", "$1")));
                    if (path.Length > Path.GetPathRoot(path).Length)
                        path = path.TrimEnd(Path.DirectorySeparatorChar);
                    if (Directory.Exists(path))
                        runspace.Location = path;
                    else
                        yield return new Exception("Cannot find path '" + path + "' because it does not exist.");
                    break;
                case "set-location":
                case "out-default":
                    break;
                case "get-location":
                    yield return new PathInfo { Path = runspace.Location };
                    break;
                case "write-output":
                    foreach (string word in command.Arguments)
                        yield return word;
                    break;
                case "clear-host":
                    PSHostRawUserInterface raw = runspace.Host.UI.RawUI;
                    raw.CursorPosition = new Coordinates(0, 0);
                    raw.SetBufferContents(new Rectangle { Left = -1, Top = -1, Right = -1, Bottom = -1 }, new BufferCell { Character = ' ' });
                    break;
                case "get-alias":
                    if (Aliases.TryGetValue(argument ?? "", out string definition))
                        yield return new AliasInfo(definition);
                    break;
                default:
                    yield return new Exception("The term '" + command.Text + "' is not recognized as the name of a cmdlet, function, script file, or operable program.");
                    break;
            }
        }

        // Statements end at a newline or ';', words at a blank; a quoted part stays in its word; '#' starts a comment;
        // a bare "-name" names the next word's parameter.
        private static List<Command> Parse(string script)
        {
            var statements = new List<Command>();
            var word = new StringBuilder();
            Command current = null;
            string parameter = null;
            bool inWord = false, bare = true;
            char quote = '\0';
            for (int i = 0; i <= script.Length; i++)
            {
                char c = i < script.Length ? script[i] : '\n';
                // Double-quoted text is kept literally here; PowerShell expands variables and
                // backtick escapes inside it.
                if (quote != '\0' && c != quote)
                {
                    word.Append(c);
                }
                else if (quote != '\0' || c == '"' || c == '\'')
                {
                    quote = quote == '\0' ? c : '\0';
                    inWord = true;
                    bare = false;
                }
                else if (c == '#' && !inWord)
                {
                    while (i + 1 < script.Length && script[i + 1] != '\n')
                        i++;
                }
                else if (!char.IsWhiteSpace(c) && c != ';')
                {
                    word.Append(c);
                    inWord = true;
                }
                else
                {
                    string text = word.ToString();
                    if (inWord && current == null)
                        statements.Add(current = new Command(text));
                    else if (inWord && bare && text.Length > 1 && text[0] == '-')
                        parameter = text.Substring(1);
                    else if (inWord && parameter != null)
                        (current.Parameters[parameter], parameter) = (text, null);
                    else if (inWord)
                        current.Arguments.Add(text);
                    word.Clear();
                    inWord = false;
                    bare = true;
                    if (c == '\n' || c == ';')
                        (current, parameter) = (null, null);
                }
            }
            if (quote != '\0')
                throw new FormatException("The string is missing the terminator: " + quote + ".");
            return statements;
        }
    }

    internal sealed class PathInfo
    {
        internal string Path;

        public override string ToString() => Path;
    }
}
