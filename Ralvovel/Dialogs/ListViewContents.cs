using System.Collections.Generic;
using System.Windows.Forms;
using Ralvovel.Utilities;
using Ralvovel.Controls;

namespace Ralvovel.Dialogs
{
    /// <summary>
    /// ListView オブジェクトが持つ要素を保持するクラスを提供します。
    /// </summary>
    public class ListViewContents
    {
        /// <summary>
        /// Defaults to 0. It is never checked against the number of Items.
        /// </summary>
        private int defaultFocusedIndex;
        private List<ColumnHeader> columns = new List<ColumnHeader>();
        private List<ListViewItem> items = new List<ListViewItem>();
        private List<ListViewGroup> groups = new List<ListViewGroup>();

        /// <summary>
        /// ListView の列の新しいインスタンスを初期化します。
        /// </summary>
        public ListViewContents()
        {
        }

        /// <summary>
        /// ListView の列の新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="columns">新しい ListView コントロールの View.Details の列の表示属性を指定したColumnHeaderコントロールの配列。</param>
        public ListViewContents(ColumnHeader[] columns)
        {
            Initialize(columns, new ListViewItem[0], new ListViewGroup[0]);
        }

        /// <summary>
        /// ListView の列の新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="columns">新しい ListView コントロールの View.Details の列の表示属性を指定したColumnHeaderコントロールの配列。</param>
        /// <param name="items">ListView コントロールに含める ListViewItem オブジェクトの配列。</param>
        public ListViewContents(ColumnHeader[] columns, ListViewItem[] items)
        {
            Initialize(columns, items, new ListViewGroup[0]);
        }

        /// <summary>
        /// ListView の列の新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="columns">新しい ListView コントロールの View.Details の列の表示属性を指定したColumnHeaderコントロールの配列。</param>
        /// <param name="items">ListView コントロールに含める ListViewItem オブジェクトの配列。</param>
        /// <param name="groups">新しい ListView コントロールに表示するアイテムのグループの配列。</param>
        public ListViewContents(ColumnHeader[] columns, ListViewItem[] items, ListViewGroup[] groups)
        {
            Initialize(columns, items, groups);
        }

        /// <summary>
        /// List.AddRange throws ArgumentNullException for a null array. The element references are
        /// copied, so replacing array slots later does not change these lists. The items themselves
        /// are still shared.
        /// </summary>
        private void Initialize(ColumnHeader[] columns, ListViewItem[] items, ListViewGroup[] groups)
        {
            this.columns.AddRange(columns);
            this.items.AddRange(items);
            this.groups.AddRange(groups);
        }

        /// <summary>
        /// ListView の列を取得します。
        /// </summary>
        public List<ColumnHeader> Columns
        {
            get { return columns; }
        }

        /// <summary>
        /// ListView 要素を取得します。
        /// </summary>
        public List<ListViewItem> Items
        {
            get { return items; }
        }

        /// <summary>
        /// ListView グループを取得します。
        /// </summary>
        public List<ListViewGroup> Groups
        {
            get { return groups; }
        }

        /// <summary>
        /// ListView 要素のデフォルトフォーカス位置を取得または設定します。
        /// </summary>
        public int DefaultFocusedIndex
        {
            get { return defaultFocusedIndex; }
            set { defaultFocusedIndex = value; }
        }
    }
}
