/*
 * Extension methods that show a ListViewContents in a modal selection dialog and return the
 * selected items on OK, or an empty array otherwise. The overloads fill in defaults and end in the
 * seven-parameter Show. The defaults are Application.Name as the title, no message, OK only,
 * single selection, a 320 by 480 client area and no sorting. That overload builds a plain Form,
 * not a DialogBase, and lays out a label, a list view and buttons with fixed 8-pixel arithmetic.
 * It loads the contents through RefreshListView and then blocks in ShowDialog.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using Ralvovel.Utilities;
using Ralvovel.Controls;

namespace Ralvovel.Dialogs
{
    /// <summary>
    /// リストビューを提供する拡張メソッドが含まれています。
    /// </summary>
    public static class ListViewBox
    {
        /// <summary>
        /// 項目の選択を求めるダイアログ ボックスを表示します。
        /// </summary>
        public static ListViewItem[] Show(this ListViewContents contents)
        {
            return Show(contents, Application.Name, "", MessageBoxButtons.OK, false, new Size(320, 480), false);
        }

        /// <summary>
        /// 項目の選択を求めるダイアログ ボックスを表示します。
        /// </summary>
        public static ListViewItem[] Show(this ListViewContents contents, string title, string message)
        {
            return Show(contents, title, message, MessageBoxButtons.OK, false, new Size(320, 480), false);
        }

        /// <summary>
        /// 項目の選択を求めるダイアログ ボックスを表示します。
        /// </summary>
        public static ListViewItem[] Show(this ListViewContents contents, string title, string message, MessageBoxButtons buttons)
        {
            return Show(contents, title, message, buttons, false, new Size(320, 480), false);
        }

        /// <summary>
        /// 項目の選択を求めるダイアログ ボックスを表示します。
        /// </summary>
        public static ListViewItem[] Show(this ListViewContents contents, string title, string message, MessageBoxButtons buttons, bool multiSelect)
        {
            return Show(contents, title, message, buttons, multiSelect, new Size(320, 480), false);
        }

        /// <summary>
        /// 項目の選択を求めるダイアログ ボックスを表示します。
        /// </summary>
        public static ListViewItem[] Show(this ListViewContents contents, string title, string message, MessageBoxButtons buttons, bool multiSelect, Size formSize)
        {
            return Show(contents, title, message, buttons, multiSelect, formSize, false);
        }

        /// <summary>
        /// 項目の選択を求めるダイアログ ボックスを表示します。
        /// </summary>
        public static ListViewItem[] Show(this ListViewContents contents, string title, string message, MessageBoxButtons buttons, bool multiSelect, Size formSize, bool sort)
        {
            int width = formSize.Width;
            int height = formSize.Height;

            // Same rule as DialogBase: only OK or OKCancel are accepted, and anything else throws
            // before the form is built.
            if (buttons != MessageBoxButtons.OK && buttons != MessageBoxButtons.OKCancel) throw new ArgumentException();

            const int btnWidth = 80;
            const int btnHeight = 24;

            Form form = new Form();
            Label label = new Label();
            ListViewEx listView = new ListViewEx();
            Button acceptBtn = new Button();
            Button cancelBtn = null;

            form.Font = SystemFonts.MessageBoxFont;

            form.Controls.Add(label);
            form.Controls.Add(listView);
            form.Controls.Add(acceptBtn);
            if (buttons == MessageBoxButtons.OKCancel)
            {
                cancelBtn = new Button();
                form.Controls.Add(cancelBtn);
            }

            form.Text = title;
            form.ClientSize = formSize;
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.KeyPreview = true;
            form.MaximizeBox = false;
            form.MinimizeBox = false;
            form.ShowInTaskbar = false;
            form.StartPosition = FormStartPosition.CenterParent;

            form.AcceptButton = acceptBtn;
            if (buttons == MessageBoxButtons.OKCancel)
            {
                form.CancelButton = cancelBtn;
            }
            else
            {
                // With only an OK button, Escape also triggers that button, whose DialogResult is
                // OK, so pressing Escape still returns the current selection.
                form.CancelButton = acceptBtn;
            }

            label.Text = message;
            // Read after the text is set, so it reflects the message; the same value sizes the
            // label and offsets the list below it.
            int messagePreferredHeight = label.PreferredHeight;
            label.Width = width - 8 * 2;
            label.Height = messagePreferredHeight;
            label.Top = 8;
            label.Left = 8;

            listView.Width = width - 8 * 2;
            // Takes four margins (above the label, between the label and list, between the list
            // and buttons, and below the buttons) plus a button row from the height. With a
            // 15-pixel label and 480 total: 480 - 32 - 24 - 15 = 409.
            listView.Height = height - 8 * 4 - btnHeight * 1 - messagePreferredHeight;
            // The top becomes 8 + label height + 8, one margin below the label; the Left value set
            // here is replaced by the next line.
            listView.Top = listView.Left = 8 * 2 + messagePreferredHeight;
            listView.Left = 8;
            listView.View = Ralvovel.Controls.View.Details;
            listView.AllowColumnReorder = true;
            listView.AutoArrange = true;
            listView.FullRowSelect = true;
            listView.HideSelection = false;
            // One flag drives both multi-selection and checkboxes, so a multi-select dialog always
            // shows checkboxes.
            listView.MultiSelect = listView.CheckBoxes = multiSelect;
            listView.AutoFitColumn = true;
            if (sort)
            {
                listView.Sorting = SortOrder.Ascending;
                // Sorts rows by their Text with a culture-sensitive string comparison.
                listView.ListViewItemSorter = new ListViewItemComparer();
            }

            // Column-click reordering is only turned on when the contents define no groups.
            listView.IsReorderByColumnClick = contents.Groups.Count == 0;

            RefreshListView(listView, contents);

            acceptBtn.Text = Resource.Language.Get("OkeyButton");
            acceptBtn.Width = btnWidth;
            acceptBtn.Height = btnHeight;
            acceptBtn.Top = height - 8 - btnHeight;
            acceptBtn.DialogResult = DialogResult.OK;

            if (buttons == MessageBoxButtons.OKCancel)
            {
                cancelBtn.Text = Resource.Language.Get("CancelButton");
                cancelBtn.Width = btnWidth;
                cancelBtn.Height = btnHeight;
                cancelBtn.Top = acceptBtn.Top;
                // Same placement as DialogBase: for width 320, OK is at 144 and Cancel at 232.
                acceptBtn.Left = width - 8 * 2 - btnWidth * 2;
                cancelBtn.Left = width - 8 - btnWidth;
            }
            else
            {
                acceptBtn.Left = width - 8 - btnWidth;
            }

            DialogResult dialogResult = form.ShowDialog();
            // Never returns null: a cancelled or closed dialog yields an empty array.
            return dialogResult == DialogResult.OK ? listView.SelectedListViewItems : new ListViewItem[0];
        }

        /// <summary>
        /// Replaces the list view's columns, items and groups with those held by contents, then
        /// applies the default focus and sizes the first column.
        /// </summary>
        private static void RefreshListView(this ListView listView, ListViewContents contents)
        {
            listView.Columns.Clear();
            listView.Columns.AddRange(contents.Columns.ToArray());

            listView.Items.Clear();
            listView.Items.AddRange(contents.Items.ToArray());

            listView.Groups.Clear();
            listView.Groups.AddRange(contents.Groups.ToArray());

            // DefaultFocusedIndex starts at 0 in ListViewContents, so unless it is changed the
            // first item is focused and selected; a negative or past-the-end index selects
            // nothing.
            if (0 <= contents.DefaultFocusedIndex && contents.DefaultFocusedIndex < listView.Items.Count)
            {
                listView.FocusedItem = listView.Items[contents.DefaultFocusedIndex];
                listView.Items[contents.DefaultFocusedIndex].Selected = true;
            }

            if (listView.Columns.Count > 0)
            {
                // Sizes only the first column to its content, and only when any columns exist.
                listView.AutoResizeColumn(0, ColumnHeaderAutoResizeStyle.ColumnContent);
            }
        }

        /// <summary>
        /// Orders list view items by their Text; the non-generic overload casts its arguments and
        /// delegates to the typed one.
        /// </summary>
        private class ListViewItemComparer : IComparer, IComparer<ListViewItem>
        {
            #region IComparer メンバー

            public int Compare(object x, object y)
            {
                return Compare((ListViewItem)x, (ListViewItem)y);
            }

            #endregion

            #region IComparer<ListViewItem> メンバー

            public int Compare(ListViewItem x, ListViewItem y)
            {
                // Uses the culture-sensitive String.CompareTo.
                return x.Text.CompareTo(y.Text);
            }

            #endregion
        }
    }
}
