using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Ralvovel.Controls
{
	public class IncrementalSearchEventArgs : EventArgs
	{
		/// <summary>
		/// Initialize a new instance of IncrementalSearchEventArgs class.
		/// </summary>
		public IncrementalSearchEventArgs(string text)
		{
			this.text = text;
		}
		
		/// <summary>
		/// The search text.
		/// </summary>
		public string Text { get { return text; } }

		string text;
	}

	/// <summary>
	/// Raised before a search runs; a handler sets Cancel, inherited from CancelEventArgs, to stop
	/// the search for this text.
	/// </summary>
	public class IncrementalSearchingEventArgs : CancelEventArgs { 
		public IncrementalSearchingEventArgs(string text)
		{
			this.text = text;
		}
		
		/// <summary>
		/// The search text.
		/// </summary>
		public string Text { get { return text; } }

		string text;
	}

	public class IncrementalSearchedEventArgs : EventArgs { 
		/// <summary>
		/// Carries the outcome of a search for Text; the values are fixed here and only read
		/// afterwards.
		/// </summary>
		public IncrementalSearchedEventArgs(string text, bool matched, ListViewItem item)
		{
			this.text = text;
			this.matched = matched;
			this.item = item;
		}
		
		/// <summary>
		/// The search text.
		/// </summary>
		public string Text { get { return text; } }
		public bool Matched { get { return matched; } }
		public ListViewItem Item { get { return item; } }

		string text;		
		bool matched;
		ListViewItem item;
	}
}
