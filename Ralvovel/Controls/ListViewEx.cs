using System;
using System.Collections;
using System.Windows.Forms;
using Ralvovel.Utilities;
using WinView = System.Windows.Forms.View;

namespace Ralvovel.Controls
{
	/// <summary>
	/// ListView with incremental search, find, sort marks, column fitting and focus tracking.
	/// </summary>
	public class ListViewEx : ListView
	{
		/// <summary>
		/// Both marks have the same length, so SetSortMark strips either one using
		/// AscendingMark.Length.
		/// </summary>
		const string AscendingMark = " \u25B2";
		const string DescendingMark = " \u25BC";
		const int WM_KEYDOWN = 0x100;
		static readonly bool IsMono = Type.GetType("Mono.Runtime") != null;

		bool autoFitColumn;
		/// <summary>
		/// A value of -1, or any out-of-range index, means the last column.
		/// </summary>
		int autoFitColumnIndex = -1;
		bool fittingColumn;
		bool editingLabel;
		bool isIncrementalSearching;
		int lastFocusedIndex = -1;

		public event IndexChangedEventHandler FocusedIndexChanged;
		public event IncrementalSearchingEventHandler IncrementalSearching;
		public event IncrementalSearchedEventHandler IncrementalSearched;
		public event BackSpacedIncrementalSearchEventHandler BackSpacedIncrementalSearch;
		public event EventHandler QuitedIncrementalSearch;

		public new View View
		{
			// The casts convert by numeric value, so the members of View must keep the values of
			// WinView.
			get { return (View)base.View; }
			set {
				// Tile with CheckBoxes throws
				if (value == View.Tile)
					base.CheckBoxes = false;
				base.View = (WinView)value;
				FitColumn();
			}
		}

		public bool SupportCheckBoxes
		{
			get { return View != View.Tile; }
		}

		protected bool UseSmallIcon
		{
			get { return View == View.Details || View == View.SmallIcon || View == View.List; }
		}

		/// <summary>
		/// Stretches the column AutoFitColumnIndex (-1 = the last) over the free width.
		/// </summary>
		public bool AutoFitColumn
		{
			get { return autoFitColumn; }
			// Setting this refits the column at once.
			set { autoFitColumn = value; FitColumn(); }
		}

		public int AutoFitColumnIndex
		{
			get { return autoFitColumnIndex; }
			set { autoFitColumnIndex = value; FitColumn(); }
		}

		/// <summary>
		/// Up on the first item goes to the last one, Down on the last to the first.
		/// </summary>
		public bool LoopList { get; set; }

		/// <summary>
		/// A header click sorts the items by that column.
		/// </summary>
		public bool IsReorderByColumnClick { private get; set; }

		/// <summary>
		/// Decides whether an item matches FindText; if it leaves Handled unset, FindMethod decides.
		/// </summary>
		public Predicate<MatchingArgs> Matching { get; set; }

		public FindMethod FindMethod { get; set; }

		/// <summary>
		/// The text to find; also the incremental search text.
		/// </summary>
		public string FindText { get; set; } = "";

		public bool IsIncrementalSearching
		{
			get { return isIncrementalSearching; }
		}

		/// <summary>
		/// True from the start of a label edit until OnAfterLabelEdit of the derived class has run.
		/// </summary>
		public bool EditingLabel
		{
			get { return editingLabel; }
		}

		/// <summary>
		/// Index of the focused item, or -1.
		/// </summary>
		public int FocusedItemIndex
		{
			get { return FocusedItem != null ? FocusedItem.Index : -1; }
			set {
				// An out-of-range value clears the focus. CheckFocus then raises
				// FocusedIndexChanged if the index changed.
				if (value >= 0 && value < Items.Count) {
					Items[value].Focused = true;
					EnsureVisible(value);
				} else if (FocusedItem != null) {
					FocusedItem.Focused = false;
				}
				CheckFocus();
			}
		}

		/// <summary>
		/// Column indices in display order.
		/// </summary>
		public int[] ColumnHeaderOrder
		{
			get {
				// DisplayIndex runs from 0 to Count-1 without repeats, so every slot is filled. If
				// columns 1 and 2 are shown first and column 0 last, the result is {1, 2, 0}.
				int[] order = new int[Columns.Count];
				foreach (ColumnHeader column in Columns)
					order[column.DisplayIndex] = Columns.IndexOf(column);
				return order;
			}
		}

		/// <summary>
		/// The checked items if there are any, else the selected items.
		/// </summary>
		public ListViewItem[] SelectedListViewItems
		{
			get {
				// Checked items win even when the selection differs. The result is a new array.
				ICollection items = CheckedItems.Count > 0 ? (ICollection)CheckedItems : SelectedItems;
				ListViewItem[] result = new ListViewItem[items.Count];
				items.CopyTo(result, 0);
				return result;
			}
		}

