/*
 * Shows a checklist of the configured file filter entries and returns the filters of every checked
 * entry when the user presses OK, or null otherwise. Each entry starts checked when the given
 * Filer already contains its first filter. Show reads Result before disposing the dialog because
 * Result walks the list view's items.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Ralvovel.IO;
using Ralvovel.Controls;

namespace Ralvovel.Dialogs
{
    /// <summary>
    /// ファイルフィルタリストをリスト形式から選択して入出力するダイアログボックスを提供します。
    /// </summary>
    public abstract class FileFilterList
    {
        /// <summary>
        /// ファイルフィルタリストをリスト形式から選択して入出力するダイアログボックスを表示します。
        /// </summary>
        public static FileFilterCollection Show(Filer filer)
        {
            Dialog dialog = new Dialog(filer);
            DialogResult result = dialog.ShowDialog();
            FileFilterCollection results = dialog.Result;
            // Disposed only after Result has been read, because Result reads the list view's
            // items.
            dialog.Dispose();
            // Result is computed even on Cancel but is discarded in that case.
            return result == DialogResult.OK ? results : null;
        }

        /// <summary>
        /// ファイルフィルタリスト取得用のダイアログを提供します。
        /// </summary>
        protected class Dialog : DialogBase
        {
            ListViewEx listView = new ListViewEx();

            /// <summary>
            /// FileFilterList.Dialog の新しいインスタンスを初期化します。
            /// </summary>
            /// <param name="filer">ファイルフィルターを保持する Filer オブジェクト。</param>
            public Dialog(Filer filer) : base(MessageBoxButtons.OKCancel, new Size(240, 240), Resource.Language.Get("FileFilterListCaption"))
            {
                this.ContainerControl.Controls.Add(listView);

                listView.Dock = DockStyle.Fill;
                listView.CheckBoxes = true;
                listView.View = Ralvovel.Controls.View.Details;
                listView.Columns.Add("Name", -2);

                foreach (ConfigFileFilterItem item in ApplicationConfig.FileFilters)
                {
                    // Entries with no filters are left out, since their first filter is what
                    // decides the initial check state.
                    if (item.Filters.Count > 0)
                    {
                        ListViewItem lvItem = new ListViewItem(item.Name);
                        // The configuration entry is kept in Tag so Result can map a checked row
                        // back to its filters.
                        lvItem.Tag = item;
                        // Only the first filter is tested, so an entry shows as checked when the
                        // Filer holds that one filter, even if its other filters are absent.
                        lvItem.Checked = filer.FileFilters.Contains(item.Filters[0]);
                        listView.Items.Add(lvItem);
                    }
                }

                if (listView.Items.Count > 0)
                {
                    // Selects the first row when at least one entry was added.
                    listView.Items[0].Selected = true;
                }
            }

            /// <summary>
            /// ファイルフィルタリストを取得します。
            /// </summary>
            public FileFilterCollection Result
            {
                get
                {
                    FileFilterCollection filters = new FileFilterCollection();
                    foreach (ListViewItem item in listView.Items)
                    {
                        if (item.Checked)
                        {
                            // Adds all filters of each checked entry in list order; this loop does
                            // not remove filters that several entries share.
                            filters.AddRange(((ConfigFileFilterItem)item.Tag).Filters);
                        }
                    }
                    return filters;
                }
            }
        }
    }
}
