/*
 * Wraps a FolderView list in a user control that adds a read-only address line above it and a
 * status strip below it, and passes most public members straight through to the view. Path changes
 * and navigation-lock changes refresh the address line, drive figures and status text at once.
 * File-system events and selection or check changes only start refreshDelayProcess. Its callback
 * re-reads drive space on a pool thread while the main form is active, then marshals
 * RefreshStatusBar back to the UI thread. Drive figures are shared fields guarded by
 * driveInfoSyncObject. Child controls, the delay process, the message queue and any Migemo
 * instance are registered in container and disposed with it.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Design;
using System.ComponentModel;
using Ralvovel.Forms;
using Ralvovel.IO;
using Ralvovel.Utilities;
using static Ralvovel.Resource;

namespace Ralvovel.Controls
{
	public class Filer : UserControl
	{
		/// <summary>
		/// Borderless, read-only, single-line text box docked to the top. It starts in the plain
		/// control color until Highlight or Unhighlight switches it to the active or inactive
		/// caption system colors.
		/// </summary>
		private class AddressBarControl : TextBox
		{
			public AddressBarControl ()
			{
				BackColor = Color.FromKnownColor (KnownColor.Control);
				BorderStyle = BorderStyle.None;
				ReadOnly = true;
				Dock = DockStyle.Top;
				Multiline = false;
				TabStop = false;
			}

			public void Highlight ()
			{
				BackColor = Color.FromKnownColor (KnownColor.ActiveCaption);
				ForeColor = Color.FromKnownColor (KnownColor.ActiveCaptionText);
			}

			public void Unhighlight ()
			{
				BackColor = Color.FromKnownColor (KnownColor.InactiveCaption);
				ForeColor = Color.FromKnownColor (KnownColor.InactiveCaptionText);
			}
		}

		/// <summary>
		/// Status strip whose properties map one-to-one onto its items: a stretching text label,
		/// filter and lock icons, a clickable drive name, three space labels and a usage bar.
		/// </summary>
		private class StatusBarControl : StatusStrip
		{
			private ToolStripStatusLabel label = new ToolStripStatusLabel ();
			private ToolStripStatusLabel filterIcon = new ToolStripStatusLabel ();
			private ToolStripStatusLabel navLockIcon = new ToolStripStatusLabel ();
			private ToolStripButton driveNameControl = new ToolStripButton ();
			private ToolStripStatusLabel driveUsingSpaceLabel = new ToolStripStatusLabel ();
			private ToolStripStatusLabel driveFreeSpaceLabel = new ToolStripStatusLabel ();
			private ToolStripStatusLabel driveTotalSpaceLabel = new ToolStripStatusLabel ();
			private ToolStripProgressBar driveUsageBar = new ToolStripProgressBar ();

			public StatusBarControl ()
			{
				GripStyle = ToolStripGripStyle.Hidden;
				SizingGrip = false;

				// Spring makes the label take all leftover width, so every item added after it is
				// pushed to the right.
				label.Spring = true;
				label.TextAlign = ContentAlignment.MiddleLeft;
				Items.Add (label);

				// Both icons start hidden; the Filtered and NavigationLocked properties only
				// toggle their visibility.
				filterIcon.Text = "";
				filterIcon.Visible = false;
				filterIcon.Image = Shell.GetIconImage (StringEx.JoinPath (Resource.Path.ResourceDirectory, "Filter.ico"), IconSize.Small);
				Items.Add (filterIcon);

				navLockIcon.Text = "";
				navLockIcon.Visible = false;
				navLockIcon.Image = Shell.GetIconImage (StringEx.JoinPath (Resource.Path.ResourceDirectory, "Lock.ico"), IconSize.Small);
				Items.Add (navLockIcon);

				// Filer.RefreshStatusBar fills in this button's text and image; clicking it calls
				// FilerForm.LogDisk.
				driveNameControl.Click += new EventHandler ((sender, e) => FilerForm.LogDisk ());
				Items.Add (driveNameControl);

				driveUsingSpaceLabel.TextAlign = ContentAlignment.MiddleLeft;
				Items.Add (driveUsingSpaceLabel);

				driveFreeSpaceLabel.TextAlign = ContentAlignment.MiddleLeft;
				Items.Add (driveFreeSpaceLabel);

				driveTotalSpaceLabel.TextAlign = ContentAlignment.MiddleLeft;
				Items.Add (driveTotalSpaceLabel);

				// The 0 to 100 range matches what GraphPercentage accepts.
				driveUsageBar.Alignment = ToolStripItemAlignment.Right;
				driveUsageBar.Maximum = 100;
				driveUsageBar.Minimum = 0;
				driveUsageBar.Visible = true;
				driveUsageBar.Style = ProgressBarStyle.Continuous;
				driveUsageBar.MarqueeAnimationSpeed = Int32.MaxValue;
				Items.Add (driveUsageBar);
			}

			public override string Text
			{
				get { return label.Text; }
				set { label.Text = value; }
			}

			public bool Filtered
			{
				get { return filterIcon.Visible; }
				set { filterIcon.Visible = value; }
			}

			public bool NavigationLocked
			{
				get { return navLockIcon.Visible; }
				set { navLockIcon.Visible = value; }
			}

			public string DriveName
			{
				get { return driveNameControl.Text; }
				set { driveNameControl.Text = value; }
			}

			public Image DriveIcon
			{
				get { return driveNameControl.Image; }
				set { driveNameControl.Image = value; }
			}

			public string DriveUsingSpace
			{
				get { return driveUsingSpaceLabel.Text; }
				set { driveUsingSpaceLabel.Text = value; }
			}

			public string DriveFreeSpace
			{
				get { return driveFreeSpaceLabel.Text; }
				set { driveFreeSpaceLabel.Text = value; }
			}

			public string DriveTotalSpace
			{
				get { return driveTotalSpaceLabel.Text; }
				set { driveTotalSpaceLabel.Text = value; }
			}

			/// <summary>
			/// Values outside 0 to 100 throw before the bar is touched; a valid value also sets the
			/// bar text, for example 42 becomes "42 %".
			/// </summary>
			public int GraphPercentage
			{
				get { return driveUsageBar.Value; }
				set
				{
					if (value < 0 || value > 100)
						throw new ArgumentOutOfRangeException ();

					driveUsageBar.Value = value;
					driveUsageBar.Text = value.ToString () + " %";
				}
			}

			public bool ShowDiskUsageGraph
			{
				get { return driveUsageBar.Visible; }
				set { driveUsageBar.Visible = value; }
			}
		}

		/// <summary>
		/// Fallback text shown in the drive fields before the first successful drive read and after
		/// an IO or argument failure.
		/// </summary>
		private const string unknownString = "unknown";

		private FolderView folderView;
		/// <summary>
		/// Byte counts taken from DriveInfo. RefreshDriveInfo writes them, possibly on a pool
		/// thread, and RefreshStatusBar reads them; both hold driveInfoSyncObject. While totalSize
		/// is still 0, the usage graph shows 100.
		/// </summary>
		private decimal freeSpace;
		private decimal totalSize;

		private AddressBarControl addressBar = new AddressBarControl ();
		private StatusBarControl statusBar = new StatusBarControl ();
		/// <summary>
		/// Exists only between BeginIncrementalSearch and the end of that search; null means the
		/// plain matcher is in use.
		/// </summary>
		private Migemo migemo;
		private bool useMigemo;
		/// <summary>
		/// Regex text produced by migemo for the current search text in
		/// IncrementalSearchingListener, and consumed by MatchFind.
		/// </summary>
		private string migemoPattern;

		private string volumeLabel = unknownString;
		private string usingSpaceString = unknownString;
		private string freeSpaceString = unknownString;
		private string spaceString = unknownString;
		private bool showAutoRefreshMessage;

		/// <summary>
		/// Auto-refresh messages are queued here instead of being written straight from the file
		/// events, and are handed to Application.AddOutput when the server processes its queue.
		/// </summary>
		private QueueServer<string> autoRefreshMessageQueueServer = new QueueServer<string> ();
		private DelayProcess refreshDelayProcess = new DelayProcess ();

		/// <summary>
		/// Owns the child controls, the delay process, the queue server and any live Migemo, so
		/// that Dispose can release them all in one call.
		/// </summary>
		private IContainer container = new Container ();

		private readonly object driveInfoSyncObject = new object ();

		private bool disposed;

		/// <summary>
		/// A null path throws before any control is built. folderView must exist before the three
		/// refresh calls, because each of them reads its path or selection.
		/// </summary>
		public Filer (string path)
		{
			if (path == null)
				throw new ArgumentNullException ();

			// Layout stays suspended while controls and handlers are added, and resumes once at
			// the end.
			SuspendLayout ();

			Dock = DockStyle.Fill;
			BorderStyle = BorderStyle.FixedSingle;

			if (ApplicationConfig.FilerOption.FilerFont != null)
				Font = ApplicationConfig.FilerOption.FilerFont.GetFont ();
			else
				Font = SystemFonts.MessageBoxFont;

			statusBar.ShowDiskUsageGraph = ApplicationConfig.FilerOption.ShowDiskUsageGraph;

			folderView = new FolderView (path);
			folderView.BorderStyle = BorderStyle.None;

			// These first refreshes run synchronously on the constructing thread, so the drive is
			// queried once during construction.
			RefreshAddressBar ();
			RefreshDriveInfo ();
			RefreshStatusBar ();

			// folderView is added first so that, as the Fill control, it takes only the space left
			// after the address bar and status strip have docked.
			Controls.Add (folderView);
			Controls.Add (addressBar);
			Controls.Add (statusBar);

			container.Add (folderView);
			container.Add (addressBar);
			container.Add (statusBar);

			folderView.IncrementalSearched +=
				new IncrementalSearchedEventHandler (IncrementalSearchedListener);
			folderView.BackSpacedIncrementalSearch +=
				new BackSpacedIncrementalSearchEventHandler (BackSpacedIncrementalSearchListener);
			folderView.QuitedIncrementalSearch += new EventHandler (QuitedIncrementalSearchingListener);
			folderView.IncrementalSearching +=
				new IncrementalSearchingEventHandler (IncrementalSearchingListener);
			// Check and selection changes share one listener that restarts the delayed status
			// refresh.
			folderView.ItemChecked += new ItemCheckedEventHandler (RequireRefreshStatusBarEventListener);
			folderView.ItemSelectionChanged +=
				new ListViewItemSelectionChangedEventHandler (RequireRefreshStatusBarEventListener);
			folderView.PathChanged += new PathChangedEventHandler (FolderViewPathChangedEventListener);
			folderView.FileChanged += new DirectoryFileEventHandler (FolderViewFileChangedEventListener);
			folderView.FileCreated += new DirectoryFileEventHandler (FolderViewFileCreatedEventListener);
			folderView.FileDeleted += new FileSystemEventHandler (FolderViewFileDeletedEventListener);
			folderView.FileRenamed += new DirectoryFileRenamedEventHandler (FolderViewFileRenamedEventListener);
			folderView.DoubleClick += new EventHandler (FolderViewDoubleClickEventListener);
			folderView.ColumnWidthChanging +=
				new ColumnWidthChangingEventHandler (FolderViewColumnWidthChangingEventListener);

			container.Add (refreshDelayProcess);
			// Interval is 320 plus 0 to 7 ms, so each Filer runs on a slightly different period.
			// The delayed Process event and the periodic Tick event both run the same callback.
			refreshDelayProcess.Interval = 320 + Application.Random.Next (8);
			refreshDelayProcess.EnableTick = true;
			refreshDelayProcess.TickPerTimerTickCount = 10; // 320 * 10 = 3200 ms
			refreshDelayProcess.Process += new EventHandler (RefreshDelayProcessCallback);
			refreshDelayProcess.Tick += new EventHandler (RefreshDelayProcessCallback);
			refreshDelayProcess.StartTimer ();

			container.Add (autoRefreshMessageQueueServer);
			// Interval here is 313 to 320 ms, because Random.Next(8) returns 0 to 7.
			autoRefreshMessageQueueServer.Interval = 320 - Application.Random.Next (8);
			autoRefreshMessageQueueServer.ProcessQueue +=
				new ProcessQueueEventHandler<string> (AutoRefreshMessageProcessQueueEventListener);

			// Taken from configuration only at construction; later changes go through the
			// property.
			ShowAutoRefreshMessage = ApplicationConfig.FilerOption.ShowAutoRefreshMessage;

			ResumeLayout ();
		}

		/// <summary>
		/// Any pending delayed run is aborted, because the synchronous refresh that follows already
		/// covers it.
		/// </summary>
		private void FolderViewPathChangedEventListener (object sender, PathChangedEventArgs e)
		{
			refreshDelayProcess.Abort ();
			RefreshAddressBar ();
			RefreshDriveInfo ();
			RefreshStatusBar ();
		}

		/// <summary>
		/// When auto-refresh messages are enabled, the file's full path is queued for output.
		/// RequireRefreshStatusBar then starts the delay without first stopping an already queued
		/// run.
		/// </summary>
		private void FolderViewFileChangedEventListener (object sender, FileSystemEventArgs e)
		{
			if (showAutoRefreshMessage)
				autoRefreshMessageQueueServer.Enqueue (
					String.Format (Language.Get ("AutoRefreshMessageChanged"), e.FullPath));

			RequireRefreshStatusBar ();
		}

		private void FolderViewFileCreatedEventListener (object sender, FileSystemEventArgs e)
		{
			if (showAutoRefreshMessage)
				autoRefreshMessageQueueServer.Enqueue (
					String.Format (Language.Get ("AutoRefreshMessageCreated"), e.FullPath));

			RequireRefreshStatusBar ();
		}

		private void FolderViewFileDeletedEventListener (object sender, FileSystemEventArgs e)
		{
			if (showAutoRefreshMessage)
				autoRefreshMessageQueueServer.Enqueue (
					String.Format (Language.Get ("AutoRefreshMessageDeleted"), e.FullPath));

			RequireRefreshStatusBar ();
		}

		/// <summary>
		/// The message gets both the old full path and the new name.
		/// </summary>
		private void FolderViewFileRenamedEventListener (object sender, RenamedEventArgs e)
		{
			if (showAutoRefreshMessage)
				autoRefreshMessageQueueServer.Enqueue (
					String.Format (Language.Get ("AutoRefreshMessageRenamed"), e.OldFullPath, e.Name));

			RequireRefreshStatusBar ();
		}

		/// <summary>
		/// A double-click runs the "open" action in the "filer" context, with this Filer as the
		/// target.
		/// </summary>
		private void FolderViewDoubleClickEventListener (object sender, EventArgs e)
		{
			ActionManager.DoAction ("open", "filer", this);
		}

		/// <summary>
		/// Copies e.NewWidth to column e.ColumnIndex of every Filer in every FilerForm except this
		/// one, so the left and right panes of all windows keep the same widths.
		/// </summary>
		private void FolderViewColumnWidthChangingEventListener (object sender, ColumnWidthChangingEventArgs e)
		{
			// 既に表示されている FilerForm の Column 幅も変更する
			foreach (FilerForm form in Ralvovel.Application.MainForm.FilerForms) {
				if (form.DoubleWindowFiler.LeftFiler != this)
					form.DoubleWindowFiler.LeftFiler.folderView.Columns[e.ColumnIndex].Width = e.NewWidth;

				if (form.DoubleWindowFiler.RightFiler != this)
					form.DoubleWindowFiler.RightFiler.folderView.Columns[e.ColumnIndex].Width = e.NewWidth;
			}
		}

		/// <summary>
		/// If a delayed run is already queued, it is stopped before a new one starts, so bursts of
		/// selection or check changes keep pushing the refresh back.
		/// </summary>
		private void RequireRefreshStatusBarEventListener (object sender, EventArgs e)
		{
			if (refreshDelayProcess.Queued)
				refreshDelayProcess.Stop ();

			refreshDelayProcess.Start ();
		}

		private void RequireRefreshStatusBar ()
		{
			refreshDelayProcess.Start ();
		}

		/// <summary>
		/// Does nothing while the main form is inactive. The drive query runs on a pool thread, and
		/// the status bar is then updated through BeginInvoke, since controls may only be touched
		/// on the UI thread. BeginInvoke throws InvalidOperationException when the window handle
		/// does not exist (for example, after disposal), and that case is ignored.
		/// </summary>
		private void RefreshDelayProcessCallback (object sender, EventArgs e)
		{
			// ステータスバーを更新する前に、現在のドライブ情報を更新する。
			if (Ralvovel.Application.MainForm.IsActive) {
				ThreadPool.QueueUserWorkItem (delegate (object obj)
				{
					RefreshDriveInfo ();
					try {
						BeginInvoke (new MethodInvoker (() => RefreshStatusBar ()));
					} catch (InvalidOperationException) {
					}
				});
			}
		}

		private void AutoRefreshMessageProcessQueueEventListener (object sender,
			ProcessQueueEventArgs<string> e)
		{
			Ralvovel.Application.AddOutput (e.Item);
		}

		/// <summary>
		/// A new pattern is built only when the text reaches UseMigemoSearchLength and a Migemo
		/// instance exists. Shorter text keeps the old pattern, which MatchFind does not use for
		/// short text.
		/// </summary>
		private void IncrementalSearchingListener (object sender, IncrementalSearchingEventArgs e)
		{
			if (e.Text.Length >= ApplicationConfig.FilerOption.UseMigemoSearchLength
				&& migemo != null)
				migemoPattern = migemo.GetPattern (e.Text);
		}

		/// <summary>
		/// Builds text such as "MigemoIncSearch[Found]: ab / Item: abc.txt". A miss drops the item
		/// part and also sounds the error beep.
		/// </summary>
		private void IncrementalSearchedListener (object sender, IncrementalSearchedEventArgs e)
		{
			StringBuilder messageBuilder = new StringBuilder ();

			if (migemo != null)
				messageBuilder.Append ("Migemo");

			messageBuilder.Append ("IncSearch[");

			if (e.Matched) {
				messageBuilder.Append ("Found]: " + e.Text + " / Item: " + e.Item.Text);
			} else {
				messageBuilder.Append ("NotFound]: " + e.Text);
				Ralvovel.Application.MainForm.MessageBeep (MessageBeep.Error);
			}

			Ralvovel.Application.MainForm.StatusBar.Text = messageBuilder.ToString ();
		}

		/// <summary>
		/// Shows the focused file name, or clears the main status bar when nothing is focused.
		/// </summary>
		private void QuitedIncrementalSearchingListener (object sender, EventArgs e)
		{
			string file = folderView.FocusedFileName;

			if (file != null)
				Ralvovel.Application.MainForm.StatusBar.Text = file;
			else
				Ralvovel.Application.MainForm.StatusBar.Text = "";

			// The Migemo instance is removed from container before being disposed, so container
			// never disposes it a second time. Clearing Matching returns the view to plain
			// matching for the next search.
			if (useMigemo && migemo != null) {
				container.Remove (migemo);
				migemo.Dispose ();
				migemo = null;
				folderView.Matching = null;
			}
		}

		private void BackSpacedIncrementalSearchListener (object sender, IncrementalSearchEventArgs e)
		{
			Ralvovel.Application.MainForm.StatusBar.Text = "IncSearch[DeletedChar]: " + e.Text;
		}

		/// <summary>
		/// The list reloads at once, but the status bar update is only scheduled.
		/// </summary>
		public void RefreshList ()
		{
			folderView.RefreshList ();
			RequireRefreshStatusBar ();
		}

		/// <summary>
		/// Builds the path, a separator and then FileMask. Under a navigation lock, the path is
		/// shown relative to the lock path with a leading ".". For example, with lock path
		/// "C:\Work\" (8 characters) and path "C:\Work\Sub", Substring(7) gives "\Sub", so the line
		/// starts ".\Sub".
		/// </summary>
		private void RefreshAddressBar ()
		{
			StringBuilder addressBuilder = new StringBuilder ();

			if (folderView.NavigationLocked)
				addressBuilder.Append ("." + folderView.Path.Substring (
					folderView.NavigationLockPath.Length - 1));
			else
				addressBuilder.Append (folderView.Path);

			addressBuilder.Append (System.IO.Path.DirectorySeparatorChar);
			addressBuilder.Append (folderView.FileMask);

			addressBar.Text = addressBuilder.ToString ();
		}

		/// <summary>
		/// Runs only on the UI thread (from the constructor, from event handlers, or through
		/// BeginInvoke). The lock stops a pool-thread RefreshDriveInfo from changing the drive
		/// fields halfway through.
		/// </summary>
		private void RefreshStatusBar ()
		{
			lock (driveInfoSyncObject) {
				// 選択ファイルのファイルサイズ
				decimal selectedFileSize = new decimal (0);
				int dirCount = 0;

				try {
					// A Length of -1 marks an entry counted as a directory; every other entry adds
					// its size. If the decimal sum overflows, the loop stops and the partial sum
					// is kept.
					foreach (Ralvovel.IO.FileInfo fileInfo in folderView.SelectedFileInfos)
						if (fileInfo.Length != -1)
							selectedFileSize += fileInfo.Length;
						else
							dirCount++;
				} catch (OverflowException) {
				}

				// ステータスバーの文字列を作成
				StringBuilder statusStringBuilder = new StringBuilder ();
				// Produces text such as "5 / 40 (<size> + 2)" for 5 selected of 40 entries, 2 of
				// them directories. The " + n" part is left out when no directory is selected.
				statusStringBuilder.Append (folderView.SelectedFileCount);
				statusStringBuilder.Append (" / ");
				statusStringBuilder.Append (folderView.FileCount.ToString ());
				statusStringBuilder.Append (" (");
				statusStringBuilder.Append (StringEx.GetFileSizeString (selectedFileSize,
					ApplicationConfig.FilerOption.FileSizeScale, ApplicationConfig.FilerOption.ByteScalePrefix));

				if (dirCount > 0) {
					statusStringBuilder.Append (" + ");
					statusStringBuilder.Append (dirCount);
				}

				statusStringBuilder.Append (")");

				// Used percentage, truncated by the int cast: 25 free of 100 gives 100 - 25 = 75.
				// A zero total, meaning never read or failed, shows 100 and avoids a division by
				// zero.
				if (totalSize > 0) {
					statusBar.GraphPercentage = (int)(100M - ((freeSpace / totalSize) * 100M));
				} else {
					statusBar.GraphPercentage = 100;
				}

				statusBar.Text = statusStringBuilder.ToString ();

				statusBar.Filtered = folderView.FileFilters.Count > 0;
				statusBar.NavigationLocked = folderView.NavigationLocked;

				statusBar.DriveName = volumeLabel;
				statusBar.DriveUsingSpace = usingSpaceString;
				statusBar.DriveFreeSpace = freeSpaceString;
				statusBar.DriveTotalSpace = spaceString;

				// The previous icon image is disposed before a new one replaces it.
				if (statusBar.DriveIcon != null)
					statusBar.DriveIcon.Dispose ();

				// Appending a separator lets a bare drive path such as "C:" still yield the root
				// "C:\".
				statusBar.DriveIcon = Shell.GetIconImage (System.IO.Path.GetPathRoot (folderView.Path + System.IO.Path.DirectorySeparatorChar), IconSize.Small);
			}
		}

		/// <summary>
		/// Runs on either the UI thread or a pool thread. If UnauthorizedAccessException stops the
		/// read, fields not yet assigned keep their old values and the strings are still rebuilt
		/// from them. If an IO or argument error occurs, only the four strings become
		/// unknownString, and freeSpace and totalSize keep their last values.
		/// </summary>
		private void RefreshDriveInfo ()
		{
			lock (driveInfoSyncObject) {
				try {
					try {
						string drive = System.IO.Path.GetPathRoot (folderView.Path + System.IO.Path.DirectorySeparatorChar);
						DriveInfo driveInfo = new DriveInfo (drive);

						freeSpace = driveInfo.TotalFreeSpace;
						totalSize = driveInfo.TotalSize;
						volumeLabel = driveInfo.VolumeLabel;

						// An empty volume label falls back to the drive name, for example "C:\".
						if (String.IsNullOrEmpty (volumeLabel))
							volumeLabel = driveInfo.Name;
					} catch (UnauthorizedAccessException) {
					}

					usingSpaceString = StringEx.GetFileSizeString (totalSize - freeSpace,
						ApplicationConfig.FilerOption.FileSizeScale, ApplicationConfig.FilerOption.ByteScalePrefix);
					freeSpaceString = StringEx.GetFileSizeString (freeSpace,
							ApplicationConfig.FilerOption.FileSizeScale, ApplicationConfig.FilerOption.ByteScalePrefix);
					spaceString = StringEx.GetFileSizeString (totalSize,
							ApplicationConfig.FilerOption.FileSizeScale, ApplicationConfig.FilerOption.ByteScalePrefix);
				} catch (Exception e) when (e is IOException || e is ArgumentException) {
					volumeLabel = unknownString;
					usingSpaceString = unknownString;
					freeSpaceString = unknownString;
					spaceString = unknownString;
				}
			}
		}

		/// <summary>
		/// These selection members pass straight to folderView and do not refresh anything here.
		/// </summary>
		public void SelectAll (bool check)
		{
			folderView.SelectAll (check);
		}

		public void SelectFiles (bool check)
		{
			folderView.SelectFiles (check);
		}

		public void SelectDirectories (bool check)
		{
			folderView.SelectDirectories (check);
		}

		public void SelectByExtension (bool check, string ext, bool isDir)
		{
			folderView.SelectByExtension (check, ext, isDir);
		}

		public void SelectByFileFilter (FileFilterCollection collection, LogicalOperation mode, bool check)
		{
			folderView.SelectByFileFilter (collection, mode, check);
		}

		public void ClearSelection (bool check)
		{
			folderView.ClearSelection (check);
		}

		/// <summary>
		/// Locking changes what the address line shows, so the line is rebuilt at once. The status
		/// refresh, which shows the lock icon, is only scheduled. The lock path is then written to
		/// the output.
		/// </summary>
		public void LockNavigation ()
		{
			folderView.LockNavigation ();
			refreshDelayProcess.Abort ();
			RefreshAddressBar ();
			RequireRefreshStatusBar ();

			Ralvovel.Application.AddOutput ("Locked navigation: " + folderView.NavigationLockPath);
		}

		public void UnlockNavigation ()
		{
			folderView.UnlockNavigation ();
			refreshDelayProcess.Abort ();
			RefreshAddressBar ();
			RequireRefreshStatusBar ();

			Ralvovel.Application.AddOutput ("Unlocked navigation.");
		}

		/// <summary>
		/// Builds a Migemo from the configured dictionary only when UseMigemo is set. If the
		/// dictionary file or native library is missing, migemo stays null and plain matching is
		/// used, and the status bar then shows "IncSearch[Ready]: " without the "Migemo" prefix.
		/// </summary>
		public void BeginIncrementalSearch ()
		{
			if (useMigemo) {
				try {
					migemo = new Migemo (ApplicationConfig.General.MigemoDictionaryPath);
					container.Add (migemo);
					folderView.Matching = MatchFind;
				} catch (FileNotFoundException) {
					folderView.Matching = null;
				} catch (DllNotFoundException) {
					folderView.Matching = null;
				}
			} else {
				folderView.Matching = null;
			}

			folderView.BeginIncrementalSearch ();
			Ralvovel.Application.MainForm.StatusBar.Text =
				(migemo != null ? "Migemo" : "") + "IncSearch[Ready]: ";
		}

		public void QuitIncrementalSearch ()
		{
			folderView.QuitIncrementalSearch ();
		}

		/// <summary>
		/// Handles matching only when FindText has at least UseMigemoSearchLength characters;
		/// otherwise it leaves args.Handled untouched and returns false. An invalid pattern is
		/// replaced by the escaped literal text. StartWith requires a match at index 0, and every
		/// other FindMethod accepts a match anywhere in the item text.
		/// </summary>
		private bool MatchFind (MatchingArgs args)
		{
			if (FindText.Length >= ApplicationConfig.FilerOption.UseMigemoSearchLength) {
				args.Handled = true;
				Regex regex;

				try {
					regex = new Regex (migemoPattern, RegexOptions.IgnoreCase);
				} catch (ArgumentException) {
					// 不正なパターンだった時は Migemo の使用を諦める
					migemoPattern = Regex.Escape (FindText);
					regex = new Regex (migemoPattern, RegexOptions.IgnoreCase);
				}

				switch (folderView.FindMethod) {
					case FindMethod.StartWith:
						Match match = regex.Match (args.Item.Text);
						return match.Success && match.Index == 0;
					default:
						return regex.IsMatch (args.Item.Text);
				}
			}

			return false;
		}

		/// <summary>
		/// This overload passes both flags as false to folderView, while FindBack() passes only
		/// rotate.
		/// </summary>
		public bool FindNext ()
		{
			return folderView.FindNext (false, false);
		}

		public bool FindNext (bool rotate)
		{
			return folderView.FindNext (rotate);
		}

		public bool FindNext (bool rotate, bool beepOnRotating)
		{
			return folderView.FindNext (rotate, beepOnRotating);
		}

		public bool FindBack ()
		{
			return folderView.FindBack (false);
		}

		public bool FindBack (bool rotate)
		{
			return folderView.FindBack (rotate);
		}

		public bool FindBack (bool rotate, bool beepOnRotating)
		{
			return folderView.FindBack (rotate, beepOnRotating);
		}

		public void AddColumn (Column column, int width)
		{
			folderView.AddColumn (column, width);
		}

		public void AbortLabelEdit ()
		{
			folderView.AbortLabelEdit ();
		}

		public void BeginEdit ()
		{
			folderView.BeginEdit ();
		}

		public void Check ()
		{
			folderView.Check ();
		}

		public void CheckAndDown ()
		{
			folderView.CheckAndDown ();
		}

		public void GoBackHistory ()
		{
			folderView.GoBackHistory ();
		}

		public void GoBackHistory (int count)
		{
			folderView.GoBackHistory (count);
		}

		public void GoForwardHistory ()
		{
			folderView.GoForwardHistory ();
		}

		public void GoForwardHistory (int count)
		{
			folderView.GoForwardHistory (count);
		}

		public void CancelAsync ()
		{
			folderView.CancelAsync ();
		}

		public void Activate ()
		{
			folderView.Focus ();
		}

		public void Highlight ()
		{
			addressBar.Highlight ();
		}

		public void Unhighlight ()
		{
			addressBar.Unhighlight ();
		}

		public void CalculateDirectoryFileSize (CalculateDirectoryMode mode)
		{
			folderView.CalculateDirectoryFileSize (mode);
		}

		/// <summary>
		/// The container, together with everything registered in it, is disposed only once,
		/// whatever the disposing flag or the number of calls.
		/// </summary>
		protected override void Dispose (bool disposing)
		{
			if (!disposed) {
				container.Dispose ();
				disposed = true;
			}

			base.Dispose (disposing);
		}

		public string Path
		{
			get { return folderView.Path; }
			set { folderView.Path = value; }
		}

		public ListView.ColumnHeaderCollection Columns
		{
			get { return folderView.Columns; }
		}

		public int[] ColumnHeaderOrder
		{
			get { return folderView.ColumnHeaderOrder; }
		}

		public bool IncrementalSearching
		{
			get { return folderView.IsIncrementalSearching; }
		}

		/// <summary>
		/// Cannot change during a search, because the Migemo instance is created when a search
		/// begins and released when it ends.
		/// </summary>
		public bool UseMigemo
		{
			get { return useMigemo; }
			set
			{
				if (folderView.IsIncrementalSearching)
					throw new InvalidOperationException ("インクリメンタルサーチ中にこのプロパティに値を設定することはできません。");

				useMigemo = value;
			}
		}

		public bool AutoFitColumn
		{
			get { return folderView.AutoFitColumn; }
			set { folderView.AutoFitColumn = value; }
		}

		public int AutoFitColumnIndex
		{
			get { return folderView.AutoFitColumnIndex; }
			set { folderView.AutoFitColumnIndex = value; }
		}

		/// <summary>
		/// Enabling in-place edit requires the first column to be named "FileName", and otherwise
		/// throws. Disabling is always accepted.
		/// </summary>
		public bool UseInplaceEdit
		{
			get { return folderView.LabelEdit; }
			set {
				if (value) {
					if (folderView.Columns[0].Name == "FileName")
						folderView.LabelEdit = value;
					else
						throw new InvalidOperationException ();
				} else {
					folderView.LabelEdit = value;
				}
			}
		}

		public bool EditingLabel
		{
			get { return folderView.EditingLabel; }
		}

		public bool CheckBoxes
		{
			get { return folderView.CheckBoxes; }
			set { folderView.CheckBoxes = value; }
		}

		public bool ShowIcon
		{
			get { return folderView.ShowIcon; }
			set { folderView.ShowIcon = value; }
		}

		public View View
		{
			get { return folderView.View; }
			set { folderView.View = value; }
		}

		public string FocusedFile
		{
			get { return folderView.FocusedFile; }
		}

		public Ralvovel.IO.FileInfo FocusedFileInfo
		{
			get { return folderView.FocusedFileInfo; }
		}

		public bool NavigationLocked
		{
			get { return folderView.NavigationLocked; }
		}

		/// <summary>
		/// Setting the lock path rebuilds the address line at once and schedules a status refresh.
		/// </summary>
		public string NavigationLockPath
		{
			get { return folderView.NavigationLockPath; }
			set {
				folderView.NavigationLockPath = value;
				RefreshAddressBar ();
				RequireRefreshStatusBar ();
			}
		}

		public string[] SelectedFiles
		{
			get { return folderView.SelectedFiles; }
		}

		public FileInfoComparer FileInfoComparer
		{
			get { return folderView.FileInfoComparer; }
			set { folderView.FileInfoComparer = value; }
		}

		public FindMethod FindMethod
		{
			get { return folderView.FindMethod; }
			set { folderView.FindMethod = value; }
		}

		public string FindText
		{
			get { return folderView.FindText; }
			set { folderView.FindText = value; }
		}

		/// <summary>
		/// Because FileMask is part of the address line, the line is rebuilt right after the mask
		/// changes.
		/// </summary>
		public string FileMask
		{
			get { return folderView.FileMask; }
			set {
				folderView.FileMask = value;
				RefreshAddressBar ();
				RequireRefreshStatusBar ();
			}
		}

		public string[] BackHistory
		{
			get { return folderView.BackHistory; }
		}

		public string[] ForwardHistory
		{
			get { return folderView.ForwardHistory; }
		}

		/// <summary>
		/// True when this control or any of its three parts has focus.
		/// </summary>
		public bool Activated
		{
			get { return folderView.Focused || addressBar.Focused || statusBar.Focused || this.Focused; }
		}

		public bool ShowAutoRefreshMessage
		{
			get { return showAutoRefreshMessage; }
			set { showAutoRefreshMessage = value; }
		}

		public FileFilterCollection FileFilters
		{
			get { return folderView.FileFilters; }
		}

		public LogicalOperation FileFilterMode
		{
			get { return folderView.FileFilterMode; }
			set { folderView.FileFilterMode = value; }
		}

		/// <summary>
		/// Converts the focused item's position from folderView coordinates into screen
		/// coordinates.
		/// </summary>
		public Point FocusedItemPosition
		{
			get { return folderView.PointToScreen (folderView.FocusedItemPosition); }
		}

		public bool AllowDrop
		{
			get { return folderView.AllowDrop; }
			set { folderView.AllowDrop = value; }
		}

		public Color BackColor
		{
			get { return folderView.BackColor; }
			set { folderView.BackColor = value; }
		}

		public Image BackgroundImage
		{
			get { return folderView.BackgroundImage; }
			set { folderView.BackgroundImage = value; }
		}

		public bool BackgroundImageTiled
		{
			get { return folderView.BackgroundImageTiled; }
			set { folderView.BackgroundImageTiled = value; }
		}

		public bool UseSimpleIcon
		{
			get { return folderView.UseSimpleIcon; }
			set { folderView.UseSimpleIcon = value; }
		}

		public bool ShowDiskUsageGraph
		{
			get { return statusBar.ShowDiskUsageGraph; }
			set { statusBar.ShowDiskUsageGraph = value; }
		}

		public int LimitHistoryCount
		{
			get { return folderView.LimitHistoryCount; }
			set { folderView.LimitHistoryCount = value; }
		}

		public bool LoopList
		{
			get { return folderView.LoopList; }
			set { folderView.LoopList = value; }
		}

		public int WatcherBufferSize
		{
			get { return folderView.WatcherBufferSize; }
			set { folderView.WatcherBufferSize = value; }
		}

		public FileGrouping Grouping
		{
			get { return folderView.Grouping; }
			set { folderView.Grouping = value; }
		}

		public bool ShowItemToolTips
		{
			get { return folderView.ShowItemToolTips; }
			set { folderView.ShowItemToolTips = value; }
		}

		public bool GridLines
		{
			get { return folderView.GridLines; }
			set { folderView.GridLines = value; }
		}

		public bool FullRowSelect
		{
			get { return folderView.FullRowSelect; }
			set { folderView.FullRowSelect = value; }
		}

		/// <summary>
		/// Subscriptions go straight to folderView's event, alongside the listener that the
		/// constructor attaches.
		/// </summary>
		public event PathChangedEventHandler PathChanged
		{
			add { folderView.PathChanged += value; }
			remove { folderView.PathChanged -= value; }
		}
	}
}
