/*
 * Shows a batch-rename window: a macro pattern at the top is expanded over a list of files, and
 * the list shows each file's new name, old name, directory and any errors. Each list item carries
 * its RenameInfo in Tag, and the form keeps no other list, so every step reads the current order
 * and state back from the ListView. Editing the macro, reordering or removing items re-runs
 * RenameMacro.Expand and then CheckErrors. ExecuteRename renames only when no item has errors.
 * Static action handlers registered by AssignActions reach whichever rename form the main form
 * reports as active.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Text;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Management.Automation.Runspaces;

using Ralvovel.Controls;
using Ralvovel.Dialogs;
using Ralvovel.IO;
using Ralvovel.Remoting;
using Ralvovel.Utilities;

namespace Ralvovel.Forms {
    /// <summary>
    /// A child window of MainForm that builds its controls in code. The constructor shows the
    /// window itself, so creating an instance is enough to open it.
    /// </summary>
    public class RenameForm : ChildForm {
        /// <summary>
        /// Key for the fallback icon in each new image list; BuildItem uses it for any file whose
        /// shell icon cannot be loaded.
        /// </summary>
        private const string UnknownIconKey = "::Unknown";
        private static readonly Image UnknownIcon;

        /// <summary>
        /// Macro names mapped to descriptions, listed in the dialog opened by ShowMacros.
        /// </summary>
        private static StringTable MacroHelp;

        /// <summary>
        /// Runs once before the class is first used. Only the second image returned by
        /// GetUnknownIconImage is kept. The help table is read from the current language directory.
        /// </summary>
        static RenameForm() {
            Image dummyImage;
            Shell.GetUnknownIconImage(out dummyImage, out UnknownIcon);
            MacroHelp = XmlSerializer.Load<StringTable>(StringEx.JoinPath(Resource.Path.CurrentLanguageDirectory, "RenameMacroHelp.xml"));
        }

        /// <summary>
        /// Group box holding the editable macro combo box and its help button. Its TextChanged
        /// handler drives re-expansion.
        /// </summary>
        private MacroBox macroBox = new MacroBox();
        private Button execButton = new Button();
        private Button upButton = new Button();
        private Button downButton = new Button();
        private Button removeButton = new Button();
        private Button editButton = new Button();
        private ListViewEx fileListView = new ListViewEx();
        /// <summary>
        /// Menu built from RenameMenu.xml. It is added to the form only if it gets at least one
        /// item.
        /// </summary>
        private MenuStrip menuStrip = new ClickThroughMenuStrip();

        public RenameForm(MainForm parent)
            : base(parent) {
            this.Margin = new Padding(8);
            SuspendLayout();

            string path = StringEx.JoinPath(Resource.Path.ResourceDirectory, "Renamer.ico");
            if (File.Exists(path)) {
                Icon icon = Shell.GetIcon(path, IconSize.Small);
                if (icon != null) {
                    this.Icon = icon;
                }
            }

            this.Text = Resource.Language.Get("RenamerFormCaption");

            // A RenameMenu.xml in the config directory takes precedence over the one for the
            // configured language. An InvalidOperationException from MenuCreator is only shown in
            // a message box, and construction goes on without menu items.
            try {
                if (File.Exists(Resource.Path.ConfigDirectory + Path.DirectorySeparatorChar + "RenameMenu.xml")) {
                    this.menuStrip.Items.AddRange(MenuCreator.Create(Resource.Path.ConfigDirectory + Path.DirectorySeparatorChar + "RenameMenu.xml", ActionNamespaceDictionary.KeyOfRenamer));
                }
                else {
                    this.menuStrip.Items.AddRange(MenuCreator.Create(Resource.Path.LanguageDirectory + Path.DirectorySeparatorChar + ApplicationConfig.General.Language + Path.DirectorySeparatorChar + "RenameMenu.xml", ActionNamespaceDictionary.KeyOfRenamer));
                }
            }
            catch (InvalidOperationException exception) {
                MessageBox.Show(exception.Message, Application.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // The menu is kept hidden but is still registered as the form's MainMenuStrip.
            if (this.menuStrip.Items.Count > 0) {
                this.menuStrip.Visible = false;
                this.MainMenuStrip = this.menuStrip;
                this.Controls.Add(this.menuStrip);
            }

            this.macroBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.macroBox.Top = this.Margin.Top;
            this.macroBox.Left = this.Margin.Left;
            // Leaves one left margin on each side, the right margin and the 90-pixel button
            // column, so the exec button fits to the right of the box.
            this.macroBox.Width = this.ClientSize.Width - this.Margin.Left * 2 - this.Margin.Right - 90;
            this.Controls.Add(this.macroBox);

            // Whenever the macro text changes, the current infos are collected in list order and
            // expanded with the new pattern. RefreshList() then rebuilds every item from those
            // infos and rechecks errors.
            this.macroBox.MacroTextBox.TextChanged += delegate(object sender, EventArgs e) {
                RenameInfo[] infos = new RenameInfo[this.fileListView.Items.Count];
                int i = 0;
                foreach (ListViewItem item in this.fileListView.Items) {
                    infos[i++] = (RenameInfo)item.Tag;
                }
                RenameMacro.Expand(this.macroBox.MacroTextBox.Text, infos);
                RefreshList();
            };
            // The handler is attached first, so setting the default pattern already runs it; at
            // that point the list is still empty.
            this.macroBox.MacroTextBox.Text = "<bn><ext>";

            this.execButton.Text = Resource.Language.Get("ExecButton");
            this.execButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.execButton.Width = 90;
            this.execButton.Height = this.execButton.PreferredSize.Height;
            this.execButton.Left = this.macroBox.Right + this.Margin.Left;
            // Bottom-aligns the exec button with the macro box.
            this.execButton.Top = this.macroBox.Bottom - this.execButton.Height;
            this.execButton.Click += delegate(object sender, EventArgs e) {
                ExecuteRename();
            };
            this.Controls.Add(this.execButton);

            this.fileListView.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.fileListView.Top = this.macroBox.Bottom + this.Margin.Top;
            this.fileListView.Left = this.Margin.Left;
            this.fileListView.Width = this.ClientSize.Width - this.Margin.Left * 2 - this.Margin.Right - 90;
            this.fileListView.Height = this.ClientSize.Height - this.fileListView.Top - this.Margin.Bottom;
            this.fileListView.Columns.Add(Resource.Language.Get("NewNameColumn"));
            this.fileListView.Columns.Add(Resource.Language.Get("OldNameColumn"));
            this.fileListView.Columns.Add(Resource.Language.Get("DirectoryColumn"));
            this.fileListView.Columns.Add(Resource.Language.Get("ErrorsColumn"));
            this.fileListView.View = Ralvovel.Controls.View.Details;
            this.fileListView.Columns[0].Width = 160;
            this.fileListView.Columns[1].Width = 160;
            this.fileListView.Columns[2].Width = 320;
            // Column 3 (errors) is the one auto-fitted to the remaining width. The other three
            // columns keep their fixed widths.
            this.fileListView.AutoFitColumn = true;
            this.fileListView.AutoFitColumnIndex = 3;
            this.fileListView.HideSelection = false;
            this.fileListView.MultiSelect = true;
            this.Controls.Add(this.fileListView);

            this.upButton.Text = Resource.Language.Get("UpButton");
            this.upButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.upButton.Width = 90;
            this.upButton.Height = this.upButton.PreferredSize.Height;
            this.upButton.Left = this.fileListView.Right + this.Margin.Left;
            // Stacks the four buttons (up, down, remove, edit) with one margin between each, so
            // the edit button's bottom meets the list's bottom. With height h and margin 8, up
            // starts 4h+24 above the list bottom, down 3h+16, remove 2h+8 and edit h.
            this.upButton.Top = this.fileListView.Bottom - this.upButton.Height * 4 - this.Margin.Top * 3;
            this.upButton.Click += delegate(object sender, EventArgs e) {
                MoveUpItem();
            };
            this.Controls.Add(this.upButton);

            this.downButton.Text = Resource.Language.Get("DownButton");
            this.downButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.downButton.Width = 90;
            this.downButton.Height = this.upButton.Height;
            this.downButton.Left = this.upButton.Left;
            this.downButton.Top = this.upButton.Bottom + this.Margin.Top;
            this.downButton.Click += delegate(object sender, EventArgs e) {
                MoveDownItem();
            };
            this.Controls.Add(this.downButton);

            this.removeButton.Text = Resource.Language.Get("RemoveButton");
            this.removeButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.removeButton.Width = 90;
            this.removeButton.Height = this.upButton.Height;
            this.removeButton.Left = this.upButton.Left;
            this.removeButton.Top = this.downButton.Bottom + this.Margin.Top;
            this.removeButton.Click += delegate(object sender, EventArgs e) {
                RemoveItem();
            };
            this.Controls.Add(this.removeButton);

            this.editButton.Text = Resource.Language.Get("EditButton");
            this.editButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.editButton.Width = 90;
            this.editButton.Height = this.upButton.Height;
            this.editButton.Left = this.upButton.Left;
            this.editButton.Top = this.removeButton.Bottom + this.Margin.Top;
            this.editButton.Click += delegate(object sender, EventArgs e) {
                EditItem();
            };
            this.Controls.Add(this.editButton);

            // The minimum height keeps the list's top area plus five button heights and five
            // margins visible. This leaves room for the anchored button stack.
            this.MinimumSize = new Size(540, this.fileListView.Top + this.Margin.Top * 5 + this.upButton.Height * 5);
            Show();
            ResumeLayout();
        }

        /// <summary>
        /// Opens the form with the given files. The default pattern was already applied while the
        /// list was empty, and RefreshList(string[]) itself does not call Expand.
        /// </summary>
        public RenameForm(MainForm parent, string[] files)
            : this(parent) {
            RefreshList(files);
        }

        /// <summary>
        /// Rebuilds the list from the infos already in it, keeping their current NewName values.
        /// </summary>
        private void RefreshList() {
            RefreshList(GetRenameInfos());
        }

        /// <summary>
        /// Wraps each path in a fresh RenameInfo without running the macro.
        /// </summary>
        private void RefreshList(string[] files) {
            RefreshList(files.Select(file => new RenameInfo(file)).ToArray());
        }

        /// <summary>
        /// Replaces every item. The image list is recreated first, so icons from the previous
        /// contents are dropped. The first item added becomes focused and selected. Errors are
        /// checked only after all items exist, because duplicate detection compares the whole list.
        /// </summary>
        private void RefreshList(RenameInfo[] infos) {
            this.fileListView.BeginUpdate();
            InitializeImageList();
            this.fileListView.Items.Clear();
            foreach (RenameInfo info in infos) {
                ListViewItem item = BuildItem(info);
                this.fileListView.Items.Add(item);
                if (this.fileListView.Items.Count == 1) {
                    item.Focused = true;
                    item.Selected = true;
                }
            }
            CheckErrors();
            this.fileListView.EndUpdate();
        }

        /// <summary>
        /// Appends new files after the existing infos, which are kept as they are. The whole
        /// combined array is then expanded, because Expand works over the entire sequence and its
        /// order. For example, 3 listed items plus 2 opened files gives a 5-element array with the
        /// new files at indexes 3 and 4.
        /// </summary>
        private void AddFiles(string[] files) {
            RenameInfo[] infos1 = GetRenameInfos();
            RenameInfo[] infos2 = new RenameInfo[infos1.Length + files.Length];
            infos1.CopyTo(infos2, 0);
            for (int i = 0; i < files.Length; i++) {
                infos2[i + infos1.Length] = new RenameInfo(files[i]);
            }
            RenameMacro.Expand(this.macroBox.MacroTextBox.Text, infos2);
            RefreshList(infos2);
        }

        /// <summary>
        /// Collects the Tag infos in current display order. Every item is expected to hold a
        /// RenameInfo.
        /// </summary>
        private RenameInfo[] GetRenameInfos() {
            RenameInfo[] infos = new RenameInfo[this.fileListView.Items.Count];
            int i = 0;
            foreach (ListViewItem item in this.fileListView.Items) {
                infos[i++] = (RenameInfo)item.Tag;
            }
            return infos;
        }

        /// <summary>
        /// Swaps the focused item with the one above it by removing it and reinserting it one index
        /// higher. Names are re-expanded because the order changed. The method does nothing when no
        /// item is focused or the item is already first.
        /// </summary>
        private void MoveUpItem() {
            ListViewItem focusedItem = this.fileListView.FocusedItem;
            if (focusedItem != null) {
                int index = focusedItem.Index - 1;
                if (index >= 0) {
                    this.fileListView.BeginUpdate();
                    this.fileListView.Items.RemoveAt(focusedItem.Index);
                    this.fileListView.Items.Insert(index, focusedItem);
                    ExpandItems();
                    this.fileListView.EndUpdate();
                    // Focus is set again after the update, because the item was removed from and
                    // reinserted into the collection.
                    focusedItem.Focused = true;
                }
            }
        }

        /// <summary>
        /// Mirror of MoveUpItem. The method does nothing when the focused item is already last.
        /// </summary>
        private void MoveDownItem() {
            ListViewItem focusedItem = this.fileListView.FocusedItem;
            if (focusedItem != null) {
                int index = focusedItem.Index + 1;
                if (index < this.fileListView.Items.Count) {
                    this.fileListView.BeginUpdate();
                    this.fileListView.Items.RemoveAt(focusedItem.Index);
                    this.fileListView.Items.Insert(index, focusedItem);
                    ExpandItems();
                    this.fileListView.EndUpdate();
                    focusedItem.Focused = true;
                }
            }
        }

        /// <summary>
        /// Removes every selected item, not only the focused one. Focus then goes to the item now
        /// at the old focused position, clamped to the end. For example, with 5 items, focus on
        /// index 4 and items 3 and 4 selected, 3 items remain, so index 4 becomes 2.
        /// </summary>
        private void RemoveItem() {
            this.fileListView.BeginUpdate();
            ListViewItem focusedItem = this.fileListView.FocusedItem;
            int index = focusedItem != null ? focusedItem.Index : 0;
            // Copies the selection to an array first, because removing items changes the live
            // SelectedItems collection being enumerated.
            foreach (ListViewItem item in this.fileListView.SelectedItems.Cast<ListViewItem>().ToArray()) {
                this.fileListView.Items.Remove(item);
            }
            if (this.fileListView.Items.Count > 0) {
                if (index >= this.fileListView.Items.Count) {
                    index = this.fileListView.Items.Count - 1;
                }
                ListViewItem item = this.fileListView.Items[index];
                item.Focused = true;
                this.fileListView.EnsureVisible(item);
            }
            ExpandItems();
            this.fileListView.EndUpdate();
        }

        /// <summary>
        /// Recomputes new names in place instead of rebuilding items, so icons and selection are
        /// kept. Only column 0 and the error state change. The list shows whatever Expand left in
        /// each info's NewName.
        /// </summary>
        private void ExpandItems() {
            RenameMacro.Expand(this.macroBox.MacroTextBox.Text, GetRenameInfos());
            foreach (ListViewItem item in this.fileListView.Items) {
                item.SubItems[0].Text = ((RenameInfo)item.Tag).NewName;
            }
            CheckErrors();
        }

        /// <summary>
        /// Lets the user type a name for the focused item by hand. A null result from the dialog
        /// leaves the name unchanged. The refresh does not run the macro, so the typed name is what
        /// gets displayed and checked.
        /// </summary>
        private void EditItem() {
            ListViewItem focusedItem = this.fileListView.FocusedItem;
            if (focusedItem != null) {
                RenameInfo info = (RenameInfo)focusedItem.Tag;
                string newName = Rename.Show(info.NewName);
                if (newName != null) {
                    info.NewName = newName;
                }
            }
            RefreshList();
        }

        /// <summary>
        /// Clears only the items. The image list and the macro text stay until the next refresh.
        /// </summary>
        private void ClearList() {
            this.fileListView.Items.Clear();
        }

        /// <summary>
        /// Column order here must match the headers: new name, old name, directory, errors. Icons
        /// are stored in the current image list under the file's path and looked up through
        /// ImageKey.
        /// </summary>
        private ListViewItem BuildItem(RenameInfo info) {
            ListViewItem item = new ListViewItem(new string[] {info.NewName, info.Name, info.Directory, GetErrorsString(info.Errors)});
            item.Tag = info;
            Icon icon = Shell.GetIcon(info.Path, IconSize.Small);
            if (icon != null) {
                this.fileListView.SmallImageList.Images.Add(info.Path, icon);
                item.ImageKey = info.Path;
            }
            else {
                item.ImageKey = UnknownIconKey;
            }
            return item;
        }

        /// <summary>
        /// Disposes the previous image list before replacing it. The fallback icon is re-added to
        /// each new list, so UnknownIconKey always resolves.
        /// </summary>
        private void InitializeImageList() {
            if (this.fileListView.SmallImageList != null) {
                this.fileListView.SmallImageList.Dispose();
            }
            this.fileListView.SmallImageList = new ImageList();
            this.fileListView.SmallImageList.ColorDepth = ColorDepth.Depth32Bit;
            this.fileListView.SmallImageList.ImageSize = new Size(16, 16);
            this.fileListView.SmallImageList.Images.Add(UnknownIconKey, UnknownIcon);
        }

        /// <summary>
        /// Builds a space-separated list of the set flags, in a fixed order, with a trailing space.
        /// For example, NotExists|DuplicatedName gives "NotExists DuplicatedName ", and None gives
        /// an empty string.
        /// </summary>
        public static string GetErrorsString(RenameErrors errors) {
            StringBuilder sb = new StringBuilder();
            if ((errors & RenameErrors.IOError) > 0) {
                sb.Append("IOError ");
            }
            if ((errors & RenameErrors.NotExists) > 0) {
                sb.Append("NotExists ");
            }
            if ((errors & RenameErrors.AlreadyExists) > 0) {
                sb.Append("AlreadyExists ");
            }
            if ((errors & RenameErrors.DuplicatedName) > 0) {
                sb.Append("DuplicatedName ");
            }
            if ((errors & RenameErrors.DuplicatedFile) > 0) {
                sb.Append("DuplicatedFile ");
            }
            if ((errors & RenameErrors.FileNameError) > 0) {
                sb.Append("FileNameError ");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Recomputes every item's error flags from scratch, replacing any earlier value. Error
        /// rows are drawn in red, and the others get the list's normal color.
        /// </summary>
        public void CheckErrors() {
            RenameInfo info;

            int count = this.fileListView.Items.Count;
            // names1 holds the current paths and names2 holds the target paths. Both are sorted so
            // BinarySearchAll can count how many items share a value.
            string[] names1 = new string[count];
            string[] names2 = new string[count];
            int i = 0;
            foreach (ListViewItem item in this.fileListView.Items) {
                info = (RenameInfo)item.Tag;
                names1[i] = info.Path;
                names2[i] = info.Directory + Path.DirectorySeparatorChar + info.NewName;
                i++;
            }
            Array.Sort(names1);
            Array.Sort(names2);

            RenameErrors errors;
            string newPath;
            foreach (ListViewItem item in this.fileListView.Items) {
                info = (RenameInfo)item.Tag;
                newPath = info.Directory + Path.DirectorySeparatorChar + info.NewName;

                errors = RenameErrors.None;
                // A target containing a reserved path character is flagged FileNameError, and the
                // existence check is then skipped. An unchanged name is not flagged AlreadyExists,
                // because the target equals the item's own path.
                if (StringEx.ContainsChar(info.NewName, '/', '\\', ':', '|', '<', '>', '?', '*', '"')) {
                    errors |= RenameErrors.FileNameError;
                }
                else if (newPath != info.Path && Ralvovel.IO.Directory.ExistsFileSystemEntry(newPath)) {
                    errors |= RenameErrors.AlreadyExists;
                }
                if (!Ralvovel.IO.Directory.ExistsFileSystemEntry(info.Path)) {
                    errors |= RenameErrors.NotExists;
                }
                // A count above one means another item targets the same path. For example,
                // a.txt→x.txt and b.txt→x.txt in one directory both get DuplicatedName.
                if (Sequence.BinarySearchAll(names2, newPath).Length > 1) {
                    errors |= RenameErrors.DuplicatedName;
                }
                // The same file listed twice gets DuplicatedFile on both entries.
                if (Sequence.BinarySearchAll(names1, info.Path).Length > 1) {
                    errors |= RenameErrors.DuplicatedFile;
                }

                info.Errors = errors;
                item.SubItems[3].Text = GetErrorsString(info.Errors);
                if (errors != RenameErrors.None) {
                    item.ForeColor = Color.Red;
                }
                else {
                    item.ForeColor = this.fileListView.ForeColor;
                }
            }
        }

        /// <summary>
        /// Refuses to run while any item has an error, showing a message for the first one found.
        /// The exec button is disabled during the run.
        /// </summary>
        public void ExecuteRename() {
            foreach (ListViewItem item in this.fileListView.Items) {
                RenameInfo info = (RenameInfo)item.Tag;
                if (info.Errors != RenameErrors.None) {
                    MessageBox.Show(Resource.Language.Get("FileNameHasError"));
                    return;
                }
            }

            this.execButton.Enabled = false;

            int j = 0;
            RenameInfo[] infos = new RenameInfo[this.fileListView.Items.Count];
            foreach (ListViewItem item in this.fileListView.Items) {
                infos[j] = (RenameInfo)item.Tag;
                j++;
            }

            // Counts failures down from the total: each rename that is neither aborted nor errored
            // reduces i by one. The remaining count is reported in a warning.
            int i = infos.Length;
            FileOperationResult result;
            // Items already marked Renamed are not renamed again.
            foreach (RenameInfo info in infos) {
                if (!info.Renamed) {
                    result = info.Rename();
                    if (!result.IsAborted && !result.IsErrored) {
                        i--;
                    }
                }
            }

            if (i != 0) {
                MessageBox.Show(Resource.Language.Get("FailedToRename", i), Application.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            // Rebuilds the list from fresh infos created from each item's Path. Items that were
            // not renamed keep their intended NewName. RefreshList then reruns CheckErrors, which
            // replaces the IOError assigned here.
            RenameInfo[] infos2 = new RenameInfo[infos.Length];
            j = 0;
            RenameInfo info2;
            foreach (RenameInfo info1 in infos) {
                info2 = new RenameInfo(info1.Path);
                if (!info1.Renamed) {
                    info2.NewName = info1.NewName;
                    info2.Errors = RenameErrors.IOError;
                }
                infos2[j] = info2;
                j++;
            }
            RefreshList(infos2);
            this.execButton.Enabled = true;
        }

        #region Action
        /// <summary>
        /// Registers the renamer actions by name. Each handler looks up the main form's active
        /// rename form and does nothing when there is none.
        /// </summary>
        public static void AssignActions() {
            ActionManager.Renamer.Add("execute-rename", new ActionItem(new ActionEventHandler(ExecuteRename)));
            ActionManager.Renamer.Add("open-files", new ActionItem(new ActionEventHandler(OpenFiles)));
            ActionManager.Renamer.Add("show-macros", new ActionItem(new ActionEventHandler(ShowMacros)));
            ActionManager.Renamer.Add("move-up-item", new ActionItem(new ActionEventHandler(MoveUpItem)));
            ActionManager.Renamer.Add("move-down-item", new ActionItem(new ActionEventHandler(MoveDownItem)));
            ActionManager.Renamer.Add("remove-item", new ActionItem(new ActionEventHandler(RemoveItem)));
            ActionManager.Renamer.Add("edit-item", new ActionItem(new ActionEventHandler(EditItem)));
            ActionManager.Renamer.Add("clear-list", new ActionItem(new ActionEventHandler(ClearList)));
        }

        private static void ExecuteRename(object sender, ActionEventArgs e) {
            RenameForm form = Application.MainForm.ActiveRenameForm;
            if (form != null) {
                form.ExecuteRename();
            }
        }

        /// <summary>
        /// Creates a rename form from the chosen files when no rename form is active. Otherwise it
        /// appends them to the active one. Cancelling the dialog changes nothing.
        /// </summary>
        private static void OpenFiles(object sender, ActionEventArgs e) {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.CheckFileExists = true;
            dialog.CheckPathExists = true;
            dialog.Multiselect = true;

            DialogResult result = dialog.ShowDialog(Application.MainForm);
            if (result == DialogResult.OK) {
                RenameForm form = Application.MainForm.ActiveRenameForm;
                if (form == null) {
                    form = new RenameForm(Application.MainForm, dialog.FileNames);
                }
                else {
                    form.AddFiles(dialog.FileNames);
                }
            }
            dialog.Dispose();
        }

        /// <summary>
        /// The target form is looked up before the dialog opens. Only the first selected entry is
        /// used. Its macro key replaces the combo box's selected text, and that change re-runs the
        /// expansion handler.
        /// </summary>
        private static void ShowMacros(object sender, ActionEventArgs e) {
            RenameForm form = Application.MainForm.ActiveRenameForm;

            ListViewContents contents = new ListViewContents();
            contents.Columns.Add(new ColumnHeader() { Name = "Name", Text = "Name", Width = 240 });
            contents.Columns.Add(new ColumnHeader() { Name = "Description", Text = "Description", Width = 240 });
            ListViewItem item;
            foreach (KeyValuePair<string, string> pair in MacroHelp) {
                contents.Items.Add(item = new ListViewItem(new string[] { pair.Key, pair.Value }));
                item.Tag = pair.Key;
            }
            ListViewItem[] items = ListViewBox.Show(contents, "RenameMacros", "Select rename macro.", MessageBoxButtons.OKCancel, false, new Size(640, 480), false);
            if (form != null && items != null && items.Length > 0) {
                form.macroBox.MacroTextBox.SelectedText = (string)items[0].Tag;
            }
        }

        private static void MoveUpItem(object sender, ActionEventArgs e) {
            RenameForm form = Application.MainForm.ActiveRenameForm;
            if (form != null) {
                form.MoveUpItem();
            }
        }

        private static void MoveDownItem(object sender, ActionEventArgs e) {
            RenameForm form = Application.MainForm.ActiveRenameForm;
            if (form != null) {
                form.MoveDownItem();
            }
        }

        private static void RemoveItem(object sender, ActionEventArgs e) {
            RenameForm form = Application.MainForm.ActiveRenameForm;
            if (form != null) {
                form.RemoveItem();
            }
        }

        private static void EditItem(object sender, ActionEventArgs e) {
            RenameForm form = Application.MainForm.ActiveRenameForm;
            if (form != null) {
                form.EditItem();
            }
        }

        private static void ClearList(object sender, ActionEventArgs e) {
            RenameForm form = Application.MainForm.ActiveRenameForm;
            if (form != null) {
                form.ClearList();
            }
        }
        #endregion

        /// <summary>
        /// Group box that sizes its own height to fit the combo box plus the help button.
        /// </summary>
        private class MacroBox : GroupBox {
            private ComboBox macroTextBox = new ComboBox();
            private Button macroHelpButton = new Button();

            public MacroBox() {
                this.Margin = new Padding(8);
                SuspendLayout();

                this.Text = Resource.Language.Get("MacroLabel");

                this.macroTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                this.macroTextBox.Top = this.Margin.Top * 2;
                this.macroTextBox.Left = this.Margin.Left;
                this.macroTextBox.Width = this.ClientSize.Width - this.Margin.Left * 2 - this.Margin.Right - 64;
                // Uses the configured terminal font when one is set. Otherwise it uses a generic
                // monospace font at the default size.
                this.macroTextBox.Font = ApplicationConfig.MainForm.TerminalFont != null ? ApplicationConfig.MainForm.TerminalFont.GetFont() : new Font(FontFamily.GenericMonospace, DefaultFont.Size, DefaultFont.Style);
                this.Controls.Add(this.macroTextBox);

                this.macroHelpButton.Text = Resource.Language.Get("HelpButton");
                this.macroHelpButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                this.macroHelpButton.Width = 64;
                this.macroHelpButton.Height = this.macroHelpButton.PreferredSize.Height;
                // Bottom-aligns the help button with the combo box.
                this.macroHelpButton.Top = this.macroTextBox.Bottom - this.macroHelpButton.Height;
                this.macroHelpButton.Left = this.macroTextBox.Right + this.Margin.Left;
                // Calls the static ShowMacros with no arguments. It inserts into the active rename
                // form, found through the main form, rather than into this box directly.
                this.macroHelpButton.Click += delegate(object sender, EventArgs e) {
                    ShowMacros(this, null);
                };
                this.Controls.Add(this.macroHelpButton);

                this.Height = this.macroHelpButton.Bottom + this.Margin.Bottom;
                ResumeLayout();
            }

            public ComboBox MacroTextBox {
                get { return macroTextBox; }
            }
        }
    }
}
