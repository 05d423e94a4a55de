using System;

namespace Ralvovel.Controls
{
	/// <summary>
	/// Path changed event of PathBar class.
	/// </summary>
	public class IndexChangedEventArgs : EventArgs
	{
		/// <summary>
		/// Initialize a new instance of IndexChangedEventArgs class.
		/// </summary>
		public IndexChangedEventArgs(int index)
		{ this.index = index; }
		
		/// <summary>
		/// A new path index.
		/// </summary>
		public int Index { get { return index; } }
		
		/// <summary>
		/// Set only by the constructor, so every handler sees the same index.
		/// </summary>
		int index;
	}
}
