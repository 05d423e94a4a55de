/*
 * Starts the program file beside this executable, or hands the command line to an instance that is
 * already running; with a restart option it asks the running instance to exit, waits, and starts a
 * fresh one with the same arguments.
 */
using System;
using System.Windows.Forms;
using Ralvovel.Utilities;

namespace Ralvovel.Remoting.Programs {
	public static class DaldaTec {

		private const string ralvovelFileName = @"Ralvovel.exe";
		private static string ralvovelPath;

		private static string commandLineString;



		[STAThread]
		private static void Main() {

			ralvovelPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Application.ExecutablePath), ralvovelFileName);


			// Strips the program name from the raw command line, skipping past its closing quote
			// when quoted, so the remaining argument text passes on unchanged.
			commandLineString = Environment.CommandLine[0] == '"' ? Environment.CommandLine.Substring(Environment.CommandLine.IndexOf('"', 1) + 1) : Environment.CommandLine.Substring(Environment.GetCommandLineArgs()[0].Length);

			ApplicationProcess application = new ApplicationProcess();
			CommandLine commandLineArgs = new CommandLine();
			if (commandLineArgs.Options.ContainsKey("restart")) {
				if (application.IsStarted) {
					application.RemoteControler.Exit();
					// Exit only queues the old instance's end: start the new one once that no longer listens.
					while (ApplicationProcess.IsListened(ApplicationProcess.GetID())) {
						System.Threading.Thread.Sleep(100);
					}
				}
				System.Diagnostics.Process.Start(ralvovelPath, commandLineString);
				return;
			}

			// Without restart, a running instance gets the parsed options, and no second process
			// starts.
			if (application.IsStarted) {
				application.ExecuteCommandLine(commandLineArgs);
			} else {
				System.Diagnostics.Process.Start(ralvovelPath, commandLineString);
			}
			
		}

	}
}
