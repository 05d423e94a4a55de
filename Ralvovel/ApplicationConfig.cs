using System.Linq;

namespace Ralvovel
{
	/// <summary>
	/// The settings sections. Each starts from its defaults; Load reads only the files that exist.
	/// </summary>
	public static class ApplicationConfig
	{
		public static ConfigGeneral General { get; } = new ConfigGeneral();

		public static ConfigMainForm MainForm { get; } = new ConfigMainForm();

		public static ConfigFilerOption FilerOption { get; } = new ConfigFilerOption();

		public static ConfigChildForms ChildForms { get; } = new ConfigChildForms();

		public static ConfigGlobalKeyboard GlobalKeyboard { get; } = new ConfigGlobalKeyboard();

		public static ConfigFilerKeyboard FilerKeyboard { get; } = new ConfigFilerKeyboard();

		public static ConfigFilerColors FilerColors { get; } = new ConfigFilerColors();

		public static ConfigFileFilters FileFilters { get; } = new ConfigFileFilters();

		/// <summary>-safe: the sections kept in DefaultConfig are read from there only.</summary>
		public static bool Safe { get; set; }

		/// <summary>
		/// Builds a new array on each call. This order is the load order.
		/// </summary>
		private static ConfigBase[] Sections
		{
			get { return new ConfigBase[] { General, MainForm, FilerOption, ChildForms, GlobalKeyboard, FilerKeyboard, FilerColors, FileFilters }; }
		}

		public static void Load()
		{
			// A section that fails to load stops the ones after it.
			foreach(ConfigBase config in Sections)
			{ config.Load(); }
		}

		/// <summary>Saves every section but the keyboards, which are never written; -safe writes nothing.</summary>
		public static void Save()
		{
			if(Safe)
			{ return; }
			// The directory is created first so each section can write into it.
			System.IO.Directory.CreateDirectory(Resource.Path.ConfigDirectory);
			foreach(ConfigBase config in new ConfigBase[] { General, MainForm, FilerOption, ChildForms, FilerColors, FileFilters })
			{ config.Save(); }
		}

		public static void Reload()
		{
			// Sections that are not IReloadable keep their values in memory.
			foreach(IReloadable config in Sections.OfType<IReloadable>())
			{ config.Reload(); }
		}
	}
}
