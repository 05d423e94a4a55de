/*
 * Holds the general settings as properties with description and category attributes. Load reads
 * the saved copy through BinarySerializer and copies its fields into this instance with
 * Apply(ConfigBase), which leaves the main form alone. Apply() is what pushes the notify icon and
 * window bar settings to the main form, when one exists. Reload does the same as Load.
 */
using System;
using System.ComponentModel;
using Ralvovel.Controls;
using Ralvovel.Utilities;

namespace Ralvovel
{
	/// <summary>The general settings, kept in General.bin.</summary>
	[Serializable]
	public class ConfigGeneral : ConfigBase, IReloadable
	{
		public override string Name
		{
			get { return Resource.Language.Get("GeneralConfig"); }
		}

		/// <summary>
		/// Nothing happens while Application.MainForm is null, so settings applied before the form
		/// exists reach it only through a later call.
		/// </summary>
		public override void Apply()
		{
			if(Application.MainForm != null)
			{
				Application.MainForm.IsShowNotifyIcon = UseNotifyIcon;
				Application.MainForm.WindowBar.NewWindowPosition = NewWindowPosition;
				Application.MainForm.WindowBar.ActivateAfterClosePosition = ActivateAfterClosePosition;
			}
		}

		public override void Load()
		{
			// this.Apply(x) binds to the ConfigBase overload, so the loaded values are copied in
			// without being pushed to the main form. If the loader yields null, the current values
			// stay as they are.
			this.Apply(BinarySerializer.Load<ConfigGeneral>(StringEx.JoinPath(Resource.Path.ConfigDirectory, Resource.Path.General)));
		}

		public override void Save()
		{
			BinarySerializer.Save(this, StringEx.JoinPath(Resource.Path.ConfigDirectory, Resource.Path.General));
		}

		public void Reload()
		{ this.Load(); }


		/// <summary>
		/// English is the value until a saved one is loaded over it.
		/// </summary>
		[Description("LanguageDescription"), Category("UserInterfaceCategory")]
		public string Language { get; set; } = "English";

		[Description("UseNotifyIconDescription"), Category("UserInterfaceCategory")]
		public bool UseNotifyIcon { get; set; }

		[Description("AskWhenCloseDescription"), Category("WindowCategory")]
		public bool AskWhenClose { get; set; }

		[Description("NewWindowPositionDescription"), Category("WindowCategory")]
		public NewWindowPosition NewWindowPosition { get; set; }

		[Description("ActivateAfterClosePositionDescription"), Category("WindowCategory")]
		public ActivateAfterClosePosition ActivateAfterClosePosition { get; set; }

		[Description("ProhibitClosingNamedWindowDescription"), Category("WindowCategory")]
		public bool ProhibitClosingNamedWindow { get; set; }

		[Description("RunStartUpScriptAsynchronicallyDescription"), Category("SystemCategory")]
		public bool RunStartUpScriptAsynchronically { get; set; }

		/// <summary>
		/// Hidden from the property grid, and true until a saved value replaces it.
		/// </summary>
		[Browsable(false)]
		public bool FirstBoot { get; set; } = true;

		[Description("PowerShellInitializationScriptPathDescription"), Category("SystemCategory")]
		public string PowerShellInitializationScriptPath { get; set; }

		/// <summary>
		/// A custom date and time format string, in which '/' and ':' stand for the culture's
		/// separators.
		/// </summary>
		[Description("DateTimeFormatDescription"), Category("ViewCategory")]
		public string DateTimeFormat { get; set; } = "yyyy/MM/dd HH:mm:ss";

		[Description("MigemoDictionaryPathDescription"), Category("SearchCategory")]
		public string MigemoDictionaryPath { get; set; } = "/usr/share/cmigemo/utf-8/migemo-dict";

		[Description("NoShellConfirmationDialogsDescription"), Category("ActionCategory")]
		public bool NoShellConfirmationDialogs { get; set; }

		[Description("HideShellDialogsDescription"), Category("ActionCategory")]
		public bool HideShellDialogs { get; set; }

		[Description("ShowFileOperationLogDescription"), Category("ActionCategory")]
		public bool ShowFileOperationLog { get; set; } = true;

		[Description("BeepOnFinishedFileOperationDescription"), Category("ActionCategory")]
		public bool BeepOnFinishedFileOperation { get; set; }
	}
}
