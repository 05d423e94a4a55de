using System.Windows.Forms;

namespace Ralvovel.Controls
{
	/// <summary>
	/// Arguments for matching a list view item against a search text.
	/// </summary>
	public class MatchingArgs
	{
		/// <summary>
		/// Initialize a new instance of MatchingArgs class.
		/// </summary>
		public MatchingArgs(ListViewItem item, string findText)
		{
			this.item = item;
			this.FindText = findText;
		}
		
		public ListViewItem Item { get { return item; } }

		/// <summary>
		/// Starts false and stays so unless a handler sets it.
		/// </summary>
		public bool Handled { get { return handled; } set { handled = value; } }
		/// <summary>
		/// Unlike Item, the search text can be replaced by whoever receives these arguments.
		/// </summary>
		public string FindText { get; set; }
		
		ListViewItem item;
		bool handled;
	}
}
