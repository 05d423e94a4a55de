namespace Ralvovel.Controls
{
	/// <summary>
	/// View style of ListViewEx; the values are those of System.Windows.Forms.View.
	/// </summary>
	public enum View
	{
		/// <summary>
		/// Keep each number equal to its System.Windows.Forms.View counterpart.
		/// </summary>
		LargeIcon = 0,
		Details = 1,
		SmallIcon = 2,
		List = 3,
		Tile = 4
	}

	/// <summary>
	/// Columns of a filer; the values are stored in FilerOption.bin.
	/// </summary>
	public enum Column
	{
		/// <summary>
		/// These values are stored in a file, so only append: inserting or reordering changes what
		/// saved data means.
		/// </summary>
		FileName,
		Extension,
		Size,
		Created,
		Modified,
		Attribute,
		OwnerName,
		FileRights
	}

	public enum FindMethod
	{
		StartWith,
		Contains,
		Exact,
		EndWith
	}

	public enum FileGrouping
	{
		None = 0,
		Name,
		Extension,
		CreationTime,
		ModifiedTime,
		RecentFiles
	}

	public enum CalculateDirectoryMode
	{
		FocusedFile,
		All
	}

	public enum DirectoryTreeViewMode
	{
		Explorer,
		Picker
	}

	/// <summary>
	/// Window activated after the active one has been closed.
	/// </summary>
	public enum ActivateAfterClosePosition
	{
		Left,
		Right
	}

	/// <summary>
	/// Where the window bar puts the button of a new window.
	/// </summary>
	public enum NewWindowPosition
	{
		Last,
		First
	}
}
