using System;
using System.Collections.Generic;
using System.Linq;

namespace Ralvovel.Utilities
{
    /// <summary>The options and files of the process's command line: "-key", "-key=value" and the other arguments.</summary>
    public class CommandLine
    {
        private readonly Dictionary<string, string> options = new Dictionary<string, string>();
        private readonly string[] files;

        /// <summary>
        /// GetCommandLineArgs puts the program path first, so it is skipped.
        /// </summary>
        public CommandLine()
            : this(Environment.GetCommandLineArgs().Skip(1).ToArray())
        {
        }

        public CommandLine(params string[] arguments)
        {
            List<string> fileList = new List<string>();
            foreach (string argument in arguments)
            {
                // A lone "-" is taken as a file, not an option; the key is the text after the
                // first "-".
                if (argument.Length > 1 && argument[0] == '-')
                {
                    int separator = argument.IndexOf('=');
                    if (separator < 0)
                    {
                        // A key without "=" maps to the empty string; a repeated key keeps the
                        // last value.
                        options[argument.Substring(1)] = "";
                    }
                    else
                    {
                        // Split at the first "=": "-a=b=c" gives key "a" and value "b=c", and
                        // "-=x" gives the empty key.
                        options[argument.Substring(1, separator - 1)] = argument.Substring(separator + 1);
                    }
                }
                else
                {
                    // Relative folders are meant from the folder the process started in, also when a running instance opens them.
                    fileList.Add(System.IO.Path.GetFullPath(argument));
                }
            }
            files = fileList.ToArray();
        }

        public Dictionary<string, string> Options
        {
            get { return options; }
        }

        public string[] Files
        {
            get { return files; }
        }
    }
}
