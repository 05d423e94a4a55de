/*
 * Hosts a two-pane file browser inside the main window and supplies the static handlers that the
 * filer action names run. The constructor builds a DoubleWindowFiler from saved settings, hooks
 * both panes' double-click and path-change events, loads the menu from XML, then shows the form
 * with the left pane active. Keystrokes reach ProcessCmdKey, which tries the filer key map and
 * then the global key map and dispatches the bound name through ActionManager; menus and
 * double-clicks reach the same handlers by name. The handlers are static and act on
 * Application.MainForm.ActiveFiler or InactiveFiler, not on a given instance, so most of them do
 * nothing when no pane is active. File operations run asynchronously and report through callbacks
 * that write the log and beep, and one static directory stack is shared by all filer forms.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using Ralvovel.Controls;
using Ralvovel.Dialogs;
using Ralvovel.IO;
using Ralvovel.Utilities;
using Directory = System.IO.Directory;
using FileInfo = Ralvovel.IO.FileInfo;

namespace Ralvovel.Forms
{
	/// <summary>
	/// ファイラフォームを表します。
	/// </summary>
	public class FilerForm : ChildForm
	{
		/// <summary>
		/// The two list panes this form wraps. It is created from the saved settings in the
		/// constructor and also added to container, so disposing the form releases it.
		/// </summary>
		private DoubleWindowFiler doubleWindowFiler;

		/// <summary>
		/// Set once Dispose(true) has run, so the component container is disposed at most once even
		/// if Dispose is called again.
		/// </summary>
		private bool disposed;

		/// <summary>
		/// ディレクトリスタックを取得または設定します。
		/// </summary>
		private static Stack<string> directoryStack = new Stack<string>();

		/// <summary>
		/// メニューを操作するための MenuStrip コンポーネントを表します。
		/// </summary>
		private MenuStrip menuStrip = new ClickThroughMenuStrip();

		/// <summary>
		/// Dispose メソッドが必要とするデザイナ変数です。
		/// </summary>
		private IContainer container = new Container();

		/// <summary>
		/// FilerForm クラスのインスタンスを生成します。
		/// </summary>
		/// <param name="parent">親フォーム。</param>
		/// <param name="data">保存されたフォームの設定</param>
		public FilerForm( MainForm parent, ConfigFilerForm data ) : base(parent) 
		{
			// Layout stays suspended while the panes, icon, size and menu are set up and resumes
			// only after the menu is added, so the form lays itself out once.
			SuspendLayout();

			// Both panes are built from the same saved ConfigFilerForm that also supplies the
			// name, size, location and window state below.
			doubleWindowFiler = new DoubleWindowFiler(data);

			// Add event handlers to DoubleWindowFiler
			doubleWindowFiler.LeftFiler.DoubleClick += new EventHandler(DoubleClickEventListener);
			// Both panes share one double-click handler, which runs the filer "open" action on
			// whichever pane is active rather than on the sender.
			doubleWindowFiler.RightFiler.DoubleClick += new EventHandler(DoubleClickEventListener);
			// A path change in either pane rebuilds the caption, because GetTitle shows the
			// directory names of both panes.
			doubleWindowFiler.LeftFiler.PathChanged += new PathChangedEventHandler(PathChangedEventListener);
			doubleWindowFiler.RightFiler.PathChanged += new PathChangedEventHandler(PathChangedEventListener);

			//
			// FilerForm
			//
			string iconPath = StringEx.JoinPath( Resource.Path.ResourceDirectory,"Filer.ico" );
			// The icon is optional: without Filer.ico in the resource directory, or when
			// Shell.GetIcon returns null, the form keeps its default icon.
			if( File.Exists(iconPath) ) {
				Icon icon = Shell.GetIcon( iconPath, IconSize.Small );
				if ( icon != null ) {
					this.Icon = icon;
				}
			}

			// The saved name also drives the caption. GetTitle shows it instead of the two
			// directory names whenever it is non-empty, so Name has to be set before Text is
			// computed on the next line.
			Name = data.FormName;
			Text = GetTitle();
			// Manual start position lets the saved Location take effect. The state is forced to
			// Normal here and the saved state is applied only at the end of the constructor, so
			// Size and Location are applied to a normal window.
			StartPosition = FormStartPosition.Manual;
			Size = data.Size;
			Location = data.Location;
			WindowState = FormWindowState.Normal;

			//
			// doubleWindowFiler
			//
			Controls.Add( doubleWindowFiler );
			// Adding the pane control to container ties its lifetime to this form's Dispose.
			container.Add( doubleWindowFiler );

			#region Add controls on menu bar
			//
			// Create the menu
			//
			try {
				// A FilerMenu.xml in the config directory takes precedence over the one in the
				// folder of the configured language; either way the menu items are built for the
				// filer action namespace.
				if( File.Exists(Resource.Path.ConfigDirectory + Path.DirectorySeparatorChar + "FilerMenu.xml") ) {
					menuStrip.Items.AddRange( MenuCreator.Create(
						Resource.Path.ConfigDirectory + Path.DirectorySeparatorChar + "FilerMenu.xml",
						ActionNamespaceDictionary.KeyOfFiler
						) );
				}
				else {
					menuStrip.Items.AddRange( MenuCreator.Create(
						Resource.Path.LanguageDirectory + Path.DirectorySeparatorChar + ApplicationConfig.General.Language + Path.DirectorySeparatorChar + "FilerMenu.xml",
						ActionNamespaceDictionary.KeyOfFiler
						) );
				}
			}
			// catch config file exceptions.
			catch( InvalidOperationException exc ) {
				// A malformed menu file raises InvalidOperationException. The message is shown and
				// the form is still created, only without menu items.
				MessageBox.Show( exc.Message, Application.Name, MessageBoxButtons.OK, MessageBoxIcon.Error );
			}

			//
			// MenuStrip
			//
			if( menuStrip.Items.Count > 0 ) {
				// The strip is hidden on the form itself but registered as its MainMenuStrip. When
				// no items were loaded it is neither added to Controls nor registered.
				menuStrip.Visible = false;
				MainMenuStrip = menuStrip;
				Controls.Add( menuStrip );
			}
			// The strip goes into container in every case, so it is disposed with the form even
			// when it was never added to Controls.
			container.Add( menuStrip );
			#endregion

			ResumeLayout();

			// The form is shown before its left pane is activated, so the left pane starts as the
			// active one.
			Show();
			doubleWindowFiler.LeftFiler.Activate();

			// Maximized フォームがある場合には Normal にしておく
			if( Application.MainForm.ActiveMdiChild != null && Application.MainForm.ActiveMdiChild.WindowState == FormWindowState.Maximized ) {
				// A maximized active child window is set back to Normal first, so the new form can
				// then take its own saved state without inheriting the maximized layout.
				Application.MainForm.ActiveMdiChild.WindowState = FormWindowState.Normal;
			}

			// フォームの状態は最後に設定する
			WindowState = data.WindowState;
		}

		#region Text
		/// <summary>
		/// フォームのキャプションを更新します。
		/// </summary>
		public override void RefreshTitle( )
		{
			// The window bar button mirrors the caption, so it is refreshed right after Text
			// changes.
			Text = GetTitle();
			RefreshWindowBarButtonText();
		}

		/// <summary>
		/// フォームのキャプションに表示する文字列を取得または設定します。
		/// </summary>
		protected override string GetTitle( )
		{
			// A named form shows only its name; the pane paths are used only when Name is null or
			// empty.
			if( !string.IsNullOrEmpty(Name) ) {
				return Resource.Language.Get( "FilerFormCaption", Name, "", "" );
			}

			// Each caption part is the last segment of a pane path, later shortened with
			// StringEx.Abbreviate to 32.
			string str1, str2;
			string tmpL = doubleWindowFiler.LeftFiler.Path;
			string tmpR = doubleWindowFiler.RightFiler.Path;
			// Takes the text after the last separator, e.g. C:\work\src gives src. With no
			// separator LastIndexOf returns -1, so Substring(0) keeps the whole string, e.g. C:
			// stays C:.
			str1 = tmpL.Substring( tmpL.LastIndexOf(Path.DirectorySeparatorChar) + 1 );
			str2 = tmpR.Substring( tmpR.LastIndexOf(Path.DirectorySeparatorChar) + 1 );
			// The segment equals the whole path only when the path had no separator, such as a
			// bare drive C:. A separator is then appended so the caption reads C:\ instead of C:.
			if( str1 == tmpL ) {
				str1 = str1 + Path.DirectorySeparatorChar;
			}
			if( str2 == tmpR ) {
				str2 = str2 + Path.DirectorySeparatorChar;
			}

			// num of keys are 3
			return Resource.Language.Get( "FilerFormCaption", StringEx.Abbreviate(str1, 32), " | ", StringEx.Abbreviate(str2, 32) );
		}

		/// <summary>
		/// Keeps the label of this form's button on the main window bar in step with Text; the bar
		/// may have no button for this form, in which case nothing is changed.
		/// </summary>
		private void RefreshWindowBarButtonText( )
		{
			WindowBarButton wbb = Application.MainForm.WindowBar.GetWindowBarButton( this );
			if( wbb != null ) {
				wbb.Text = Text;
			}
		}
		#endregion

		#region Event listener
		/// <summary>
		/// ChildForm オブジェクトの設定を取得します。
		/// </summary>
		public override ConfigChildForm Config
		{
			get {
				// Each read builds a new ConfigFilerForm from the current state of this form, so
				// callers get a fresh snapshot for saving.
				return new ConfigFilerForm( this );
			}
		}

		/// <summary>
		/// Path プロパティに変更があったときに発生します。
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void PathChangedEventListener( object sender, PathChangedEventArgs e )
		{
			// Update titlebar
			RefreshTitle();
		}

		/// <summary>
		/// フィラーでダブルクリックしたときに同期に行なわれる処理
		/// </summary>
		/// <param name="sender">イベントを発生させたオブジェクト</param>
		/// <param name="e">空のイベントデータ</param>
		private void DoubleClickEventListener( object sender, EventArgs e )
		{
			// 注目しているファイルを開く
			ActionManager.DoAction("open", "filer", this );
		}

		#region Keyboard input
		/// <summary>
		/// ボタンのショートカットを処理します。
		/// </summary>
		/// <param name="msg">処理される Windows メッセージ。</param>
		/// <param name="keyData">押されたキーのビットマスクを表す列挙値の 1 つ。 </param>
		protected override bool ProcessCmdKey( ref Message msg, Keys keyData )
		{
			// WM_KEYDOWN | WM_SYSKEYDOWN

			if( msg.Msg == UnsafeNativeMethods.WM_KEYDOWN || msg.Msg == UnsafeNativeMethods.WM_SYSKEYDOWN ) {
				// Uses the obsolete ActiveFiler wrapper, which forwards to
				// doubleWindowFiler.ActiveFiler.
				Filer fr = ActiveFiler;
				if( fr != null ) {
					// While a name is being edited in place, Escape aborts the edit and every key
					// returns false, so WinForms passes the key on to the edit box instead of
					// running a shortcut.
					if( fr.EditingLabel ) {
						if( keyData == Keys.Escape ) {
							fr.AbortLabelEdit();
						}

						// Cancel all other key inputs
						return false;
					}
					// During incremental search every key is left unprocessed so it reaches the
					// search input.
					if( fr.IncrementalSearching ) {
						// Cancel all key inputs
						return false;
					}
				}

				#region Filer's keyboard shortcut
				// Filled only when the filer key map has a binding for keyData.
				string actionKey = null;

				// Filer
				ActionNotFoundException exeption = null;
				// The filer key map is tried first, so a filer binding wins over a global binding
				// for the same keys. Returning true marks the key as handled and stops further
				// processing.
				try {
					actionKey = ActionManager.GetActionNameByKeys( ApplicationConfig.FilerKeyboard, keyData );
					if( !string.IsNullOrEmpty(actionKey) ) {
						ActionManager.DoAction( actionKey, ActionNamespaceDictionary.KeyOfFiler, this );
						return true;
					}
				}
				catch( ActionNotFoundException exc ) {
					// hold exception
					exeption = exc;
				}
				#endregion

				#region Global keyboard shortcut
				string globalKey = null;

				try {
					// Global bindings run in the global namespace with this form as sender.
					globalKey = ActionManager.GetActionNameByKeys( ApplicationConfig.GlobalKeyboard, keyData );
					if( !string.IsNullOrEmpty(globalKey) ) {
						ActionManager.DoAction( globalKey, ActionNamespaceDictionary.KeyOfGlobal, this );
						return true;
					}

					// ActionNotFoundException occured in previous `try' statement, but
					// so show exception message because can't found the action.
					if( exeption != null ) {
						// Only when no global binding matched is the held filer error rethrown
						// into the catch below and shown; a matching global binding hides it.
						throw exeption;
					}
				}
				catch( ActionNotFoundException exc ) {
					// A missing global action and the rethrown filer error both end here: the
					// message is shown and the key is left unprocessed.
					MessageBox.Show( exc.Message, Application.Name, MessageBoxButtons.OK, MessageBoxIcon.Hand );
					return false;
				}
				#endregion
			}
			// Key-down messages with no binding, and every other message type, return false.
			return false;
		}
		#endregion
		#endregion

		#region Properties
		/// <summary>
		/// DoubleWindowFiler を取得します。
		/// </summary>
		public DoubleWindowFiler DoubleWindowFiler {
			get {
				return doubleWindowFiler;
			}
		}

		/// <summary>
		/// アクティブ状態であるリストビューを格納した Filer オブジェクトを取得します。
		/// </summary>
		[Obsolete]
		public Filer ActiveFiler {
			get {
				// Forwards to the pane container. The four obsolete properties are thin wrappers
				// and are still used inside this class, e.g. by ProcessCmdKey, ChangeSortType and
				// OnFormClosing.
				return doubleWindowFiler.ActiveFiler;
			}
		}

		/// <summary>
		/// 非アクティブ状態であるリストビューを格納した Filer オブジェクト取得します。
		/// </summary>
		[Obsolete]
		public Filer InactiveFiler {
			get {
				return doubleWindowFiler.InactiveFiler;
			}
		}

		/// <summary>
		/// 左側の Filer オブジェクトを取得します。
		/// </summary>
		[Obsolete]
		public Filer LeftFiler {
			get {
				return doubleWindowFiler.LeftFiler;
			}
		}

		/// <summary>
		/// 右側の Filer オブジェクトを取得します。
		/// </summary>
		[Obsolete]
		public Filer RightFiler {
			get {
				return doubleWindowFiler.RightFiler;
			}
		}
		#endregion

		#region Filer action
		/// <summary>
		/// 注目しているファイルを実行するアクションを割り当てます。
		/// </summary>
		public static void AssignActions( )
		{
			// Each entry binds an action name in the "filer" namespace to one of the static
			// handlers below; these names are what key maps, menu XML and the double-click
			// listener look up.
			ActionManager.Namespace["filer"].Add( "open", new ActionItem(new ActionEventHandler(Open)) );
			ActionManager.Namespace["filer"].Add( "open-property", new ActionItem(new ActionEventHandler(OpenProperty)) );
			ActionManager.Namespace["filer"].Add( "goup", new ActionItem(new ActionEventHandler(GoUp)) );
			ActionManager.Namespace["filer"].Add( "goto-root", new ActionItem(new ActionEventHandler(GoToRoot)) );
			ActionManager.Namespace["filer"].Add( "moveto-recyclebin", new ActionItem(new ActionEventHandler(MoveToRecycleBin)) );
			ActionManager.Namespace["filer"].Add( "delete", new ActionItem(new ActionEventHandler(Delete)) );
			ActionManager.Namespace["filer"].Add( "moveto-otherside", new ActionItem(new ActionEventHandler(MoveToOtherSide)) );
			ActionManager.Namespace["filer"].Add( "copyto-otherside", new ActionItem(new ActionEventHandler(CopyToOtherSide)) );
			ActionManager.Namespace["filer"].Add( "rename", new ActionItem(new ActionEventHandler(Rename)) );
			ActionManager.Namespace["filer"].Add( "begin-rename", new ActionItem(new ActionEventHandler(BeginRename)) );
			ActionManager.Namespace["filer"].Add( "cut", new ActionItem(new ActionEventHandler(Cut)) );
			ActionManager.Namespace["filer"].Add( "copy", new ActionItem(new ActionEventHandler(Copy)) );
			ActionManager.Namespace["filer"].Add( "paste", new ActionItem(new ActionEventHandler(Paste)) );
			ActionManager.Namespace["filer"].Add( "empty-recyclebin", new ActionItem(new ActionEventHandler(EmptyRecycleBin)) );
			ActionManager.Namespace["filer"].Add( "logdisk", new ActionItem(new ActionEventHandler(LogDisk)) );
			ActionManager.Namespace["filer"].Add( "refresh", new ActionItem(new ActionEventHandler(Refresh)) );
			ActionManager.Namespace["filer"].Add( "refresh-both", new ActionItem(new ActionEventHandler(RefreshBoth)) );
			ActionManager.Namespace["filer"].Add( "change-sorttype", new ActionItem(new ActionEventHandler(ChangeSortType)) );
			ActionManager.Namespace["filer"].Add( "toggle-sorttype", new ActionItem(new ActionEventHandler(ToggleSortType)) );
			ActionManager.Namespace["filer"].Add( "select-all", new ActionItem(new ActionEventHandler(SelectAll)) );
			ActionManager.Namespace["filer"].Add( "select-files", new ActionItem(new ActionEventHandler(SelectFiles)) );
			ActionManager.Namespace["filer"].Add( "select-dirs", new ActionItem(new ActionEventHandler(SelectDirectories)) );
			ActionManager.Namespace["filer"].Add( "select-same-ext", new ActionItem(new ActionEventHandler(SelectSameExtension)) );
			ActionManager.Namespace["filer"].Add( "clear-selection", new ActionItem(new ActionEventHandler(ClearSelection)) );
			ActionManager.Namespace["filer"].Add( "copy-filepath", new ActionItem(new ActionEventHandler(CopyFilePath)) );
			ActionManager.Namespace["filer"].Add( "copy-filename", new ActionItem(new ActionEventHandler(CopyFileName)) );
			ActionManager.Namespace["filer"].Add( "create-file", new ActionItem(new ActionEventHandler(CreateFile)) );
			ActionManager.Namespace["filer"].Add( "duplicate-file", new ActionItem(new ActionEventHandler(DuplicateFile)) );
			ActionManager.Namespace["filer"].Add( "focus-opposite-filer", new ActionItem(new ActionEventHandler(FocusOppositeFiler)) );
			ActionManager.Namespace["filer"].Add( "focus-left-filer", new ActionItem(new ActionEventHandler(FocusLeftFiler)) );
			ActionManager.Namespace["filer"].Add( "focus-right-filer", new ActionItem(new ActionEventHandler(FocusRightFiler)) );
			ActionManager.Namespace["filer"].Add( "exchange-current-directory", new ActionItem(new ActionEventHandler(ExchangeCurrentDirectory)) );
			ActionManager.Namespace["filer"].Add( "sync-current-directory-as-active-filer", new ActionItem(new ActionEventHandler(SyncCurrentDirectoryAsActiveFiler)) );
			ActionManager.Namespace["filer"].Add( "sync-current-directory-as-inactive-filer", new ActionItem(new ActionEventHandler(SyncCurrentDirectoryAsInactiveFiler)) );
			ActionManager.Namespace["filer"].Add( "push-dir", new ActionItem(new ActionEventHandler(PushDir)) );
			ActionManager.Namespace["filer"].Add( "pop-dir", new ActionItem(new ActionEventHandler(PopDir)) );
			ActionManager.Namespace["filer"].Add( "clear-dir-stack", new ActionItem(new ActionEventHandler(ClearDirStack)) );
			// Entries that also pass a CreateMenuItemCallback use the overload taking
			// CreateMenuItemArgs to build their own menu bar item, here a submenu rebuilt each
			// time it opens.
			ActionManager.Namespace["filer"].Add( "show-dir-stack-menu", new ActionItem(new ActionEventHandler(ShowDirStackMenu), new CreateMenuItemCallback(ShowDirStackMenu)) );
			ActionManager.Namespace["filer"].Add( "check", new ActionItem(new ActionEventHandler(Check)) );
			ActionManager.Namespace["filer"].Add( "check-and-down", new ActionItem(new ActionEventHandler(CheckAndDown)) );
			ActionManager.Namespace["filer"].Add( "go-forward-history", new ActionItem(new ActionEventHandler(GoForwardHistory)) );
			ActionManager.Namespace["filer"].Add( "go-back-history", new ActionItem(new ActionEventHandler(GoBackHistory)) );
			ActionManager.Namespace["filer"].Add( "inc-search", new ActionItem(new ActionEventHandler(IncrementalSearch)) );
			ActionManager.Namespace["filer"].Add( "find", new ActionItem(new ActionEventHandler(Find)) );
			ActionManager.Namespace["filer"].Add( "find-next", new ActionItem(new ActionEventHandler(FindNext)) );
			ActionManager.Namespace["filer"].Add( "find-back", new ActionItem(new ActionEventHandler(FindBack)) );
			ActionManager.Namespace["filer"].Add( "lock-navigation", new ActionItem(new ActionEventHandler(LockNavigation)) );
			ActionManager.Namespace["filer"].Add( "unlock-navigation", new ActionItem(new ActionEventHandler(UnlockNavigation)) );
			ActionManager.Namespace["filer"].Add( "toggle-navigation", new ActionItem(new ActionEventHandler(ToggleNavigation)) );
			ActionManager.Namespace["filer"].Add( "set-filemask", new ActionItem(new ActionEventHandler(SetFileMask)) );
			// History
			ActionManager.Namespace["filer"].Add( "show-back-history-menu", new ActionItem(new ActionEventHandler(ShowBackHistoryMenu), new CreateMenuItemCallback(ShowBackHistoryMenu)) );
			ActionManager.Namespace["filer"].Add( "show-forward-history-menu", new ActionItem(new ActionEventHandler(ShowForwardHistoryMenu), new CreateMenuItemCallback(ShowForwardHistoryMenu)) );
			
			// File filter
			ActionManager.Namespace["filer"].Add( "set-filefilter", new ActionItem(new ActionEventHandler(SetFileFilter)) );
			ActionManager.Namespace["filer"].Add( "clear-filefilter", new ActionItem(new ActionEventHandler(ClearFileFilter)) );
			// For this entry the menu callback builds an item whose check mark tracks the active
			// pane's filter mode.
			ActionManager.Namespace["filer"].Add( "toggle-filefilter-mode", new ActionItem(new ActionEventHandler(ToggleFileFilterMode), new CreateMenuItemCallback(ToggleFileFilterMode)) );
			ActionManager.Namespace["filer"].Add( "show-filefilter-menu", new ActionItem(new ActionEventHandler(ShowFileFilterMenu), new CreateMenuItemCallback(ShowFileFilterMenu)) );
			ActionManager.Namespace["filer"].Add( "select-by-filefilter", new ActionItem(new ActionEventHandler(SelectByFileFilter)) );

			// Directory
			ActionManager.Namespace["filer"].Add( "show-contextmenu", new ActionItem(new ActionEventHandler(ShowContextMenu)) );
			ActionManager.Namespace["filer"].Add( "show-upperdirectory-menu", new ActionItem(new ActionEventHandler(ShowUpperDirectoryMenu), new CreateMenuItemCallback(ShowUpperDirectoryMenu)) );
			ActionManager.Namespace["filer"].Add( "show-diff", new ActionItem(new ActionEventHandler(ShowDifference)) );
			ActionManager.Namespace["filer"].Add( "calc-dir-size", new ActionItem(new ActionEventHandler(CalculateDirectorySize)) );
		}

		/// <summary>
		/// 注目しているファイルを実行するアクションです。
		/// </summary>
		private static void Open( object sender, ActionEventArgs e )
		{
			// Handlers work on the main window's active pane, not on the sender, so with no active
			// pane they do nothing.
			Filer fiAct = Application.MainForm.ActiveFiler;
			if( fiAct != null ) {
				string foAct = fiAct.FocusedFile;
				if	( !string.IsNullOrEmpty(foAct) ) {
					#region Change a directory if the target is a directory,
					// A directory is entered by setting the pane path with a trailing separator;
					// anything else is launched with its default shell action.
					if( Directory.Exists(foAct) ) {
						fiAct.Path = foAct + Path.DirectorySeparatorChar;
						return;
					}
					#endregion

					#region Launch
					FileOperation.ExecuteDefaultActionAsync( new string[]{foAct} );
					#endregion
				}
			}
		}

		/// <summary>
		/// プロパティダイアログを表示するアクションです。
		/// </summary>
		private static void OpenProperty( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			if( fiAct != null ) {
				string[] selFiles = fiAct.SelectedFiles;
				// An empty selection shows nothing; otherwise one property dialog covering every
				// selected entry is shown, owned by the main window.
				if( selFiles.Length > 0 ) {
					FileOperation.ShowProperty( Application.MainForm.Handle, selFiles );
				}
			}
		}

		/// <summary>
		/// トップディレクトリへ戻るアクションです。
		/// </summary>
		private static void GoToRoot( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			if	( fiAct != null ) {
				try {
					// With navigation locked, root means the lock path, so this action never
					// leaves the locked tree.
					if( fiAct.NavigationLocked ) {
						fiAct.Path = fiAct.NavigationLockPath;
					}
					else {
						// A separator is appended first so a drive path such as C: yields the root
						// C:\ rather than C:. Path.GetPathRoot throws ArgumentException for a path
						// with invalid characters, which is shown as a message.
						fiAct.Path = Path.GetPathRoot( fiAct.Path + Path.DirectorySeparatorChar );
					}
				}
				catch( ArgumentException exc ) {
					MessageBox.Show( exc.Message, Application.Name, MessageBoxButtons.OK, MessageBoxIcon.Hand );
				}
			}
		}

		/// <summary>
		/// 1つ上のディレクトリへ移動するアクションです。
		/// </summary>
		private static void GoUp( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			if( fiAct != null ) {
				string oldPath = fiAct.Path;
				// An empty path is mapped to null because Path.GetDirectoryName rejects an empty
				// string; it also returns null for a root such as C:\, so both cases reach the
				// else branch.
				string newPath = oldPath == "" ? null : Path.GetDirectoryName( fiAct.Path );
				if( newPath != null ) {
					// The parent is joined with the last segment of the old path, e.g. C:\a\b
					// gives C:\a and b, and the pane is given that combined value.
					fiAct.Path = StringEx.JoinPath( newPath, Path.GetFileName( oldPath ) );
				}
				else {
					// UseLogDiskWhenGoUp が true なら論理ディスクの一覧を表示する。
					if( ApplicationConfig.FilerOption.UseLogDiskWhenGoUp ) {
						// At the top the drive list is shown only when the option is on; LogDisk
						// is passed null arguments, which it does not read.
						LogDisk( sender, null );
					}
				}
			}
		}

		/// <summary>
		/// ファイルをごみ箱へ移動するアクションを実行します。
		/// </summary>
		private static void MoveToRecycleBin( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			if( fiAct != null ) {
				string[] selFiles = fiAct.SelectedFiles;
				if( selFiles.Length > 0 ) {
					// When exactly one entry is selected and it no longer exists, a not-found line
					// is logged and no shell operation starts; with several entries no such check
					// is made.
					if( selFiles.Length == 1 && !Ralvovel.IO.Directory.ExistsFileSystemEntry( selFiles[0] ) ) {
						Application.AddOutput( Resource.Language.Get("FileNotFound"), selFiles[0] );
						return;
					}
					// FOF_ALLOWUNDO is what sends the entries to the recycle bin. The two settings
					// add flags that skip confirmations and hide progress and error dialogs.
					FileOperationOptions opts = FileOperationOptions.FOF_ALLOWUNDO;
					if( ApplicationConfig.General.NoShellConfirmationDialogs ) {
						opts |= FileOperationOptions.FOF_NOCONFIRMATION;
					}
					if( ApplicationConfig.General.HideShellDialogs ) {
						opts |= FileOperationOptions.FOF_SILENT | FileOperationOptions.FOF_NOERRORUI;
					}
					// The operation runs asynchronously; its outcome is reported later through
					// MoveToRecycleBin_Callback.
					FileOperation.DeleteAsync( selFiles, opts, IntPtr.Zero, Resource.Language.Get("MoveToRecycleBinProgressTitle"), MoveToRecycleBin_Callback );
				}
			}
		}

		/// <summary>
		/// MoveToRecycleBin メソッドを非同期に実行したときに呼び出されるメソッドです。
		/// </summary>
		/// <param name="result"></param>
		private static void MoveToRecycleBin_Callback( FileOperationResult result )
		{
			// 動作ログを表示する
			if( ApplicationConfig.General.ShowFileOperationLog ) {
				// One log line per source entry. Aborted and errored are states of the whole
				// operation, so every line gets the same status.
				foreach( string from in result.FromFiles ) {
					if( result.IsAborted ) {
						Application.AddOutput( Resource.Language.Get("AbortMovingToRecycleBin", from) );
					}
					else if( result.IsErrored ) {
						Application.AddOutput( Resource.Language.Get("ErroredMovingToRecycleBin", from) );
					}
					else {
						Application.AddOutput( Resource.Language.Get("MovedToRecycleBin", from) );
					}
				}
			}
			// ファイル操作が終了したときに警告音を鳴らす
			if( ApplicationConfig.General.BeepOnFinishedFileOperation ) {
				// Abort or error plays the MB_OK beep and success the asterisk beep, and only when
				// the beep setting is on.
				if( result.IsAborted || result.IsErrored ) {
					Application.MainForm.MessageBeep( MessageBeep.MB_OK );
				}
				else {
					Application.MainForm.MessageBeep( MessageBeep.MB_ICONASTERISK );
				}
			}
		}

		/// <summary>
		/// ファイルを削除するアクションを実行します。
		/// </summary>
		private static void Delete( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			if( fiAct != null ) {
				string[] selFiles = fiAct.SelectedFiles;
				if( selFiles.Length > 0 ) {
					if( selFiles.Length == 1 && !Ralvovel.IO.Directory.ExistsFileSystemEntry( selFiles[0] ) ) {
						Application.AddOutput( Resource.Language.Get("FileNotFound"), selFiles[0] );
						return;
					}
					// Without FOF_ALLOWUNDO the shell deletes the entries instead of moving them
					// to the recycle bin.
					FileOperationOptions opts = FileOperationOptions.FOF_NOOPTION;
					if( ApplicationConfig.General.NoShellConfirmationDialogs ) {
						opts |= FileOperationOptions.FOF_NOCONFIRMATION;
					}
					if( ApplicationConfig.General.HideShellDialogs ) {
						opts |= FileOperationOptions.FOF_SILENT | FileOperationOptions.FOF_NOERRORUI;
					}
					// Same asynchronous pattern as MoveToRecycleBin, reported through
					// Delete_Callback with delete messages.
					FileOperation.DeleteAsync( selFiles, opts, IntPtr.Zero, Resource.Language.Get("DeleteProgressTitle"), Delete_Callback );
				}
			}
		}

		/// <summary>
		/// Delete メソッドを非同期に実行したときに呼び出されるメソッドです。
		/// </summary>
		/// <param name="result"></param>
		private static void Delete_Callback( FileOperationResult result )
		{
			// 動作ログを表示する
			if( ApplicationConfig.General.ShowFileOperationLog ) {
				// Same per-entry logging as the recycle bin callback, with the deleting messages.
				foreach( string from in result.FromFiles ) {
					if( result.IsAborted ) {
						Application.AddOutput( Resource.Language.Get("AbortDeleting", from) );
					}
					else if( result.IsErrored ) {
						Application.AddOutput( Resource.Language.Get("ErroredDeleting", from) );
					}
					else {
						Application.AddOutput( Resource.Language.Get("Deleted", from) );
					}
				}
			}
			// ファイル操作が終了したときに警告音を鳴らす
			if( ApplicationConfig.General.BeepOnFinishedFileOperation ) {
				if( result.IsAborted || result.IsErrored ) {
					Application.MainForm.MessageBeep( MessageBeep.MB_OK );
				}
				else {
					Application.MainForm.MessageBeep( MessageBeep.MB_ICONASTERISK );
				}
			}
		}

		/// <summary>
		/// ファイルを反対側ファイラのカレントディレクトリに移動するアクションです。
		/// </summary>
		private static void MoveToOtherSide( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			Filer fiUnAct = Application.MainForm.InactiveFiler;
	
			if( fiAct != null ) {
				string[] selFiles = fiAct.SelectedFiles;

				if( selFiles.Length > 0 ) {
					if( selFiles.Length == 1 && !Ralvovel.IO.Directory.ExistsFileSystemEntry( selFiles[0] ) ) {
						Application.AddOutput( Resource.Language.Get("FileNotFound"), selFiles[0] );
						return;
					}
					FileOperationOptions opts = FileOperationOptions.FOF_NOOPTION;
					if( ApplicationConfig.General.NoShellConfirmationDialogs ) {
						opts |= FileOperationOptions.FOF_NOCONFIRMATION;
					}
					if( ApplicationConfig.General.HideShellDialogs ) {
						opts |= FileOperationOptions.FOF_SILENT | FileOperationOptions.FOF_NOERRORUI;
					}
					
					// The destination is the other pane's current directory as read when the
					// action starts; later path changes there do not redirect the move.
					string toPath = fiUnAct.Path;
					FileOperation.MoveAsync( selFiles, toPath , opts, IntPtr.Zero, Resource.Language.Get("MoveToProgressTitle"), MoveToOtherSide_Callback );
				}
			}
		}

		/// <summary>
		/// MoveToOtherSide メソッドを非同期に実行したときに呼び出されるメソッドです。
		/// </summary>
		/// <param name="result"></param>
		private static void MoveToOtherSide_Callback( FileOperationResult result )
		{
			// 動作ログを表示する
			if( ApplicationConfig.General.ShowFileOperationLog ) {
				foreach( string from in result.FromFiles ) {
					if( result.IsAborted ) {
						// Each line names one source entry and the common destination result.To.
						Application.AddOutput( Resource.Language.Get("AbortMovingTo", from, result.To) );
					}
					else if( result.IsErrored ) {
						Application.AddOutput( Resource.Language.Get("ErroredMovingTo", from, result.To) );
					}
					else {
						Application.AddOutput( Resource.Language.Get("MovedTo", from, result.To) );
					}
				}
			}
			// ファイル操作が終了したときに警告音を鳴らす
			if( ApplicationConfig.General.BeepOnFinishedFileOperation ) {
				if( result.IsAborted || result.IsErrored ) {
					Application.MainForm.MessageBeep( MessageBeep.MB_OK );
				}
				else {
					Application.MainForm.MessageBeep( MessageBeep.MB_ICONASTERISK );
				}
			}
		}

		/// <summary>
		/// ファイルを反対側ファイラのカレントディレクトリにコピーするアクションです。
		/// </summary>
		private static void CopyToOtherSide( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			Filer fiUnAct = Application.MainForm.InactiveFiler;
	
			if( fiAct != null ) {
				string[] selFiles = fiAct.SelectedFiles;
				if( selFiles.Length > 0 ) {
					if( selFiles.Length == 1 && !Ralvovel.IO.Directory.ExistsFileSystemEntry( selFiles[0] ) ) {
						Application.AddOutput( Resource.Language.Get("FileNotFound"), selFiles[0] );
						return;
					}
					FileOperationOptions opts = FileOperationOptions.FOF_NOOPTION;
					if( ApplicationConfig.General.NoShellConfirmationDialogs ) {
						opts |= FileOperationOptions.FOF_NOCONFIRMATION;
					}
					if( ApplicationConfig.General.HideShellDialogs ) {
						opts |= FileOperationOptions.FOF_SILENT | FileOperationOptions.FOF_NOERRORUI;
					}

					// Copy counterpart of MoveToOtherSide, with the same single-entry check and
					// option flags.
					string toPath = fiUnAct.Path;
					FileOperation.CopyAsync( selFiles, toPath, opts, IntPtr.Zero, Resource.Language.Get("CopyToProgressTitle"), CopyToOtherSide_Callback );
				}
			}
		}

		/// <summary>
		/// CopyToOtherSide メソッドを非同期に実行したときに呼び出されるメソッドです。
		/// </summary>
		/// <param name="result"></param>
		private static void CopyToOtherSide_Callback( FileOperationResult result )
		{
			// 動作ログを表示する
			if( ApplicationConfig.General.ShowFileOperationLog ) {
				foreach( string from in result.FromFiles ) {
					if( result.IsAborted ) {
						// Copy messages mirror the move messages, naming each source and the
						// common destination.
						Application.AddOutput( Resource.Language.Get("AbortCopyingTo", from, result.To) );
					}
					else if( result.IsErrored ) {
						Application.AddOutput( Resource.Language.Get("ErroredCopyingTo", from, result.To) );
					}
					else {
						Application.AddOutput( Resource.Language.Get("CopiedTo", from, result.To) );
					}
				}
			}
			// ファイル操作が終了したときに警告音を鳴らす
			if( ApplicationConfig.General.BeepOnFinishedFileOperation ) {
				if( result.IsAborted || result.IsErrored ) {
					Application.MainForm.MessageBeep( MessageBeep.MB_OK );
				}
				else {
					Application.MainForm.MessageBeep( MessageBeep.MB_ICONASTERISK );
				}
			}
		}

		/// <summary>
		/// リネームダイアログを表示して、ファイル名を変更するアクションです。
		/// </summary>
		private static void Rename( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;

			string[] files = null;
			string newFileName = null;
			// Two or more parameters rename one given entry, the first parameter, to the second
			// without a dialog; otherwise every selected entry is renamed in turn.
			if( e.Parameters.Length > 1 ) {
				files = new string[]{ e.Parameters[0] };
				newFileName = e.Parameters[1];
			}
			else if( fiAct != null ) {
				files = fiAct.SelectedFiles;
			}
	
			if( files != null ) {
				foreach( string selFile in files ) {
					if( newFileName == null ) {
						// With no name from the parameters a dialog asks for each entry,
						// pre-filled with its current name; a null result skips only that entry.
						newFileName = Ralvovel.Dialogs.Rename.Show( Path.GetFileName(selFile) );
					}
					if( newFileName != null ) {
						FileOperationOptions opts = FileOperationOptions.FOF_NOOPTION;
						if( ApplicationConfig.General.NoShellConfirmationDialogs ) {
							opts |= FileOperationOptions.FOF_NOCONFIRMATION;
						}
						if( ApplicationConfig.General.HideShellDialogs ) {
							opts |= FileOperationOptions.FOF_SILENT | FileOperationOptions.FOF_NOERRORUI;
						}
						// The new name is placed in the entry's own directory, so this action
						// renames without moving. Each entry starts its own asynchronous rename
						// and callback.
						FileOperation.RenameAsync( selFile, StringEx.JoinPath( Path.GetDirectoryName(selFile), newFileName ),
							opts, IntPtr.Zero, Resource.Language.Get("RenameProgressTitle"), Rename_Callback );
					}

					// Cleared after every entry so the next one prompts again instead of reusing
					// the previous answer.
					newFileName = null;
				}
			}
		}

		/// <summary>
		/// Rename メソッドを非同期に実行したときに呼び出されるメソッドです。
		/// </summary>
		/// <param name="result"></param>
		private static void Rename_Callback( FileOperationResult result )
		{
			// 動作ログを表示する
			if( ApplicationConfig.General.ShowFileOperationLog ) {
				if( result.IsAborted ) {
					// A rename has a single source, so only FromFiles[0] is logged with the
					// target.
					Application.AddOutput( Resource.Language.Get("AbortRenamingTo", result.FromFiles[0], result.To) );
				}
				else if( result.IsErrored ) {
					Application.AddOutput( Resource.Language.Get("ErroredRenamingTo", result.FromFiles[0], result.To) );
				}
				else {
					Application.AddOutput( Resource.Language.Get("RenamedTo", result.FromFiles[0], result.To) );
				}
			}
			// ファイル操作が終了したときに警告音を鳴らす
			if( ApplicationConfig.General.BeepOnFinishedFileOperation ) {
				if( result.IsAborted || result.IsErrored ) {
					Application.MainForm.MessageBeep( MessageBeep.MB_OK );
				}
				else {
					Application.MainForm.MessageBeep( MessageBeep.MB_ICONASTERISK );
				}
			}
		}

		/// <summary>
		/// ファイル名の編集を開始するアクションです。
		/// </summary>
		private static void BeginRename( object sender, ActionEventArgs e )
		{
			// In-place editing starts only when the option allows it and no edit is already
			// running in the active pane.
			if	( ApplicationConfig.FilerOption.UseInplaceEdit ) {
				Filer fiAct = Application.MainForm.ActiveFiler;
				if( fiAct != null ) {
					if( !fiAct.EditingLabel ) {
						fiAct.BeginEdit();
					}
				}
			}
		}

		/// <summary>
		/// ごみ箱を空にするアクションです。
		/// </summary>
		private static void EmptyRecycleBin( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			// Empties the recycle bin whether or not a pane is active.
			FileOperation.EmptyRecycleBin();
		}

		/// <summary>
		/// クリップボードに切り取りを要求します。
		/// </summary>
		private static void Cut( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			if( fiAct != null ) {
				string[] selFiles = fiAct.SelectedFiles;
				if( selFiles.Length > 0 ) {
					// Selected paths go to the clipboard marked for cutting; nothing moves until
					// they are pasted.
					FileOperation.CutToClipboard( selFiles );
				}
			}
		}

		/// <summary>
		/// クリップボードにコピーを要求します。
		/// </summary>
		private static void Copy( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			if( fiAct != null ) {
				string[] selFiles = fiAct.SelectedFiles;
				if( selFiles.Length > 0 ) {
					FileOperation.CopyToClipboard( selFiles );
				}
			}
		}

		/// <summary>
		/// クリップボードからの貼り付けを要求します。
		/// </summary>
		private static void Paste( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			if( fiAct != null ) {
				FileOperationOptions opts = FileOperationOptions.FOF_NOOPTION;
				if( ApplicationConfig.General.NoShellConfirmationDialogs ) {
					opts |= FileOperationOptions.FOF_NOCONFIRMATION;
				}
				if( ApplicationConfig.General.HideShellDialogs ) {
					opts |= FileOperationOptions.FOF_SILENT | FileOperationOptions.FOF_NOERRORUI;
				}
				// Pastes into the active pane's directory; the callback tells a move from a copy
				// by result.Operation.
				FileOperation.PasteClipboardFiles(fiAct.Path, opts, IntPtr.Zero, Resource.Language.Get("PasteProgressTitle"), Paste_Callback );
			}
		}

		/// <summary>
		/// Paste メソッドを非同期に実行したときに呼び出されるメソッドです。
		/// </summary>
		/// <param name="result"></param>
		private static void Paste_Callback( FileOperationResult result )
		{
			// 動作ログを表示する
			if( ApplicationConfig.General.ShowFileOperationLog ) {
				foreach( string from in result.FromFiles ) {
					// A move is logged with the move messages and a copy with the copy messages;
					// any other operation value writes no log line, though the beep still plays.
					if( result.Operation == FileOperationFunc.FO_MOVE ) {
						if( result.IsAborted ) {
							Application.AddOutput( Resource.Language.Get("AbortMovingTo", from, result.To) );
						}
						else if( result.IsErrored ) {
							Application.AddOutput( Resource.Language.Get("ErroredMovingTo", from, result.To) );
						}
						else {
							Application.AddOutput( Resource.Language.Get("MovedTo", from, result.To) );
						}
					}
					else if( result.Operation == FileOperationFunc.FO_COPY ) {
						if( result.IsAborted ) {
							Application.AddOutput( Resource.Language.Get("AbortCopyingTo", from, result.To) );
						}
						else if( result.IsErrored ) {
							Application.AddOutput( Resource.Language.Get("ErroredCopyingTo", from, result.To) );
						}
						else {
							Application.AddOutput( Resource.Language.Get("CopiedTo", from, result.To) );
						}
					}
				}
			}
			// ファイル操作が終了したときに警告音を鳴らす
			if( ApplicationConfig.General.BeepOnFinishedFileOperation ) {
				if( result.IsAborted || result.IsErrored ) {
					Application.MainForm.MessageBeep( MessageBeep.MB_OK );
				}
				else {
					Application.MainForm.MessageBeep( MessageBeep.MB_ICONASTERISK );
				}
			}
		}

		/// <summary>
		/// ドライブ一覧を表示して、選択したディレクトリへ移動するアクションです。
		/// </summary>
		private static void LogDisk( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			if( fiAct != null ) {
				// The dialog returns the chosen location or an empty value when cancelled. A drive
				// that is not ready is rejected with a warning before the pane changes.
				string logDisk = Ralvovel.Dialogs.LogDisk.Show();

				if( !string.IsNullOrEmpty(logDisk) ) {
					if( !Directory.Exists(logDisk) ) {
						MessageBox.Show(Resource.Language.Get("ThisDriveIsNotReady"), Application.Name,  MessageBoxButtons.OK, MessageBoxIcon.Exclamation );
						return;
					}
					fiAct.Path = logDisk;
				}
			}
		}

		/// <summary>
		/// ドライブ一覧を表示して、選択したディレクトリへ移動するアクションです。
		/// ファイラ以外でログディスクダイアログを呼び出したい場合のアクションです。
		/// </summary>
		public static void LogDisk( )
		{
			// Public entry for callers outside the filer; both arguments are null, which the
			// private overload does not read.
			LogDisk( null, null );
		}

		/// <summary>
		/// ファイルリストを更新するアクションです。
		/// </summary>
		private static void Refresh( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			if( fiAct != null ) {
				fiAct.RefreshList();
			}
		}

		/// <summary>
		/// 両側のファイルリストを更新するアクションです。
		/// </summary>
		private static void RefreshBoth( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			Filer fiUnAct = Application.MainForm.InactiveFiler;
			// Both panes are refreshed only when both exist.
			if( fiAct != null && fiUnAct != null ) {
				fiAct.RefreshList();
				fiUnAct.RefreshList();
			}
		}

		/// <summary>
		/// ファイルのソート方法を変更するアクションです。
		/// </summary>
		private static void ChangeSortType( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			if( fiAct != null ) {
				FileInfoComparer fic;
				bool isDefault = false;
				FileGrouping grouping = fiAct.Grouping;
				// With no parameters the sort dialog edits the comparer, default flag and
				// grouping. With parameters a clone of the current comparer is edited, so the
				// active one stays unchanged if parsing fails.
				if( e.Parameters.Length == 0 ) {
					// ダイアログで設定
					fic = Ralvovel.Dialogs.Sort.Show( fiAct.FileInfoComparer, ref isDefault, ref grouping );
				}
				else {
					// 引数に従って設定
					fic = (FileInfoComparer)fiAct.FileInfoComparer.Clone();

					if( e.Parameters.Length > 1 ) {
						// First parameter: comma-separated flags. RaiseDirectory present sets it
						// and absent clears it; SetAsDefault makes the result apply to every pane.
						string[] opts = e.Parameters[0].Split(',');
						if( Array.IndexOf(opts, "RaiseDirectory") != -1 ) {
							fic.RaiseDirectory = true;
						}
						else {
							fic.RaiseDirectory = false;
						}
						if( Array.IndexOf(opts, "SetAsDefault") != -1 ) {
							isDefault = true;
						}

						// Second parameter: up to four colon-separated fields, primary type,
						// primary order, secondary type, secondary order. Fields left out keep the
						// cloned values, so a two-field value changes only the primary sort.
						opts = e.Parameters[1].Split(':');
						try {
							if( opts.Length > 0 ) {
								fic.PrimaryComparisonType = (FileInfoComparisonType)Enum.Parse( typeof(FileInfoComparisonType), opts[0] );
							}
							if( opts.Length > 1 ) {
								fic.PrimaryOrder = (Order)Enum.Parse( typeof(Order), opts[1] );
							}
							if( opts.Length > 2 ) {
								fic.SecondaryComparisonType = (FileInfoComparisonType)Enum.Parse( typeof(FileInfoComparisonType), opts[2] );
							}
							if( opts.Length > 3 ) {
								fic.SecondaryOrder = (Order)Enum.Parse( typeof(Order), opts[3] );
							}
						}
						catch( ArgumentException exc ) {
							// Enum.Parse throws ArgumentException for a name that is not in the
							// enum; the message is shown and nothing is applied.
							MessageBox.Show( exc.Message );
							return;
						}
					}
				}
				// A null comparer, such as from a cancelled dialog, leaves the sort as it was.
				if( fic != null ) {
					if( isDefault ) {
						ApplicationConfig.FilerOption.DefaultSortType = fic;
						ApplicationConfig.FilerOption.Grouping = grouping;
						foreach( FilerForm ff in Application.MainForm.FilerForms ) {
							// As default, the comparer and grouping go into the options and into
							// both panes of every filer form, each pane getting its own clone so a
							// later change to one pane does not alter the others.
							ff.LeftFiler.FileInfoComparer = ff.RightFiler.FileInfoComparer = (FileInfoComparer)fic.Clone();
							ff.LeftFiler.Grouping = ff.RightFiler.Grouping = grouping;
						}
					}
					else {
						// Otherwise only the active pane receives the new comparer and grouping.
						fiAct.FileInfoComparer = fic;
						fiAct.Grouping = grouping;
					}
				}
			}
		}

		/// <summary>
		/// ファイルのソート方法を交互に切り替えるアクションです。
		/// </summary>
		private static void ToggleSortType( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			if( fiAct != null ) {
				//
				// Priority of sort type: Directory > SortType[Dictionary] > Extension > FileName
				//

				bool[] isDefault = new bool[2];
				FileInfoComparer fic = fiAct.FileInfoComparer;
				FileInfoComparer[] fics = new FileInfoComparer[2];

				// Needs at least four parameters: two flag and field pairs in the formats of
				// ChangeSortType, parameters 0 and 1 for the first sort and 2 and 3 for the
				// second. With fewer, nothing happens.
				if( e.Parameters.Length > 3 ) {
					// 引数に従って設定
					for( int i = 0; i < 2; i++ ) {
						fics[i] = (FileInfoComparer)fic.Clone();

						// Parameter i*2 holds the flags and i*2+1 the colon fields, so i=0 reads
						// parameters 0 and 1 and i=1 reads 2 and 3.
						string[] opts = e.Parameters[i*2].Split(',');
						if( Array.IndexOf(opts, "RaiseDirectory") != -1 ) {
							fics[i].RaiseDirectory = true;
						}
						else {
							fics[i].RaiseDirectory = false;
						}
						if( Array.IndexOf(opts, "SetAsDefault") != -1 ) {
							isDefault[i] = true;
						}

						opts = e.Parameters[i*2+1].Split(':');
						try {
							if( opts.Length > 0 ) {
								fics[i].PrimaryComparisonType = (FileInfoComparisonType)Enum.Parse( typeof(FileInfoComparisonType), opts[0] );
							}
							if( opts.Length > 1 ) {
								fics[i].PrimaryOrder = (Order)Enum.Parse( typeof(Order), opts[1] );
							}
							if( opts.Length > 2 ) {
								fics[i].SecondaryComparisonType = (FileInfoComparisonType)Enum.Parse( typeof(FileInfoComparisonType), opts[2] );
							}
							if( opts.Length > 3 ) {
								fics[i].SecondaryOrder = (Order)Enum.Parse( typeof(Order), opts[3] );
							}
						}
						catch( ArgumentException exc ) {
							// A bad enum name in either pair stops the action before anything is
							// applied.
							MessageBox.Show( exc.Message );
							return;
						}
					}

					// 異なる設定に変更
					int sortType = 0;
					// If the current comparer equals the first sort the second is applied, in
					// every other case the first, so repeated calls alternate between the two.
					if( fic.Equals(fics[0]) ) {
						sortType = 1;
					}
					else {
						sortType = 0;
					}
					fiAct.FileInfoComparer = fics[sortType];

					// デフォルトの設定にするかどうか
					if( isDefault[sortType] ) {
						// Only the comparer becomes the default; grouping and the other panes are
						// not touched here.
						ApplicationConfig.FilerOption.DefaultSortType = fics[sortType];
					}
				}
			}
		}

		/// <summary>
		/// すべてのファイルとディレクトリを選択するアクションです。
		/// </summary>
		private static void SelectAll( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			if( fiAct != null ) {
				fiAct.SelectAll( true );
			}
		}

		/// <summary>
		/// すべてのファイルを選択するアクションです。
		/// </summary>
		private static void SelectFiles( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			if( fiAct != null ) {
				fiAct.SelectFiles( true );
			}
		}

		/// <summary>
		/// すべてのディレクトリを選択するアクションです。
		/// </summary>
		private static void SelectDirectories( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			if( fiAct != null ) {
				fiAct.SelectDirectories( true );
			}
		}

		/// <summary>
		/// フォーカスしているアイテムと同じ拡張子のファイルを選択するアクションです。
		/// </summary>
		private static void SelectSameExtension( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			if( fiAct != null ) {
				FileInfo fo = fiAct.FocusedFileInfo;
				if( fo != null ) {
					bool isDirectory = false;
					if( fo.IsDirectory ) {
						isDirectory = true;
					}
					// Path.GetExtension gives the dot and suffix, e.g. report.txt gives .txt, and
					// a name without a dot gives an empty string; the flag passes whether the
					// focused item is a directory.
					string fiExt = Path.GetExtension( fo.Name );
					fiAct.SelectByExtension( true, fiExt, isDirectory );
				}
			}
		}

		/// <summary>
		/// すべてのアイテムの選択を解除するアクションです。
		/// </summary>
		private static void ClearSelection( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			if( fiAct != null ) {
				fiAct.ClearSelection( true );
			}
		}

		/// <summary>
		/// 選択しているアイテムのパスをクリップボードへコピーするアクションです。
		/// </summary>
		private static void CopyFilePath( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			if( fiAct != null ) {
				string[] selFiles = fiAct.SelectedFiles;
				if( selFiles.Length > 0 ) {
					try {
						// Full paths are joined with a single \n and no trailing newline; any
						// exception from the clipboard is caught and ignored, leaving the
						// clipboard as it was.
						Clipboard.SetText( string.Join( "\n", selFiles ) );
					}
					catch( Exception ) {
					}
				}
			}
		}

		/// <summary>
		/// 選択しているアイテムのファイル名をクリップボードへコピーするアクションです。
		/// </summary>
		private static void CopyFileName( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			if( fiAct != null ) {
				string[] selFiles = fiAct.SelectedFiles;
				if( selFiles.Length > 0 ) {
					string buf = "";
					foreach( string selFile in selFiles ) {
						// Each name is followed by \r\n, so a.txt and b.txt give
						// a.txt\r\nb.txt\r\n. Only ExternalException, raised when the clipboard
						// cannot be opened, is ignored.
						buf = buf + Path.GetFileName( selFile ) + "\r\n";
					}
					if( !string.IsNullOrEmpty(buf) ) {
						try {
							Clipboard.SetText( buf );
						}
						catch( System.Runtime.InteropServices.ExternalException ) {
						}
					}
				}
			}
		}

		/// <summary>
		/// ファイルを作成するアクションです。
		/// </summary>
		private static void CreateFile( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			if( fiAct != null ) {
				bool doExpand = false;
				if( e.Parameters.Length > 0 ) {
					// The parameter Expand sends the typed name through
					// StringEx.ExpandSequentialNumbers, which can turn one input into many names.
					doExpand = e.Parameters[0] == "Expand";
				}

				// テキストダイアログでファイル名を入力させる
				string newFileName = InputBox.Show(
					Resource.Language.Get("CreateFileMsg"),
					Resource.Language.Get("CreateFileCaption") );
				// An empty or cancelled input creates nothing.
				if( string.IsNullOrEmpty( newFileName ) ) {	// キャンセルした場合
					return;
				}

				string[] newFiles;
				if( doExpand ) {
					newFiles = StringEx.ExpandSequentialNumbers( newFileName );
				}
				else {
					newFiles = new string[]{ newFileName };
				}
				// more than 512
				if( newFiles.Length > 512 ) {
					// More than 512 names need a Yes/No confirmation; No ends the action before
					// any file is made.
					if( MessageBox.Show( Application.MainForm.ActiveFilerForm, Resource.Language.Get("CreateFileAnyway", newFiles.Length),
						Resource.Language.Get("CreateFileCaption"), MessageBoxButtons.YesNo ) == DialogResult.No ) {
						return;
					}
				}
				
				foreach( string newFile in newFiles ) {
					// The process current directory is set to the pane's directory before each
					// name, so Path.GetFullPath resolves relative names inside it; absolute names
					// keep their own location.
					Application.CurrentDirectory = fiAct.Path + Path.DirectorySeparatorChar;
					string dir = null;
					try {
						// An invalid name stops the whole loop after a message, so later names in
						// an expanded list are not created while earlier ones stay created.
						dir = Path.GetFullPath( newFile );
					}
					catch {
						MessageBox.Show(Resource.Language.Get("InvalidFileName") + "\n" + newFile);
						break;
					}

					// A directory with that name also stops the loop. An existing file asks first:
					// No stops the loop, Yes goes on to FileOperation.CreateFile.
					if( Directory.Exists( dir ) ) {
						MessageBox.Show( Resource.Language.Get("FileAlreadyExisted") );
						break;
					}
					if( File.Exists( dir ) ) {
						DialogResult answer = MessageBox.Show(
							Application.MainForm.ActiveFilerForm,
							Resource.Language.Get("CreateFileAlreadyExisted"),
							Resource.Language.Get("CreateFileCaption"),
							MessageBoxButtons.YesNo );

						if( answer == DialogResult.No ) {
							break;
						}
					}

					try {
						// A failed creation is logged and the loop continues with the next name.
						FileOperation.CreateFile( dir );
					}
					catch( FileCreationException ) {
						Application.AddOutput( Resource.Language.Get("FailedToCreateFile") );
					}
				}
			}
		}

		/// <summary>
		/// フォーカスしているファイルまたはディレクトリを複製するアクションです。
		/// </summary>
		private static void DuplicateFile( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			if( fiAct != null ) {
				string foAct = fiAct.FocusedFile;
				// The duplicate is placed in the pane's own directory under the name typed in the
				// dialog, which is pre-filled with the current name.
				if( foAct != null ) {
					string srcFile = Path.GetFileName( foAct );
					// 複製名を入力させる
					string dupFile = Ralvovel.Dialogs.InputBox.Show(
						Resource.Language.Get("DuplicateFileMessage"),
						"Duplicate File",
						srcFile );
					if( !string.IsNullOrEmpty( dupFile ) ) {
						string dupPath = fiAct.Path + Path.DirectorySeparatorChar + dupFile;

						// An existing file or directory with the new name aborts with a message
						// and nothing is copied.
						if( File.Exists( dupPath ) || Directory.Exists( dupPath ) ) {
							MessageBox.Show( Resource.Language.Get("FileAlreadyExisted") );
							return;
						}

						FileOperationOptions opts = FileOperationOptions.FOF_NOOPTION;
						if( ApplicationConfig.General.NoShellConfirmationDialogs ) {
							opts |= FileOperationOptions.FOF_NOCONFIRMATION;
						}
						if( ApplicationConfig.General.HideShellDialogs ) {
							opts |= FileOperationOptions.FOF_SILENT | FileOperationOptions.FOF_NOERRORUI;
						}
						// For a directory the new directory is created first and its children are
						// copied into it, so they land directly under the new name; an empty
						// directory yields only the new empty directory.
						if( Directory.Exists(foAct) ) {
							// ディレクトリをコピーする場合には、動作が異なる
							Directory.CreateDirectory( dupPath );	// 新しいディレクトリを作成する
							string[] children = Directory.GetFileSystemEntries( foAct );
							if( children.Length > 0 ) {
								// Logging reuses CopyToOtherSide_Callback, so the log reads like a
								// copy with the new directory as destination.
								FileOperation.CopyAsync(
									children,	// ディレクトリのすべてのファイルおよびサブディレクトリ
									dupPath,	// 新しいディレクトリ
									opts, IntPtr.Zero, Resource.Language.Get("CopyToProgressTitle"), CopyToOtherSide_Callback );
							}
						}
						else {
							// ファイルならば COPY
							FileOperation.CopyAsync(
								new string[]{ foAct },
								dupPath,
								opts, IntPtr.Zero, Resource.Language.Get("CopyToProgressTitle"), CopyToOtherSide_Callback );
						}
					}
				}
			}
		}

		/// <summary>
		/// アクティブファイラを反対側のファイラに移動するアクションです。
		/// </summary>
		private static void FocusOppositeFiler( object sender, ActionEventArgs e )
		{
			FilerForm ff_Act = Application.MainForm.ActiveFilerForm;
			if( ff_Act != null ) {
				// If the right pane is active the left one is activated; in any other case the
				// right one is.
				if( ff_Act.doubleWindowFiler.RightFiler.Activated ) {
					ff_Act.doubleWindowFiler.LeftFiler.Activate();
				}
				else {
					ff_Act.doubleWindowFiler.RightFiler.Activate();
				}
			}
		}

		/// <summary>
		/// 左のファイラをアクティブにするアクションです。
		/// </summary>
		private static void FocusLeftFiler( object sender, ActionEventArgs e )
		{
			FilerForm ff_Act = Application.MainForm.ActiveFilerForm;
			if( ff_Act != null ) {
				// The active filer form is looked up on the main window, so this works only while
				// a filer form is the active child.
				ff_Act.doubleWindowFiler.LeftFiler.Activate();
			}
		}

		/// <summary>
		/// 右のファイラをアクティブにするアクションです。
		/// </summary>
		private static void FocusRightFiler( object sender, ActionEventArgs e )
		{
			FilerForm ff_Act = Application.MainForm.ActiveFilerForm;
			if( ff_Act != null ) {
				ff_Act.doubleWindowFiler.RightFiler.Activate();
			}
		}

		/// <summary>
		/// 反対側のファイラと現在のディレクトリを交換するアクションです。
		/// </summary>
		private static void ExchangeCurrentDirectory( object sender, ActionEventArgs e )
		{
			FilerForm ff_Act = Application.MainForm.ActiveFilerForm;
			if( ff_Act != null ) {
				Filer fiAct = ff_Act.ActiveFiler;
				Filer fiUnAct = ff_Act.InactiveFiler;
				if( fiAct != null && fiUnAct != null ) {
					// Both paths are normalised to exactly one trailing separator, so C:\a and
					// C:\a\ both become C:\a\. The active path is saved before it is overwritten.
					string tmpFiAct = fiAct.Path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
					fiAct.Path = fiUnAct.Path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
					fiUnAct.Path = tmpFiAct;
				}
			}
		}

		/// <summary>
		/// 反対側のファイラにアクティブファイラと同じディレクトリを指定させるアクションです。
		/// </summary>
		private static void SyncCurrentDirectoryAsActiveFiler( object sender, ActionEventArgs e )
		{
			FilerForm ff_Act = Application.MainForm.ActiveFilerForm;
			if( ff_Act != null ) {
				Filer fiAct = ff_Act.ActiveFiler;
				Filer fiUnAct = ff_Act.InactiveFiler;
				if( fiAct != null && fiUnAct != null ) {
					// The inactive pane takes the active pane's directory; the active pane stays
					// where it is.
					fiUnAct.Path = fiAct.Path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
				}
			}
		}

		/// <summary>
		/// アクティブファイラに反対側のファイラと同じディレクトリを指定させるアクションです。
		/// </summary>
		private static void SyncCurrentDirectoryAsInactiveFiler( object sender, ActionEventArgs e )
		{
			FilerForm ff_Act = Application.MainForm.ActiveFilerForm;
			if( ff_Act != null ) {
				Filer fiAct = ff_Act.ActiveFiler;
				Filer fiUnAct = ff_Act.InactiveFiler;
				if( fiAct != null && fiUnAct != null ) {
					// The reverse of the previous action: the active pane takes the inactive
					// pane's directory.
					fiAct.Path = fiUnAct.Path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
				}
			}
		}

		/// <summary>
		/// ディレクトリスタック機能で、現在のディレクトリをスタックにプッシュするアクションです。
		/// </summary>
		private static void PushDir( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			if( fiAct != null ) {
				// The stack is static, so all filer forms push onto and pop from one stack;
				// entries are normalised to one trailing separator.
				string str = fiAct.Path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
				directoryStack.Push( str );
				Application.AddOutput( "Pushed {0} on stack. The number of directories on stack is {1}.", str, directoryStack.Count.ToString() );
			}
		}

		/// <summary>
		/// ディレクトリスタック機能で、スタックから取り出したディレクトリを現在のディレクトリにするアクションです。
		/// </summary>
		private static void PopDir( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			if( fiAct != null ) {
				try {
					// Stack.Pop throws InvalidOperationException on an empty stack; its message is
					// logged and the pane keeps its path.
					string dir = directoryStack.Pop();
					fiAct.Path = dir;
					Application.AddOutput( "Poped {0} from stack. {1} directories is remaining.", dir, directoryStack.Count.ToString() );
				}
				catch( InvalidOperationException exc ) {
					Application.AddOutput( exc.Message );
				}
			}
		}

		/// <summary>
		/// ディレクトリスタックを空っぽにするアクションです。
		/// </summary>
		private static void ClearDirStack( object sender, ActionEventArgs e )
		{
			// Clears the shared stack whether or not a pane is active.
			directoryStack.Clear();
			Application.AddOutput( "Cleared directory stack." );
		}

		/// <summary>
		/// ディレクトリスタックをメニュー形式で見せるアクションです。
		/// </summary>
		private static void ShowDirStackMenu( object sender, ActionEventArgs e )
		{
			ContextMenuStrip popup = new ContextMenuStrip();
			popup.Items.AddRange( CreateDirStackMenu() );
			// An empty source shows a single disabled (none) item so the popup is never empty; the
			// history, filter and upper-directory popups below follow the same pattern.
			if( popup.Items.Count == 0 ) {
				ToolStripMenuItem menuItem = new ToolStripMenuItem("(none)");
				menuItem.Enabled = false;
				popup.Items.Add( menuItem );
			}
			Application.MainForm.ShowContextMenu( popup );
		}

		/// <summary>
		/// Menu bar variant: a parent item whose dropdown is rebuilt from the stack every time it
		/// opens.
		/// </summary>
		private static ToolStripMenuItem ShowDirStackMenu( object sender, CreateMenuItemArgs e )
		{
			ToolStripMenuItem menuItem = new ToolStripMenuItem(e.Text, e.Image);

			ToolStripMenuItem noneMenuItem = new ToolStripMenuItem("(none)");
			noneMenuItem.Name = "DirStackMenu";
			noneMenuItem.Enabled = false;
			menuItem.DropDownItems.Add(noneMenuItem);

			menuItem.DropDownOpening += new EventHandler(delegate {
				int foundIndex;
				// Every item named DirStackMenu, including the shared (none) placeholder, is
				// removed before rebuilding, so stale entries never pile up.
				while( (foundIndex = menuItem.DropDownItems.IndexOfKey("DirStackMenu")) != -1 ) {
					menuItem.DropDownItems.RemoveAt( foundIndex );
				}
				ToolStripMenuItem[] history = CreateDirStackMenu();
				if( history.Length == 0 ) {
					// The same placeholder instance is re-added when the stack is empty.
					menuItem.DropDownItems.Add(noneMenuItem);
					return;
				}

				menuItem.DropDownItems.AddRange( history );
			});

			return menuItem;
		}

		private static ToolStripMenuItem[] CreateDirStackMenu( )
		{
			// Enumerating a Stack runs from top to bottom, so the most recently pushed directory
			// comes first.
			ToolStripMenuItem[] history = new ToolStripMenuItem[directoryStack.Count];
			int historyIndex = 0;
			foreach( string item in directoryStack ) {
				// Copied to a local declared inside the loop so each click handler captures its
				// own path.
				string path = item;
				history[historyIndex] = new ToolStripMenuItem(path, null, new EventHandler(delegate {
					// A click navigates the active pane; when there is no filer form, or no active
					// pane, the global open-filer-window action opens a filer at that path.
					if( Application.MainForm.ContainsFilerForm ) {
						Filer fiAct = Application.MainForm.ActiveFiler;
						if( fiAct != null ) {
							fiAct.Path = path;
						}
						else {
							ActionManager.Global["open-filer-window"].Do( fiAct, new ActionEventArgs(new string[]{ path }) );
						}
					}
					else {
						ActionManager.Global["open-filer-window"].Do( null, new ActionEventArgs(new string[]{ path }) );
					}
				}));
				// The name is how the DropDownOpening handler finds and removes these items on the
				// next opening.
				history[historyIndex].Name = "DirStackMenu";
				historyIndex++;
			}
			return history;
		}

		/// <summary>
		/// チェック(Windows の "チェック" と同意) を行なうアクションです。
		/// </summary>
		private static void Check( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			if ( fiAct != null ) {
				fiAct.Check();
			}
		}

		/// <summary>
		/// チェックを行い、下へ移動するアクションです。
		/// </summary>
		private static void CheckAndDown( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			if( fiAct != null ) {
				fiAct.CheckAndDown();
			}
		}

		/// <summary>
		/// 戻る履歴を実行をするアクションです。
		/// </summary>
		private static void GoBackHistory( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			if( fiAct != null ) {
				// A numeric parameter is passed as an index to GoBackHistory; non-numbers are
				// ignored and an ArgumentException from the call is swallowed. Without parameters
				// the parameterless GoBackHistory is used.
				if( e.Parameters.Length > 0 ) {
					int index;
					if( int.TryParse(e.Parameters[0], out index) ) {
						try {
							// 渡された引数でディレクトリを移動する
							fiAct.GoBackHistory( index );
						}
						catch( ArgumentException ) {}
					}
				}
				else {
					// 戻る履歴を先頭から実行する
					fiAct.GoBackHistory();
				}
			}
		}

		/// <summary>
		/// 進む履歴を実行をするアクションです。
		/// </summary>
		private static void GoForwardHistory( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			if( fiAct != null ) {
				// Mirrors GoBackHistory for the forward history.
				if( e.Parameters.Length > 0 ) {
					int index;
					if( int.TryParse(e.Parameters[0], out index) ) {
						try {
							// 渡された引数でディレクトリを移動する
							fiAct.GoForwardHistory( index );
						}
						catch( ArgumentException ) {}
					}
				}
				else {
					// 進む履歴を先頭から実行する
					fiAct.GoForwardHistory();
				}
			}
		}

		/// <summary>
		/// インクリメントサーチを開始させるアクションです。
		/// </summary>
		private static void IncrementalSearch( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			if( fiAct != null ) {
				if( e.Parameters.Length > 0 ) {
					// Parameter 0 picks the match method and a parameter 1 of MigemoSearch turns
					// Migemo on; without parameters the search is a plain StartWith match.
					fiAct.FindMethod = GetFindMethod( e.Parameters[0] );
					fiAct.UseMigemo = e.Parameters.Length > 1 && e.Parameters[1] == "MigemoSearch";
				}
				else {
					fiAct.UseMigemo = false;
					fiAct.FindMethod = FindMethod.StartWith;
				}

				// インクリメントサーチを始める
				fiAct.BeginIncrementalSearch();
			}
		}

		/// <summary>
		/// 指定した条件で、ファイルを検索を開始するアクションです。
		/// </summary>
		private static void Find( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			if( fiAct != null ) {
				// 文字列を入力させる
				string findText = InputBox.Show(
					Resource.Language.Get("FilerFindMessage"),
					Resource.Language.Get("FilerFindTitle") );
				if( !string.IsNullOrEmpty( findText ) ) {
					// The text is stored on the pane, so later FindNext and FindBack calls reuse
					// it without prompting.
					fiAct.FindText = findText;
					if( e.Parameters.Length > 0 ) {
						fiAct.FindMethod = GetFindMethod( e.Parameters[0] );
					}
					else {
						// Defaults to Contains, unlike incremental search, which defaults to
						// StartWith; Migemo is always off here.
						fiAct.FindMethod = FindMethod.Contains;
					}
					fiAct.UseMigemo = false;

					// まだ検索していない場合は、先頭のアイテムから検索する
					if( !fiAct.FindNext(true, true) ) {
						// A false result from FindNext means no match, signalled with a beep.
						Application.MainForm.MessageBeep( MessageBeep.MB_OK );
					}
				}
			}
		}

		/// <summary>
		/// ファイルの検索を次に見つかったファイルまで進めるアクションです。
		/// </summary>
		private static void FindNext( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			if( fiAct != null ) {
				// Prompts only when no search text is stored and no parameters were given. A
				// parameter replaces the stored text and a second one the method; otherwise the
				// previous method is kept.
				if( string.IsNullOrEmpty(fiAct.FindText) && e.Parameters.Length == 0 ) {
					// 文字列を入力させる
					string findText = InputBox.Show(
						Resource.Language.Get("FilerFindMessage"),
						Resource.Language.Get("FilerFindTitle") );
					if( string.IsNullOrEmpty( findText ) ) {	// キャンセルした場合
						return;
					}
					fiAct.FindText = findText;
					fiAct.UseMigemo = false;
				}
				if( e.Parameters.Length > 0 ) {
					fiAct.FindText = e.Parameters[0];
					if( e.Parameters.Length > 1 ) {
						fiAct.FindMethod = GetFindMethod( e.Parameters[1] );
					}
					fiAct.UseMigemo = false;
				}
				// A false result means no further match, signalled with a beep.
				if( !fiAct.FindNext(true, true) ) {
					Application.MainForm.MessageBeep( MessageBeep.MB_OK );
				}
			}
		}

		/// <summary>
		/// ファイルの検索を前に見つかっているファイルへ戻らせるアクションです。
		/// </summary>
		private static void FindBack( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			if( fiAct != null ) {
				// Same prompting and parameter rules as FindNext, but the search runs backwards
				// through FindBack.
				if( string.IsNullOrEmpty(fiAct.FindText) && e.Parameters.Length == 0 ) {
					// 文字列を入力させる
					string findText = InputBox.Show(
						Resource.Language.Get("FilerFindMessage"),
						Resource.Language.Get("FilerFindTitle") );
					if( string.IsNullOrEmpty( findText ) ) {	// キャンセルした場合
						return;
					}
					fiAct.FindText = findText;
					fiAct.UseMigemo = false;
				}
				if( e.Parameters.Length > 0 ) {
					fiAct.FindText = e.Parameters[0];
					if( e.Parameters.Length > 1 ) {
						fiAct.FindMethod = GetFindMethod( e.Parameters[1] );
					}
					fiAct.UseMigemo = false;
				}
				if( !fiAct.FindBack(true, true) ) {
					Application.MainForm.MessageBeep( MessageBeep.MB_OK );
				}
			}
		}

		/// <summary>
		/// 移動範囲を制限するアクションです。
		/// </summary>
		private static void LockNavigation( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			if( fiAct != null ) {
				fiAct.LockNavigation();
			}
		}

		/// <summary>
		/// 移動範囲を制限を解除するアクションです。
		/// </summary>
		private static void UnlockNavigation( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			if( fiAct != null ) {
				fiAct.UnlockNavigation();
			}
		}

		/// <summary>
		/// 移動範囲を制限を切り替えるアクションです。
		/// </summary>
		private static void ToggleNavigation( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			if( fiAct != null ) {
				// Switches between the two lock states of the active pane.
				if( fiAct.NavigationLocked ) {
					fiAct.UnlockNavigation();
				}
				else {
					fiAct.LockNavigation();
				}
			}
		}

		/// <summary>
		/// 表示するファイルを指定したマスクで絞込むアクションです。
		/// </summary>
		private static void SetFileMask( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;

			if( fiAct != null ) {
				// テキストボックスでマスクを入力させる
				string newmask = InputBox.Show( Resource.Language.Get("FilerSetFileMaskMessage"), Application.Name );
				if( newmask != null ) {
					// Cancel returns null and leaves the mask alone; an empty entry resets the
					// mask to *.*, and the list is refreshed after any accepted entry.
					if( newmask == "" ) {
						// マスクが空の場合に *.* におきかえる
						fiAct.FileMask = "*.*";
					}
					else {
						fiAct.FileMask = newmask;
					}
					fiAct.RefreshList();
				}
			}
		}

		#region History of filer
		/// <summary>
		/// 戻る履歴をメニュー形式で見せるアクションです。
		/// </summary>
		private static void ShowBackHistoryMenu( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			if( fiAct != null ) {
				ContextMenuStrip popup = new ContextMenuStrip();
				popup.Items.AddRange( CreateBackHistoryMenu() );
				if( popup.Items.Count == 0 ) {
					ToolStripMenuItem menuItem = new ToolStripMenuItem("(none)");
					menuItem.Enabled = false;
					popup.Items.Add( menuItem );
				}
				Application.MainForm.ShowContextMenu( popup );
			}
		}

		/// <summary>
		/// Menu bar variant rebuilt on each opening from the active pane's back history, using the
		/// same remove-and-rebuild pattern as the directory stack menu.
		/// </summary>
		private static ToolStripMenuItem ShowBackHistoryMenu( object sender, CreateMenuItemArgs e )
		{
			ToolStripMenuItem menuItem = new ToolStripMenuItem(e.Text, e.Image);

			ToolStripMenuItem noneMenuItem = new ToolStripMenuItem("(none)");
			noneMenuItem.Name = "BackHistoryMenu";
			noneMenuItem.Enabled = false;
			menuItem.DropDownItems.Add(noneMenuItem);

			menuItem.DropDownOpening += new EventHandler(delegate {
				// 既存のアイテムを削除する
				int foundIndex;
				while( (foundIndex = menuItem.DropDownItems.IndexOfKey("BackHistoryMenu")) != -1 ) {
					menuItem.DropDownItems.RemoveAt( foundIndex );
				}
				// アイテムを再度追加する
				ToolStripMenuItem[] history = CreateBackHistoryMenu();
				if( history.Length == 0 ) {
					menuItem.DropDownItems.Add(noneMenuItem);
					return;
				}

				menuItem.DropDownItems.AddRange( history );
			});

			return menuItem;
		}

		private static ToolStripMenuItem[] CreateBackHistoryMenu( )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			if	( fiAct != null ) {
				// The active pane is read when the menu is built and captured by every click
				// handler, so a click acts on the pane that was active when the menu opened.
				ToolStripMenuItem[] history = new ToolStripMenuItem[fiAct.BackHistory.Length];
				int historyIndex = 0;
				foreach( string item in fiAct.BackHistory ) {
					// フォルダー表示はルートディレクトリの場合と異なる
					int changeIndex = historyIndex + 1;
					string itemText;
					// root
					if( StringEx.IsRootPath(item) ) {
						itemText = StringEx.Postfix( item, Path.DirectorySeparatorChar );
					}
					// folder
					else {
						itemText = StringEx.Postfix(
							Path.GetDirectoryName( item ),
							Path.DirectorySeparatorChar );
					}

					history[historyIndex] = new ToolStripMenuItem(itemText, null, new EventHandler(delegate {
						if( fiAct != null ) {
							fiAct.GoBackHistory( changeIndex );
						}
					}));
					history[historyIndex].Name = "BackHistoryMenu";

					historyIndex++;
				}
				return history;
			}

			// Without an active pane an empty array is returned, which the callers turn into the
			// (none) item.
			return new ToolStripMenuItem[0];
		}

		/// <summary>
		/// 進む履歴メニュー形式で見せるアクションです。
		/// </summary>
		private static void ShowForwardHistoryMenu( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			if( fiAct != null ) {
				ContextMenuStrip popup = new ContextMenuStrip();
				popup.Items.AddRange( CreateForwardHistoryMenu() );
				if( popup.Items.Count == 0 ) {
					ToolStripMenuItem menuItem = new ToolStripMenuItem("(none)");
					menuItem.Enabled = false;
					popup.Items.Add( menuItem );
				}
				Application.MainForm.ShowContextMenu( popup );
			}
		}

		/// <summary>
		/// Forward counterpart of the back history menu item, with items named ForwardHistoryMenu.
		/// </summary>
		private static ToolStripMenuItem ShowForwardHistoryMenu( object sender, CreateMenuItemArgs e )
		{
			ToolStripMenuItem menuItem = new ToolStripMenuItem(e.Text, e.Image);

			ToolStripMenuItem noneMenuItem = new ToolStripMenuItem("(none)");
			noneMenuItem.Name = "ForwardHistoryMenu";
			noneMenuItem.Enabled = false;
			menuItem.DropDownItems.Add(noneMenuItem);

			menuItem.DropDownOpening += new EventHandler(delegate {
				// 既存のアイテムを削除する
				int foundIndex;
				while( (foundIndex = menuItem.DropDownItems.IndexOfKey("ForwardHistoryMenu")) != -1 ) {
					menuItem.DropDownItems.RemoveAt( foundIndex );
				}
				// アイテムを再度追加する
				ToolStripMenuItem[] history = CreateForwardHistoryMenu();
				if( history.Length == 0 ) {
					menuItem.DropDownItems.Add(noneMenuItem);
					return;
				}

				menuItem.DropDownItems.AddRange( history );
			});

			return menuItem;
		}

		private static ToolStripMenuItem[] CreateForwardHistoryMenu( )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			if	( fiAct != null ) {
				ToolStripMenuItem[] history = new ToolStripMenuItem[fiAct.ForwardHistory.Length];
				int historyIndex = 0;
				foreach( string item in fiAct.ForwardHistory ) {
					// フォルダー表示はルートディレクトリの場合と異なる
					int changeIndex = historyIndex + 1;
					string itemText;
					// root
					if( StringEx.IsRootPath(item) ) {
						itemText = StringEx.Postfix( item, Path.DirectorySeparatorChar );
					}
					// folder
					else {
						itemText = StringEx.Postfix(
							Path.GetDirectoryName( item ),
							Path.DirectorySeparatorChar );
					}

					history[historyIndex] = new ToolStripMenuItem(itemText, null, new EventHandler(delegate {
						if( fiAct != null ) {
							fiAct.GoForwardHistory( changeIndex );
						}
					}));
					history[historyIndex].Name = "ForwardHistoryMenu";

					historyIndex++;
				}
				return history;
			}

			return new ToolStripMenuItem[0];
		}

		/// <summary>
		/// 文字列から FindMethod 列挙型の値に変換して返します。
		/// </summary>
		/// <param name="str"></param>
		/// <returns></returns>
		private static FindMethod GetFindMethod( string str )
		{
			// Unknown or null strings fall back to StartWith, the same as the first case.
			switch( str ) {
				case "StartWith":
					return FindMethod.StartWith;
				case "Contains":
					return FindMethod.Contains;
				case "Exact":
					return FindMethod.Exact;
				case "EndWith":
					return FindMethod.EndWith;
			}
			return FindMethod.StartWith;
		}
		#endregion

		#region File filter
		/// <summary>
		/// 表示するファイルを指定した正規表現で絞込むアクションです。
		/// </summary>
		private static void SetFileFilter( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			if( fiAct != null ) {
				// Parameters name configured filter sets. Each set whose name appears is added on
				// top of the current filters, and the list is refreshed only if at least one name
				// matched.
				if( e.Parameters.Length > 0 ) {
					bool isFilterExists = false;
					foreach( ConfigFileFilterItem filterItem in ApplicationConfig.FileFilters ) {
						if( Array.IndexOf( e.Parameters, filterItem.Name ) != -1 ) {
							fiAct.FileFilters.AddRange( filterItem.Filters );
							isFilterExists = true;
						}
					}
					if( isFilterExists ) {
						fiAct.RefreshList();
					}
				}
				else {
					// Without parameters the filter dialog's result replaces the current filters;
					// a null result changes nothing.
					FileFilterCollection newFilters = FileFilterList.Show( fiAct );
					if( newFilters != null ) {
						fiAct.FileFilters.Clear();
						fiAct.FileFilters.AddRange( newFilters );
						fiAct.RefreshList();
					}
				}
			}
		}

		/// <summary>
		/// 表示するファイルの絞込みフィルタを解除するアクションです。
		/// </summary>
		private static void ClearFileFilter( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			if( fiAct != null ) {
				// Refreshes only when there was something to clear.
				if( fiAct.FileFilters.Count > 0 ) {
					fiAct.FileFilters.Clear();
					fiAct.RefreshList();
				}
			}
		}

		/// <summary>
		/// ファイルの絞込みフィルタのモードを切り替えるアクションです。
		/// </summary>
		private static void ToggleFileFilterMode( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			if( fiAct != null ) {
				// Flips NotOperator to OrOperator; any other mode becomes NotOperator.
				if( fiAct.FileFilterMode == LogicalOperation.NotOperator ) {
					fiAct.FileFilterMode = LogicalOperation.OrOperator;
				}
				else {
					fiAct.FileFilterMode = LogicalOperation.NotOperator;
				}
				// The mode affects the list only when filters exist, so the refresh is skipped
				// otherwise.
				if( fiAct.FileFilters.Count > 0 ) {
					fiAct.RefreshList();
				}
			}
		}

		private static ToolStripMenuItem ToggleFileFilterMode( object sender, CreateMenuItemArgs e )
		{
			ToolStripMenuItem ti = new ToolStripMenuItem(e.Text, e.Image, e.ClickedEventHandler);
			// The check mark is updated on every paint from the active pane, so it follows mode
			// changes made by keys or by other menus.
			ti.Paint += delegate {
				Filer fiAct = Application.MainForm.ActiveFiler;
				if( fiAct != null ) {
					ti.Checked = fiAct.FileFilterMode == LogicalOperation.NotOperator;
				}
			};
			return ti;
		}

		/// <summary>
		/// ファイルの絞込みフィルタをメニュー形式で見せるアクションです。
		/// </summary>
		private static void ShowFileFilterMenu( object sender, ActionEventArgs e )
		{
			ContextMenuStrip popup = new ContextMenuStrip();
			popup.Items.AddRange( CreateFileFilterMenu() );
			if( popup.Items.Count == 0 ) {
				ToolStripMenuItem menuItem = new ToolStripMenuItem("(none)");
				menuItem.Enabled = false;
				popup.Items.Add( menuItem );
			}
			Application.MainForm.ShowContextMenu( popup );
		}

		private static ToolStripMenuItem ShowFileFilterMenu( object sender, CreateMenuItemArgs e )
		{
			ToolStripMenuItem menuItem = new ToolStripMenuItem(e.Text, e.Image);
			ToolStripMenuItem noneMenuItem = new ToolStripMenuItem("(none)");
			noneMenuItem.Name = "FileFilterMenu";
			noneMenuItem.Enabled = false;
			menuItem.DropDownItems.Add(noneMenuItem);

			menuItem.DropDownOpening += new EventHandler(delegate {
				// 既存のアイテムを削除する
				int foundIndex;
				while( (foundIndex = menuItem.DropDownItems.IndexOfKey("FileFilterMenu")) != -1 ) {
					menuItem.DropDownItems.RemoveAt( foundIndex );
				}
				// アイテムを再度追加する
				ToolStripMenuItem[] history = CreateFileFilterMenu();
				if( history.Length == 0 ) {
					menuItem.DropDownItems.Add(noneMenuItem);
					return;
				}

				menuItem.DropDownItems.AddRange( history );
			});

			return menuItem;
		}

		private static ToolStripMenuItem[] CreateFileFilterMenu( )
		{
			// Sized for every configured set, then shrunk with Array.Resize to the number of
			// non-empty sets actually added.
			ToolStripMenuItem[] fileFilters = new ToolStripMenuItem[ApplicationConfig.FileFilters.Count];

			int filterIndex = 0;

			Filer fiAct = Application.MainForm.ActiveFiler;
			foreach( ConfigFileFilterItem item in ApplicationConfig.FileFilters ) {
				ToolStripMenuItem ti;
				FileFilterCollection filters = item.Filters;
				// Sets with no filters are skipped, which also keeps filters[0] below valid.
				if( filters.Count != 0 ) {
					ti = new ToolStripMenuItem(item.Name, null);
					// event handler
					ti.Click += delegate {
						if( fiAct != null ) {
							// A click toggles: a checked set has each of its filters removed from
							// the pane, an unchecked set has all of them added, and the list is
							// refreshed.
							if( ti.Checked ) {
								ti.Checked = false;
								foreach( FileFilter filter in filters ) {
									fiAct.FileFilters.Remove(filter);
									fiAct.RefreshList();
								}
							}
							else {
								ti.Checked = true;
								fiAct.FileFilters.AddRange( filters );
								fiAct.RefreshList();
							}
						}
					};
					// マスクされていれば、チェック状態にする
					if( fiAct != null && fiAct.FileFilters.Contains( filters[0] ) ) {
						ti.Checked = true;
					}
					ti.Name = "FileFilterMenu";
					fileFilters[filterIndex] = ti;
					filterIndex++;
				}
			}

			Array.Resize( ref fileFilters, filterIndex );
			return fileFilters;
		}

		/// <summary>
		/// 指定したファイルフィルタに一致するファイルを選択するアクションです。
		/// </summary>
		private static void SelectByFileFilter( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			if( fiAct != null ) {
				// Named sets are merged into one collection; if no name matches, the empty
				// collection is still passed. Entries are selected when they match any filter, via
				// OrOperator.
				if( e.Parameters.Length > 0 ) {
					FileFilterCollection newFilters = new FileFilterCollection();
					foreach( ConfigFileFilterItem filterItem in ApplicationConfig.FileFilters ) {
						if( Array.IndexOf( e.Parameters, filterItem.Name ) != -1 ) {
							newFilters.AddRange( filterItem.Filters );
						}
					}
					fiAct.SelectByFileFilter( newFilters, LogicalOperation.OrOperator, true );
				}
				else {
					// Without parameters the filter dialog picks the filters used for selection; a
					// null result selects nothing.
					FileFilterCollection newFilters = FileFilterList.Show( fiAct );
					if( newFilters != null ) {
						fiAct.SelectByFileFilter( newFilters, LogicalOperation.OrOperator, true );
					}
				}
			}
		}
		#endregion

		#region Other
		/// <summary>
		/// 選択されているファイルのコンテキストメニューを表示するアクションです。
		/// </summary>
		private static void ShowContextMenu( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			if( fiAct != null ) {
				string[] selFiles = fiAct.SelectedFiles;
				if	( selFiles.Length > 0 ) {
					// FocusedItemPosition is converted with PointToClient, and the shell context
					// menu for every selected entry opens at that point.
					Point mousePos = fiAct.FocusedItemPosition;
					FileOperation.ShowContextMenu( fiAct, fiAct.PointToClient( mousePos ), selFiles );
				}
			}
		}

		/// <summary>
		/// ディレクトリの親ディレクトリをメニュー形式で見せるアクションです。
		/// </summary>
		private static void ShowUpperDirectoryMenu( object sender, ActionEventArgs e )
		{
			ContextMenuStrip popup = new ContextMenuStrip();
			popup.Items.AddRange( CreateUpperDirectoryMenu() );
			if( popup.Items.Count == 0 ) {
				ToolStripMenuItem menuItem = new ToolStripMenuItem("(none)");
				menuItem.Enabled = false;
				popup.Items.Add( menuItem );
			}
			Application.MainForm.ShowContextMenu( popup );
		}

		private static ToolStripMenuItem ShowUpperDirectoryMenu( object sender, CreateMenuItemArgs e )
		{
			ToolStripMenuItem menuItem = new ToolStripMenuItem(e.Text, e.Image);

			ToolStripMenuItem noneMenuItem = new ToolStripMenuItem("(none)");
			noneMenuItem.Name = "UpperDirectoryMenu";
			noneMenuItem.Enabled = false;
			menuItem.DropDownItems.Add(noneMenuItem);

			menuItem.DropDownOpening += new EventHandler(delegate {
				// 既存のアイテムを削除する
				int foundIndex;
				while( (foundIndex = menuItem.DropDownItems.IndexOfKey("UpperDirectoryMenu")) != -1 ) {
					menuItem.DropDownItems.RemoveAt( foundIndex );
				}
				// アイテムを再度追加する
				ToolStripMenuItem[] history = CreateUpperDirectoryMenu();
				if( history.Length == 0 ) {
					menuItem.DropDownItems.Add(noneMenuItem);
					return;
				}

				menuItem.DropDownItems.AddRange( history );
			});

			return menuItem;
		}

		private static ToolStripMenuItem[] CreateUpperDirectoryMenu( )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			if	( fiAct != null ) {
				// Splits the path at separators and offers each prefix: C:\a\b gives C:\, C:\a\
				// and C:\a\b\. A path with no separator splits into one element and yields no
				// items.
				string[] elms = fiAct.Path.Split( Path.DirectorySeparatorChar );
				if( elms.Length > 1 ) {
					ToolStripMenuItem[] history = new ToolStripMenuItem[elms.Length];
					int index = 0;
					foreach( string elm in elms ) {
						string path = string.Join( Path.DirectorySeparatorChar.ToString(), elms, 0, index+1 )
							+ Path.DirectorySeparatorChar;
						history[index] = new ToolStripMenuItem( path, null, new EventHandler(delegate {
							// path is declared inside the loop, so each handler keeps its own
							// prefix and navigates the pane captured when the menu was built.
							fiAct.Path = path;
						}) );
						history[index].Name = "UpperDirectoryMenu";

						index++;
					}
					return history;
				}
			}

			return new ToolStripMenuItem[0];
		}

		/// <summary>
		/// 両側のファイラのディレクトリの差分を表示するアクションです。
		/// </summary>
		private static void ShowDifference( object sender, ActionEventArgs e )
		{
			Filer source = Application.MainForm.ActiveFiler;
			Filer target = Application.MainForm.InactiveFiler;
			if( source != null ) {
				// The active pane's directory is the source and the inactive pane's the target;
				// List fills the added, updated, unchanged and removed collections read below.
				DirectoryDifference diff = new DirectoryDifference( source.Path, target.Path, true );
				diff.List();

				ListViewContents dialogContents = new ListViewContents();
				dialogContents.Columns.Add( new ColumnHeader(){ Name = "Property", Text = "Property", Width = 120 } );
				dialogContents.Columns.Add( new ColumnHeader(){ Name = "Value", Text = "Value" } );

				// A SortedDictionary orders rows by relative path. Each key is the entry path with
				// the source prefix cut off and a dot added, e.g. source C:\a and entry C:\a\x.txt
				// give .\x.txt.
				IDictionary<string, string> result = new SortedDictionary<string, string>();
				foreach( KeyValuePair<FileInfo,FileInfo> diffItem in diff.AddedDirectories ) {
					result.Add( "." + diffItem.Key.FullName.Substring(diff.SourcePath.Length), "Added" );
				}
				foreach( KeyValuePair<FileInfo,FileInfo> diffItem in diff.AddedFiles ) {
					result.Add( "." + diffItem.Key.FullName.Substring(diff.SourcePath.Length), "Added" );
				}
				foreach( KeyValuePair<FileInfo,FileInfo> diffItem in diff.UpdatedFiles ) {
					result.Add( "." + diffItem.Key.FullName.Substring(diff.SourcePath.Length), "Updated" );
				}
				foreach( KeyValuePair<FileInfo,FileInfo> diffItem in diff.UnchangedFiles ) {
					result.Add( "." + diffItem.Key.FullName.Substring(diff.SourcePath.Length), "Unchanged" );
				}
				foreach( KeyValuePair<FileInfo,FileInfo> diffItem in diff.RemovedDirectories ) {
					result.Add( "." + diffItem.Key.FullName.Substring(diff.SourcePath.Length), "Removed" );
				}
				foreach( KeyValuePair<FileInfo,FileInfo> diffItem in diff.RemovedFiles ) {
					result.Add( "." + diffItem.Key.FullName.Substring(diff.SourcePath.Length), "Removed" );
				}
				foreach( KeyValuePair<string,string> resultItem in result ) {
					// Each row lists the status first and the relative path second.
					dialogContents.Items.Add( new ListViewItem( new string[]{ resultItem.Value, resultItem.Key } ) );
				}

				// Shown in a fixed 480 by 480 list dialog with a single OK button.
				Ralvovel.Dialogs.ListViewBox.Show( dialogContents, "Differences", "Differences of file and directory entries.", MessageBoxButtons.OK, false, new Size(480, 480) );
			}
		}

		/// <summary>
		/// ディレクトリのサイズを計算するアクションです。
		/// </summary>
		private static void CalculateDirectorySize( object sender, ActionEventArgs e )
		{
			Filer fiAct = Application.MainForm.ActiveFiler;
			// Sizes are computed for every directory in the active pane by passing
			// CalculateDirectoryMode.All.
			if( fiAct != null ) {
				// すべてのディレクトリを対象に再帰的にサイズを求める
				fiAct.CalculateDirectoryFileSize( CalculateDirectoryMode.All );
			}
		}
		#endregion
		#endregion

		#region Event procedures
		/// <summary>
		/// フォームが終了中にする処理です。
		/// </summary>
		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			// The column layout is saved from the active pane only, into global options that all
			// filer forms share, so the form closed last decides the stored layout.
			Filer af = ActiveFiler;
			if( af != null ) {
				// カラムの情報を取得して保存しておく
				ListView.ColumnHeaderCollection cols = af.Columns;
				ApplicationConfig.FilerOption.ColumnWidths = new int[cols.Count];
				ApplicationConfig.FilerOption.ColumnOrder = new Column[cols.Count];
				int[] indices = af.ColumnHeaderOrder;
				// indices[i] is the column shown at position i, so widths and Column tags are
				// stored in on-screen order; e.g. display order {2,0,1} stores column 2 first.
				for( int i = 0; i < indices.Length; i++ ) {
					ApplicationConfig.FilerOption.ColumnWidths[i] = cols[indices[i]].Width;
					ApplicationConfig.FilerOption.ColumnOrder[i] = (Column)cols[indices[i]].Tag;
				}
			}

			// The base handler runs only after the layout is stored.
			base.OnFormClosing( e );
		}

		/// <summary>
		/// デザイナで使用しているオブジェクトの後処理を行います。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// The container, and with it the panes and the menu strip, is disposed only on an
			// explicit dispose and only once; the base class is called in every case.
			if( disposing && !disposed ) {
				this.container.Dispose();
				disposed = true;
			}
			base.Dispose(disposing);
		}
		#endregion
	}
}
