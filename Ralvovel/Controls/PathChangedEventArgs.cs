using System;

namespace Ralvovel.Controls
{
	/// <summary>
	/// Path changed event of PathBar class.
	/// </summary>
	public class PathChangedEventArgs : EventArgs
	{
		/// <summary>
		/// Initialize a new instance of PathChangedEventArgs class.
		/// </summary>
		public PathChangedEventArgs(string path)
		{ this.path = path; }
		
 		/// <summary>
		/// A new path string.
		/// </summary>
		public string Path { get { return path; } }
		
		/// <summary>
		/// Assigned only in the constructor; the path is stored as given, null included.
		/// </summary>
		string path;
	}
}
