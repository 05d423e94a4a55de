/*
 * Collects file-system locations and the loaded language strings. Per-user data lives in a
 * Ralvovel directory under the application-data folder, with Config and Script subfolders, while
 * DefaultConfig, Language and Resource sit beside the executable. The constants are bare file
 * names meant to be joined to one of these directories. Load reads Language.xml from the current
 * language's folder into the table exposed by Language.
 */
using System;
using System.IO;
using System.Windows.Forms;

using Ralvovel.Controls;
using Ralvovel.Forms;
using Ralvovel.Utilities;

namespace Ralvovel
{
    public static class Resource
    {
        public static class Path
        {
            #region ApplicationData Resouce

            /// <summary>
            /// Static readonly paths are computed once, when Path is first used, and keep that
            /// value for the life of the process.
            /// </summary>
            public static readonly string RalvovelAppDataDirectory = StringEx.JoinPath(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Ralvovel");

            public const string UserAction = "UserAction.xml";

            #endregion

            #region ExeFile Resouce

            public static readonly string ExeDirectory = System.IO.Path.GetDirectoryName(Application.ExecutablePath);

            #endregion

            #region Config Resouce

            public static readonly string ConfigDirectory = StringEx.JoinPath(RalvovelAppDataDirectory, "Config");

            public const string General = "General.bin";

            public const string MainForm = "MainForm.bin";

            public const string GlobalKeyboard = "GlobalKeyboard.xml";

            public const string FilerKeyboard = "FilerKeyboard.xml";

            public const string FilerOption = "FilerOption.bin";

            public const string FilerColors = "FilerColors.xml";

            public const string FileFilters = "FileFilters.xml";

            public const string ChildForms = "ChildForms.bin";

            public const string MainMenu = "MainMenu.xml";

            public const string FilerMenu = "FilerMenu.xml";

            public const string NotifyIconMenu = "NotifyIconMenu.xml";

            public const string ToolStripContextMenu = "ToolStripContextMenu.xml";

            public const string WindowBarContextMenu = "WindowBarContextMenu.xml";

            public const string FilerContextMenu = "FilerContextMenu.xml";

            #endregion

            #region DefaultConfig Resouce

            public static readonly string DefaultConfigDirectory = StringEx.JoinPath(ExeDirectory, "DefaultConfig");

            #endregion

            #region Language Resouce

            public static readonly string LanguageDirectory = StringEx.JoinPath(ExeDirectory, "Language");

            /// <summary>
            /// Computed on every access, so it follows a change to
            /// ApplicationConfig.General.Language by joining that name to LanguageDirectory.
            /// </summary>
            public static string CurrentLanguageDirectory
            {
                get { return StringEx.JoinPath(LanguageDirectory, ApplicationConfig.General.Language); }
            }

            #endregion

            #region Resource Resouce

            public static readonly string ResourceDirectory = StringEx.JoinPath(ExeDirectory, "Resource");

            public const string PythonStartUp = "StartUp.py";

            public const string FilerIcon = "Filer.ico";

            public const string RenamerIcon = "Renamer.ico";

            public const string RalvovelIcon = "Ralvovel.ico";

            public const string RenameMenu = "RenameMenu.xml";

            public const string RenameMacroHelp = "RenameMacroHelp.xml";

			public const string FilterIcon = "Filter.ico";

			public const string LockIcon = "Lock.ico";

            #endregion

            #region Script Resouce

            public static readonly string ScriptDirectory = StringEx.JoinPath(RalvovelAppDataDirectory, "Script");

            #endregion

            #region Ngen File Resouce

            /// <summary>
            /// An absolute path, not joined to any of the directories above.
            /// </summary>
            public const string Ngen = @"C:\WINDOWS\Microsoft.NET\Framework\v2.0.50727\ngen.exe";

            #endregion
        }

		#region Language Resouce

		/// <summary>
		/// Null until Load runs.
		/// </summary>
		private static LocalizedStringTable language;

		public static void Load()
		{
			// An empty table is put in place first and again on any failure, so after Load the
			// Language property is not null and lookups fall back to their keys.
			language = new LocalizedStringTable();

			try
			{
				language = Serializer.Load<LocalizedStringTable>(
					StringEx.JoinPath(Path.CurrentLanguageDirectory, "Language.xml")
				);
			}
			catch (Exception e)
			{
				// The load error is shown to the user instead of being rethrown.
				MessageBox.Show(e.Message);

				language = new LocalizedStringTable();
			}
		}

		public static LocalizedStringTable Language
		{
			get { return language; }
		}

		#endregion
    }
}
