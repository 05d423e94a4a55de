/*
 * Holds the saved settings for the main window, the open child windows, window snapshots and file
 * filters, plus the converters and localized attributes the property grid uses to edit them.
 * ConfigMainForm moves state in two directions: Refresh copies the live main window into the
 * fields before Save writes them, and Load reads the binary file back and Apply pushes the values
 * onto the window. ConfigChildForms rebuilds its list from the open MDI children on each Refresh,
 * and each saved entry can recreate its window through Restore. Fonts and colors round-trip
 * through short text forms so they can be typed into a grid cell.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;
using Ralvovel.Forms;
using Ralvovel.IO;
using Ralvovel.Utilities;
using XmlSerializer = Ralvovel.Utilities.XmlSerializer;

namespace Ralvovel
{
	[Serializable, XmlRoot("root")]
	public class ConfigMainForm : ConfigForm, IReloadable, IRefreshable
	{
		/// <summary>
		/// Each initial value matches the DefaultValue attribute on its property, so the property
		/// grid treats an untouched field as default and can reset it.
		/// </summary>
		private bool		showOutput = true;
		private bool		showCommandBar = true;
		private bool		showStatusBar = true;
		private ToolStripTextDirection
					windowBarTextDirection = ToolStripTextDirection.Horizontal;
		private TextImageRelation
					windowBarTextImageRelation = TextImageRelation.ImageBeforeText;
		private ToolStripManagerRenderMode
					toolStripManagerRenderMode = ToolStripManagerRenderMode.System;
		private bool		stretchMainMenu;
		private	int		outputHeight = 64;
		private	int		maximizedOutputHeight = 64;
		private	int		outputLimitLines = 1024;
		/// <summary>
		/// While null, Apply leaves the fonts of the output pane and the command bar as they are.
		/// </summary>
		private ConfigFont	terminalFont;
		private ConfigColor	invokeActionOutputForeColor;
		private ConfigColor	invokePowerShellOutputForeColor;
		private ConfigColor	invokeIronPythoOutputForeColor;


		/// <summary>
		/// Looked up in the language table, so the shown name follows the current UI language.
		/// </summary>
		public override string Name
		{
			get { return Resource.Language.Get("MainFormConfig"); }
		}

		/// <summary>
		/// The render mode is set process-wide even before the main window exists; the remaining
		/// values are applied only once Application.MainForm is set.
		/// </summary>
		public override void Apply()
		{
			ToolStripManager.RenderMode = toolStripManagerRenderMode;

			if(Application.MainForm != null)
			{
				Application.MainForm.Output.Visible = showOutput;
				Application.MainForm.Output.Height = outputHeight;
				Application.MainForm.Output.LimitLines = outputLimitLines;
				Application.MainForm.CommandBar.Visible = showCommandBar;
				Application.MainForm.WindowBar.TextDirection = windowBarTextDirection;
				// The loop casts every window bar item to WindowBarButton, so any other item type
				// there throws InvalidCastException.
				foreach(Controls.WindowBarButton button in Application.MainForm.WindowBar.Items)
				{ button.TextImageRelation = windowBarTextImageRelation; }
				Application.MainForm.StatusBar.Visible = showStatusBar;
				Application.MainForm.MainMenuStrip.Stretch = stretchMainMenu;
				if(terminalFont != null)
				{
					// GetFont builds a new Font on each call, so the output pane and the command
					// bar each receive their own instance.
					Application.MainForm.Output.Font = terminalFont.GetFont();
					Application.MainForm.CommandBar.Font = terminalFont.GetFont();
				}
			}
		}

		public override void Load()
		{
			// The freshly deserialized object is passed to the inherited Apply overload, which
			// copies its values into this instance.
			this.Apply(BinarySerializer.Load<ConfigMainForm>(Resource.Path.ConfigDirectory + Path.DirectorySeparatorChar + "MainForm.bin"));
		}

		public override void Save()
		{
			BinarySerializer.Save(this, Resource.Path.ConfigDirectory + Path.DirectorySeparatorChar + "MainForm.bin");
		}

		public void Reload()
		{
			// Load only updates this object; Apply is then needed so the visible window reflects
			// the reloaded values.
			this.Load();
			this.Apply();
		}

		/// <summary>
		/// Works opposite to Apply, capturing the live window into this object so that a later Save
		/// stores what the user sees.
		/// </summary>
		public void Refresh()
		{
			MainForm mainForm = Application.MainForm;
			if(mainForm != null && mainForm.Visible)
			{
				// A minimized window is skipped so the stored geometry stays at the last
				// non-minimized one.
				if(mainForm.WindowState != FormWindowState.Minimized)
				{
					this.WindowState = mainForm.WindowState;
					if(mainForm.WindowState != FormWindowState.Maximized)
					{
						this.Location = mainForm.Location;
						this.Size = mainForm.Size;
					}
					else
					{
						// For a maximized window the normal bounds are kept; a window maximized
						// from 800x600 at (100,100) is saved as Maximized with location (100,100)
						// and size 800x600.
						var bounds = mainForm.RestoreBounds;
						this.Location = new Point(bounds.Left, bounds.Top);
						this.Size = new Size(bounds.Width, bounds.Height);
					}
				}
				this.showOutput = mainForm.Output.Visible;
				this.showStatusBar = mainForm.StatusBar.Visible;
				this.showCommandBar = mainForm.CommandBar.Visible;
			}
		}


		/// <summary>
		/// Description and Category resolve to the subclasses at the end of this file, because
		/// types in the enclosing namespace win over using directives, so these strings are
		/// language keys.
		/// </summary>
		[DefaultValue(true), Description("ShowOutputDescription"), Category("ViewCategory")]
		public bool ShowOutput
		{
			get { return showOutput; }
			set { showOutput = value; }
		}

		[DefaultValue(true), Description("ShowCommandBarDescription"), Category("ViewCategory")]
		public bool ShowCommandBar
		{
			get { return showCommandBar; }
			set { showCommandBar = value; }
		}

		[DefaultValue(true), Description("ShowStatusBarDescription"), Category("ViewCategory")]
		public bool ShowStatusBar
		{
			get { return showStatusBar; }
			set { showStatusBar = value; }
		}

		[DefaultValue(ToolStripTextDirection.Horizontal),
			Description("WindowBarTextDirectionDescription"), Category("AppearanceCategory")]
		public ToolStripTextDirection WindowBarTextDirection
		{
			get { return windowBarTextDirection; }
			set { windowBarTextDirection = value; }
		}

		[DefaultValue(TextImageRelation.ImageBeforeText),
			Description("WindowBarTextImageRelationDescription"), Category("AppearanceCategory")]
		public TextImageRelation WindowBarTextImageRelation
		{
			get { return windowBarTextImageRelation; }
			set { windowBarTextImageRelation = value; }
		}

		[DefaultValue(false), Description("StretchMainMenuDescription"),
			Category("AppearanceCategory")]
		public bool StretchMainMenu
		{
			get { return stretchMainMenu; }
			set { stretchMainMenu = value; }
		}

		[DefaultValue(ToolStripManagerRenderMode.System),
			Description("ToolStripManagerRenderModeDescription"), Category("AppearanceCategory")]
		public ToolStripManagerRenderMode ToolStripManagerRenderMode
		{
			get { return toolStripManagerRenderMode; }
			set { toolStripManagerRenderMode = value; }
		}

		/// <summary>
		/// Pixel height given to the output pane by Apply.
		/// </summary>
		[DefaultValue(64), Description("OutputHeightDescription"), Category("UserInterfaceCategory")]
		public int OutputHeight
		{
			get { return outputHeight; }
			set { outputHeight = value; }
		}

		[DefaultValue(64), Description("MaximizedOutputHeightDescription"), Category("UserInterfaceCategory")]
		public int MaximizedOutputHeight
		{
			get { return maximizedOutputHeight; }
			set { maximizedOutputHeight = value; }
		}

		/// <summary>
		/// Passed to Output.LimitLines by Apply.
		/// </summary>
		[DefaultValue(1024), Description("OutputLimitLinesDescription"), Category("UserInterfaceCategory")]
		public int OutputLimitLines
		{
			get { return outputLimitLines; }
			set { outputLimitLines = value; }
		}

		/// <summary>
		/// The converter lets the grid show and accept text such as "Consolas 9pt Regular"; the
		/// editor type supplies the grid's editing UI.
		/// </summary>
		[DefaultValue(null), Description("TerminalFontDescription"), Category("AppearanceCategory"),
			TypeConverter(typeof(ConfigFontConverter)), Editor(typeof(ConfigFontTypeEditor), typeof(UITypeEditor))]
		public ConfigFont TerminalFont
		{
			get { return terminalFont; }
			set { terminalFont = value; }
		}

		[DefaultValue(null), Description("InvokeActionOutputForeColorDescription"),
			Category("AppearanceCategory"), TypeConverter(typeof(ConfigColorConverter)),
			Editor(typeof(ConfigColorTypeEditor), typeof(UITypeEditor))]
		public ConfigColor InvokeActionOutputForeColor
		{
			get { return invokeActionOutputForeColor; }
			set { invokeActionOutputForeColor = value; }
		}

		[DefaultValue(null), Description("InvokePowerShellOutputForeColorDescription"),
			Category("AppearanceCategory"), TypeConverter(typeof(ConfigColorConverter)),
			Editor(typeof(ConfigColorTypeEditor), typeof(UITypeEditor))]
		public ConfigColor InvokePowerShellOutputForeColor
		{
			get { return invokePowerShellOutputForeColor; }
			set { invokePowerShellOutputForeColor = value; }
		}

		[DefaultValue(null), Description("InvokeIronPythonOutputForeColorDescription"),
			Category("AppearanceCategory"), TypeConverter(typeof(ConfigColorConverter)),
			Editor(typeof(ConfigColorTypeEditor), typeof(UITypeEditor))]
		public ConfigColor InvokeIronPythonOutputForeColor
		{
			get { return invokeIronPythoOutputForeColor; }
			set { invokeIronPythoOutputForeColor = value; }
		}
	}


	/// <summary>
	/// Base entry for one MDI child window in the saved child window list.
	/// </summary>
	[Serializable]
	public class ConfigChildForm : ConfigForm
	{
		private bool	actived;


		/// <summary>
		/// Used when an entry is deserialized or created without a window: top-left corner,
		/// 480x360, maximized.
		/// </summary>
		public ConfigChildForm() : base()
		{
			this.Location = new Point(0, 0);
			this.Size = new Size(480, 360);
			this.WindowState = FormWindowState.Maximized;
		}

		/// <summary>
		/// The base constructor receives the window itself; only its Name is copied here.
		/// </summary>
		public ConfigChildForm(ChildForm childForm) : base(childForm)
		{ this.formName = childForm.Name; }


		/// <summary>
		/// Set by ConfigChildForms.List to mark the window that was active.
		/// </summary>
		[Description("ActivatedDescription"), Category("WindowCategory")]
		public bool Actived
		{
			get { return actived; }
			set { actived = value; }
		}

		private string	formName = "";
		public string FormName
		{
			get { return formName; }
			set { formName = value; }
		}

		/// <summary>
		/// Returns null here, so only subclasses that override it can recreate a window; callers
		/// must handle null.
		/// </summary>
		public virtual Form Restore()
		{ return null; }
	}


	/// <summary>
	/// List of child window entries, saved to ChildForms.bin and also used as a single snapshot by
	/// ConfigSnapshots.
	/// </summary>
	public class ConfigChildForms : ConfigCollectionBase<ConfigChildForm, ConfigChildForms.ConfigChildFormCollection>, IRefreshable
	{
		[Serializable, XmlRoot(ElementName = "root")]
		[XmlInclude(typeof(ConfigFilerForm))]
		public class ConfigChildFormCollection : List<ConfigChildForm>
		{}


		public string ConfigName
		{ get; set; }
		
		public override string Name
		{
			get
			{
				return Resource.Language.Get("ChildForms");
			}
		}


		public override void Load()
		{
			this.Collection = BinarySerializer.Load<ConfigChildFormCollection>(Resource.Path.ConfigDirectory + Path.DirectorySeparatorChar + "ChildForms.bin");
			// Drops spare list capacity left after deserialization.
			this.Collection.TrimExcess();
		}

		public override void Save()
		{
			BinarySerializer.Save(this.Collection, Resource.Path.ConfigDirectory + Path.DirectorySeparatorChar + "ChildForms.bin");
		}

		/// <summary>
		/// Clearing first makes the list mirror only the windows open now, with no entries left
		/// from an earlier refresh.
		/// </summary>
		public void Refresh()
		{
			this.Clear();
			this.List();
		}

		private void List()
		{
			// Expects Application.MainForm to be set; when it is null this loop throws.
			foreach(Form form in Application.MainForm.MdiChildren)
			{
				var child = form as ChildForm;
				if(child != null)
				{
					// The window's own config object is added, so the Actived flag below is
					// written onto it.
					var config = child.Config;
					if(config != null)
					{
						// When the main window is hidden the last active child is used instead;
						// each form is compared by reference, so at most one entry is marked
						// active.
						config.Actived = (Application.MainForm.Visible ? Application.MainForm.ActiveMdiChild : Application.MainForm.LastActiveMdiChild) == form;
						this.Add(config);
					}
				}
			}
		}
	}


	/// <summary>
	/// Child window entry for a two-pane file window, storing each pane's path and navigation lock
	/// path.
	/// </summary>
	[Serializable]
	public class ConfigFilerForm : ConfigChildForm
	{
		private string	leftFilerPath;
		private string	rightFilerPath;
		private string	leftNavigationLockPath;
		private string	rightNavigationLockPath;


		public ConfigFilerForm() : base()
		{
			// Both panes start in the application's current directory, with a trailing separator
			// appended.
			this.LeftFilerPath = Application.CurrentDirectory + Path.DirectorySeparatorChar;
			this.RightFilerPath = Application.CurrentDirectory + Path.DirectorySeparatorChar;
		}

		public ConfigFilerForm(FilerForm filerForm) : base(filerForm)
		{
			// A separator is appended to each pane path, so a pane at C:\Work is saved as
			// C:\Work\.
			this.LeftFilerPath = filerForm.DoubleWindowFiler.LeftFiler.Path + Path.DirectorySeparatorChar;
			this.RightFilerPath = filerForm.DoubleWindowFiler.RightFiler.Path + Path.DirectorySeparatorChar;
			this.LeftNavigationLockPath = filerForm.DoubleWindowFiler.LeftFiler.NavigationLockPath;
			this.RightNavigationLockPath = filerForm.DoubleWindowFiler.RightFiler.NavigationLockPath;
		}


		public string LeftFilerPath
		{
			get { return leftFilerPath; }
			set { leftFilerPath = value; }
		}

		public string RightFilerPath
		{
			get { return rightFilerPath; }
			set { rightFilerPath = value; }
		}

		public string LeftNavigationLockPath
		{
			get { return leftNavigationLockPath; }
			set { leftNavigationLockPath = value; }
		}

		public string RightNavigationLockPath
		{
			get { return rightNavigationLockPath; }
			set { rightNavigationLockPath = value; }
		}


		/// <summary>
		/// Builds a new FilerForm under the main window from the paths stored in this entry.
		/// </summary>
		public override Form Restore()
		{ return new FilerForm(Application.MainForm, this); }
	}


	/// <summary>
	/// Each item is a whole ConfigChildForms list, one saved set of windows, written with the XML
	/// serializer wrapper rather than the binary one.
	/// </summary>
	public class ConfigSnapshots : ConfigCollectionBase<ConfigChildForms>, IReloadable
	{
		public override string Name
		{
			get
			{
				return Resource.Language.Get("Snapshots");
			}
		}

		public override void Load()
		{
			this.Collection = XmlSerializer.Load<ConfigItemCollection>(StringEx.JoinPath(Resource.Path.ConfigDirectory, "Snapshots.bin"));
			this.Collection.TrimExcess();
		}

		public override void Save()
		{
			XmlSerializer.Save(this.Collection, StringEx.JoinPath(Resource.Path.ConfigDirectory, "Snapshots.bin"));
		}

		public void Reload()
		{ this.Load(); }
	}


	public class ConfigFileFilters : ConfigCollectionBase<ConfigFileFilterItem>, IReloadable
	{
		public override string Name
		{
			get
			{
				return Resource.Language.Get("FileFilters");
			}
		}
		
		public override void Load()
		{
			// In safe mode, or before the user has a FileFilters.xml of their own, the shipped
			// default is read; Save always writes to the user directory, so after the first save
			// the user copy is used unless safe mode is on.
			if(ApplicationConfig.Safe || !File.Exists(Resource.Path.ConfigDirectory + Path.DirectorySeparatorChar + "FileFilters.xml"))
			{ this.Collection = XmlSerializer.Load<ConfigItemCollection>(Resource.Path.DefaultConfigDirectory + Path.DirectorySeparatorChar + "FileFilters.xml"); }
			else
			{ this.Collection = XmlSerializer.Load<ConfigItemCollection>(Resource.Path.ConfigDirectory + Path.DirectorySeparatorChar + "FileFilters.xml"); }
			this.Collection.TrimExcess();
		}

		public override void Save()
		{
			XmlSerializer.Save(this.Collection, Resource.Path.ConfigDirectory + Path.DirectorySeparatorChar + "FileFilters.xml");
		}

		public void Reload()
		{ this.Load(); }
	}


	/// <summary>
	/// One named group of file filters; the attribute and element names below give XML of the form
	/// item name="..." holding one filter element per entry, without a wrapper element.
	/// </summary>
	[Serializable, XmlRoot(ElementName = "item")]
	[XmlType("item")]
	public class ConfigFileFilterItem : ConfigItemBase
	{
		private	string		name;
		private FileFilterCollection
						filters;


		[XmlAttribute("name")]
		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		[XmlElement("filter")]
		public FileFilterCollection Filters
		{
			get { return filters; }
			set { filters = value; }
		}
	}


	/// <summary>
	/// Stores a font as name, size and style instead of a live Font, so it can be serialized and
	/// copied.
	/// </summary>
	[Serializable, XmlRoot(ElementName = "font")]
	public class ConfigFont : ICloneable
	{
		private	string			name;
		private float			size;
		private FontStyle		style;


		/// <summary>
		/// The default takes its values from the system default font.
		/// </summary>
		public ConfigFont() : this(SystemFonts.DefaultFont)
		{}

		public ConfigFont(Font font)
		{
			this.name = font.Name;
			this.size = font.Size;
			this.style = font.Style;
		}

		public ConfigFont(string name, float size, FontStyle style)
		{
			this.name = name;
			this.size = size;
			this.style = style;
		}


		[XmlAttribute("name")]
		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		[XmlAttribute("size")]
		public float Size
		{
			get { return size; }
			set { size = value; }
		}

		[XmlAttribute("style")]
		public FontStyle Style
		{
			get { return style; }
			set { style = value; }
		}

		/// <summary>
		/// Each call builds a new Font that the caller owns and must dispose.
		/// </summary>
		public Font GetFont()
		{ return new Font(name, size, style); }

		/// <summary>
		/// Copies by way of a temporary Font, which is disposed, so the clone holds the values that
		/// Font reports.
		/// </summary>
		public object Clone()
		{ using(Font font = this.GetFont()) { return new ConfigFont(font); } }
	}


	/// <summary>
	/// Converts a ConfigColor to and from the text "R G B" for the property grid.
	/// </summary>
	public class ConfigColorConverter : ExpandableObjectConverter
	{
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type t)
		{
			if(t == typeof(string))

				return true;
			return base.CanConvertFrom(context, t);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo info, object value)
		{
			string text = value as string;
			// Empty text yields null, which clears the color.
			if(string.IsNullOrEmpty(text))

				return null;

			// The split yields at most three parts, and missing or unparsable parts become 0: "255
			// 128" gives (255,128,0), and "1 2 3 4" gives a third part "3 4" that fails to parse,
			// so blue is 0.
			var param = text.Split(new [] { ' ' }, 3);
			if(param != null || param.Length != 0)
			{
				int r, g = 0, b = 0;
				int.TryParse(param[0], out r);
				if(param.Length > 1)
				{ int.TryParse(param[1], out g); }

				if(param.Length > 2)
				{ int.TryParse(param[2], out b); }

				return new ConfigColor(r, g, b);
			}
			throw new ArgumentException(Resource.Language.Get("InvalidFormat"));
		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destType)
		{
			if(destType == typeof(string))
			{
				var config = value as ConfigColor;
				if(config != null)

					return config.R + " " + config.G + " " + config.B;
			}
			return base.ConvertTo(context, culture, value, destType);
		}
	}


	/// <summary>
	/// Converts a ConfigFont to and from text such as "Courier New 9.75pt Bold, Italic".
	/// </summary>
	public class ConfigFontConverter : ExpandableObjectConverter
	{
		#region ExpandableObjectConverter Members

		public override bool CanConvertFrom(ITypeDescriptorContext context, Type t)
		{
			if(t == typeof(string))
				
				return true;
			return base.CanConvertFrom(context, t);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo info, object value)
		{
			string text = value as string;
			if(string.IsNullOrEmpty(text))

				return null;
			
			// The greedy first group lets family names contain spaces: "Courier New 9.75pt Bold,
			// Italic" gives "Courier New", "9.75pt" and "Bold, Italic". Text that does not match
			// falls back to splitting at the first two spaces.
			var match = System.Text.RegularExpressions.Regex.Match(text, @"^(.+) ([\d.,]+(?:pt)?) (.+)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
			var param = match.Success ? new [] { match.Groups[1].Value, match.Groups[2].Value, match.Groups[3].Value } : text.Split(new [] { ' ' }, 3);
			if(param.Length == 3)
			{
				string family = param[0];

				float size;
				// The optional "pt" suffix is removed before parsing; parsing uses the current
				// culture rather than the info argument, and a failed parse leaves size 0.
				if(param[1].EndsWith("pt", StringComparison.OrdinalIgnoreCase))
				{ float.TryParse(param[1].Substring(0, param[1].Length - 2), out size); }
				else
				{ float.TryParse(param[1], out size); }
				
				FontStyle style;
				try
				{ style = (FontStyle)Enum.Parse(typeof(FontStyle), param[2], true); }
				catch(ArgumentException e)
				{
					MessageBox.Show(e.ToString(), Application.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
					style = FontStyle.Regular;
				}

				return new ConfigFont(family, size, style);
			}

			throw new ArgumentException(Resource.Language.Get("InvalidFormat"));
		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destType)
		{
			if(destType == typeof(string))
			{
				var config = value as ConfigFont;
				if(config != null)

					return config.Name + " " + config.Size + "pt " + config.Style;
			}
			return base.ConvertTo(context, culture, value, destType);
		}

		#endregion
	}


	/// <summary>
	/// Replaces the framework attribute in this namespace so that category names are language keys.
	/// </summary>
	public class CategoryAttribute : System.ComponentModel.CategoryAttribute
	{
		public CategoryAttribute(string value) : base(value)
		{ }

		protected override string GetLocalizedString(string value)
		{
			// Called by the framework when the category is read; the key is mapped through the
			// language table.
			return Resource.Language.Get(value);
		}
	}


	public class DescriptionAttribute : System.ComponentModel.DescriptionAttribute
	{
		public DescriptionAttribute(string value) : base(value)
		{ }

		/// <summary>
		/// A key missing from the language table yields an empty description, not the raw key.
		/// </summary>
		public override string Description
		{
			get
			{
				string description;
				if(Resource.Language.TryGetValue(this.DescriptionValue, out description))
				{ return description; }
				else
				{ return ""; }
			}
		}
	}
}
