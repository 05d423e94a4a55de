/*
 * Shows one directory's entries in a list view, loads them on a background worker, keeps them
 * current from file-system change events, and fills in icons through a shared static worker queue.
 * Navigation runs ChangeDirectory → List, which clears the view and starts ListWorker_DoWork; that
 * worker reads, masks, filters and sorts FileInfo entries off the UI thread, and
 * ListWorker_RunWorkerCompleted turns them into items with BuildItem and turns watcher events back
 * on. Watcher events are moved to the UI thread, buffered in autoRefreshServer and applied in
 * batches by ProcessAutoRefreshing, which keeps itemDictionary (name → item) in step with Items.
 * Per-file icons get a placeholder key and a queued request, which GetIcon_DoWork resolves and
 * GetIcon_ProgressChanged writes into the owning view's image list. The extension icon caches, the
 * icon queue and the directory-size calculation queue are static, so all instances share them,
 * guarded by StaticSyncObject or the queue's own lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Drawing = System.Drawing;

using Ralvovel.Forms;
using Ralvovel.IO;

using Ralvovel.Utilities;
using P = System.IO.Path;
using FileInfo = Ralvovel.IO.FileInfo;
using Directory = Ralvovel.IO.Directory;

namespace Ralvovel.Controls
{
    /// <summary>
    /// Every item this view creates holds its FileInfo in Tag and its entry name in Name; the
    /// sorter, itemDictionary, the selection helpers and all the FileInfo casts below depend on
    /// both.
    /// </summary>
    public class FolderView : ListViewEx
    {
        /// <summary>
        /// Header names equal the Column enum member names; AddColumn puts them on headers and
        /// BuildItem copies them onto subitems, so lookups like item.SubItems[SizeColumnName] and
        /// the switches in OnColumnClick and IndicateColumnSortingMark match on these strings.
        /// </summary>
        public const string FileNameColumnName = nameof(Column.FileName);

        public const string ExtensionColumnName = nameof(Column.Extension);

        public const string SizeColumnName = nameof(Column.Size);

        public const string CreatedColumnName = nameof(Column.Created);

        public const string ModifiedColumnName = nameof(Column.Modified);

        public const string AttributeColumnName = nameof(Column.Attribute);

        public const string OwnerNameColumnName = nameof(Column.OwnerName);

        public const string FileRightsColumnName = nameof(Column.FileRights);

        /// <summary>
        /// Image keys come in three kinds: "::" for the fixed folder and unknown images, ":" plus
        /// the lower-cased extension (":.txt" for ".txt") for shared extension icons, and the bare
        /// file name for per-file icons; prefix tests on ":." and ":" tell them apart.
        /// </summary>
        private const string FolderImageKey = "::Folder";

        private const string UnknownImageKey = "::Unknown";

        /// <summary>
        /// True while the current path could not be opened; the Disabled property greys the
        /// background when it changes.
        /// </summary>
        private bool disabled;

        private bool disposed;

        /// <summary>
        /// BackColor saved when Disabled turns on, then restored and cleared when it turns off.
        /// </summary>
        private Drawing.Color? backColorToRestore;

        /// <summary>
        /// Set in OnDragEnter from the drag key state; OnDragDrop uses it to offer a Move/Copy menu
        /// instead of acting straight away.
        /// </summary>
        private bool rightMouseDrag;

        /// <summary>
        /// Captured into each queued icon request; when set, GetIcon returns stock executable or
        /// unknown images instead of asking the shell, and RemoveIconFromImageList does nothing.
        /// </summary>
        private bool useSimpleIcon = ApplicationConfig.FilerOption.UseSimpleIcon;



        /// <summary>
        /// Chooses how BuildItem puts each item into a ListViewGroup; the Grouping setter relists
        /// so existing items are regrouped.
        /// </summary>
        private FileGrouping grouping = ApplicationConfig.FilerOption.Grouping;

        /// <summary>
        /// Maps an entry name (ordinal, case-sensitive) to its displayed item; the listing fills
        /// it, ProcessAutoRefreshing edits it, and List and ChangeDirectory clear it together with
        /// Items.
        /// </summary>
        private IDictionary<string, ListViewItem> itemDictionary = new Dictionary<string, ListViewItem>(StringComparer.Ordinal);

        /// <summary>
        /// How the filters in fileFilters combine when matched; with no filters every entry passes.
        /// </summary>
        private LogicalOperation fileFilterMode = LogicalOperation.And;

        private readonly FileFilterCollection fileFilters = new FileFilterCollection();

        /// <summary>
        /// Listing source and change watcher for the current directory; the buffer argument is 4096
        /// times the configured WatcherBufferSize, so a setting of 2 gives 8192, the same formula
        /// IncrementWatcherBufferSizeDelayProcess uses when it raises it.
        /// </summary>
        private readonly FileInfoProvider directory = new Directory(4096 * ApplicationConfig.FilerOption.WatcherBufferSize);

        /// <summary>
        /// Entries are either a directory path ending in the separator or the full path of the item
        /// that had focus; ChangeDirectory's ParsePath splits the latter back into directory and
        /// file to refocus.
        /// </summary>
        private readonly History<string> history = new History<string>(ApplicationConfig.FilerOption.HistoryCount);

        /// <summary>
        /// Owns directory and autoRefreshServer so Dispose tears both down with one call.
        /// </summary>
        private readonly IContainer container = new Container();

        /// <summary>
        /// Buffers watcher events on the UI thread and passes them to ProcessAutoRefreshing, in
        /// batches through Process or one at a time through ProcessQueue.
        /// </summary>
        private readonly QueueServer<FileSystemEventArgs> autoRefreshServer = new QueueServer<FileSystemEventArgs>();

        /// <summary>
        /// Guards the static extension icon caches and the directory-size calculation state that
        /// every FolderView shares.
        /// </summary>
        private static readonly object StaticSyncObject = new object();

        /// <summary>
        /// Wildcard spec checked against each name with Win32.PathMatchSpec during a full listing.
        /// </summary>
        private string fileMask = "*.*";

        /// <summary>
        /// When non-empty, a separator-terminated prefix that navigation targets must start with
        /// (case-insensitive); see IsAllowToGo.
        /// </summary>
        private string navigationLockPath;

        /// <summary>
        /// Current directory without a trailing separator (ParsePath trims it); compared with each
        /// watcher event's directory and used to build history entries.
        /// </summary>
        private string path;

        /// <summary>
        /// Per-view worker that reads the directory off the UI thread; List cancels and waits for a
        /// running pass before starting a new one.
        /// </summary>
        private BackgroundWorker listWorker = new BackgroundWorker();

        private bool showIcon = true;



        /// <summary>
        /// Process-wide shell icons keyed ":" plus extension, filled lazily by GetImageKey under
        /// StaticSyncObject and copied into each view's own ImageList on demand; disposed at
        /// application exit.
        /// </summary>
        private static readonly Dictionary<string, Drawing.Image> SmallExtensionIcons = 
            new Dictionary<string, Drawing.Image>();

        private static readonly Dictionary<string, Drawing.Image> LargeExtensionIcons =
            new Dictionary<string, Drawing.Image>();

        /// <summary>
        /// Stock images loaded once in the static constructor; InitializeImageList reseeds each
        /// list with the folder and unknown ones, and GetIcon hands out clones of them.
        /// </summary>
        private static readonly Drawing.Image SmallFolderIcon;

        private static readonly Drawing.Image LargeFolderIcon;

        private static readonly Drawing.Image SmallUnknownIcon;

        private static readonly Drawing.Image LargeUnknownIcon;

        private static readonly Drawing.Image SmallExecutableIcon;

        private static readonly Drawing.Image LargeExecutableIcon;

        /// <summary>
        /// Set only when IsWindowsVistaOrHigher is true; each is a transparent bitmap with the
        /// shield drawn into its lower-right quarter.
        /// </summary>
        private static readonly Drawing.Image SmallUACShieldMark;

        private static readonly Drawing.Image LargeUACShieldMark;

        /// <summary>
        /// Debounces watcher errors: ErrorEventListener starts it on every error, and its handler
        /// runs once the interval set in the static constructor has passed.
        /// </summary>
        private static readonly DelayProcess incrementWatcherBufferSizeDelayProcess = new DelayProcess();

        /// <summary>
        /// Shared menu shown on a right-click over empty space or with nothing selected.
        /// </summary>
        private static readonly ContextMenuStrip contextMenuStrip;

        /// <summary>
        /// Pending per-file icon requests from all views; locked on the queue itself and drained by
        /// iconWorker.
        /// </summary>
        private static Queue<GetIconQueueItem> itemsToGetIcon = new Queue<GetIconQueueItem>();

        private static BackgroundWorker iconWorker = new BackgroundWorker();

        /// <summary>
        /// Largest queue length seen, used as the denominator for the icon worker's progress.
        /// </summary>
        private static int iconCountToGet;

        /// <summary>
        /// Most recent watcher error, read by the debounced handler; during a burst each error
        /// overwrites the previous one, so only the last is logged.
        /// </summary>
        private static Exception errorException;

        /// <summary>
        /// Items waiting for a directory-size calculation; they are taken from the queue only while
        /// calculatingFile is null.
        /// </summary>
        private static Queue<ListViewItem> itemsToCalculate = new Queue<ListViewItem>();

        private static FileInfo calculatingFile;



        /// <summary>
        /// Keys into the Control's Events list for the custom events declared near the end.
        /// </summary>
        private static readonly object pathChangedKey = new object();

        private static readonly object fileChangedKey = new object();

        private static readonly object fileCreatedKey = new object();

        private static readonly object fileDeletedKey = new object();

        private static readonly object fileRenamedKey = new object();

        /// <summary>
        /// Opens Application.CurrentDirectory.
        /// </summary>
        public FolderView()
        {
            Initialize(Application.CurrentDirectory);
        }

        /// <summary>
        /// path must not be null; a file path is accepted, and its directory is opened with that
        /// file focused, through ParsePath.
        /// </summary>
        public FolderView(string path)
        {
            Initialize(path);
        }

        /// <summary>
        /// Runs once before the first FolderView is used: loads stock icons, builds the shield
        /// overlays, sets up the buffer-size debouncer, the shared context menu and the icon
        /// worker, and hooks application exit for disposal.
        /// </summary>
        static FolderView()
        {
            // The returned pair holds the large image at index 0 and the small one at index 1.
            Drawing.Image[] images = Shell.ExtractIconImage("shell32.dll", 3);
            SmallFolderIcon = images[1];
            LargeFolderIcon = images[0];
            Shell.GetUnknownIconImage(out LargeUnknownIcon, out SmallUnknownIcon);
            Shell.GetExecutableIconImage(out LargeExecutableIcon, out SmallExecutableIcon);

            if (Application.IsWindowsVistaOrHigher) {
                // Creates UAC sheild icons that not implemented at 3.5
                Drawing.Image largeShield, smallShield;
                Shell.ExtractIconImage("shell32.dll", 102, out largeShield, out smallShield);

                // The shield is scaled to half size into an otherwise transparent canvas: at (8,8)
                // with size 8 on 16x16, and at (16,16) with size 16 on 32x32, leaving the
                // lower-right quarter covered.
                var smallShieldConversion = new Drawing.Bitmap(16, 16, Drawing.Imaging.PixelFormat.Format32bppArgb);
                var largeShieldConversion = new Drawing.Bitmap(32, 32, Drawing.Imaging.PixelFormat.Format32bppArgb);

                using (var g = Drawing.Graphics.FromImage(smallShieldConversion))
                {
                    g.InterpolationMode = Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(smallShield, 8, 8, 8, 8);
                }
                using (var g = Drawing.Graphics.FromImage(largeShieldConversion))
                {
                    g.InterpolationMode = Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(largeShield, 16, 16, 16, 16);
                }

                SmallUACShieldMark = smallShieldConversion;
                LargeUACShieldMark = largeShieldConversion;
                // The extracted originals are released once they have been drawn into the new
                // bitmaps.
                smallShield.Dispose();
                largeShield.Dispose();
            }



            // Random.Next(8) returns 0 to 7, so the interval is between 160 and 167.
            incrementWatcherBufferSizeDelayProcess.Interval = 160 + Application.Random.Next(8);
            incrementWatcherBufferSizeDelayProcess.Process += IncrementWatcherBufferSizeDelayProcess;

            contextMenuStrip = new ContextMenuStrip();
            try {
                // A FilerContextMenu.xml in the config directory takes precedence over the one in
                // the current language's folder; an InvalidOperationException from building the
                // menu is shown in a message box instead of escaping the static constructor.
                if (File.Exists(Resource.Path.ConfigDirectory + P.DirectorySeparatorChar + "FilerContextMenu.xml")) {
                    contextMenuStrip.Items.AddRange(MenuCreator.Create(Resource.Path.ConfigDirectory + P.DirectorySeparatorChar + "FilerContextMenu.xml", "filer"));
                }
                else {
                    contextMenuStrip.Items.AddRange(MenuCreator.Create(
                        Resource.Path.LanguageDirectory + P.DirectorySeparatorChar + ApplicationConfig.General.Language + P.DirectorySeparatorChar + "FilerContextMenu.xml", "filer"
                    ));
                }
            }
            catch (InvalidOperationException e) {
                MessageBox.Show(e.Message);
            }

            // The icon worker sends result batches through ProgressChanged and, from
            // RunWorkerCompleted, starts again if more requests arrived during the run.
            iconWorker.WorkerReportsProgress = true;
            iconWorker.WorkerSupportsCancellation = true;
            iconWorker.DoWork += GetIcon_DoWork;
            iconWorker.ProgressChanged += GetIcon_ProgressChanged;
            iconWorker.RunWorkerCompleted += GetIcon_RunWorkerCompleted;

            // The handler is static, so it is registered once for all views.
            Application.ApplicationExit += ApplicationExitEventListener;
        }

        /// <summary>
        /// Shared by both constructors: applies configuration, builds columns from ColumnOrder,
        /// wires the list worker, the watcher and the refresh server, then lists path. The listing
        /// comes last because BuildItem reads Columns and the image lists, and the watcher handlers
        /// need a handle.
        /// </summary>
        private void Initialize(string path)
        {
            if (path == null) {
                throw new ArgumentNullException();
            }

            AllowDrop = true;

            AutoArrange = true;

            // A configured background image wins over BackColor; the file is read fully into
            // memory, so the image does not keep the file open, and any failure leaves no
            // background image.
            if (!string.IsNullOrEmpty(ApplicationConfig.FilerOption.BackgroundImage)) {
                try {
                    BackColor = Drawing.Color.Empty;
                    var file = new MemoryStream(File.ReadAllBytes(ApplicationConfig.FilerOption.BackgroundImage));
                    BackgroundImage = Drawing.Image.FromStream(file);
                    BackgroundImageTiled = ApplicationConfig.FilerOption.BackgroundImageTiled;
                }
                catch (Exception) {
                    BackgroundImage = null;
                }
            }
            else if (ApplicationConfig.FilerOption.BackColor != null) {
                BackColor = ApplicationConfig.FilerOption.BackColor.GetColor();
            }
			this.Alignment = ListViewAlignment.SnapToGrid;
            this.AutoArrange = true;
            this.BorderStyle = BorderStyle.Fixed3D;
            this.Dock = DockStyle.Fill;
            this.FullRowSelect = ApplicationConfig.FilerOption.FullRowSelect;
            this.GridLines = ApplicationConfig.FilerOption.ShowGridLines;
            this.HeaderStyle = ColumnHeaderStyle.Clickable;
			this.HideSelection = false;
			this.HotTracking = false;
			this.HoverSelection = false;
			this.LabelEdit = false;
            this.LabelWrap = true;
            this.MultiSelect = true;
            this.ShowItemToolTips = ApplicationConfig.FilerOption.ShowItemToolTips;
            // Owner drawing is turned on, but the OnDraw overrides ask for default drawing of
            // every part.
            this.OwnerDraw = true;
			this.View = ApplicationConfig.FilerOption.ViewStyle;

            AutoFitColumn = ApplicationConfig.FilerOption.AutoFitColumn;
            AutoFitColumnIndex = ApplicationConfig.FilerOption.AutoFitColumnIndex;
            // Checkboxes appear only when the base supports them and the option is on; the
            // CheckBoxes override also forces false when unsupported.
            if (SupportCheckBoxes && ApplicationConfig.FilerOption.UseCheckBoxes) {
                CheckBoxes = true;
            }
            // Set through the property so the image lists are built to match.
            ShowIcon = ApplicationConfig.FilerOption.ShowIcon;
            Sorting = SortOrder.Ascending;
            // Sorts with a clone of the configured default, since OnColumnClick changes the
            // comparer's fields in place.
            ListViewItemSorter = new ListViewItemComparer((FileInfoComparer)ApplicationConfig.FilerOption.DefaultSortType.Clone());
            LoopList = ApplicationConfig.FilerOption.LoopList;

            InitializeImageList();
            // ColumnWidths is read by the same index as ColumnOrder, so it needs at least as many
            // entries.
            int i = 0;
            foreach (Column column in ApplicationConfig.FilerOption.ColumnOrder) {
                AddColumn(column, ApplicationConfig.FilerOption.ColumnWidths[i]);
                ++i;
            }
            // Must follow the columns: it looks up the sort column among the headers just added.
            IndicateColumnSortingMark();

            listWorker.DoWork += ListWorker_DoWork;
            listWorker.ProgressChanged += ListWorker_ProgressChanged;
            listWorker.RunWorkerCompleted += ListWorker_RunWorkerCompleted;
            listWorker.WorkerReportsProgress = true;
            listWorker.WorkerSupportsCancellation = true;

            // All four change kinds go to one listener, which moves them to the UI thread and
            // queues them.
            container.Add(directory);
            directory.Changed += DirectoryChangedEventListener;
            directory.Created += DirectoryChangedEventListener;
            directory.Deleted += DirectoryChangedEventListener;
            directory.Renamed += DirectoryChangedEventListener;
            // Error events exist only on the concrete Directory type; other providers get no
            // buffer-overflow handling.
            var dir = directory as Directory;
            if (dir != null) {
                dir.Error += ErrorEventListener;
            }


            container.Add(autoRefreshServer);
            // No delay mode, and an interval of 160 minus 0 to 7, so between 153 and 160.
            autoRefreshServer.IsDelayProcess = false;
            autoRefreshServer.Interval = 160 - Application.Random.Next(8);
            autoRefreshServer.Process += AutoRefreshServerProcessEventListener;
            autoRefreshServer.ProcessQueue += AutoRefreshServerProcessQueueEventListener;

            // Creates the handle before the first listing so BeginInvoke from watcher threads
            // works and the IsHandleCreated checks pass.
            CreateControl();
            ChangeDirectory(path, false);
        }

        /// <summary>
        /// Batch callback: applies everything queued so far, skipped once the view is disposed or
        /// has no handle.
        /// </summary>
        private void AutoRefreshServerProcessEventListener(object sender, EventArgs e)
        {
            if (!IsDisposed && IsHandleCreated) {
                if (autoRefreshServer.Queue.Count > 0) {
                    ProcessAutoRefreshing(autoRefreshServer.Queue);
                }
            }
        }

        /// <summary>
        /// Single-event callback: wraps the event in a one-item queue so ProcessAutoRefreshing
        /// handles both paths the same way.
        /// </summary>
        private void AutoRefreshServerProcessQueueEventListener(object sender, ProcessQueueEventArgs<FileSystemEventArgs> e)
        {
            if (!IsDisposed && IsHandleCreated) {
                var queue = new Queue<FileSystemEventArgs>(1);
                queue.Enqueue(e.Item);
                ProcessAutoRefreshing(queue);
            }
        }

        /// <summary>
        /// Watcher events arrive on other threads; the listener reposts itself with BeginInvoke so
        /// the enqueue happens on the UI thread, and drops events once the view is disposed or has
        /// no handle.
        /// </summary>
        private void DirectoryChangedEventListener(object sender, FileSystemEventArgs e)
        {
            if (InvokeRequired) {
                // In order to run when handle is created.
                BeginInvoke(new FileSystemEventHandler(DirectoryChangedEventListener), sender, e);
                return;
            }

            if (!IsDisposed && IsHandleCreated) {
                autoRefreshServer.Enqueue(e);
            }
        }

        /// <summary>
        /// Runs on the watcher's thread; it only records the error and restarts the debouncer,
        /// leaving all UI work to the debounced handler.
        /// </summary>
        private void ErrorEventListener(object sender, ErrorEventArgs e)
        {
            incrementWatcherBufferSizeDelayProcess.Start();
            errorException = e.GetException();
        }

        /// <summary>
        /// Folds a burst of watcher events into two name-keyed sets, removings (displayed items to
        /// drop) and additions (new items to insert), then applies both inside one
        /// BeginUpdate/EndUpdate. A Changed or Renamed entry becomes remove-then-add, so the
        /// rebuilt item gets fresh column text while its Selected, Checked and Focused state is
        /// carried over. Example: Created a.txt followed by Deleted a.txt in one batch leaves a.txt
        /// in neither set, so nothing is shown.
        /// </summary>
        private void ProcessAutoRefreshing(Queue<FileSystemEventArgs> queue)
        {
            BeginUpdate();

            // The rebuilt item that should take focus back, when the focused item was changed or
            // renamed.
            ListViewItem focusedItem = null;
            IDictionary<string, ListViewItem> removings =
                new Dictionary<string, ListViewItem>(StringComparer.Ordinal);
            IDictionary<string, ListViewItem> additions =
                new Dictionary<string, ListViewItem>(StringComparer.Ordinal);
            while (queue.Count > 0) {
                FileSystemEventArgs e = queue.Dequeue();
                switch (e.ChangeType) {
                    case WatcherChangeTypes.Created:
                        var createEvent = (DirectoryFileEventArgs)e;
                        // The FileInfo is re-read before the filter test so matching and the new
                        // item see the entry's present state.
                        createEvent.Info.Refresh();

                        // A new entry is shown only if it passes the filters and sits directly in
                        // the current directory; FileCreated is raised only in that case.
                        if (fileFilters.Count <= 0 ||
                            fileFilters.IsMatch(createEvent.Info, fileFilterMode)) {
                            if (Directory.PathEquals(createEvent.Info.DirectoryName, path)) {
                                // Repeated Created events for one name keep the first item built.
                                if (!additions.ContainsKey(createEvent.Name)) {
                                    ListViewItem createdItem = BuildItem(createEvent.Info);
                                    additions.Add(createEvent.Name, createdItem);
                                }
                                OnFileCreated(createEvent);
                            }
                        }
                        break;
                    case WatcherChangeTypes.Deleted:
                        var deletedEvent = e;
                        // A deletion cancels a pending addition of the same name from earlier in
                        // the batch and schedules removal of the displayed item, if there is one;
                        // FileDeleted is raised either way.
                        additions.Remove(deletedEvent.Name);
                        ListViewItem item;
                        if (!removings.ContainsKey(deletedEvent.Name) &&
                            itemDictionary.TryGetValue(deletedEvent.Name, out item)) {
                            removings.Add(deletedEvent.Name, item);
                        }
                        OnFileDeleted(deletedEvent);
                        break;
                    case WatcherChangeTypes.Changed:
                        var changedEvent = (DirectoryFileEventArgs)e;
                        changedEvent.Info.Refresh();
                        ListViewItem willChangeItem;
                        // Only names already shown are touched: the old item is scheduled for
                        // removal, and a replacement is built only if the entry still passes the
                        // filters and is in this directory, so a change that makes an entry stop
                        // matching hides it.
                        if (itemDictionary.TryGetValue(changedEvent.Name, out willChangeItem)) {
                            bool isSelected = willChangeItem.Selected;
                            bool isChecked = willChangeItem.Checked;
                            bool isFocused = willChangeItem.Focused;

                            if (!removings.ContainsKey(changedEvent.Name)) {
                                removings.Add(changedEvent.Name, willChangeItem);
                            }

                            if ((fileFilters.Count > 0 && 
                                 !fileFilters.IsMatch(changedEvent.Info, fileFilterMode)) ||
                                !Directory.PathEquals(changedEvent.Info.DirectoryName, path)) {
                                break;
                            }
                            ListViewItem addItem;
                            // When the name is already pending addition in this batch, that item
                            // is reused instead of building a second one.
                            if (!additions.TryGetValue(changedEvent.Name, out addItem)) {
                                addItem = BuildItem(changedEvent.Info);
                                additions.Add(changedEvent.Name, addItem);
                            }
                            addItem.Selected = isSelected;
                            addItem.Checked = isChecked;
                            if (isFocused) {
                                focusedItem = addItem;
                            }
                        }
                        OnFileChanged(changedEvent);
                        break;
                    case WatcherChangeTypes.Renamed:
                        var renamedEvent = (DirectoryFileRenamedEventArgs)e;
                        renamedEvent.Info.Refresh();
                        ListViewItem willRenamedItem;
                        // Looked up by OldName: the old item goes, a pending addition under the
                        // old name is dropped, and an item under the new name is added if it
                        // passes the filters and is in this directory; FileRenamed is raised only
                        // in that last case.
                        if (itemDictionary.TryGetValue(renamedEvent.OldName, out willRenamedItem)) {
                            // Before eliminating items updated by filtering for destroying focus.
                            bool isSelected = willRenamedItem.Selected;
                            bool isChecked = willRenamedItem.Checked;
                            bool isFocused = willRenamedItem.Focused;

                            additions.Remove(renamedEvent.OldName);
                            if (!removings.ContainsKey(renamedEvent.OldName)) {
                                removings.Add(renamedEvent.OldName, willRenamedItem);
                            }

                            if (fileFilters.Count <= 0 ||
                                fileFilters.IsMatch(renamedEvent.Info, fileFilterMode)) {
                                if (Directory.PathEquals(renamedEvent.Info.DirectoryName, path)) {
                                    ListViewItem itemToAdd;
                                    if (!additions.TryGetValue(renamedEvent.Name, out itemToAdd)) {
                                        itemToAdd = BuildItem(renamedEvent.Info);
                                        additions.Add(renamedEvent.Name, itemToAdd);
                                    }

                                    itemToAdd.Selected = isSelected;
                                    itemToAdd.Checked = isChecked;
                                    if (isFocused) {
                                        focusedItem = itemToAdd;
                                    }

                                    OnFileRenamed(renamedEvent);
                                }
                            }
                        }
                        break;
                    case WatcherChangeTypes.Created|WatcherChangeTypes.Deleted:
                        // Ignores create and delete event for none atomic operations.
                        // Eg. 1. Normal Save Proccess, 2. delete file, and rename temporary file.
                        // Likely watch this only.
                        // Eg. 1. Secure Save Proccess, 2.create file and rename with file already
                        // exists.
                        // Config file in .Net may cause this.
                        break;

                } // switch
            }

            // Removals are applied before additions, so a name that was both removed and re-added
            // in this batch ends with the new item in the view and in itemDictionary.
            foreach (ListViewItem item in removings.Values) {
                // Only removes match to fileName.
                itemDictionary.Remove(item.Name);


                // Any directory-size calculation still running for the removed entry is stopped
                // once its item has left the view.
                Items.Remove(item);
                ((FileInfo)item.Tag).StopCalculating();
            }

            var additiveItems = new ListViewItem[additions.Count];
            {
                int i = 0;
                foreach (ListViewItem item in additions.Values) {
                    additiveItems[i] = item;

                    if (ShowIcon) {
                        // A ":."-key only needs the cached image copied into this view's list;
                        // other non-directory keys (per-file names, or the unknown key when no
                        // extension icon could be cached) show the unknown image until the icon
                        // worker resolves them.
                        if (item.ImageKey.StartsWith(":.")) {
                            // Adds to image list for already cached extension icon.
                            AddIconToImageListFromExtensionIconCache(item.ImageKey);
                        }
                        else if (!((FileInfo)item.Tag).IsDirectory) {
                            item.ImageKey = UnknownImageKey;
                            // Queues for adding after finished sorting and loaded directory files.
                            QueueGetIcon(item, UseSmallIcon, useSimpleIcon);
                        }
                    }
                    // The indexer replaces any entry already held for the name instead of
                    // throwing.
                    itemDictionary[item.Name] = item;
                    i += 1;
                }

                // With Sorting set, the sorter orders the new items as they are inserted.
                Items.AddRange(additiveItems);

                // Focus goes to a rebuilt item that had it, otherwise stays where it was,
                // otherwise falls to the first item; if nothing is selected, the focused item
                // becomes selected.
                if (focusedItem != null) {
                    FocusedItem = focusedItem;
                }
                if (FocusedItem == null && Items.Count > 0) {
                    FocusedItem = Items[0];
                }
                if (FocusedItem != null && SelectedItems.Count == 0) {
                    FocusedItem.Selected = true;
                }
            }

            EndUpdate();

            // Loads from cache of extenstion icon, and this item is UnknownImageKeys state
            // before queued.
            StartGetIconServer();
        }

        /// <summary>
        /// Debounced watcher-error handler. It reposts itself to the main form's thread, logs the
        /// error, and on InternalBufferOverflowException raises the configured buffer count by one
        /// and applies 4096 times that count to both filers of every filer form, relisting each
        /// since an overflow means events were lost. Example: a count of 4 becomes 5, giving 20480.
        /// </summary>
        private static void IncrementWatcherBufferSizeDelayProcess(object sender, EventArgs e)
        {
            if (Application.MainForm.InvokeRequired) {
                Application.MainForm.BeginInvoke(new Action<object, EventArgs>(IncrementWatcherBufferSizeDelayProcess), sender, e);
                return;
            }

            Application.AddOutput(errorException.ToString());

            // handling overflow exception by filed large bufer
            if (errorException is InternalBufferOverflowException) {
                ApplicationConfig.FilerOption.WatcherBufferSize += 1;
                int bufferSize = 4096 * ApplicationConfig.FilerOption.WatcherBufferSize;
                Application.AddOutput("Set buffer size to " + bufferSize);
                foreach (FilerForm filerForm in Application.MainForm.FilerForms) {
                    filerForm.DoubleWindowFiler.LeftFiler.WatcherBufferSize = bufferSize;
                    filerForm.DoubleWindowFiler.RightFiler.WatcherBufferSize = bufferSize;
                    filerForm.DoubleWindowFiler.LeftFiler.RefreshList();
                    filerForm.DoubleWindowFiler.RightFiler.RefreshList();
                }
            }
        }

        /// <summary>
        /// Appends a header whose Tag is the Column value and whose Name is the matching constant;
        /// BuildItem reads Tag to fill cells. A Column value the switch does not list adds nothing.
        /// </summary>
        public void AddColumn(Column column, int width)
        {
            var header = new ColumnHeader();
            header.Tag = column;
            header.Width = width;
            switch (column) {
                case Column.FileName:
                    header.Name = FileNameColumnName;
                    header.Text = Resource.Language.Get("FileNameColumn");
                    Columns.Add(header);
                    // In-place editing is turned on only when the file-name column is the first
                    // one, because an item's label is its first column.
                    if (Columns.Count == 1 && ApplicationConfig.FilerOption.UseInplaceEdit) {
                        // 手入力で編集
                        LabelEdit = true;
                    }
                    break;
                case Column.Size:
                    header.Name = SizeColumnName;
                    header.Text = Resource.Language.Get("SizeColumn");
                    header.TextAlign = HorizontalAlignment.Right;
                    Columns.Add(header);
                    break;
                case Column.Modified:
                    header.Name = ModifiedColumnName;
                    header.Text = Resource.Language.Get("ModifiedColumn");
                    Columns.Add(header);
                    break;
                case Column.Created:
                    header.Name = CreatedColumnName;
                    header.Text = Resource.Language.Get("CreatedColumn");
                    Columns.Add(header);
                    break;
                case Column.Attribute:
                    header.Name = AttributeColumnName;
                    header.Text = Resource.Language.Get("AttributeColumn");
                    Columns.Add(header);
                    break;
                case Column.Extension:
                    header.Name = ExtensionColumnName;
                    header.Text = Resource.Language.Get("ExtensionColumn");
                    Columns.Add(header);
                    break;
                case Column.OwnerName:
                    header.Name = OwnerNameColumnName;
                    header.Text = Resource.Language.Get("OwnerNameColumn");
                    Columns.Add(header);
                    break;
                case Column.FileRights:
                    header.Name = FileRightsColumnName;
                    header.Text = Resource.Language.Get("FileRightsColumn");
                    Columns.Add(header);
                    break;
            }
        }

        /// <summary>
        /// Uses the comparer currently inside ListViewItemSorter.
        /// </summary>
        private void IndicateColumnSortingMark()
        {
            IndicateColumnSortingMark(((ListViewItemComparer)ListViewItemSorter).Comparer);
        }

        /// <summary>
        /// Finds the header matching the primary sort type and shows the sort mark on it with the
        /// primary order. A sort type not handled in the switch leaves focusedIndex at -1, which is
        /// passed to SetSortMark as it is. Headers are removed and re-added in their existing order
        /// before the mark is set. Returns at once when icons are off.
        /// </summary>
        private void IndicateColumnSortingMark(FileInfoComparer comparer)
        {
            if (!showIcon) {
                return;
            }
            BeginUpdate();
            var columns = new ColumnHeader[Columns.Count];
            int i = 0;
            int focusedIndex = -1;
            foreach (ColumnHeader column in Columns) {
                switch (comparer.PrimaryComparisonType) {
                    case FileInfoComparisonType.FileName:
                        if (column.Name == FileNameColumnName) {
                            focusedIndex = column.Index;
                        }
                        break;
                    case FileInfoComparisonType.Extension:
                        if (column.Name == ExtensionColumnName) {
                            focusedIndex = column.Index;
                        }
                        break;
                    case FileInfoComparisonType.Size:
                        if (column.Name == SizeColumnName) {
                            focusedIndex = column.Index;
                        }
                        break;
                    case FileInfoComparisonType.Created:
                        if (column.Name == CreatedColumnName) {
                            focusedIndex = column.Index;
                        }
                        break;
                    case FileInfoComparisonType.Modified:
                        if (column.Name == ModifiedColumnName) {
                            focusedIndex = column.Index;
                        }
                        break;
                    case FileInfoComparisonType.Attribute:
                        if (column.Name == AttributeColumnName) {
                            focusedIndex = column.Index;
                        }
                        break;
                }
                columns[i] = column;
                ++i;
            }
            Columns.Clear();
            Columns.AddRange(columns);

            SetSortMark(focusedIndex, comparer.PrimaryOrder);
            EndUpdate();
        }

        /// <summary>
        /// Relists the current directory after clearing the status bar, asking for the item with
        /// the previously focused text to be refocused.
        /// </summary>
        public void RefreshList()
        {
            var focus = FocusedItem != null ? FocusedItem.Text : null;
            Application.MainForm.StatusBar.Text = "";
            List(focus);
        }

        private void List()
        {
            // Index 0 with no text, so the first item gets focus.
            List(0, null);
        }

        private void List(int focusedItemIndex)
        {
            List(focusedItemIndex, null);
        }

        private void List(string focusedItemText)
        {
            List(0, focusedItemText);
        }

        /// <summary>
        /// Restarts a listing: drops queued watcher events, cancels and waits for a running list
        /// worker, clears groups, items, itemDictionary and the image lists, and turns watcher
        /// events off until the next pass completes, so auto-refresh cannot edit a list being
        /// rebuilt.
        /// </summary>
        private void List(int focusedItemIndex, string focusedItemText)
        {
            autoRefreshServer.Clear();
            // A BackgroundWorker clears IsBusy only when its completion is delivered on this
            // thread, so messages are pumped while waiting; the cancelled pass's
            // RunWorkerCompleted runs inside this loop.
            while (listWorker.IsBusy) {
                listWorker.CancelAsync();
                // Wait for worker.
                System.Threading.Thread.Sleep(1);
                Application.DoEvents();
            }
            Application.MainForm.StatusBar.Progress.Start(directory);
            BeginUpdate();
            Groups.Clear();
            Items.Clear();
            itemDictionary.Clear();
            InitializeImageList();
            directory.EnableRaisingEvents = false;
            EndUpdate();
            listWorker.RunWorkerAsync(new ListWorkerArgument(focusedItemIndex, focusedItemText));
        }

        /// <summary>
        /// Carries the focus request into the worker and the filtered, sorted entries back out
        /// through e.Result.
        /// </summary>
        private class ListWorkerArgument
        {
            public List<FileInfo> Infos { get; set; }
            public string FocusedItemText { get; }
            public int FocusedItemIndex { get; }

            public ListWorkerArgument(int focusedItemIndex, string focusedItemText)
            {
                this.FocusedItemIndex = focusedItemIndex;
                this.FocusedItemText = focusedItemText;
            }
        }

        /// <summary>
        /// Runs on the worker thread: refreshes the directory with a progress callback that also
        /// passes cancellation through, then keeps entries that match the mask and the filters and
        /// sorts them. No ListViewItems are made here; that happens on the UI thread.
        /// </summary>
        private void ListWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            var argument = (ListWorkerArgument)e.Argument;
            // Stored before any work; Infos is filled only when the pass is not cancelled.
            e.Result = argument; // store

            directory.Refresh((_, e2) => {
                listWorker.ReportProgress(e2.ProgressPercentage);
                e2.Cancel = listWorker.CancellationPending;
            });
            if (!listWorker.CancellationPending) {
                var infos = new List<FileInfo>();
                foreach (FileInfo info in directory) {
                    if (Win32.PathMatchSpec(info.Name, (this.fileMask))) {
                        if ((fileFilters.Count == 0 || fileFilters.IsMatch(info, fileFilterMode))) {
                            infos.Add(info);
                        }
                    }
                }
                // Sorted with the view's own comparer, so the items arrive already in display
                // order.
                infos.Sort(((ListViewItemComparer)ListViewItemSorter).Comparer);
                argument.Infos = infos;
            }
            else {
                e.Cancel = true;
            }
        }

        private void ListWorker_ProgressChanged(
            object sender, ProgressChangedEventArgs e)
        {
            Application.MainForm.StatusBar.Progress.Report(
                directory, e.ProgressPercentage
            );
        }

        /// <summary>
        /// On the UI thread: errors are logged, cancelled passes build nothing, and otherwise each
        /// entry becomes an item through BuildItem and all are added with one AddRange. Progress
        /// completion and re-enabling watcher events happen in every case, including errors and
        /// cancellation.
        /// </summary>
        private void ListWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null) {
                Application.AddOutput(e.Error.Message);
            }
            else if (!e.Cancelled) {
                var argument = (ListWorkerArgument)e.Result;
                var infos = argument.Infos;
                ListViewItem focusedItem = null;
                var items = new ListViewItem[infos.Count];
                for (int i = 0; i < infos.Count; ++i) {
                    ListViewItem item = BuildItem(infos[i]);
                    items[i] = item;
                    // The focus target is the item at FocusedItemIndex or with matching text; the
                    // later hit wins. Example: index 0 and text "b.txt" at position 3 focus b.txt,
                    // while text found nowhere leaves item 0 focused.
                    if (i == argument.FocusedItemIndex ||
                        (!string.IsNullOrEmpty(argument.FocusedItemText) &&
                         item.Text == argument.FocusedItemText)) {
                        focusedItem = item;
                    }

                    if (ShowIcon) {
                        if (item.ImageKey.StartsWith(":.")) {
                            // Adds to image list for already cached extension icon.
                            AddIconToImageListFromExtensionIconCache(item.ImageKey);
                        }
                        else if (!infos[i].IsDirectory) {
                            item.ImageKey = UnknownImageKey;
                            // Queues for adding after finished sorting and loaded directory files.
                            QueueGetIcon(item, UseSmallIcon, useSimpleIcon);
                        }
                    }

                    // Keyed by the entry name, the same value BuildItem stores in item.Name.
                    itemDictionary.Add(infos[i].Name, item);
                }
                Items.AddRange(items);
                if (focusedItem != null) {
                    focusedItem.Focused = focusedItem.Selected = true;
                    EnsureVisible(focusedItem);
                }
            }
            Application.MainForm.StatusBar.Progress.Complete(directory);
            directory.EnableRaisingEvents = true;
            // Loads from cache of extenstion icon, and this item is UnknownImageKeys state
            // before queued.
            StartGetIconServer();
        }

        /// <summary>
        /// Lower-cases the extension and delegates; the icon worker uses this overload because its
        /// requests carry no extension.
        /// </summary>
        private static string GetImageKey(FileInfo info, bool useSmallIcon)
        {
            string ext = info.Extension;
            if (ext != null) {
                ext = ext.ToLower();
            }
            return GetImageKey(info, ext, useSmallIcon);
        }

        /// <summary>
        /// Picks the image key and, for ordinary extensions, fills the shared cache as a side
        /// effect. Directories get the folder key, no extension the unknown key,
        /// .exe/.lnk/.ico/.icl/.msc files their own name so each gets its own icon, and others ":"
        /// plus extension; when the shell gives no image the unknown key is returned and nothing is
        /// cached, so the next file of that type asks again.
        /// </summary>
        private static string GetImageKey(FileInfo info, string ext, bool useSmallIcon)
        {
            string key = null;
            if (info.IsDirectory) {
                key = FolderImageKey;
            }
            else if (string.IsNullOrEmpty(ext)) {
                key = UnknownImageKey;
            }
            else if (IsRequiredToGetIcon(info, ext)) {
                // return imagekey for getting of each;
                key = info.Name;
            }
            else {
                key = ":" + ext;
                // Locked because BuildItem on the UI thread and the icon worker both call this.
                lock (StaticSyncObject) {
                    if (useSmallIcon) {
                        if (!SmallExtensionIcons.ContainsKey(key)) {
                            Drawing.Image image = Shell.GetIconImage(info.FullName, IconSize.Small);
                            if (image != null) {
                                SmallExtensionIcons.Add(key, image);
                            }
                            else {
                                key = UnknownImageKey;
                            }
                        }
                    }
                    else {
                        if (!LargeExtensionIcons.ContainsKey(key)) {
                            Drawing.Image image = Shell.GetIconImage(info.FullName, IconSize.Large);
                            if (image != null) {
                                LargeExtensionIcons.Add(key, image);
                            }
                            else {
                                key = UnknownImageKey;
                            }
                        }
                    }
                }
            }
            return key;
        }

        /// <summary>
        /// Builds newline-separated lines for name, size (files only), created, modified,
        /// attributes, owner and, when a current access rule exists, its rights, using the same
        /// size and date formatting as the columns.
        /// </summary>
        private static string GetToolTipText(FileInfo info)
        {
            var toolTipText = new StringBuilder();
            toolTipText.Append(info.Name);
            toolTipText.Append("\n");
            if (!info.IsDirectory) {
                toolTipText.Append(Resource.Language.Get("SizeColumn"));
                toolTipText.Append(" : ");
                toolTipText.Append(StringEx.GetFileSizeString(info.Length, ApplicationConfig.FilerOption.FileSizeScale, ApplicationConfig.FilerOption.ByteScalePrefix));
                toolTipText.Append("\n");
            }
            toolTipText.Append(Resource.Language.Get("CreatedColumn"));
            toolTipText.Append(" : ");
            toolTipText.Append(info.CreationTime.ToString(ApplicationConfig.General.DateTimeFormat));
            toolTipText.Append("\n");
            toolTipText.Append(Resource.Language.Get("ModifiedColumn"));
            toolTipText.Append(" : ");
            toolTipText.Append(info.LastWriteTime.ToString(ApplicationConfig.General.DateTimeFormat));
            toolTipText.Append("\n");
            toolTipText.Append(Resource.Language.Get("AttributeColumn"));
            toolTipText.Append(" : ");
            toolTipText.Append(FileInfo.AttributesToString(info.Attributes));
            toolTipText.Append("\n");
            toolTipText.Append(Resource.Language.Get("OwnerNameColumn"));
            toolTipText.Append(" : ");
            toolTipText.Append(info.OwnerName);
            toolTipText.Append("\n");
            var rule = info.CurrentAccessRule;
            if (rule != null) {
                toolTipText.Append(Resource.Language.Get("AccessRuleColumn"));
                toolTipText.Append(" : ");
                toolTipText.Append(rule.FileSystemRights.ToString());
                toolTipText.Append("\n");
            }
            return toolTipText.ToString();
        }

        /// <summary>
        /// Creates one item for an entry: a text per column in header order, subitem Name and Tag
        /// copied from the headers, Name set to the entry name and Tag to the FileInfo, then
        /// tooltip, image key, color rules and group.
        /// </summary>
        private ListViewItem BuildItem(FileInfo info)
        {
            string ext = info.Extension;
            if (ext != null) {
                ext = ext.ToLower();
            }
            // One slot per column, so column i's text lands in subitem i.
            string[] subItems = new string[Columns.Count];
            int i = 0;
            foreach (ColumnHeader header in Columns) {
                Column column = (Column)header.Tag;
                switch (column) {
                    case Column.FileName:
                        subItems[i] = info.Name;
                        break;
                    case Column.Size:
                        if (info.IsDirectory) {
                            subItems[i] = "";
                        }
                        else {
                            subItems[i] = StringEx.GetFileSizeString(info.Length, ApplicationConfig.FilerOption.FileSizeScale, ApplicationConfig.FilerOption.ByteScalePrefix);
                        }
                        break;
                    case Column.Modified:
                        subItems[i] = info.LastWriteTime.ToString(ApplicationConfig.General.DateTimeFormat);
                        break;
                    case Column.Created:
                        subItems[i] = info.CreationTime.ToString(ApplicationConfig.General.DateTimeFormat);
                        break;
                    case Column.Attribute:
                        subItems[i] = FileInfo.AttributesToString(info.Attributes);
                        break;
                    case Column.Extension:
                        if (info.IsDirectory) {
                            subItems[i] = P.DirectorySeparatorChar.ToString();
                        }
                        else {
                            // Shows the extension without its leading dot, so "a.tar.gz" gives
                            // "gz"; directories show the separator character instead.
                            subItems[i] = P.GetExtension(info.Name).TrimStart(new[] { '.' });
                        }
                        break;
                    case Column.OwnerName:
                        string ownerName = info.OwnerName;
                        if (ownerName != null) {
                            // Keeps the text after the last backslash, so "A\B" becomes "B";
                            // without a backslash LastIndexOf returns -1 and the substring starts
                            // at 0.
                            subItems[i] = ownerName.Substring(Math.Max(0, ownerName.LastIndexOf("\\") + 1));
                        }
                        else {
                            subItems[i] = "";
                        }
                        break;
                    case Column.FileRights:
                        var accessRule = info.CurrentAccessRule;
                        subItems[i] = accessRule != null ? accessRule.FileSystemRights.ToString() : "";
                        break;
                }
                ++i;
            }
            var item = new ListViewItem(subItems);
            i = 0;
            foreach (ColumnHeader header in Columns) {
                item.SubItems[i].Name = header.Name;
                item.SubItems[i].Tag = header.Tag;
                i += 1;
            }
            item.Name = info.Name;
            item.Tag = info;
            // Off by default so per-column colors can apply; a matching rule with
            // UseItemStyleForSubItems turns it back on to color the whole row.
            item.UseItemStyleForSubItems = false;

            if (ShowItemToolTips) {
                item.ToolTipText = GetToolTipText(info);
            }
            if (ShowIcon) {
                item.ImageKey = GetImageKey(info, ext, UseSmallIcon);
            }

            // Every matching rule is applied in configuration order, so a later match overwrites
            // colors set by an earlier one.
            foreach (ConfigFilerColorItem colorInfo in ApplicationConfig.FilerColors) {
                if (colorInfo.Pattern.IsMatch(info)) {
                    if (colorInfo.UseItemStyleForSubItems) {
                        item.UseItemStyleForSubItems = true;
                        if (colorInfo.ForeColor != null) {
                            item.ForeColor = colorInfo.ForeColor.GetColor();
                        }
                        if (colorInfo.BackColor != null) {
                            item.BackColor = colorInfo.BackColor.GetColor();
                        }
                    }
                    else {
                        foreach (ListViewItem.ListViewSubItem subitem in item.SubItems) {
                            // A subitem's Tag is the Column value copied from its header, which is
                            // how a rule finds its column.
                            if ((Column)subitem.Tag == colorInfo.Column) {
                                if (colorInfo.ForeColor != null) {
                                    subitem.ForeColor = colorInfo.ForeColor.GetColor();
                                }
                                if (colorInfo.BackColor != null) {
                                    subitem.BackColor = colorInfo.BackColor.GetColor();
                                }
                            }
                        }
                    }
                }
            }

            switch (grouping) {
                case FileGrouping.Name:
                    char name;
                    string key;
                    string header;
                    // Name grouping uses the upper-cased first character: A to Z each get their
                    // own group, while digits, symbols and everything else share "!Number",
                    // "!Symbol" or "~Other"; non-ASCII letters fall through to those branches.
                    // Assumes a non-empty name.
                    name = char.ToUpper(info.Name[0]);
                    if ('A' <= name && name <= 'Z') {
                        key = name.ToString();
                        header = name + "...";
                    }
                    else if (char.IsNumber(name)) {
                        key = "!Number";
                        header = " Number";
                    }
                    else if (char.IsSymbol(name)) {
                        key = "!Symbol";
                        header = " Symbol";
                    }
                    else {
                        key = "~Other";
                        header = " Other";
                    }
                    item.Group = AddGroup(key, header);
                    break;
                case FileGrouping.Extension:
                    // Groups by the lower-cased extension; directories and extensionless files get
                    // "Directory" and "None".
                    string ext2 = info.IsDirectory ? "Directory" :
                                      string.IsNullOrEmpty(ext) ? "None" : ext;
                    item.Group = AddGroup(ext2, ext2);
                    break;
                case FileGrouping.CreationTime:
                    // Year and month joined by "/" serve as both key and header, with no zero
                    // padding for the month.
                    string createdMonth = info.CreationTime.Year + "/" + info.CreationTime.Month;
                    item.Group = AddGroup(createdMonth, createdMonth);
                    break;
                case FileGrouping.ModifiedTime:
                    string modifiedMonth = info.LastWriteTime.Year + "/" + info.LastWriteTime.Month;
                    item.Group = AddGroup(modifiedMonth, modifiedMonth);
                    break;
                case FileGrouping.RecentFiles:
                    // Buckets by age of the later of write and creation time: same calendar day,
                    // previous day, then days under 7, weeks under 30 days, months under 365 days,
                    // and years, using 30-day months and 365-day years. Keys are the bucket's
                    // start in days; e.g. 45 days gives weeksAgo 6, monthsAgo 1, key "30" and
                    // header "1 months ago". A time in the future gives a negative day count,
                    // which stays in the days branch.
                    DateTime lastUpdate = info.LastWriteTime > info.CreationTime ?
                                              info.LastWriteTime : info.CreationTime;
                    DateTime today = DateTime.Now;
                    DateTime yesterday = today - new TimeSpan(1, 0, 0, 0);
                    var timeDifference = today - lastUpdate;
                    string key2;
                    string header2;
                    if (lastUpdate.Year == today.Year && lastUpdate.Month == today.Month &&
                        lastUpdate.Day == today.Day) {
                        key2 = "0";
                        header2 = "Today";
                    }
                    else if (lastUpdate.Year == yesterday.Year &&
                             lastUpdate.Month == yesterday.Month &&
                             lastUpdate.Day == yesterday.Day) {
                        key2 = "1";
                        header2 = "Yesterday";
                    }
                    else {
                        int weeksAgo = timeDifference.Days / 7;
                        int monthsAgo = timeDifference.Days / 30;
                        int yearsAgo = timeDifference.Days / 365;

                        if (weeksAgo == 0) {
                            // 週単位でないなら日単位
                            key2 = timeDifference.Days.ToString();
                            header2 = timeDifference.Days + " days ago";
                        }
                        else if (monthsAgo == 0) {
                            // 月単位でないなら週単位
                            key2 = (weeksAgo * 7).ToString();
                            header2 = weeksAgo + " weeks ago";
                        }
                        else if (yearsAgo == 0) {
                            // 年単位でないなら月単位
                            key2 = (monthsAgo * 30).ToString();
                            header2 = (timeDifference.Days / 30) + " months ago";
                        }
                        else {
                            // 無限年単位
                            key2 = (yearsAgo * 365).ToString();
                            header2 = (timeDifference.Days / 365) + " years ago";
                        }
                    }
                    item.Group = AddGroup(key2, header2);
                    break;
            }
            return item;
        }

        /// <summary>
        /// Splits a path into directory and file name; a path ending in the separator has no file
        /// name. Invalid input is reported and replaced by Application.CurrentDirectory. The
        /// directory's first character is upper-cased and trailing separators trimmed, so
        /// "c:\tmp\a.txt" gives "C:\tmp" and "a.txt", and a root "C:\" becomes "C:".
        /// </summary>
        private static void ParsePath(string path, out string dir, out string name)
        {
            name = "";
            try {
                path = P.GetFullPath(path);
            }
            catch {
                MessageBox.Show(
                    Resource.Language.Get("InvalidFileName") + "\n" + path, Application.Name,
                    MessageBoxButtons.OK, MessageBoxIcon.Error
                );
                path = Application.CurrentDirectory;
            }
            if (path[path.Length - 1] != P.DirectorySeparatorChar) {
                name = P.GetFileName(path);
                dir = P.GetDirectoryName(path);
            }
            else {
                dir = path;
            }
            if (char.IsLower(dir[0])) {
                dir = char.ToUpper(dir[0]) + dir.Substring(1);
            }
            dir = dir.TrimEnd(P.DirectorySeparatorChar);
        }

        /// <summary>
        /// Returns the group for key, or creates one and inserts it before the first group whose
        /// name compares greater under FileNameStringComparer.CompareNumeric, otherwise at the end,
        /// so Groups stays ordered by that comparison.
        /// </summary>
        private ListViewGroup AddGroup(string key, string header)
        {
            var group = Groups[key];
            if (group == null) {
                group = new ListViewGroup();
                group.Name = key;
                group.Header = header;
                if (Groups.Count > 0) {
                    int insertIndex = -1;
                    for (int i = 0; i < Groups.Count; ++i) {
                        if (FileNameStringComparer.CompareNumeric(group.Name, this.Groups[i].Name) < 0) {
                            insertIndex = i;
                            break;
                        }
                    }
                    if (insertIndex == -1) {
                        insertIndex = this.Groups.Count;
                    }
                    this.Groups.Insert(insertIndex, group);
                }
                else {
                    Groups.Insert(0, group);
                }
            }
            return group;
        }

        /// <summary>
        /// Navigates to path, which may name a file whose directory is opened and which is then
        /// focused. Any running size calculation is stopped first; the same directory only
        /// refocuses. Otherwise history is updated when asked, then the path, history.Current, the
        /// watcher path and Application.CurrentDirectory are set and a listing starts; directory,
        /// IO and security failures clear the view and mark it Disabled. PathChanged is raised from
        /// finally, so listeners hear of failed changes too.
        /// </summary>
        private void ChangeDirectory(string path, bool addHistory)
        {
            string name;
            string dir;
            ParsePath(path, out dir, out name);
            StopCalculating();
            if (dir != this.path) {
                try {
                    Disabled = false;

                    // When ReuseHistory finds the target among the nearest history entries it
                    // moves there instead of pushing a new entry, and may fill name to restore
                    // that entry's focus.
                    if (addHistory && !ReuseHistory(
                                          dir, ApplicationConfig.FilerOption.ReuseHistoryCount, ref name)) {
                        AddCurrentInHistory();
                    }
                    string dirWithSep = dir + P.DirectorySeparatorChar;
                    this.path = dir;
                    history.Current = dirWithSep;
                    directory.Path = dirWithSep; // refresh list
                    Application.CurrentDirectory = dirWithSep;
                    List(name);
                }
                catch (DirectoryNotFoundException) {
                    Disabled = true;
                    Application.AddOutput(Resource.Language.Get("DirectoryNotFound", dir));
                    Groups.Clear();
                    Items.Clear();
                    itemDictionary.Clear();
                    InitializeImageList();
                }
                catch (IOException e) {
                    Disabled = true;
                    Application.AddOutput(e.Message);
                    Groups.Clear();
                    Items.Clear();
                    itemDictionary.Clear();
                    InitializeImageList();
                }
                catch (System.Security.SecurityException e) {
                    Disabled = true;
                    Application.AddOutput(e.Message);
                    Groups.Clear();
                    Items.Clear();
                    itemDictionary.Clear();
                    InitializeImageList();
                }
                finally {
                    OnPathChanged(new PathChangedEventArgs(dir));
                }
            }
            else {
                SetFocusItemByFileName(name);
            }
        }

        /// <summary>
        /// Checks up to reuseHistoryCount entries of the back stack, then of the forward stack, for
        /// one starting with dir (case-insensitive). On a hit it stores the present location as
        /// history.Current, moves i steps, fills name from the entry when none was given, and
        /// returns true. Example: count 3 and a hit at the second back entry moves back 2; a hit
        /// only at the fourth is not used.
        /// </summary>
        private bool ReuseHistory(string dir, int reuseHistoryCount, ref string name)
        {
            int i = 0;
            foreach (string entry in history.BackStack) {
                if (reuseHistoryCount < (++i)) {
                    break;
                }
                if (entry.IndexOf(dir, StringComparison.OrdinalIgnoreCase) == 0) {
                    if (string.IsNullOrEmpty(name)) {
                        name = P.GetFileName(entry);
                    }
                    // Records where the view is now (focused file, or directory with separator) in
                    // the current slot before moving, so moving the other way returns here.
                    history.Current = FocusedFile ?? path + P.DirectorySeparatorChar;
                    history.Back(i);
                    return true;
                }
            }
            i = 0;
            foreach (string entry in history.ForwardStack) {
                if (reuseHistoryCount < (++i)) {
                    break;
                }
                if (entry.IndexOf(dir, StringComparison.OrdinalIgnoreCase) == 0) {
                    if (string.IsNullOrEmpty(name)) {
                        name = P.GetFileName(entry);
                    }
                    history.Current = FocusedFile ?? path + P.DirectorySeparatorChar;
                    history.Forward(i);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Pushes the focused entry's full path if any, else the directory with a trailing
        /// separator; ChangeDirectory later splits file entries back into directory and focus.
        /// </summary>
        private void AddCurrentInHistory()
        {
            string name = FocusedFile;
            if (string.IsNullOrEmpty(name)) {
                history.Add(path + P.DirectorySeparatorChar);
            }
            else {
                history.Add(name);
            }
        }

        /// <summary>
        /// Steps forward and navigates without adding history; if the navigation lock forbids the
        /// target it beeps and steps back to undo the move.
        /// </summary>
        public void GoForwardHistory()
        {
            if (history.Forward()) {
                if (IsAllowToGo(history.Current)) {
                    ChangeDirectory(history.Current, false);
                }
                else {
                    Application.MainForm.MessageBeep(MessageBeep.Error);
                    history.Back();
                }
            }
        }

        /// <summary>
        /// Steps count entries forward, undoing with Back(count) when the lock forbids the target.
        /// </summary>
        public void GoForwardHistory(int count)
        {
            history.Forward(count);
            if (IsAllowToGo(history.Current)) {
                ChangeDirectory(history.Current, false);
            }
            else {
                Application.MainForm.MessageBeep(MessageBeep.Error);
                history.Back(count);
            }
        }

        /// <summary>
        /// When already at the newest entry, first stores the present location in history.Current
        /// so going forward can return to it; then steps back, undoing with Forward when the lock
        /// forbids the target.
        /// </summary>
        public void GoBackHistory()
        {
            if (!history.CanGoForward) {
                string name = FocusedFile;
                if (string.IsNullOrEmpty(name)) {
                    history.Current = path + P.DirectorySeparatorChar;
                }
                else {
                    history.Current = name;
                }
            }
            if (history.Back()) {
                if (IsAllowToGo(history.Current)) {
                    ChangeDirectory(history.Current, false);
                }
                else {
                    Application.MainForm.MessageBeep(MessageBeep.Error);
                    history.Forward();
                }
            }
        }

        public void GoBackHistory(int count)
        {
            if (!history.CanGoForward) {
                string name = FocusedFile;
                if (string.IsNullOrEmpty(name)) {
                    history.Current = path + P.DirectorySeparatorChar;
                }
                else {
                    history.Current = name;
                }
            }
            history.Back(count);
            if (IsAllowToGo(history.Current)) {
                ChangeDirectory(history.Current, false);
            }
            else {
                Application.MainForm.MessageBeep(MessageBeep.Error);
                history.Forward(count);
            }
        }

        /// <summary>
        /// Rebuilds this view's image lists for the present icon size. In small-icon mode only a
        /// 16x16 list is kept and the large one disposed; otherwise both exist at 16x16 and 32x32,
        /// and the large one is seeded. The active list starts over with only the folder and
        /// unknown images, so extension and per-file keys must be added again, which the listing
        /// code does. With icons off both lists are detached.
        /// </summary>
        private void InitializeImageList()
        {
            if (showIcon) {
                if (UseSmallIcon) {
                    // 小サイズアイコンリストの初期化
                    if (LargeImageList != null) {
                        LargeImageList.Dispose();
                        LargeImageList = null;
                    }
                    if (SmallImageList != null) {
                        ClearImageList(SmallImageList);
                    }
                    else {
                        SmallImageList = new ImageList();
                    }
                    // Color depth and size are set before any image is added, since changing
                    // either on an ImageList discards the images it holds.
                    SmallImageList.ColorDepth = ColorDepth.Depth32Bit;
                    SmallImageList.ImageSize = new Drawing.Size(16, 16);
                    SmallImageList.Images.Add(FolderImageKey, SmallFolderIcon);
                    SmallImageList.Images.Add(UnknownImageKey, SmallUnknownIcon);
                }
                else {
                    // 小、大アイコンリストの初期化
                    if (SmallImageList != null) {
                        ClearImageList(SmallImageList);
                    }
                    else {
                        SmallImageList = new ImageList();
                    }
                    if (LargeImageList != null) {
                        ClearImageList(LargeImageList);
                    }
                    else {
                        LargeImageList = new ImageList();
                    }
                    SmallImageList.ImageSize = new Drawing.Size(16, 16);
                    LargeImageList.ColorDepth = ColorDepth.Depth32Bit;
                    LargeImageList.ImageSize = new Drawing.Size(32, 32);
                    LargeImageList.Images.Add(UnknownImageKey, LargeUnknownIcon);
                    LargeImageList.Images.Add(FolderImageKey, LargeFolderIcon);
                }
            }
            else {
                LargeImageList = null;
                SmallImageList = null;
            }
        }

        private static void ClearImageList(ImageList imageList)
        {
            imageList.Images.Clear();
        }

        private void AddIconToImageList(string key, Drawing.Image icon)
        {
            AddIconToImageList(key, icon, false);
        }

        /// <summary>
        /// Writes to whichever list matches the present icon size. With update, an existing key's
        /// image is replaced in place so items already using that key pick it up; otherwise the
        /// image is simply added.
        /// </summary>
        private void AddIconToImageList(string key, Drawing.Image icon, bool update)
        {
            var imageList = UseSmallIcon ? SmallImageList : LargeImageList;
            if (update) {
                int index = imageList.Images.IndexOfKey(key);
                if (index != -1) {
                    imageList.Images[index] = icon;
                }
                else {
                    imageList.Images.Add(key, icon);
                }
            }
            else {
                imageList.Images.Add(key, icon);
            }
        }

        /// <summary>
        /// Turns a file into its extension key and copies a cached image in if present; directories
        /// and extensionless files are ignored.
        /// </summary>
        private void AddIconToImageListFromExtensionIconCache(FileInfo info)
        {
            if (!info.IsDirectory) {
                var ext = P.GetExtension(info.Name);
                if (!string.IsNullOrEmpty(ext)) {
                    AddIconToImageListFromExtensionIconCache(":" + ext);
                }
            }
        }

        /// <summary>
        /// Copies a cached extension image into this view's active list once; a key not yet in the
        /// shared cache is left alone. Locked because the caches are shared with the icon worker.
        /// </summary>
        private void AddIconToImageListFromExtensionIconCache(string key)
        {
            lock (StaticSyncObject) {
                if (UseSmallIcon) {
                    Drawing.Image smallImage;
                    if (!SmallImageList.Images.ContainsKey(key) && SmallExtensionIcons.TryGetValue(key, out smallImage)) {
                        SmallImageList.Images.Add(key, smallImage);
                    }
                }
                else {
                    Drawing.Image largeImage;
                    if (!LargeImageList.Images.ContainsKey(key) && LargeExtensionIcons.TryGetValue(key, out largeImage)) {
                        LargeImageList.Images.Add(key, largeImage);
                    }
                }
            }
        }

        /// <summary>
        /// Removes a key from the active list; does nothing in simple-icon mode.
        /// </summary>
        private void RemoveIconFromImageList(string key)
        {
            if (useSimpleIcon) {
                return;
            }
            if (UseSmallIcon) {
                SmallImageList.Images.RemoveByKey(key);
            }
            else {
                LargeImageList.Images.RemoveByKey(key);
            }
        }

        private static bool IsRequiredToGetIcon(FileInfo info)
        {
            string ext = info.Extension;
            if (ext != null) {
                ext = ext.ToLower();
            }
            return IsRequiredToGetIcon(info, ext);
        }

        /// <summary>
        /// Compares against a lower-cased extension, so callers lower-case first; ".EXE" matches
        /// only after that step.
        /// </summary>
        private static bool IsRequiredToGetIcon(FileInfo info, string ext)
        {
            return (ext == ".exe" || ext == ".lnk" ||
                    ext == ".ico" || ext == ".icl" || ext == ".msc");
        }

        /// <summary>
        /// Disposes the shared cached and stock images and the static helpers when the application
        /// exits, then unhooks itself.
        /// </summary>
        private static void ApplicationExitEventListener(object sender, EventArgs e)
        {
            foreach (Drawing.Image image in SmallExtensionIcons.Values) {
                image.Dispose();
            }
            foreach (Drawing.Image image in LargeExtensionIcons.Values) {
                image.Dispose();
            }

            SmallFolderIcon.Dispose();
            LargeFolderIcon.Dispose();
            SmallUnknownIcon.Dispose();
            LargeUnknownIcon.Dispose();
            SmallExecutableIcon.Dispose();
            LargeExecutableIcon.Dispose();

            incrementWatcherBufferSizeDelayProcess.Dispose();
            contextMenuStrip.Dispose();
            Application.ApplicationExit -= ApplicationExitEventListener;
        }

        #region icon queue

        /// <summary>
        /// One icon request: the item plus the icon size and simple-icon choice captured when
        /// queued, so later option changes don't alter requests already waiting. Key and Icon are
        /// filled by the worker and read by the progress handler.
        /// </summary>
        internal class GetIconQueueItem
        {
            public ListViewItem Item { get; }
            public bool UseSmallIcon { get; }
            public bool UseSimpleIcon { get; }
            public string Key { get; set; }
            public Drawing.Image Icon { get; set; }

            public GetIconQueueItem(ListViewItem item, bool useSmallIcon, bool useSimpleIcon)
            {
                Item = item;
                UseSmallIcon = useSmallIcon;
                UseSimpleIcon = useSimpleIcon;
            }
        }

        #endregion

        /// <summary>
        /// Enqueues under the queue's own lock; callers start the worker afterwards with
        /// StartGetIconServer, once their items are in the view.
        /// </summary>
        private static void QueueGetIcon(
            ListViewItem item, bool useSmallIcon, bool useSimpleIcon
            )
        {
            var queueItem = new GetIconQueueItem(item, useSmallIcon, useSimpleIcon);

            lock (itemsToGetIcon) {
                itemsToGetIcon.Enqueue(queueItem);
            }
        }

        /// <summary>
        /// Starts the shared worker only when work is pending and it is idle; a request queued
        /// during a run is picked up when GetIcon_RunWorkerCompleted calls this again.
        /// </summary>
        private static void StartGetIconServer()
        {
            lock (itemsToGetIcon) {
                if (itemsToGetIcon.Count > 0 && !iconWorker.IsBusy) {
                    Application.MainForm.StatusBar.Progress.Start(iconWorker);
                    iconWorker.RunWorkerAsync();
                }
            }
        }


        /// <summary>
        /// Drains the shared queue on the worker thread, skipping items no longer in a list view.
        /// Each item's key is recomputed; per-file keys (no ":" prefix) get an icon from GetIcon,
        /// while ":"-keys carry none since their image is a fixed one or in the shared cache.
        /// Results go out in batches at most about every 320 milliseconds, with a final batch at
        /// the end.
        /// </summary>
        private static void GetIcon_DoWork(object sender, DoWorkEventArgs e)
        {
            int lastTickCount = Environment.TickCount;
            var iconWorkerSender = (BackgroundWorker)sender;

            var items = new List<GetIconQueueItem>();
            while (true) {
                GetIconQueueItem queueItem = null;
                int currentCount = 0;
                lock (itemsToGetIcon) {
                    // The denominator is the largest queue length seen; e.g. with 200 queued and
                    // 150 left, currentCount is 50 and progress 25%.
                    iconCountToGet = Math.Max(iconCountToGet, itemsToGetIcon.Count);
                    if (itemsToGetIcon.Count > 0) {
                        queueItem = itemsToGetIcon.Dequeue();
                    }
                    currentCount = iconCountToGet - itemsToGetIcon.Count;
                }
                if (queueItem == null) {
                    break;
                }
                if (queueItem.Item.ListView != null) {
                    var info = (FileInfo)queueItem.Item.Tag;
                    string key = GetImageKey(info, queueItem.UseSmallIcon);
                    Drawing.Image icon = null;
                    if (!string.IsNullOrEmpty(key) && !key.StartsWith(":")) {
                        icon = GetIcon(info.FullName, queueItem.UseSmallIcon, queueItem.UseSimpleIcon);
                        if (icon == null) {
                            icon = queueItem.UseSmallIcon ? SmallUnknownIcon : LargeUnknownIcon;
                        }
                    }
                    queueItem.Icon = icon;
                    queueItem.Key = key;
                    items.Add(queueItem);

                    int nowTickCount = Environment.TickCount;
                    // TickCount can wrap to a smaller value; the first test treats that as elapsed
                    // time, so a report is sent.
                    if (nowTickCount >= lastTickCount &&
                        nowTickCount - lastTickCount <= 320) {
                        continue;
                    }
                    lastTickCount = nowTickCount;
                    iconWorkerSender.ReportProgress(
                        Math.Min(100 * currentCount / iconCountToGet, 100), items
                    );
                    // A new list is started because the reported one is now read on the UI thread.
                    items = new List<GetIconQueueItem>();
                }
            }
            if (items.Count > 0) {
                iconWorkerSender.ReportProgress(100, items);
            }
        }

        /// <summary>
        /// Runs on the UI thread for each batch: items whose ListView is not a FolderView any more
        /// (cleared or relisted meanwhile) are skipped. Extension keys get the cached image copied
        /// into the owning view's list before the item points at it; per-file icons are added or
        /// replaced under their key, then the item's ImageKey is set.
        /// </summary>
        private static void GetIcon_ProgressChanged(
            object sender, ProgressChangedEventArgs e)
        {
            var items = (List<GetIconQueueItem>)e.UserState;

            foreach (GetIconQueueItem queueItem in items) {
                var folderView = queueItem.Item.ListView as FolderView;
                if (folderView == null) {
                    // Finished on other page.
                    continue;
                }
                if (queueItem.Icon == null) {
                    if (queueItem.Key.StartsWith(":.")) {
                        folderView.AddIconToImageListFromExtensionIconCache(queueItem.Key);
                        queueItem.Item.ImageKey = queueItem.Key;
                    }
                }
                else {
                    folderView.AddIconToImageList(queueItem.Key, queueItem.Icon, true);
                    queueItem.Item.ImageKey = queueItem.Key;
                }
            }
            Application.MainForm.StatusBar.Progress.Report(
                iconWorker, e.ProgressPercentage
                );
        }

        /// <summary>
        /// Logs a worker error if any, ends the progress entry, and starts another run if requests
        /// arrived meanwhile.
        /// </summary>
        private static void GetIcon_RunWorkerCompleted(
            object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null) {
                Application.AddOutput(e.Error.ToString());
            }
            Application.MainForm.StatusBar.Progress.Complete(iconWorker);
            StartGetIconServer();
        }

        /// <summary>
        /// Simple mode returns a clone of the stock executable image for ".exe" and of the unknown
        /// image otherwise; normal mode asks the shell, falling back to a clone of the unknown
        /// image on null. Stock images are cloned rather than handed out because they are shared
        /// and disposed at exit.
        /// </summary>
        private static Drawing.Image GetIcon(string path, bool useSmallIcon, bool useSimpleIcon)
        {
            if (useSmallIcon) {
                Drawing.Image retval = null;
                if (useSimpleIcon) {
                    string ext = P.GetExtension(path).ToLower();
                    if (ext == ".exe") {
                        retval = (Drawing.Image)SmallExecutableIcon.Clone();
                    }
                    else {
                        retval = (Drawing.Image)SmallUnknownIcon.Clone();
                    }
                }
                else {
                    retval = Shell.GetIconImage(path, IconSize.Small);
                }
                if (retval == null) {
                    retval = (Drawing.Image)SmallUnknownIcon.Clone();
                }
                return retval;
            }
            else {
                Drawing.Image retval = null;
                if (useSimpleIcon) {
                    string ext = P.GetExtension(path).ToLower();
                    if (ext == ".exe") {
                        retval = (Drawing.Image)LargeExecutableIcon.Clone();
                    }
                    else {
                        retval = (Drawing.Image)LargeUnknownIcon.Clone();
                    }
                }
                else {
                    retval = Shell.GetIconImage(path, IconSize.Large);
                }
                if (retval == null) {
                    retval = (Drawing.Image)LargeUnknownIcon.Clone();
                }
                return retval;
            }
        }

        #region Events

        protected override void OnEnter(EventArgs e)
        {
            // Shows the focused name in the status bar unless an incremental search is using it,
            // and disables the IME for this control.
            if (!IsIncrementalSearching) {
                string name = FocusedFileName;
                if (name != null) {
                    Application.MainForm.StatusBar.Text = name;
                }
                else {
                    Application.MainForm.StatusBar.Text = "";
                }
            }
            ImeMode = ImeMode.Disable;
            base.OnEnter(e);
        }

        protected override void OnFocusedIndexChanged(IndexChangedEventArgs e)
        {
            // Keeps the status bar on the focused entry's name as focus moves, except during an
            // incremental search.
            if (!IsIncrementalSearching) {
                string s = FocusedFileName;
                if (s != null) {
                    Application.MainForm.StatusBar.Text = s;
                }
                else {
                    Application.MainForm.StatusBar.Text = "";
                }
            }
            base.OnFocusedIndexChanged(e);
        }

        protected override void OnLeave(EventArgs e)
        {
            // Ends any incremental search, and clears the status bar only if it still shows this
            // view's focused name, leaving text from other controls alone.
            if (IsIncrementalSearching) {
                QuitIncrementalSearch();
            }
            if (Application.MainForm.StatusBar.Text == FocusedFileName) {
                // クリア
                Application.MainForm.StatusBar.Text = "";
            }
            base.OnLeave(e);
        }

        protected override void OnItemDrag(ItemDragEventArgs e)
        {
            // Drags SelectedFiles, so checked items go if any are checked and the selection
            // otherwise, as a FileDrop of full paths allowing copy, move or link.
            var dragData = new DataObject(DataFormats.FileDrop, SelectedFiles);
            DragDropEffects allowedEffects = DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link;
            DoDragDrop(dragData, allowedEffects);
            base.OnItemDrag(e);
        }

        protected override void OnDragEnter(DragEventArgs e)
        {
            // Picks the default effect from the first dropped path: another directory on the same
            // root moves, a different root copies, e.g. D:\x\a.txt onto C:\y copies. A drop from
            // this same directory only gets a status message and no effect is set here; non-file
            // data gets None.
            if (e.Data.GetDataPresent(DataFormats.FileDrop)) {
                if (e.Data.GetData(DataFormats.FileDrop, false) is string[] files) {
                    if (files.Length > 0) {
                        string dirname = P.GetDirectoryName(files[0]).ToLower().TrimEnd(P.DirectorySeparatorChar);
                        if (dirname != path.ToLower().TrimEnd(P.DirectorySeparatorChar)) {
                            // 別のディレクトリから
                            string srcRoot = P.GetPathRoot(files[0]).TrimEnd(P.DirectorySeparatorChar);
                            string dstRoot = P.GetPathRoot(path + P.DirectorySeparatorChar).TrimEnd(P.DirectorySeparatorChar);
                            e.Effect = (srcRoot == dstRoot) ? DragDropEffects.Move : DragDropEffects.Copy;
                            Application.MainForm.StatusBar.Text = "Shift : Move, Control : Copy (default: " + e.Effect + ")";
                        }
                        else {
                            Application.MainForm.StatusBar.Text = "Blocked entering drag. (same directory)";
                        }
                    }
                }
            }
            else {
                e.Effect = DragDropEffects.None;
            }

            // Vistaとかで、ドラッグアンドドロップで右クリックメニューの
            // ようにコマンドを選ぶことが可能らしい
            if ((e.KeyState & 2) == 2) {
                rightMouseDrag = true;
            }
            else {
                rightMouseDrag = false;
            }

            base.OnDragEnter(e);
        }

        protected override void OnDragDrop(DragEventArgs e)
        {
            // Right-button drops show a Move/Copy menu at the drop point. Otherwise it moves when
            // Ctrl (8) is not held and either both paths share a root or Shift (4) is held, and
            // copies otherwise. Examples: same drive, no keys moves; same drive with Ctrl copies;
            // other drive with Shift moves.
            var files = e.Data.GetData(DataFormats.FileDrop, false) as string[];
            if (files != null && files.Length > 0) {
                if (rightMouseDrag) {
                    // 右からドラッグアンドドロップしてきた場合、コマンドを
                    // 選んでもらう
                    var menu = new ContextMenuStrip();

                    var fileOperationOptions = FileOperationOptions.None;
                    // Configuration turns into shell options: no confirmation prompts, and hidden
                    // progress and error dialogs.
                    if (ApplicationConfig.General.NoShellConfirmationDialogs) {
                        fileOperationOptions |= FileOperationOptions.NoConfirmationDialogs;
                    }
                    if (ApplicationConfig.General.HideShellDialogs) {
                        fileOperationOptions |=
                            FileOperationOptions.HidesAllProcessDialog |
                            FileOperationOptions.HidesErrorDialogs;
                    }

                    menu.Items.Add(Resource.Language.Get("MoveDropContextMenu"), null, delegate (
                        object _, EventArgs __) {
                            FileOperation.MoveAsync(
                                files, path, fileOperationOptions, IntPtr.Zero
                                , Resource.Language.Get("MoveToProgressTitle")
                                , Move_Callback
                            );
                        });
                    menu.Items.Add(Resource.Language.Get("CopyDropContextMenu"), null, delegate (
                        object _, EventArgs __) {
                            FileOperation.CopyAsync(
                                files, path, fileOperationOptions, IntPtr.Zero
                                , Resource.Language.Get("CopyToProgressTitle")
                                , Copy_Callback
                            );
                        });
                    // DragEventArgs X and Y are screen coordinates, which is what Show(Point)
                    // takes.
                    menu.Show(new Drawing.Point(e.X, e.Y));
                }
                else {
                    string srcRoot = P.GetPathRoot(files[0]).TrimEnd(P.DirectorySeparatorChar).ToLower();
                    string dstRoot = P.GetPathRoot(path + P.DirectorySeparatorChar).TrimEnd(P.DirectorySeparatorChar).ToLower();
                    bool deleting = ((e.KeyState & 8) != 8) && ((srcRoot == dstRoot) || ((e.KeyState & 4) == 4));
                    var fileOperationOptions = FileOperationOptions.None;
                    if (ApplicationConfig.General.NoShellConfirmationDialogs) {
                        fileOperationOptions |= FileOperationOptions.NoConfirmationDialogs;
                    }
                    if (ApplicationConfig.General.HideShellDialogs) {
                        fileOperationOptions |=
                            FileOperationOptions.HidesAllProcessDialog |
                            FileOperationOptions.HidesErrorDialogs;
                    }
                    if (deleting) {
                        FileOperation.MoveAsync(
                            files, path, fileOperationOptions, IntPtr.Zero
                            , Resource.Language.Get("MoveToProgressTitle")
                            , Move_Callback
                        );
                    }
                    else {
                        FileOperation.CopyAsync(
                            files, path, fileOperationOptions, IntPtr.Zero
                            , Resource.Language.Get("CopyToProgressTitle")
                            , Copy_Callback
                        );
                    }
                }
            }
            base.OnDragDrop(e);
        }

        /// <summary>
        /// Called when an async move finishes: optionally logs one line per source (aborted,
        /// errored or done) and optionally beeps error or asterisk.
        /// </summary>
        private static void Move_Callback(FileOperationResult result)
        {
            if (ApplicationConfig.General.ShowFileOperationLog) {
                foreach (string file in result.FromFiles) {
                    if (result.IsAborted) {
                        Application.AddOutput(
                            Resource.Language.Get("AbortMovingTo", file, result.To));
                    }
                    else if (result.IsErrored) {
                        Application.AddOutput(
                            Resource.Language.Get("ErroredMovingTo", file, result.To));
                    }
                    else {
                        Application.AddOutput(
                            Resource.Language.Get("MovedTo", file, result.To));
                    }
                }
            }

            if (ApplicationConfig.General.BeepOnFinishedFileOperation) {
                if (result.IsAborted || result.IsErrored) {
                    Application.MainForm.MessageBeep(MessageBeep.Error);
                }
                else {
                    Application.MainForm.MessageBeep(MessageBeep.Asterisk);
                }
            }
        }

        /// <summary>
        /// Same as Move_Callback with the copy messages.
        /// </summary>
        private static void Copy_Callback(FileOperationResult result)
        {
            if (ApplicationConfig.General.ShowFileOperationLog) {
                foreach (string file in result.FromFiles) {
                    if (result.IsAborted) {
                        Application.AddOutput(
                            Resource.Language.Get("AbortCopyingTo", file, result.To));
                    }
                    else if (result.IsErrored) {
                        Application.AddOutput(
                            Resource.Language.Get("ErroredCopyingTo", file, result.To));
                    }
                    else {
                        Application.AddOutput(
                            Resource.Language.Get("CopiedTo", file, result.To));
                    }
                }
            }

            if (ApplicationConfig.General.BeepOnFinishedFileOperation) {
                if (result.IsAborted || result.IsErrored) {
                    Application.MainForm.MessageBeep(MessageBeep.Error);
                }
                else {
                    Application.MainForm.MessageBeep(MessageBeep.Asterisk);
                }
            }
        }

        protected override void OnAfterLabelEdit(LabelEditEventArgs e)
        {
            // The edit is always cancelled so the label does not change on its own; a non-empty
            // name that differs from the old one starts an async shell rename in the same
            // directory, and the view follows through the watcher's Renamed event.
            base.OnAfterLabelEdit(e);
            e.CancelEdit = true;
            if (EditingLabel) {
                var info = (FileInfo)Items[e.Item].Tag;
                if (!string.IsNullOrEmpty(e.Label) && e.Label != info.Name) {
                    var fileOperationOptions = FileOperationOptions.None;
                    if (ApplicationConfig.General.NoShellConfirmationDialogs) {
                        fileOperationOptions |= FileOperationOptions.NoConfirmationDialogs;
                    }
                    if (ApplicationConfig.General.HideShellDialogs) {
                        fileOperationOptions |=
                            FileOperationOptions.HidesAllProcessDialog |
                            FileOperationOptions.HidesErrorDialogs;
                    }
                    FileOperation.RenameAsync(
                        info.FullName, StringEx.JoinPath(info.DirectoryName, e.Label)
                        , fileOperationOptions
                        , IntPtr.Zero, Resource.Language.Get("RenameProgressTitle")
                        , Rename_Callback
                    );
                }
            }
        }

        private static void Rename_Callback(FileOperationResult result)
        {
            // A rename has one source, so only FromFiles[0] is logged.
            if (ApplicationConfig.General.ShowFileOperationLog) {
                if (result.IsAborted) {
                    Application.AddOutput(
                        Resource.Language.Get(
                            "AbortRenamingTo", result.FromFiles[0], result.To));
                }
                else if (result.IsErrored) {
                    Application.AddOutput(
                        Resource.Language.Get(
                            "ErroredRenamingTo", result.FromFiles[0], result.To));
                }
                else {
                    Application.AddOutput(
                        Resource.Language.Get(
                            "RenamedTo", result.FromFiles[0], result.To));
                }
            }

            if (ApplicationConfig.General.BeepOnFinishedFileOperation) {
                if (result.IsAborted || result.IsErrored) {
                    Application.MainForm.MessageBeep(MessageBeep.Error);
                }
                else {
                    Application.MainForm.MessageBeep(MessageBeep.Asterisk);
                }
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // A right-click on an item with something chosen shows the shell context menu for
            // SelectedFiles, so checked items win over the clicked one; a too-long path shows
            // nothing. Otherwise the shared menu appears. Back and forward mouse buttons walk the
            // history.
            if (e.Button == MouseButtons.Right) {
                var item = GetItemAt(e.X, e.Y);
                string[] selectedFiles = SelectedFiles;
                if (item != null && selectedFiles.Length > 0) {
                    try {
                        FileOperation.ShowContextMenu(this, e.Location, selectedFiles);
                    }
                    catch (PathTooLongException) {
                        // Do nothing.
                    }
                }
                else {
                    contextMenuStrip.Show(this, e.Location);
                }
            }
            else if (e.Button == MouseButtons.XButton1) {
                GoBackHistory();
            }
            else if (e.Button == MouseButtons.XButton2) {
                GoForwardHistory();
            }
            base.OnMouseUp(e);
        }

        protected override void OnColumnClick(ColumnClickEventArgs e)
        {
            // Clicking the current sort column flips its order; clicking another makes it the
            // primary sort and keeps the existing order. Owner-name and rights columns change
            // nothing here. The header mark is then redrawn and the items resorted.
            var header = Columns[e.Column];
            var comparer = ((ListViewItemComparer)ListViewItemSorter).Comparer;
            switch (header.Name) {
                case FileNameColumnName:
                    if (comparer.PrimaryComparisonType == FileInfoComparisonType.FileName) {
                        comparer.PrimaryOrder = comparer.PrimaryOrder ==
                                                Order.Ascending ? Order.Descending : Order.Ascending;
                    }
                    else {
                        comparer.PrimaryComparisonType = FileInfoComparisonType.FileName;
                    }
                    break;
                case SizeColumnName:
                    if (comparer.PrimaryComparisonType == FileInfoComparisonType.Size) {
                        comparer.PrimaryOrder = comparer.PrimaryOrder ==
                                                Order.Ascending ? Order.Descending : Order.Ascending;
                    }
                    else {
                        comparer.PrimaryComparisonType = FileInfoComparisonType.Size;
                    }
                    break;
                case ExtensionColumnName:
                    if (comparer.PrimaryComparisonType == FileInfoComparisonType.Extension) {
                        comparer.PrimaryOrder = comparer.PrimaryOrder ==
                                                Order.Ascending ? Order.Descending : Order.Ascending;
                    }
                    else {
                        comparer.PrimaryComparisonType = FileInfoComparisonType.Extension;
                    }
                    break;
                case ModifiedColumnName:
                    if (comparer.PrimaryComparisonType == FileInfoComparisonType.Modified) {
                        comparer.PrimaryOrder = comparer.PrimaryOrder ==
                                                Order.Ascending ? Order.Descending : Order.Ascending;
                    }
                    else {
                        comparer.PrimaryComparisonType = FileInfoComparisonType.Modified;
                    }
                    break;
                case CreatedColumnName:
                    if (comparer.PrimaryComparisonType == FileInfoComparisonType.Created) {
                        comparer.PrimaryOrder = comparer.PrimaryOrder ==
                                                Order.Ascending ? Order.Descending : Order.Ascending;
                    }
                    else {
                        comparer.PrimaryComparisonType = FileInfoComparisonType.Created;
                    }
                    break;
                case AttributeColumnName:
                    if (comparer.PrimaryComparisonType == FileInfoComparisonType.Attribute) {
                        comparer.PrimaryOrder = comparer.PrimaryOrder ==
                                                Order.Ascending ? Order.Descending : Order.Ascending;
                    }
                    else {
                        comparer.PrimaryComparisonType = FileInfoComparisonType.Attribute;
                    }
                    break;
            }
            IndicateColumnSortingMark();
            Sort();
            base.OnColumnClick(e);
        }

        protected override void OnDrawColumnHeader(DrawListViewColumnHeaderEventArgs e)
        {
            // Each header, item and subitem is drawn the default way despite OwnerDraw.
            e.DrawDefault = true;
            base.OnDrawColumnHeader(e);
        }

        protected override void OnDrawItem(DrawListViewItemEventArgs e)
        {
            e.DrawDefault = true;
            base.OnDrawItem(e);
        }

        protected override void OnDrawSubItem(DrawListViewSubItemEventArgs e)
        {
            e.DrawDefault = true;
            base.OnDrawSubItem(e);
        }

        #endregion

        public void LockNavigation()
        {
            // Limits navigation to the current directory and its subdirectories.
            navigationLockPath = path + P.DirectorySeparatorChar;
        }

        public void UnlockNavigation()
        {
            navigationLockPath = null;
        }

        public bool IsAllowToGo(string path)
        {
            // Case-insensitive prefix test; the lock ends with a separator, so a lock of "C:\a\"
            // admits "C:\a\b" but not "C:\ab".
            return (
                string.IsNullOrEmpty(navigationLockPath) ||
                path.StartsWith(navigationLockPath, StringComparison.OrdinalIgnoreCase)
            );
        }

        /// <summary>
        /// Sets the focus of the item based on the name.
        /// </summary>
        /// <param name="name">The file name of the selected object</param>
        public bool SetFocusItemByFileName(string name)
        {
            // Exact, case-sensitive lookup in itemDictionary; a hit is selected and focused, every
            // other item except the focused one is unselected, and it is scrolled into view.
            // Returns false for an unknown name or when EnsureVisible throws.
            ListViewItem item;
            itemDictionary.TryGetValue(name, out item);
            if (item != null) {
                item.Selected = item.Focused = true;
                ClearSelection(false);
                try {
                    EnsureVisible(item);
                }
                catch (ArgumentOutOfRangeException) {
                    return false;
                }
                return true;
            }
            return false;
        }

        public void SelectAll()
        {
            SelectAll(true);
        }

        public void SelectAll(bool check)
        {
            // Selects every item, checking it too when check is set and checkboxes are shown;
            // nothing is unselected.
            foreach (ListViewItem item in Items) {
                item.Selected = true;
                if (check && CheckBoxes) {
                    item.Checked = true;
                }
            }
        }

        public void SelectFiles()
        {
            SelectFiles(true);
        }

        public void SelectFiles(bool check)
        {
            // Adds every non-directory item to the selection, checking it too when check is set.
            foreach (ListViewItem item in Items) {
                if (!((FileInfo)item.Tag).IsDirectory) {
                    item.Selected = true;
                    if (check) {
                        item.Checked = true;
                    }
                }
            }
        }

        public void SelectDirectories()
        {
            SelectDirectories(true);
        }

        public void SelectDirectories(bool check)
        {
            // Adds every directory item to the selection, checking it too when check is set.
            foreach (ListViewItem item in Items) {
                if (((FileInfo)item.Tag).IsDirectory) {
                    item.Selected = true;
                    if (check) {
                        item.Checked = true;
                    }
                }
            }
        }

        public void SelectByExtension(bool check, string ext, bool isDir)
        {
            // Matches P.GetExtension of the name exactly, dot included and case-sensitive
            // (".txt"), among directories when isDir and among files otherwise; matches are added
            // to the selection.
            foreach (ListViewItem item in Items) {
                const FileAttributes dir = (FileAttributes.Directory);
                var attr = ((FileInfo)item.Tag).Attributes & dir;
                if (isDir) {
                    if (attr != dir) {
                        continue;
                    }
                }
                else {
                    if (attr == dir) {
                        continue;
                    }
                }

                if (P.GetExtension(((FileInfo)item.Tag).Name) == ext) {
                    item.Selected = true;
                    if (check) {
                        item.Checked = true;
                    }
                }
            }
        }

        public FileInfo[] Files
        {
            get
            {
                // Copies every entry the provider holds, including ones hidden by the mask or the
                // filters, into a new array.
                if ((directory.Count) >= 0) {
                    var infos = new FileInfo[directory.Count];
                    int i = 0;
                    foreach (FileInfo info in directory) {
                        infos[i] = info;
                        i += 1;
                    }
                    return infos;
                }
                else {
                    return new FileInfo[0];
                }
            }
        }

        /// <summary>
        /// Counts provider entries, not displayed items.
        /// </summary>
        public int FileCount => (directory.Count);

        public string NavigationLockPath
        {
            get => navigationLockPath;
            set
            {
                // Accepts only existing directories and ignores anything else; the value becomes a
                // full path with exactly one trailing separator, and if the current path falls
                // outside it the view moves to it without adding history.
                if (System.IO.Directory.Exists(value)) {
                    navigationLockPath = P.GetFullPath(value).TrimEnd(P.DirectorySeparatorChar) + P.DirectorySeparatorChar
;
                    Application.AddOutput("Locked navigation: " + navigationLockPath);
                    if (!IsAllowToGo(path)) {
                        ChangeDirectory(value, false);
                    }
                }
            }
        }

        public bool NavigationLocked => (!string.IsNullOrEmpty(navigationLockPath));

        public string FileMask
        {
            get
            {
                // Only stored; it takes effect at the next listing.
                return this.fileMask;
            }
            set
            {
                this.fileMask = value;
            }
        }

        // ビュースタイル
        public new View View
        {
            // Image lists depend on icon size, so they are rebuilt whenever the view changes while
            // icons are shown.
            get => base.View;
            set {
                base.View = value;
                if (showIcon) {
                    InitializeImageList();
                }
            }
        }

        public bool ShowIcon
        {
            get => showIcon;
            set {
                // Rebuilds or detaches the image lists at once.
                showIcon = value;
                InitializeImageList();
            }
        }

        public string[] SelectedFiles
        {
            // Checked items win over selection: if anything is checked only checked paths are
            // returned. Returns an empty array, not null, when nothing is chosen.
            get
            {
                int i = 0;
                if (CheckedItems.Count > 0) {
                    var fileNames = new string[CheckedItems.Count];
                    foreach (ListViewItem item in CheckedItems) {
                        fileNames[i++] = ((FileInfo)item.Tag).FullName;
                    }
                    return fileNames;
                }
                else if (SelectedItems.Count > 0) {
                    var fileNames = new string[SelectedItems.Count];
                    foreach (ListViewItem item in SelectedItems) {
                        fileNames[i++] = ((FileInfo)item.Tag).FullName;
                    }
                    return fileNames;
                }
                else {
                    return new string[0];
                }
            }
        }

        public FileInfo[] SelectedFileInfos
        {
            // Same precedence as SelectedFiles, returning the FileInfo objects; a
            // NullReferenceException while reading the collections yields an empty array.
            get
            {
                int i = 0;

                FileInfo[] retval;
                try {
                    if (CheckedItems.Count > 0) {
                        retval = new FileInfo[CheckedItems.Count];
                        foreach (ListViewItem item in CheckedItems) {
                            retval[i++] = (FileInfo)item.Tag;
                        }
                        return retval;
                    }
                    else if (SelectedItems.Count > 0) {
                        retval = new FileInfo[SelectedItems.Count];
                        foreach (ListViewItem item in SelectedItems) {
                            retval[i++] = (FileInfo)item.Tag;
                        }
                        return retval;
                    }
                    else {
                        return new FileInfo[0];
                    }
                }
                catch (System.NullReferenceException) {
                    retval = new FileInfo[0];
                }
                return retval;
            }
        }

        public int SelectedFileCount
        {
            // Count under the same checked-over-selected rule; 0 if the collections throw
            // NullReferenceException.
            get
            {
                try {
                    if (CheckedItems.Count > 0) {
                        return CheckedItems.Count;
                    }
                    return SelectedItems.Count;
                }
                catch (System.NullReferenceException) {
                    return 0;
                }
            }
        }

        public string FocusedFile
        {
            get
            {
                // Full path of the focused entry, or null when nothing has focus.
                var item = FocusedItem;
                if (item != null) {
                    return ((FileInfo)item.Tag).FullName;
                }
                else {
                    return null;
                }
            }
        }

        public string FocusedFileName
        {
            get
            {
                // Name only, or null when nothing has focus.
                var item = FocusedItem;
                if (item != null) {
                    return ((FileInfo)item.Tag).Name;
                }
                else {
                    return null;
                }
            }
        }

        public FileInfo FocusedFileInfo
        {
            get
            {
                var item = FocusedItem;
                if (item != null) {
                    return (FileInfo)item.Tag;
                }
                else {
                    return null;
                }
            }
        }

        // チェックボックスカラムが表示されているかどうか
        public new bool CheckBoxes
        {
            // Forced to false when the base reports no checkbox support.
            get => base.CheckBoxes;
            set {
                if (SupportCheckBoxes) {
                    base.CheckBoxes = value;
                }
                else {
                    base.CheckBoxes = false;
                }
            }
        }

        /// <summary>
        /// Copies of the history stacks, so callers cannot change them.
        /// </summary>
        public string[] ForwardHistory => history.ForwardStack.ToArray();

        public string[] BackHistory => history.BackStack.ToArray();

        public int LimitHistoryCount
        {
            get
            {
                return history.LimitCount;
            }
            set
            {
                history.LimitCount = value;
            }
        }

        public FileInfoComparer FileInfoComparer
        {
            // Swaps the comparer inside the existing ListViewItemComparer, redraws the sort mark,
            // resorts and scrolls to the focused item.
            get => ((ListViewItemComparer)ListViewItemSorter).Comparer;
            set {
                ((ListViewItemComparer)ListViewItemSorter).Comparer = value;
                IndicateColumnSortingMark(value);
                Sort();
                if (FocusedItem != null) {
                    EnsureVisible(FocusedItem);
                }
            }
        }

        public bool IsBusy => false;

        public FileFilterCollection FileFilters => this.fileFilters;

        public LogicalOperation FileFilterMode
        {
            get => this.fileFilterMode;
            set => this.fileFilterMode = value;
        }


        #region events

        // PathChanged events
        public event PathChangedEventHandler PathChanged
        {
            // Handlers are kept in Control.Events under the static keys.
            add => Events.AddHandler(pathChangedKey, value);
            remove => Events.RemoveHandler(pathChangedKey, value);
        }

        // FileChanged events
        public event DirectoryFileEventHandler FileChanged
        {
            add => Events.AddHandler(fileChangedKey, value);
            remove => Events.RemoveHandler(fileChangedKey, value);
        }

        // FileCreated events
        public event DirectoryFileEventHandler FileCreated
        {
            add => Events.AddHandler(fileCreatedKey, value);
            remove => Events.RemoveHandler(fileCreatedKey, value);
        }

        // FileDeleted events
        public event FileSystemEventHandler FileDeleted
        {
            add => Events.AddHandler(fileDeletedKey, value);
            remove => Events.RemoveHandler(fileDeletedKey, value);
        }

        // FileRenamed events
        public event DirectoryFileRenamedEventHandler FileRenamed
        {
            add => Events.AddHandler(fileRenamedKey, value);
            remove => Events.RemoveHandler(fileRenamedKey, value);
        }

        #endregion

        protected virtual void OnPathChanged(PathChangedEventArgs e)
        {
            // Raised from ChangeDirectory's finally, including after a failed change.
            if (Events[pathChangedKey] is PathChangedEventHandler eh) {
                eh(this, e);
            }
        }

        protected virtual void OnFileChanged(DirectoryFileEventArgs e)
        {
            // Raised during ProcessAutoRefreshing while the batch is being collected, before the
            // view's items are updated.
            if (Events[fileChangedKey] is DirectoryFileEventHandler eh) {
                eh(this, e);
            }
        }

        protected virtual void OnFileCreated(DirectoryFileEventArgs e)
        {
            if (Events[fileCreatedKey] is DirectoryFileEventHandler eh) {
                eh(this, e);
            }
        }

        protected virtual void OnFileDeleted(FileSystemEventArgs e)
        {
            if (Events[fileDeletedKey] is FileSystemEventHandler eh) {
                eh(this, e);
            }
        }

        protected virtual void OnFileRenamed(DirectoryFileRenamedEventArgs e)
        {
            if (Events[fileRenamedKey] is DirectoryFileRenamedEventHandler eh) {
                eh(this, e);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Runs once: stops the shared size calculation and disposes the container (watcher
            // provider and refresh server); base disposal runs every time. calculatingFile is
            // static, so this stops the running calculation even if another view started it.
            if (!disposed) {
                if (disposing) {
                    StopCalculating();
                    container.Dispose();
                }
                disposed = true;
            }
            base.Dispose(disposing);
        }

        public Drawing.Point FocusedItemPosition
        {
            get
            {
                // (0,0) when nothing has focus.
                var item = FocusedItem;
                if (item != null) {
                    return item.Position;
                }
                else {
                    return new Drawing.Point(0, 0);
                }
            }
        }

        public bool UseSimpleIcon
        {
            // Affects only icon requests queued after the change.
            get => useSimpleIcon;
            set
            {
                useSimpleIcon = value;
            }
        }

        private bool Disabled
        {
            // Greys the background to the Control color while the path cannot be shown, saving and
            // restoring the previous BackColor. Ignored when a background image is set or the
            // value doesn't change, so the color is saved only on a real switch from false to
            // true.
            get => disabled;
            set
            {
                if (BackgroundImage != null || disabled == value) {
                    return;
                }
                disabled = value;
                if (disabled) {
                    backColorToRestore = BackColor;
                    BackColor = Drawing.Color.FromKnownColor(Drawing.KnownColor.Control);
                }
                else {
                    BackColor = backColorToRestore.Value;
                    backColorToRestore = null;
                }
            }
        }

        public int WatcherBufferSize
        {
            // Reads and writes the concrete Directory's buffer; returns 0 and ignores writes for
            // other providers.
            get
            {
                var dir = directory as Directory;
                if (dir != null) {
                    return dir.WatcherBufferSize;
                }
                return 0;
            }
            set
            {
                var dir = directory as Directory;
                if (dir != null) {
                    dir.WatcherBufferSize = value;
                }
            }
        }

        public FileGrouping Grouping
        {
            // Setting relists at once, since groups are assigned in BuildItem.
            get => grouping;
            set
            {
                grouping = value;
                RefreshList();
            }
        }

        internal static FileInfo GetFileInfo(ListViewItem item)
        {
            // Each item's Tag is the FileInfo stored by BuildItem.
            return (FileInfo)item.Tag;
        }

        public void SelectByFileFilter(FileFilterCollection collection, LogicalOperation mode, bool check)
        {
            // Adds matching items to the selection, checking them too when check is set; other
            // selections stay.
            foreach (ListViewItem item in Items) {
                var info = GetFileInfo(item);
                if (collection.IsMatch(info, mode)) {
                    item.Selected = true;
                    if (check) {
                        item.Checked = true;
                    }
                }
            }
        }

        public void ClearSelection(bool check)
        {
            // Keeps the focused item selected, unselects the rest, and unchecks all items when
            // check is set.
            foreach (ListViewItem item in Items) {
                if (!item.Focused) {
                    item.Selected = false;
                }
                if (check) {
                    item.Checked = false;
                }
            }
        }

        #region コマンド

        public void Check()
        {
            // Toggles checks on the selection as a group: if any selected item is checked, all
            // become unchecked, otherwise all become checked; e.g. three selected with one checked
            // leaves all three unchecked. The selection is copied into an array before any Checked
            // value changes.
            if (CheckBoxes && SelectedItems.Count > 0) {
                var items = new ListViewItem[SelectedItems.Count];
                bool check = true;
                int i = 0;
                foreach (ListViewItem item in SelectedItems) {
                    items[i] = item;
                    if (item.Checked) {
                        check = false;
                    }
                    i += 1;
                }
                foreach (ListViewItem item in items) {
                    item.Checked = check;
                }
            }
        }

        public void CheckAndDown()
        {
            // Toggles the selection's checks, moves focus down one (staying put on the last item),
            // then leaves only the focused item selected; a null FocusedItem is swallowed.
            Check();
            int next = FocusedItemIndex + 1;
            if (next < Items.Count) {
                FocusedItemIndex = next;
            }
            ClearSelection(false);
            try {
                FocusedItem.Selected = true;
            }
            catch (System.NullReferenceException) {
            }
        }

        public void BeginEdit()
        {
            // Starts in-place editing of the focused item; OnAfterLabelEdit carries out the
            // rename.
            var item = FocusedItem;
            if (item != null) {
                item.BeginEdit();
            }
        }

        public void CalculateDirectoryFileSize(CalculateDirectoryMode mode)
        {
            // FocusedFile queues the focused item when a calculation is running and starts it
            // otherwise; All queues every item and starts draining. Non-directories are dropped as
            // they are taken from the queue. The callee re-enters StaticSyncObject, which Monitor
            // allows on the same thread.
            lock (StaticSyncObject) {
                switch (mode) {
                    case CalculateDirectoryMode.FocusedFile:
                        var item = FocusedItem;
                        if (item != null) {
                            if (calculatingFile != null) {
                                itemsToCalculate.Enqueue(item);
                            }
                            else {
                                CalculateDirectoryFileSize(item);
                            }
                        }
                        break;
                    case CalculateDirectoryMode.All:
                        foreach (ListViewItem item2 in Items) {
                            itemsToCalculate.Enqueue(item2);
                        }
                        while (itemsToCalculate.Count > 0 && calculatingFile == null) {
                            CalculateDirectoryFileSize(itemsToCalculate.Dequeue());
                        }
                        break;
                }
            }
        }

        public void CalculateDirectoryFileSize(string dirName)
        {
            // Looks the item up by exact name and starts its calculation; an unknown name does
            // nothing.
            ListViewItem item;
            itemDictionary.TryGetValue(dirName, out item);
            if (item != null) {
                CalculateDirectoryFileSize(item);
            }
        }

        private static void CalculateDirectoryFileSize(ListViewItem item)
        {
            // Starts an asynchronous size walk for a directory item still in a view and records it
            // as calculatingFile. Progress stops the walk if the item has left its view, logs
            // errors passed in UserState, and otherwise rewrites the Size cell from info.Length as
            // it grows. Completion clears calculatingFile and starts the next queued item.
            lock (StaticSyncObject) {
                var info = (FileInfo)item.Tag;
                if (!info.IsDirectory || item.ListView == null) {
                    return;
                }
                calculatingFile = info;
                // A fresh object keys this calculation's status-bar progress entry, keeping it
                // apart from other progress sources.
                object obj = new object();
                info.CalculateDirectoryFileSize(
                    (sender, e) => {
                        if (item.ListView == null) {
                            info.StopCalculating();
                            return;
                        }

                        Application.MainForm.StatusBar.Progress.Report(
                            obj, e.ProgressPercentage
                            );
                        if (e.UserState is Exception ex) {
                            // An error occurred, pass it along to the error output
                            Application.AddOutput(ex.Message);
                        }
                        else {
                            // もしかすると、Nullかも・・・
                            ListViewItem.ListViewSubItem sizeSubItem = item.SubItems[SizeColumnName];
                            if (sizeSubItem != null) {
                                sizeSubItem.Text = StringEx.GetFileSizeString(info.Length, ApplicationConfig.FilerOption.FileSizeScale, ApplicationConfig.FilerOption.ByteScalePrefix);
                            }
                        }
                    }, delegate (object o, RunWorkerCompletedEventArgs e) {
                        lock (StaticSyncObject) {
                            Application.MainForm.StatusBar.Progress.Complete(obj);
                            calculatingFile = null;
                            // Start subsequent process
                            while (itemsToCalculate.Count > 0 && calculatingFile == null) {
                                CalculateDirectoryFileSize(itemsToCalculate.Dequeue());
                            }
                        }
                    });
                Application.MainForm.StatusBar.Progress.Start(obj);
            }
        }

        public void StopCalculating()
        {
            // Stops whichever calculation is running, whichever view started it.
            lock (StaticSyncObject) {
                if (calculatingFile != null) {
                    calculatingFile.StopCalculating();
                }
            }
        }

        public void CancelAsync()
        {
        }

        #endregion

        public string Path
        {
            // The getter returns the directory without a trailing separator; the setter navigates
            // with a history entry when the lock allows it and beeps otherwise.
            get => path;
            set
            {
                if (IsAllowToGo(value)) {
                    ChangeDirectory(value, true);
                }
                else {
                    Application.MainForm.MessageBeep(MessageBeep.Error);
                }
            }
        }

        #region Column

        /// <summary>
        /// Adapts a FileInfoComparer to the ListView's non-generic IComparer by comparing the
        /// items' Tag objects; the inner comparer can be swapped without replacing this object.
        /// </summary>
        internal class ListViewItemComparer : IComparer
        {
            private FileInfoComparer comparer;

            public ListViewItemComparer(FileInfoComparer comparer)
            {
                this.comparer = comparer;
            }

            public FileInfoComparer Comparer
            {
                get => comparer;
                set => comparer = value;
            }

            public int Compare(object x, object y)
            {
                return comparer.Compare(
                 (FileInfo)((ListViewItem)x).Tag, (FileInfo)((ListViewItem)y).Tag
                 );
            }
        }

        #endregion
    }
}
