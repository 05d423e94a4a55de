/*
 * Runs the program's startup and exposes application-wide state as static members. Main handles
 * the install and uninstall options first. Otherwise it either forwards the command line to an
 * instance that is already running, through the nested Process class, or does a full startup in
 * WhenNotStarted: OS flags, visual styles, IronPython, settings, PowerShell, actions and the main
 * form, then filer windows, any command-line action and the startup script, then the message loop.
 * The availability and Windows version flags are fields set only during that startup. The
 * IsAvailable properties also consult the handlers' own checks.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using System.Security;
using System.Security.Principal;
using System.Runtime.Serialization;
using System.Management;
using System.Management.Automation;
using System.Windows.Forms;
using System.Drawing.Imaging;

using Microsoft.Win32;
using IronPython.Runtime;

using Ralvovel.IO;
using Ralvovel.Forms;
using Ralvovel.Controls;
using Ralvovel.Utilities;
using Ralvovel.Remoting;

namespace Ralvovel {
	public static class Application {
		#region Static property
		public static string Name {
			get {
				return System.Windows.Forms.Application.ProductName;
			}
		}

		public static string Version {
			get {
				return System.Windows.Forms.Application.ProductVersion;
			}
		}

		public static string AssemblyVersion {
			get {
				return System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();
			}
		}

		public static string BuildNumber {
			get {
				Version v = System.Reflection.Assembly.GetEntryAssembly().GetName().Version;
				return v.Build + "." + v.Revision;
			}
		}
	
		/// <summary>
		/// Returns the text of the first AssemblyCopyrightAttribute on the entry assembly, or null
		/// when the assembly carries none.
		/// </summary>
		public static string Copyright {
			get {
				Assembly a = System.Reflection.Assembly.GetEntryAssembly();
				object[] copies = a.GetCustomAttributes(
						typeof(AssemblyCopyrightAttribute),
						false);
				if (copies != null && copies.Length > 0) {
					return ((AssemblyCopyrightAttribute)copies[0]).Copyright;
				}
				return null;
			}
		}

		public static string Namespace {
			get {
				return "http://filer.example/";
			}
		}

		public static string License {
			get {
				return "Artistic License";
			}
		}

		/// <summary>
		/// Same result as LargeIcon.
		/// </summary>
		[Obsolete]
		public static Icon Icon {
			get {
				return LargeIcon;
			}
		}

		/// <summary>
		/// Each read asks Shell.GetIcon again for the executable's icon, so repeated reads repeat
		/// the lookup.
		/// </summary>
		public static Icon LargeIcon {
			get {
				return Shell.GetIcon(ExecutablePath, IconSize.Large);
			}
		}
		
		public static Icon SmallIcon {
			get {
				return Shell.GetIcon(ExecutablePath, IconSize.Small);
			}
		}

		public static string ExecutablePath {
			get {
				return System.Windows.Forms.Application.ExecutablePath;
			}
		}
		
		/// <summary>
		/// This is the process-wide working directory, so setting it changes how every relative
		/// path in the process resolves.
		/// </summary>
		public static string CurrentDirectory {
			get {
				return Environment.CurrentDirectory;
			}
			set {
				Environment.CurrentDirectory = value;
			}
		}

		/// <summary>
		/// Yields null until the main form singleton has been created, which is why AddOutput and
		/// the trace listener test for null before writing.
		/// </summary>
		public static MainForm MainForm {
			get {
				if (MainForm.IsCreatedInstance) {
					return MainForm.Instance;
				}
				return null;
			}
		}
		
		/// <summary>
		/// Created on first read and then shared by all later callers.
		/// </summary>
		public static Random Random {
			get {
				if (random == null) {
					random = new Random();
				}
				return random;
			}
		}

		/// <summary>
		/// Both must hold: the startup flag, which is cleared when loading the engine failed for a
		/// missing file or DLL, and the handler's own engine check.
		/// </summary>
		public static bool IsAvailableIronPython {
			get {
				return isAvailableIronPython && IronPythonHandler.IsAvailableEngine;
			}
		}

		public static bool IsAvailablePowerShell {
			get {
				return isAvailablePowerShell && PowerShellHandler.IsAvailableRunspace;
			}
		}

		/// <summary>
		/// Stays false on non-NT platforms and in a process that only forwards its command line,
		/// because only WhenNotStarted sets it.
		/// </summary>
		public static bool IsWindows7OrHigher {
			get {
				return isWindows7OrHigher;
			}
		}

		public static bool IsWindowsXPOrHigher {
			get {
				return isWindowsXPOrHigher;
			}
		}

		public static bool IsWindowsVistaOrHigher {
			get {
				return isWindowsVistaOrHigher;
			}
		}

		#endregion
		#region Static field
		static Random random = null;

		static bool isAvailableIronPython = true;
		static bool isAvailablePowerShell = true;

		static bool isWindows7OrHigher = false;
		static bool isWindowsXPOrHigher = false;
		static bool isWindowsVistaOrHigher = false;

		/// <summary>
		/// Sends Debug output to the main form's output panel and drops it while no main form
		/// exists. The category overloads prefix the text, so WriteLine("x", "IO") writes "IO : x".
		/// </summary>
		internal class OutputPanelTraceListener : System.Diagnostics.TraceListener {
			public OutputPanelTraceListener() {
			}

			void Output(string message) {
				if (MainForm != null) {
					// Applies the base listener's pending indentation before the text is written.
					if (NeedIndent) {
						WriteIndent();
					}
					MainForm.Output.Write(message);
				}
			}

			void OutputLine(string message) {
				if (MainForm != null) {
					if (NeedIndent) {
						WriteIndent();
					}
					MainForm.Output.WriteLine(message);
				}
			}
			
			/// <summary>
			/// Converts the object with ToString, so a null object throws NullReferenceException.
			/// </summary>
			public override void Write(object o) {
				this.Output(o.ToString());
			}

			public override void Write(string message) {
				this.Output(message);
			}
			
			public override void Write(object o, string category) {
				this.Output(category+" : "+o.ToString());
			}
			
			public override void Write(string message, string category) {
				this.Output(category+" : "+message);
			}

			public override void WriteLine(object o) {
				this.OutputLine(o.ToString());
			}
			
			public override void WriteLine(string message) {
				this.OutputLine(message);
			}

			public override void WriteLine(object o, string category) {
				this.OutputLine(category+" : "+o.ToString());
			}

			public override void WriteLine(string message, string category) {
				this.OutputLine(category+" : "+message);
			}
		}
		
		/// <summary>
		/// Forwards commands to the RemoteControler of an instance that is already running. Each
		/// command except ExecuteCommandLine throws InvalidOperationException when no such instance
		/// is started.
		/// </summary>
		internal static class Process {
			static readonly ApplicationProcess appProcess;

			/// <summary>
			/// Runs once, on the first use of Process, which is the IsStarted check in Main. When
			/// no instance is running, it registers a RemoteControler so that this process can take
			/// commands from later launches.
			/// </summary>
			static Process() {
				appProcess = new ApplicationProcess();
				if (!appProcess.IsStarted) {
					// Initialize remote system
					appProcess.RegisterRemoteControler<RemoteControler>();
				}
			}

			public static void ExecuteCommandLine(CommandLine commandLine) {
				appProcess.ExecuteCommandLine(commandLine);
			}
			
			public static void ShowMainForm() {
				if (!appProcess.IsStarted) {
					throw new InvalidOperationException();
				}
				appProcess.RemoteControler.ShowMainForm();
			}

			public static void ActivateMainForm() {
				if (!appProcess.IsStarted) {
					throw new InvalidOperationException();
				}
				appProcess.RemoteControler.ActivateMainForm();
			}

			public static void HideMainForm() {
				if (!appProcess.IsStarted) {
					throw new InvalidOperationException();
				}
				appProcess.RemoteControler.HideMainForm();
			}

			public static void DoAction(string action) {
				if (!appProcess.IsStarted) {
					throw new InvalidOperationException();
				}
				appProcess.RemoteControler.DoAction(action);
			}
			
			public static void OpenFilerWindow(params string[] files) {
				if (!appProcess.IsStarted) {
					throw new InvalidOperationException();
				}
				appProcess.RemoteControler.OpenFilerWindow(files);

			}
			public static void ChangeDirectory(ChangeDirectoryMode mode, params string[] files) {
				if (!appProcess.IsStarted) {
					throw new InvalidOperationException();
				}
				appProcess.RemoteControler.ChangeDirectory(mode, files);
			}

			public static void Exit() {
				if (!appProcess.IsStarted) {
					throw new InvalidOperationException();
				}
				appProcess.RemoteControler.Exit();
			}

			/// <summary>
			/// Exit asks the running instance to leave its message loop; Kill ends that instance's
			/// process outright.
			/// </summary>
			public static void Kill() {
				if (!appProcess.IsStarted) {
					throw new InvalidOperationException();
				}
				appProcess.RemoteControler.Kill();
			}
			
			public static bool IsStarted {
				get {
					return appProcess.IsStarted;
				}
			}

			public static IRemoteControler RemoteControler {
				get { return appProcess.RemoteControler; }
			}
		}
		#endregion
		#region Static method
		/// <summary>
		/// Silently ignored while the main form does not exist yet.
		/// </summary>
		public static void AddOutput(string str) {
			if (MainForm != null) {
				MainForm.Output.Add(str);
			}
		}
		
		/// <summary>
		/// Formats with string.Format, so AddOutput("Time : {0}", 5) adds "Time : 5". A format
		/// string that does not match prms throws FormatException.
		/// </summary>
		public static void AddOutput(string str, params Object[] prms) {
			if (MainForm != null) {
				MainForm.Output.Add(string.Format(str, prms));
			}
		}

		public static void DoEvents() {
			System.Windows.Forms.Application.DoEvents();
		}
		
		/// <summary>
		/// From another thread this posts itself to the UI thread with BeginInvoke and returns at
		/// once. On the UI thread it ends the message loop only if the form is still alive and has
		/// a handle. The main form must exist when this is called.
		/// </summary>
		public static void Exit() {
			if (MainForm.InvokeRequired) {
				MainForm.BeginInvoke(new MethodInvoker(Exit));
				return;
			}
			if (!MainForm.IsDisposed && MainForm.IsHandleCreated) {
				System.Windows.Forms.Application.Exit();
			}
		}

		/// <summary>
		/// Add and remove pass straight through to the Windows Forms event, so handlers are stored
		/// there rather than in this class.
		/// </summary>
		public static event EventHandler ApplicationExit {
			add {
				System.Windows.Forms.Application.ApplicationExit += value;
			}
			remove {
				System.Windows.Forms.Application.ApplicationExit -= value;
			}
		}

		public static event ThreadExceptionEventHandler ThreadException {
			add {
				System.Windows.Forms.Application.ThreadException += value;
			}
			remove {
				System.Windows.Forms.Application.ThreadException -= value;
			}
		}

		public static event EventHandler Idle {
			add {
				System.Windows.Forms.Application.Idle += value;
			}
			remove {
				System.Windows.Forms.Application.Idle -= value;
			}
		}
		#endregion

		/// <summary>
		/// Windows Forms and its COM-based dialogs need a single-threaded apartment on the main
		/// thread.
		/// </summary>
		[STAThread]
		static int Main(string[] arguments) {
			// Makes any access to a control from a thread other than its own throw, so a missing
			// Invoke shows up at once.
			Control.CheckForIllegalCrossThreadCalls = true;

			// Analyzes commandline arguments
			CommandLine commandLine = new CommandLine();

			// Closes a running instance, then runs NgenInstall.bat elevated through cmd with the
			// executable's directory as its argument. The extra outer quotes around the /C text
			// keep cmd from stripping the inner quoted paths. It returns 0 without starting the
			// UI.
			if (commandLine.Options.ContainsKey("install")) {
				if (Process.IsStarted) {
					Process.Exit();
				}
				FileOperation.Execute("runas",Path.Combine(Environment.SystemDirectory,"cmd.exe"),"/C \"\""+StringEx.CombinePath(Resource.Path.ExeDirectory,"NgenInstall.bat")+"\" \""+Resource.Path.ExeDirectory+"\"\"");

				return 0;
			} else if (commandLine.Options.ContainsKey("uninstall")) {
				if (Process.IsStarted) {
					Process.Exit();
				}
				FileOperation.Execute("runas",Path.Combine(Environment.SystemDirectory,"cmd.exe"),"/C \"\""+StringEx.CombinePath(Resource.Path.ExeDirectory,"NgenUninstall.bat")+"\" \""+Resource.Path.ExeDirectory+"\"\"");

				// Uninstall also removes the application data directory, asking for confirmation
				// and sending it to the recycle bin.
				FileOperation.Delete(
						new string[] {
							Resource.Path.RalvovelAppDataDirectory
						},
						FileOperationOptions.AreYouSure |
						FileOperationOptions.UseRecycleBin);
				return 0;
			}
			

			// The newinstance option forces a full startup even when another instance is running.
			if (!Process.IsStarted || commandLine.Options.ContainsKey("newinstance")) {
				return WhenNotStarted(commandLine);
			} else {
				return WhenStarted(commandLine);
			}
		}
		
		/// <summary>
		/// With no running instance, the exit and kill options have nothing to act on, so startup
		/// ends with 0.
		/// </summary>
		static int WhenNotStarted(CommandLine commandLine) {
			// Quits apuication if there is "exit" option in commandline
			if (commandLine.Options.ContainsKey("exit") ||
					commandLine.Options.ContainsKey("kill")) {
				return 0;
			}
			
			// Gets Windows version
			if (Environment.OSVersion.Platform == PlatformID.Win32NT) {
				Version version = Environment.OSVersion.Version;
				// For example, version 6.1 sets all three flags. Version 6.0 sets Vista and XP but
				// not 7. Version 5.1 sets only XP.
				isWindows7OrHigher = version.Major > 6 || (version.Major == 6 && version.Minor >= 1);
				isWindowsVistaOrHigher = version.Major >= 6;
				isWindowsXPOrHigher = version.Major > 5 || (version.Major == 5 && version.Minor >= 1);
			}

			// Applies System.Windows.Forms settings
			System.Windows.Forms.Application.VisualStyleState = System.Windows.Forms.VisualStyles.VisualStyleState.ClientAndNonClientAreasEnabled;
			// Must happen before any form or control is created for the styles to apply.
			System.Windows.Forms.Application.EnableVisualStyles();
			System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
			ToolStripManager.VisualStylesEnabled = true;
			
			// Loads IronPython Engine
			try {
				// A missing file or DLL, or a failed type initializer, quietly marks IronPython
				// unavailable. Any other error is shown, but the flag stays true.
				IronPythonHandler.LoadEngine();
			} catch (FileNotFoundException) {
				isAvailableIronPython = false;
			} catch (DllNotFoundException) {
				isAvailableIronPython = false;
			} catch (TypeInitializationException) { // Already this exception must be excepted
				isAvailableIronPython = false;
			} catch(Exception e) {
				MessageBox.Show(
						IronPythonHandler.FormatException(e),
						Name,
						MessageBoxButtons.OK,
						MessageBoxIcon.Error);
			}

			// Loads applications settings
			try {
				// In safe mode the full settings load is skipped; only the keyboard, color and
				// filter configs are loaded. A settings or serialization error aborts startup with
				// exit code 1 before any form exists.
				ApplicationConfig.Safe = commandLine.Options.ContainsKey("safe");
				if (!ApplicationConfig.Safe) {
					ApplicationConfig.Load();
				} else {
					foreach (ConfigBase config in new ConfigBase[] { ApplicationConfig.GlobalKeyboard, ApplicationConfig.FilerKeyboard, ApplicationConfig.FilerColors, ApplicationConfig.FileFilters }) { config.Load(); }
				}
				Resource.Load();
			} catch (InvalidOperationException e) {
				MessageBox.Show(
						e.Message,
						Name,
						MessageBoxButtons.OK,
						MessageBoxIcon.Error);
				return 1;
			} catch (SerializationException e) {
				MessageBox.Show(
						e.Message,
						Name,
						MessageBoxButtons.OK,
						MessageBoxIcon.Error);
				return 1;
			}

			// Loads PowerShell Runspace
			try {
				// The directory is set inside the same try block, so a failure there is handled
				// like a failed runspace load.
				PowerShellHandler.LoadRunspace();
				PowerShellHandler.SetCurrentDirectory(CurrentDirectory);
			} catch (FileNotFoundException) {
				isAvailablePowerShell = false;
			} catch (TypeInitializationException) { // Already this exception must be excepted
				isAvailablePowerShell = false;
			} catch (DllNotFoundException) {
				isAvailablePowerShell = false;
			} catch(Exception e) {
				MessageBox.Show(
						e.ToString(),
						Name,
						MessageBoxButtons.OK,
						MessageBoxIcon.Error);
			}
			// Loads Actions
			ActionManager.LoadActions();
			  

			// Creates main application form
			MainForm.Create();

			// Set trace output target
			Debug.Listeners.Clear();
			// Clearing first removes the default listener, so Debug output goes only to the output
			// panel.
			Debug.Listeners.Add(new OutputPanelTraceListener());

			// And set returned time valuye printer
			StopWatch.TimePrinter +=
				delegate(object sender, PrintTimeEventArgs e) {
					// Reports each timing from StopWatch in the output panel.
					AddOutput("Time : {0}", e.Time);
				};
			
			// Quits application when user closed main form
			MainForm.Instance.FormClosed += 
					delegate(object _sender, FormClosedEventArgs e) {
						// Application.Run is started without a form, so closing the main form ends
						// the message loop only through this handler.
						Exit();
					};

			// After main form shown, restore filer windows
			MainForm.Instance.Shown +=
					delegate(object _sender, EventArgs e) {
						// Restores the filer windows only after the main form is first shown.
						MainForm.RestoreForms();
					};
			
			// Processes folder/files commandline argument for filer window
			int i;
			if (commandLine.Options.ContainsKey("fopen")
					&& commandLine.Options["fopen"]=="pair") {
				// In pair mode the files are taken two at a time. For example, files a b c open
				// one window with a and b, then one with c alone.
				for (i = 0; i < commandLine.Files.Length; i += 2) {
					if (commandLine.Files.Length > i + 1) {
						ActionManager.DoAction("open-filer-window",
								"global",
								MainForm,
								new ActionEventArgs(
									commandLine.Files[i+0],
									commandLine.Files[i+1]
								));
					} else {
						ActionManager.DoAction("open-filer-window",
								"global",
								MainForm,
								new ActionEventArgs(
									commandLine.Files[i+0]
								));
					}
				}
			} else {
				// Otherwise each path opens its own filer window.
				foreach (string path in commandLine.Files) {
					ActionManager.DoAction("open-filer-window",
							"global",
							MainForm,
							new ActionEventArgs(path));
				}
			}

			// Does commandline action
			if (commandLine.Options.ContainsKey("action")) {
				// An empty action value is ignored. An unknown action name is reported with the
				// localized ActionNotFound message, and startup continues.
				string action = null;
				try {
					action = commandLine.Options["action"];
					if (!string.IsNullOrEmpty(action)) {
						ActionManager.DoAction(action,"global",MainForm);
					}
				} catch (ActionNotFoundException) {
					MessageBox.Show (
						Resource.Language.Get("ActionNotFound",action),
						Name,
						MessageBoxButtons.OK,
						MessageBoxIcon.Error);
				}
			}

			// Saved before Show and the startup script and restored afterwards, so neither can
			// leave the window in a different state.
			FormWindowState state = MainForm.WindowState;
			// The form stays hidden only when hide is given and the notify icon is enabled.
			if (!commandLine.Options.ContainsKey("hide") || !ApplicationConfig.General.UseNotifyIcon) {
				MainForm.Show();
			}


			// Executes start up script
			WaitCallback callback;
			// Runs StartUp.py from the script directory unless safe mode is on or IronPython
			// failed to load. In asynchronous mode the script runs on a thread-pool thread, and
			// errors are shown through MainForm.Invoke so the message box opens on the UI thread.
			if (!commandLine.Options.ContainsKey("safe")) {
				callback = null;
				string startUpScriptPath = StringEx.CombinePath(Resource.Path.ScriptDirectory, "StartUp.py");
				if (isAvailableIronPython && File.Exists(startUpScriptPath)) {
					if (ApplicationConfig.General.RunStartUpScriptAsynchronically) {
						if (callback == null) {
							callback =  delegate(object o) {
												try {
													IronPythonHandler.ExecuteFile(
															startUpScriptPath);
												} catch(Exception e) {
													MainForm.Invoke((MethodInvoker)(() => MessageBox.Show(
															IronPythonHandler.FormatException(e),
															Name,
															MessageBoxButtons.OK,
															MessageBoxIcon.Error)));
												}
											};
						}
						ThreadPool.QueueUserWorkItem(callback);
					} else {
						try {
							IronPythonHandler.ExecuteFile(
									startUpScriptPath);
						} catch(Exception e) {
							MessageBox.Show(
									IronPythonHandler.FormatException(e),
									Name,
									MessageBoxButtons.OK,
									MessageBoxIcon.Error);
						}
					}
				}
			}
			// Restores the window state saved before Show.
			MainForm.WindowState = state;
			// Message loop
			commandLine = null;
			// From here on the first-boot flag is cleared.
			ApplicationConfig.General.FirstBoot = false;
			GC.Collect();

			// Blocks until Application.Exit ends the message loop.
			System.Windows.Forms.Application.Run();

			return 0;
		}

		/// <summary>
		/// A command line arriving while another instance runs is handed to that instance; this
		/// process does no UI work.
		/// </summary>
		static int WhenStarted(CommandLine commandLine) {
			Process.ExecuteCommandLine(commandLine);
			return 0;
		}
	}
}