		/// <summary>
		/// Marks the sort column in its header text; column -1 only clears the mark.
		/// </summary>
		public void SetSortMark(int column, Order order)
		{
			foreach (ColumnHeader header in Columns) {
				string text = header.Text;
				if (text.EndsWith(AscendingMark) || text.EndsWith(DescendingMark))
					header.Text = text.Substring(0, text.Length - AscendingMark.Length);
			}
			if (column >= 0 && column < Columns.Count)
				Columns[column].Text += order == Order.Ascending ? AscendingMark : DescendingMark;
		}

		public void EnsureVisible(ListViewItem item)
		{
			EnsureVisible(item.Index);
			// callers focus the item just before
			CheckFocus();
		}

		public void AbortLabelEdit()
		{
			// Taking the focus ends the edit; OnAfterLabelEdit then cancels it.
			editingLabel = false;
			Focus();
		}

		public void BeginIncrementalSearch()
		{
			FindText = "";
			isIncrementalSearching = true;
		}

		public void QuitIncrementalSearch()
		{
			// Quitting while no search is running raises no event.
			if (isIncrementalSearching) {
				isIncrementalSearching = false;
				QuitedIncrementalSearch?.Invoke(this, EventArgs.Empty);
			}
		}

		public bool FindNext(bool rotate)
		{
			return FindNext(rotate, false);
		}

		/// <summary>
		/// Focuses, selects and shows the next match; beeps when the search wraps around.
		/// </summary>
		public bool FindNext(bool rotate, bool beep)
		{
			// With no focused item, -1 + 1 starts the search at item 0.
			return Find(FocusedItemIndex + 1, 1, rotate, beep);
		}

		public bool FindBack(bool rotate)
		{
			return FindBack(rotate, false);
		}

		public bool FindBack(bool rotate, bool beep)
		{
			return Find(FocusedItemIndex - 1, -1, rotate, beep);
		}

		bool Find(int start, int step, bool rotate, bool beep)
		{
			int count = Items.Count;
			// Each item is visited at most once. With no items the loop never runs, so the modulo
			// below never divides by zero.
			for (int n = 0; n < count; n++) {
				int i = start + step * n;
				// Without rotate, the search stops at the first index past either end.
				bool wrapped = i < 0 || i >= count;
				if (wrapped && !rotate)
					return false;
				// Folds the index back into range. For count 4, i = 5 gives 1 and i = -1 gives (-1
				// % 4 + 4) % 4 = 3.
				i = (i % count + count) % count;
				if (IsMatch(Items[i])) {
					if (wrapped && beep)
						Win32.MessageBeep(MessageBeep.MB_OK);
					SelectOnly(i);
					return true;
				}
			}
			return false;
		}

		bool IsMatch(ListViewItem item)
		{
			// Matching runs first, and its result counts only if it sets Handled.
			if (Matching != null) {
				MatchingArgs args = new MatchingArgs(item, FindText);
				bool result = Matching(args);
				if (args.Handled)
					return result;
			}
			string text = item.Text;
			// Every built-in method compares ordinally and ignores case. Any unlisted FindMethod
			// falls to StartsWith.
			StringComparison ignoreCase = StringComparison.OrdinalIgnoreCase;
			switch (FindMethod) {
				case FindMethod.Contains:
					return text.IndexOf(FindText, ignoreCase) >= 0;
				case FindMethod.Exact:
					return text.Equals(FindText, ignoreCase);
				case FindMethod.EndWith:
					return text.EndsWith(FindText, ignoreCase);
				default:
					return text.StartsWith(FindText, ignoreCase);
			}
		}

		void SelectOnly(int index)
		{
			// Clearing first leaves the match as the only selected item.
			SelectedItems.Clear();
			Items[index].Selected = true;
			FocusedItemIndex = index;
		}

		// Searches from the focused item on with the extended text.
		void IncrementalSearch(string text)
		{
			IncrementalSearchingEventArgs args = new IncrementalSearchingEventArgs(text);
			IncrementalSearching?.Invoke(this, args);
			// A cancelled step leaves FindText unchanged.
			if (args.Cancel)
				return;
			FindText = text;
			// Starts at the focused item itself, so a longer text keeps the current match while it
			// still fits. A focus of -1 starts at 0.
			bool matched = Find(Math.Max(FocusedItemIndex, 0), 1, true, false);
			IncrementalSearched?.Invoke(this,
				new IncrementalSearchedEventArgs(text, matched, matched ? FocusedItem : null));
		}

		// Raises OnFocusedIndexChanged if the focus moved since the last check.
		// No ListView event reports focus changes, so this runs after keys, clicks and selection changes.
		void CheckFocus()
		{
			int index = FocusedItemIndex;
			if (index != lastFocusedIndex) {
				lastFocusedIndex = index;
				OnFocusedIndexChanged(new IndexChangedEventArgs(index));
			}
		}

		protected virtual void OnFocusedIndexChanged(IndexChangedEventArgs e)
		{
			FocusedIndexChanged?.Invoke(this, e);
		}

