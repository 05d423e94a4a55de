/*
 * Wraps a single process-wide IronPython engine: LoadEngine creates it once and hooks
 * ApplicationExit so it is disposed on shutdown, and the other members throw
 * InvalidOperationException while no engine exists. ExecuteFile and ExecuteToConsole redirect
 * script standard output into memory and return it as UTF-8 text.
 */
using System;
using System.Text;
using System.IO;
using System.Reflection;
using IronPython.Hosting;

namespace Ralvovel
{
	public static class IronPythonHandler
	{
		private static PythonEngine engine;


		#region LoadEngine
		/// <summary>
		/// Throws on a second call while an engine exists, so the exit handler is never registered
		/// twice for one engine.
		/// </summary>
		public static void LoadEngine()
		{
			if(engine == null)
			{
				engine = new PythonEngine(new EngineOptions() { ShowClrExceptions = true, ClrDebuggingEnabled = true, ExceptionDetail = false });
				// Loading the host assembly lets scripts reach the application's own types; the
				// references added below let scripts import those namespaces.
				engine.LoadAssembly(Assembly.GetExecutingAssembly());
				{
					var ClrModule = (IronPython.Modules.ClrModule)engine.Import("clr");
					ClrModule.AddReferenceByPartialName("System");
					ClrModule.AddReferenceByPartialName("System.Drawing");
					ClrModule.AddReferenceByPartialName("System.Runtime.Remoting");
					ClrModule.AddReferenceByPartialName("System.Windows.Forms");
					ClrModule.AddReferenceByPartialName("System.Xml");
					ClrModule.AddReferenceByPartialName("Ralvovel.IO");
					ClrModule.AddReferenceByPartialName("Ralvovel.Utilities");
					ClrModule.AddReferenceByPartialName("Ralvovel.Remoting");
				}
			}
			else
			{ throw new InvalidOperationException(); }
			Application.ApplicationExit += ApplicationExitEventListener;
		}

		/// <summary>
		/// The handler unsubscribes itself; if CloseEngine already ran, it skips disposal.
		/// </summary>
		private static void ApplicationExitEventListener(object sender, EventArgs e)
		{
			if(IsAvailableEngine)
			{ CloseEngine(); }
			Application.ApplicationExit -= ApplicationExitEventListener;
		}
		#endregion

		#region CloseEngine
		public static void CloseEngine()
		{
			if(IsAvailableEngine)
			{
				engine.Dispose();
				engine = null;
			}
			else
			{ throw new InvalidOperationException(); }
		}
		#endregion

		#region ExecuteFile
		public static string ExecuteFile(string path)
		{
			if(IsAvailableEngine)
			{
				string str;
				using(MemoryStream stream = new MemoryStream())
				{
					// The finally block restores process stdout even if the script throws; the
					// exception then propagates and the captured text is discarded.
					engine.SetStandardOutput(stream);
					try
					{ engine.ExecuteFile(Path.GetFullPath(path)); }
					finally
					{ engine.SetStandardOutput(Console.OpenStandardOutput()); }
					// Read after stdout is restored, so the stream holds only this script's
					// output.
					str = Encoding.UTF8.GetString(stream.ToArray());
				}
				return str;
			}
			throw new InvalidOperationException();
		}
		#endregion

		#region Execute
		/// <summary>
		/// No capture here: output goes to whatever standard output the engine currently has.
		/// </summary>
		public static void Execute(string code)
		{
			if(IsAvailableEngine)
			{ engine.Execute(code); }
			else
			{ throw new InvalidOperationException(); }
		}
		#endregion

		#region ExecuteToConsole
		public static string ExecuteToConsole(string code)
		{
			if(IsAvailableEngine)
			{
				string str;
				using(MemoryStream stream = new MemoryStream())
				{
					engine.SetStandardOutput(stream);
					try
					{ engine.ExecuteToConsole(code); }
					finally
					{ engine.SetStandardOutput(Console.OpenStandardOutput()); }
					str = Encoding.UTF8.GetString(stream.ToArray());
				}
				return str;
			}
			throw new InvalidOperationException();
		}
		#endregion

		#region FormatException
		public static string FormatException(Exception ex)
		{
			if(IsAvailableEngine)

				return engine.FormatException(ex);
			throw new InvalidOperationException();
		}
		#endregion


		public static string VersionString
		{
			get { return PythonEngine.VersionString; }
		}

		public static bool IsAvailableEngine
		{
			get { return engine != null; }
		}
	}
}
