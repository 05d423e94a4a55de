/*
 * Orders list view items by the text in one subitem column, column 0 by default, using
 * culture-sensitive String.Compare, for use as an IComparer when sorting.
 */
using System;
using System.Collections;
using System.Windows.Forms;

namespace Ralvovel.Controls
{
	internal class ListViewItemComparer : IComparer
	{
		public ListViewItemComparer()
		{
			column = 0;
		}
		
		public ListViewItemComparer(int column)
		{
			this.column = column;
		}
		
		public int Compare(object x, object y)
		{
			return String.Compare(((ListViewItem)x).SubItems[column].Text, ((ListViewItem)y).SubItems[column].Text);
		}
		
		private int column;
	}

}