		void FitColumn()
		{
			int count = Columns.Count;
			if (!autoFitColumn || fittingColumn || count == 0 || base.View != WinView.Details)
				return;
			int index = autoFitColumnIndex >= 0 && autoFitColumnIndex < count ? autoFitColumnIndex : count - 1;
			int width = ClientSize.Width;
			// Mono's client area includes the vertical scroll bar.
			if (IsMono && Items.Count > 0 && (Items.Count + 1) * GetItemRect(0).Height > ClientSize.Height)
				width -= SystemInformation.VerticalScrollBarWidth;
			foreach (ColumnHeader column in Columns) {
				if (column.Index != index)
					width -= column.Width;
			}
			// Setting Width raises OnColumnWidthChanged, which calls FitColumn again. The flag
			// stops that recursion.
			fittingColumn = true;
			// Keeps at least 16 pixels when the other columns already fill the width.
			Columns[index].Width = Math.Max(width, 16);
			fittingColumn = false;
		}

		// Mono moves the focus on arrow keys before OnKeyDown, so wrap around here.
		public override bool PreProcessMessage(ref Message msg)
		{
			if (LoopList && msg.Msg == WM_KEYDOWN && Items.Count > 1) {
				// The mask drops modifier bits from the virtual key code.
				Keys key = (Keys)msg.WParam.ToInt32() & Keys.KeyCode;
				int last = Items.Count - 1;
				int focused = FocusedItemIndex;
				// Returning true consumes the key, so the list does not move the focus again.
				if (key == Keys.Up && focused == 0 || key == Keys.Down && focused == last) {
					SelectOnly(focused == 0 ? last : 0);
					return true;
				}
			}
			// Mono checks the selected items on Space before ProcessCmdKey: a key map's action goes first, as on Windows.
			if (msg.Msg == WM_KEYDOWN && ((Keys)msg.WParam.ToInt32() & Keys.KeyCode) == Keys.Space && ProcessCmdKey(ref msg, Keys.Space | ModifierKeys))
				return true;
			return base.PreProcessMessage(ref msg);
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (isIncrementalSearching) {
				switch (e.KeyCode) {
					case Keys.Escape:
					case Keys.Return:
						QuitIncrementalSearch();
						e.Handled = true;
						break;
					case Keys.Back:
						// Backspace on empty text still raises BackSpacedIncrementalSearch.
						if (FindText.Length > 0)
							FindText = FindText.Substring(0, FindText.Length - 1);
						BackSpacedIncrementalSearch?.Invoke(this, new IncrementalSearchEventArgs(FindText));
						e.Handled = true;
						break;
					default:
						// keep the list's own type-ahead search out; arrows and page keys still move
						if (e.KeyCode < Keys.PageUp || e.KeyCode > Keys.Down)
							e.Handled = true;
						break;
				}
			}
			base.OnKeyDown(e);
			CheckFocus();
		}

		protected override void OnKeyPress(KeyPressEventArgs e)
		{
			if (isIncrementalSearching) {
				e.Handled = true;
				// Control characters are not appended, since Escape, Return and Back are handled
				// in OnKeyDown.
				if (!char.IsControl(e.KeyChar))
					IncrementalSearch(FindText + e.KeyChar);
			}
			base.OnKeyPress(e);
		}

		protected override void OnKeyUp(KeyEventArgs e)
		{
			base.OnKeyUp(e);
			CheckFocus();
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			CheckFocus();
		}

		protected override void OnItemSelectionChanged(ListViewItemSelectionChangedEventArgs e)
		{
			base.OnItemSelectionChanged(e);
			CheckFocus();
		}

		protected override void OnLostFocus(EventArgs e)
		{
			// Leaving the control always ends incremental search.
			QuitIncrementalSearch();
			base.OnLostFocus(e);
		}

		protected override void OnBeforeLabelEdit(LabelEditEventArgs e)
		{
			base.OnBeforeLabelEdit(e);
			// The flag is set only when no handler cancelled the edit.
			editingLabel = !e.CancelEdit;
		}

		protected override void OnAfterLabelEdit(LabelEditEventArgs e)
		{
			// cleared only by AbortLabelEdit
			if (!editingLabel)
				e.CancelEdit = true;
			base.OnAfterLabelEdit(e);
			// A derived OnAfterLabelEdit reads EditingLabel after calling this, so clear it later.
			if (IsHandleCreated)
				BeginInvoke(new MethodInvoker(() => editingLabel = false));
			else
				editingLabel = false;
		}

		protected override void OnColumnClick(ColumnClickEventArgs e)
		{
			if (IsReorderByColumnClick) {
				ListViewItemSorter = new ListViewItemComparer(e.Column);
				Sort();
			}
			base.OnColumnClick(e);
		}

		protected override void OnColumnWidthChanged(ColumnWidthChangedEventArgs e)
		{
			base.OnColumnWidthChanged(e);
			FitColumn();
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			FitColumn();
		}
	}
}
