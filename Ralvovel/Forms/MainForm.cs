/*
 * Builds and runs the application's single MDI main window. It is a lazily created singleton that
 * lays out four docked tool strip panels, an output panel, a command bar, a window bar, a status
 * bar and a main menu loaded from XML, and it hosts filer, rename and other child forms. Keys that
 * reach ProcessCmdKey are looked up in the global keyboard map and dispatched through
 * ActionManager, and AssignActions registers the static handlers that those actions and menu items
 * call. Closing or hiding the window saves layout and configuration, and WndProc dispatches hot
 * keys by id. OnFormClosed disposes the children and the shared container and clears the
 * singleton, so a later Instance call builds a new form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

using Ralvovel.Controls;
using Ralvovel.Dialogs;
using Ralvovel.IO;
using Ralvovel.Utilities;

namespace Ralvovel.Forms {
    /// <summary>MainFormを表します。</summary>
    public sealed class MainForm : Form {
        /// <summary>
        /// Holds the shared form. It is null before Create runs and null again after OnFormClosed,
        /// which lets Instance or Create build a fresh form later.
        /// </summary>
        private static MainForm instance;
        /// <summary>
        /// Serves both as the form's Name and as the ToolStripManager settings key, so
        /// LoadToolStripSettings and SaveToolStripSettings read and write the same stored layout.
        /// </summary>
        private const string ToolStripSettingsKey = "RalvovelMainForm";
        /// <summary>
        /// Collects the panels, bars and main menu added in the constructor so that OnFormClosed
        /// can dispose them all with one container.Dispose call.
        /// </summary>
        private IContainer container = new System.ComponentModel.Container();
        private bool disposed = false;
        private ToolStripPanel leftToolStripPanel = new ToolStripPanel();
        private ToolStripPanel topToolStripPanel = new ToolStripPanel();
        private ToolStripPanel rightToolStripPanel = new ToolStripPanel();
        private ToolStripPanel bottomToolStripPanel = new ToolStripPanel();
        /// <summary>
        /// The window bar comes from its own singleton rather than being created here. The
        /// constructor places it inside the top tool strip panel before the main menu.
        /// </summary>
        private WindowBar windowBar = WindowBar.Instance;
        private StatusBarEx statusBar = new StatusBarEx();
        private OutputPanel output = new OutputPanel();
        private CommandBar commandBar;
        private MdiClient mdiClient = new MdiClient();
        /// <summary>
        /// Null while no tray icon is shown. IsShowNotifyIcon reports and switches the tray state
        /// only by testing and setting this field.
        /// </summary>
        private NotifyIcon notifyIcon;
        /// <summary>
        /// Captured in WndProc at the moment the form is hidden, so LastActiveMdiChild can report
        /// the child that was active before hiding.
        /// </summary>
        private Form lastActiveMdiChild;
        /// <summary>
        /// Backing delegate for the OpenedFilerForm event. The event's add and remove accessors
        /// combine and split it directly.
        /// </summary>
        private OpenedFilerFormEventHandler openedFilerForm;
        /// <summary>
        /// Maps each hot key id registered with the system to the handler that WndProc calls when
        /// that id arrives. An entry is added only after native registration succeeds.
        /// </summary>
        private IDictionary<int, EventHandler> hotKeys = new Dictionary<int, EventHandler>();

        /// <summary>
        /// Creates the form on first access. Reading Instance after the form has closed therefore
        /// yields a new form that has not been shown yet.
        /// </summary>
        public static MainForm Instance {
            get {
                Create();

                return instance;
            }
        }

        /// <summary>MainFormのインスタンスを生成します。</summary>
        public static bool Create() {
            // Returns false and leaves the existing form alone, so repeated calls keep one
            // instance. A true result means this call built the form.
            if (IsCreatedInstance) {
                return false;
            }

            instance = new MainForm();

            return true;
        }

        /// <summary>
        /// Lets callers test for the form without creating it, which a read of Instance would do.
        /// </summary>
        public static bool IsCreatedInstance {
            get {
                return (instance != null);
            }
        }

        /// <summary>MainFormのインスタンスを初期化します。</summary>
        private MainForm() {
            // Layout stays suspended until every control is added and the saved tool strip
            // settings are loaded. ResumeLayout then applies the layout in one pass.
            SuspendLayout();

            // デフォルトコンテキストメニュレンダラを変更する
            ToolStripManager.RenderMode = ApplicationConfig.MainForm.ToolStripManagerRenderMode;

            // Set before Text is assigned a few lines below. OnTextChanged copies each new title
            // into notifyIcon whenever the tray option is on, so the icon has to exist first.
            IsShowNotifyIcon = ApplicationConfig.General.UseNotifyIcon;

            Font = SystemFonts.MessageBoxFont;
            Name = ToolStripSettingsKey;
            Text = Application.Name;
            // A manual start position makes the form use the Location read from configuration
            // instead of a place chosen by the system.
            StartPosition = FormStartPosition.Manual;
            Location = ApplicationConfig.MainForm.Location;
            Size = ApplicationConfig.MainForm.Size;
            WindowState = ApplicationConfig.MainForm.WindowState;

            // A Ralvovel.ico in the resource directory overrides the built-in large icon. If that
            // file exists but Shell.GetIcon returns null, the form keeps its default icon and does
            // not fall back to Application.LargeIcon.
            string iconPath = StringEx.JoinPath(Resource.Path.ResourceDirectory, "Ralvovel.ico");
            if (File.Exists(iconPath)) {
                Icon icon = Shell.GetIcon(iconPath, IconSize.Large);
                if (icon != null) {
                    Icon = icon;
                }
            }
            else {
                Icon = Application.LargeIcon;
            }

            // One context menu instance is shared by all four tool strip panels and by the status
            // bar.
            ContextMenuStrip toolStripPanelContextMenuStrip = new ContextMenuStrip();

            try {
                // A ToolStripContextMenu.xml in the config directory takes precedence. Otherwise
                // the file of the same name in the subdirectory of LanguageDirectory named after
                // the current language is used.
                if (File.Exists(Resource.Path.ConfigDirectory + Path.DirectorySeparatorChar + "ToolStripContextMenu.xml")) {
                    toolStripPanelContextMenuStrip.Items.AddRange(
                        MenuCreator.Create(
                            Resource.Path.ConfigDirectory + Path.DirectorySeparatorChar + "ToolStripContextMenu.xml",
                            ActionNamespaceDictionary.KeyOfGlobal
                            )
                        );
                }
                else {
                    toolStripPanelContextMenuStrip.Items.AddRange(
                        MenuCreator.Create(
                            Resource.Path.LanguageDirectory + Path.DirectorySeparatorChar + ApplicationConfig.General.Language + Path.DirectorySeparatorChar + "ToolStripContextMenu.xml",
                            ActionNamespaceDictionary.KeyOfGlobal
                            )
                        );
                }
            }
            catch (InvalidOperationException e) {
                // Only InvalidOperationException from menu creation is caught here. Because the
                // exception comes before AddRange, the form goes on with an empty context menu.
                MessageBox.Show(e.Message, Application.Name, MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }

            // Each panel is docked to one edge. The order of the Controls.Add calls below,
            // together with the output panel, command bar and status bar added later, affects how
            // the docked controls share the form's edges.
            leftToolStripPanel.Dock = DockStyle.Left;
            topToolStripPanel.Dock = DockStyle.Top;
            rightToolStripPanel.Dock = DockStyle.Right;
            bottomToolStripPanel.Dock = DockStyle.Bottom;

            leftToolStripPanel.Name = "LeftToolStripPanel";
            topToolStripPanel.Name = "TopToolStripPanel";
            rightToolStripPanel.Name = "RightToolStripPanel";
            bottomToolStripPanel.Name = "BottomToolStripPanel";

            // The chained assignment gives all four panels the same menu instance, so
            // right-clicking any edge shows the same items.
            leftToolStripPanel.ContextMenuStrip = topToolStripPanel.ContextMenuStrip = rightToolStripPanel.ContextMenuStrip = bottomToolStripPanel.ContextMenuStrip = toolStripPanelContextMenuStrip;

            Controls.Add(leftToolStripPanel);
            Controls.Add(topToolStripPanel);
            Controls.Add(rightToolStripPanel);
            Controls.Add(bottomToolStripPanel);

            // Registering the panels in container as well as in Controls is what lets OnFormClosed
            // dispose them through container.Dispose.
            container.Add(leftToolStripPanel);
            container.Add(topToolStripPanel);
            container.Add(rightToolStripPanel);
            container.Add(bottomToolStripPanel);

            // The output panel is made visible here, and so are the command bar and the status bar
            // below. OnShown later replaces these with the configured visibility. The line limit
            // and height come from configuration.
            output.Visible = true;
            output.LimitLines = ApplicationConfig.MainForm.OutputLimitLines;
            output.Height = ApplicationConfig.MainForm.OutputHeight;
            Controls.Add(output);
            container.Add(output);

            // The command bar is given the output panel, so it must be built after output has been
            // created and configured.
            commandBar = new CommandBar(output);
            commandBar.Visible = true;
            Controls.Add(commandBar);
            container.Add(commandBar);

            // Named like the other strips so that its position can be saved and restored with them
            // through the settings key.
            windowBar.Name = "WindowBar";
            windowBar.TextDirection = ApplicationConfig.MainForm.WindowBarTextDirection;
            windowBar.NewWindowPosition = ApplicationConfig.General.NewWindowPosition;
            windowBar.ActivateAfterClosePosition = ApplicationConfig.General.ActivateAfterClosePosition;
            topToolStripPanel.Controls.Add(windowBar);
            container.Add(windowBar);

            statusBar.Visible = true;
            statusBar.ContextMenuStrip = toolStripPanelContextMenuStrip;
            Controls.Add(statusBar);
            container.Add(statusBar);

            // AllowMerge lets MDI child menus merge into this strip. The visible grip lets the
            // user drag the strip within the tool strip panels.
            MainMenuStrip = new ClickThroughMenuStrip();
            MainMenuStrip.Name = "MainMenu";
            MainMenuStrip.AllowMerge = true;
            MainMenuStrip.GripStyle = ToolStripGripStyle.Visible;
            MainMenuStrip.Stretch = ApplicationConfig.MainForm.StretchMainMenu;
            MainMenuStrip.ShowItemToolTips = true;

            try {
                // Uses the same lookup order as the context menu: a MainMenu.xml in the config
                // directory first, then the copy in the current language directory.
                if (File.Exists(Resource.Path.ConfigDirectory + Path.DirectorySeparatorChar + "MainMenu.xml")) {
                    MainMenuStrip.Items.AddRange(
                        MenuCreator.Create(
                            Resource.Path.ConfigDirectory + Path.DirectorySeparatorChar + "MainMenu.xml",
                            ActionNamespaceDictionary.KeyOfGlobal
                            )
                        );
                }
                else {
                    MainMenuStrip.Items.AddRange(
                        MenuCreator.Create(
                            Resource.Path.LanguageDirectory + Path.DirectorySeparatorChar + ApplicationConfig.General.Language + Path.DirectorySeparatorChar + "MainMenu.xml",
                            ActionNamespaceDictionary.KeyOfGlobal
                            )
                        );
                }
            }
            catch (InvalidOperationException e) {
                // On failure the main menu stays empty, but it is still added to the top panel
                // below.
                MessageBox.Show(e.Message);
            }

            topToolStripPanel.Controls.Add(MainMenuStrip);
            container.Add(MainMenuStrip);

            // Turns the form into the parent of the child windows that MdiChildren, FilerForms and
            // the window list read.
            IsMdiContainer = true;

            // Every activation calls Show, so a hidden form becomes visible again. OnFormClosing
            // detaches this handler once a close is committed.
            Activated += new EventHandler(ActivatedEventListener);

            // Loaded only after all named strips are in place, so the saved positions can be
            // matched to existing strips.
            LoadToolStripSettings();

            ResumeLayout();
            // Forces the native window handle to exist before the form is shown. Handle-based
            // calls such as RegisterHotKey, and the Invoke and BeginInvoke calls used from other
            // threads, then work right away.
            CreateHandle();
        }

        protected override void OnShown(EventArgs e) {
            // The configured visibility of the three bars is applied only here, on first show.
            // Until then the constructor keeps all three visible.
            output.Visible = ApplicationConfig.MainForm.ShowOutput;
            commandBar.Visible = ApplicationConfig.MainForm.ShowCommandBar;
            statusBar.Visible = ApplicationConfig.MainForm.ShowStatusBar;

            base.OnShown(e);
        }

        private void ActivatedEventListener(object sender, EventArgs e) {
            // Makes the form visible whenever it is activated. On a form that is already visible,
            // Show changes nothing.
            Show();
        }

        // A closed dialog enables the main form again; without a window manager Mono then focuses no control
        protected override void OnEnabledChanged(EventArgs e) {
            base.OnEnabledChanged(e);
            if (Enabled && ActiveControl != null) {
                // Deferred with BeginInvoke so that focus moves after the enable notification has
                // finished. The lambda reads ActiveControl again when it runs, not when it is
                // queued.
                BeginInvoke((MethodInvoker)(() => ActiveControl.Focus()));
            }
        }

        protected override void OnTextChanged(EventArgs e) {
            // Keeps the tray tooltip in step with the window title, but only while the tray option
            // is enabled in configuration.
            if (ApplicationConfig.General.UseNotifyIcon) {
                notifyIcon.Text = Text;
            }

            base.OnTextChanged(e);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            // Only key-down and system key-down messages are matched against the global keyboard
            // map. The system variant carries Alt combinations.
            if (msg.Msg == (int)WindowMessage.KEYDOWN || msg.Msg == (int)WindowMessage.SYSKEYDOWN) {
                // Returning false for a focused TextBox also skips base.ProcessCmdKey. Keys typed
                // into a text box therefore trigger neither global actions nor menu shortcuts.
                if (ControlEx.GetFocusedControl(this) is TextBox) {
                    return false;
                }

                string actionName = null;

                try {
                    // A non-empty action name means the key is bound. The action runs in the
                    // "global" namespace with this form as sender, and the key counts as handled.
                    actionName = ActionManager.GetActionNameByKeys(ApplicationConfig.GlobalKeyboard, keyData);
                    if (!String.IsNullOrEmpty(actionName)) {
                        ActionManager.DoAction(actionName, "global", this);
                        return true;
                    }
                }
                catch (ArgumentException e) {
                    // An ArgumentException is shown and then falls through to base processing, so
                    // the key can still reach menus or controls.
                    MessageBox.Show(e.Message);
                }
                catch (ActionNotFoundException e) {
                    MessageBox.Show(e.Message);
                    // A key bound to an unknown action is reported and marked unhandled, and base
                    // processing is not reached.
                    return false;
                }
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnFormClosing(FormClosingEventArgs e) {
            // With the tray option on, a close started by the user only hides the window. Closes
            // for other reasons, such as Application.Exit from the exit action, go on below.
            if (ApplicationConfig.General.UseNotifyIcon) {
                if (e.CloseReason == CloseReason.UserClosing) {
                    e.Cancel = true;
                    Hide();
                    return;
                }
            }
            // The confirmation comes before anything is saved or torn down, so answering No leaves
            // every piece of state untouched.
            if (ApplicationConfig.General.AskWhenClose) {
                if (MessageBox.Show(Resource.Language.Get("ExitAnyway"), Application.Name, MessageBoxButtons.YesNo) == DialogResult.No) {
                    e.Cancel = true;
                    return;
                }
            }
            // From here on the close is committed: the tray icon is disposed, and activation no
            // longer calls Show.
            HideNotifyIcon();

            Activated -= new EventHandler(ActivatedEventListener);

            // Window geometry and tool strip layout are saved only while the form is visible. A
            // close while hidden keeps the geometry that WndProc saved when the form was hidden.
            if (Visible) {
                ApplicationConfig.MainForm.Refresh();
                SaveToolStripSettings();
            }

            // When a rename window is active, the first filer window is activated in its place
            // before the child-form configuration is refreshed on the next lines. With no filer
            // window, nothing changes.
            if (ActiveMdiChild is RenameForm) {
                FilerForm[] filerForms = FilerForms;
                if (filerForms.Length > 0) {
                    filerForms[0].Activate();
                }
            }

            ApplicationConfig.ChildForms.Refresh();
            ApplicationConfig.FilerOption.Refresh();
            // Configuration is written only after the child and filer state have been refreshed,
            // so the saved file reflects the windows as they are at close.
            ApplicationConfig.Save();

            // Both filers of each filer window are told to cancel pending asynchronous work before
            // the form and its children are destroyed.
            foreach (Form mdiChild in MdiChildren) {
                FilerForm filerForm = mdiChild as FilerForm;
                if (filerForm != null) {
                    filerForm.RightFiler.CancelAsync();
                    filerForm.LeftFiler.CancelAsync();
                }
            }

            // Hot keys are released here while the window handle still exists. OnFormClosed only
            // disposes the children and the container.
            UnregisterAllHotKeys();

            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e) {
            // Base handling runs before teardown, so FormClosed listeners still see intact
            // children and bars.
            base.OnFormClosed(e);

            // Children are disposed explicitly first. The container then disposes the panels, bars
            // and main menu registered in the constructor.
            foreach (Form mdiChild in MdiChildren) {
                mdiChild.Dispose();
            }
            
            container.Dispose();
            // Clearing the singleton makes IsCreatedInstance false and lets the next Instance or
            // Create call build a new form.
            instance = null;
        }

        protected override void WndProc(ref Message m) {
            // Base processing runs first, so the window has already changed state when the cases
            // below react to the message.
            base.WndProc(ref m);

            switch ((WindowMessage)m.Msg) {
                // Both message kinds share one block. The message number then picks the branch
                // inside it.
                case WindowMessage.SHOWWINDOW:
                case WindowMessage.HOTKEY:
                    int id;
                    EventHandler callback;

                    if (m.Msg == (int)WindowMessage.SHOWWINDOW) {
                        // A non-zero wParam means the window is being shown, which needs no work
                        // here. Only hiding goes on.
                        if (((int)m.WParam) != 0) {
                            return;
                        }
                        // Hiding records the active child, then refreshes the window and child
                        // settings. It writes them at once unless ApplicationConfig.Safe is set.
                        // Afterwards it trims the process working set and forces a collection of
                        // every generation.
                        lastActiveMdiChild = ActiveMdiChild;
                        ApplicationConfig.MainForm.Refresh();
                        ApplicationConfig.ChildForms.Refresh();
                        if (!ApplicationConfig.Safe) {
                            ApplicationConfig.MainForm.Save();
                            ApplicationConfig.ChildForms.Save();
                        }
                        Win32.ReduceWorkingSet();
                        System.GC.Collect(System.GC.MaxGeneration);
                    }
                    else {
                        // For a hot key, wParam carries the id that was passed to RegisterHotKey.
                        // Ids without a stored handler are ignored, and a stored handler runs on
                        // the UI thread with this form as sender.
                        id = (int)m.WParam;
                        if (hotKeys.TryGetValue(id, out callback)) {
                            callback(this, EventArgs.Empty);
                        }
                    }
                    break;
                default:
                    break;
            }
        }

        public FilerForm OpenFilerForm(ConfigFilerForm data) {
            // The new filer window is built with this form as its parent. Listeners of
            // OpenedFilerForm receive it before it is returned to the caller.
            FilerForm filerForm = new FilerForm(this, data);

            if (openedFilerForm != null) {
                OnOpenedFilerForm(new OpenedFilerFormEventArgs(filerForm));
            }

            return filerForm;
        }

        /// <summary>
        /// Restores every saved child form in configuration order. When several are flagged active,
        /// the last one flagged becomes the form to activate.
        /// </summary>
        public static void RestoreForms() {
            Form restoredForm = null;
            bool maximize = false;

            foreach (ConfigChildForm childForm in ApplicationConfig.ChildForms) {
                if (childForm.Actived) {
                    restoredForm = childForm.Restore();
                }
                else {
                    childForm.Restore();
                }

                // A single maximized saved child is enough to maximize the activated form, even if
                // the maximized one was a different child.
                if (childForm.WindowState == FormWindowState.Maximized) {
                    maximize = true;
                }
            }

            // With no child flagged active, nothing is activated or maximized, even if a saved
            // child was maximized.
            if (restoredForm != null) {
                if (maximize) {
                    restoredForm.WindowState = FormWindowState.Maximized;
                }

                restoredForm.Activate();
            }
        }

        private void ShowNotifyIcon() {
            // Only the first call takes NotifyIcon.Instance and copies the title into it. Later
            // calls leave the existing icon alone.
            if (notifyIcon == null) {
                notifyIcon = NotifyIcon.Instance;
                notifyIcon.Text = Text;
            }
        }

        private void HideNotifyIcon() {
            // Disposing and clearing the field makes IsShowNotifyIcon report false. A second call
            // finds null and does nothing.
            if (notifyIcon != null) {
                notifyIcon.Dispose();
                notifyIcon = null;
            }
        }

        public void ShowContextMenu(ContextMenuStrip contextMenu) {
            Control control = null;

            // Prefers the focused control inside the active child. If there is no child, or
            // nothing in it has focus, the focused control of the main form is used.
            if (ContainsMdiChild) {
                control = ControlEx.GetFocusedControl(ActiveMdiChild);
            }
            if (control == null) {
                control = ControlEx.GetFocusedControl(this);
            }

            ShowContextMenu(contextMenu, control);
        }

        public static void ShowContextMenu(ContextMenuStrip contextMenu, Control control) {
            // An empty menu is not shown. Otherwise its first item is preselected for keyboard
            // use, and the menu opens at the top-left corner of the control.
            if (contextMenu.Items.Count > 0) {
                contextMenu.Items[0].Select();
                contextMenu.Show(control, new Point(0, 0));
            }
        }

        public T[] GetChildForms<T>() where T : ChildForm {
            // Filters the current MDI children by type into a new array, keeping MdiChildren
            // order.
            return MdiChildren.OfType<T>().ToArray();
        }

        public bool RegisterHotKey(int id, ModifierKeys modKeys, Keys key, EventHandler callback) {
            // Ids outside 0 through 0xBFFF throw ArgumentOutOfRangeException before any native
            // call.
            if (id < 0 || id > 0xBFFF) {
                throw new ArgumentOutOfRangeException();
            }

            // The handler is stored only when the system accepts the key combination.
            // Dictionary.Add throws if the same id is already stored.
            if (Win32.RegisterHotKey(Handle, id, modKeys, key)) {
                hotKeys.Add(id, callback);
                return true;
            }

            return false;
        }

        public bool UnregisterHotKey(int id) {
            // The dictionary entry is removed only when the native unregister succeeds. Otherwise
            // it stays, and WndProc can still dispatch that id.
            if (Win32.UnregisterHotKey(Handle, id)) {
                hotKeys.Remove(id);
                return true;
            }

            return false;
        }

        public void UnregisterAllHotKeys() {
            // Loops over a copy of the keys because UnregisterHotKey removes entries during the
            // loop. The Clear afterwards also drops ids whose native unregister failed.
            foreach (int key in hotKeys.Keys.ToArray()) {
                UnregisterHotKey(key);
            }

            hotKeys.Clear();
        }

        public void LoadToolStripSettings() {
            // Restores the positions of the named tool strips under ToolStripSettingsKey. The
            // constructor calls it only after every strip has been added.
            ToolStripManager.LoadSettings(this, ToolStripSettingsKey);
        }

        public void SaveToolStripSettings() {
            ToolStripManager.SaveSettings(this, ToolStripSettingsKey);
        }

        public void MessageBeep(MessageBeep messageBeep) {
            // When called from another thread, the method requeues itself on the UI thread without
            // waiting, and that queued call plays the beep.
            if (InvokeRequired) {
                BeginInvoke(new Action<Utilities.MessageBeep>(MessageBeep), messageBeep);
                return;
            }
            Win32.MessageBeep(messageBeep);
        }

        public bool IsActive {
            get {
                // True only while this form's own window is the foreground window. A separate
                // top-level window, such as a dialog, makes it false.
                return (Handle == Win32.GetForegroundWindow());
            }
        }

        public bool ContainsMdiChild {
            get {
                return (MdiChildren.Length > 0);
            }
        }

        public bool ContainsFilerForm {
            get {
                // Stops at the first filer child instead of building the whole array.
                return (MdiChildren.OfType<FilerForm>().FirstOrDefault() != null);
            }
        }

        public FilerForm[] FilerForms {
            get {
                // Builds a new array on each read, in MdiChildren order, so changes to the result
                // do not affect the form.
                return MdiChildren.OfType<FilerForm>().ToArray();
            }
        }

        public FilerForm ActiveFilerForm {
            get {
                return ActiveMdiChild as FilerForm;
            }
        }

        public Filer ActiveFiler {
            get {
                // Null when no child is active or when the active child is not a filer window. The
                // same rule applies to InactiveFiler below.
                FilerForm filerForm = ActiveFilerForm;
                if (filerForm == null) {
                    return null;
                }
                else {
                    return filerForm.ActiveFiler;
                }
            }
        }

        public Filer InactiveFiler {
            get {
                FilerForm filerForm = ActiveFilerForm;
                if (filerForm == null) {
                    return null;
                }
                else {
                    return filerForm.InactiveFiler;
                }
            }
        }

        public RenameForm ActiveRenameForm {
            get {
                return ActiveMdiChild as RenameForm;
            }
        }

        public WindowBar WindowBar {
            get {
                return windowBar;
            }
        }

        public StatusBarEx StatusBar {
            get {
                return statusBar;
            }
        }

        public OutputPanel Output {
            get {
                return output;
            }
        }

        public CommandBar CommandBar {
            get {
                return commandBar;
            }
        }

        /// <summary>
        /// Setting true creates the tray icon only if none exists. Setting false disposes it, and
        /// reading tests the field.
        /// </summary>
        public bool IsShowNotifyIcon {
            get {
                return (notifyIcon != null);
            }
            set {
                if (value) {
                    ShowNotifyIcon();
                }
                else {
                    HideNotifyIcon();
                }
            }
        }

        /// <summary>
        /// Set only when the form is hidden and never cleared, so it can still refer to a child
        /// that has closed since.
        /// </summary>
        public Form LastActiveMdiChild {
            get {
                return lastActiveMdiChild;
            }
        }

        public event OpenedFilerFormEventHandler OpenedFilerForm {
            add { openedFilerForm += value; }
            remove { openedFilerForm -= value; }
        }

        private void OnOpenedFilerForm(OpenedFilerFormEventArgs e) {
            // Raises OpenedFilerForm synchronously on the calling thread, with this form as
            // sender.
            if (openedFilerForm != null) {
                openedFilerForm(this, e);
            }
        }

        public static void AssignActions() {
            // Registers each global action name with its handler. These names are the ones that
            // key maps, menu XML files and sub-command parameters refer to. Handlers reach the
            // form through Instance or Application.MainForm where they need it.
            ActionManager.Global.Add("about", new ActionItem(ShowAbout));
            ActionManager.Global.Add("exit", new ActionItem(Exit));
            ActionManager.Global.Add("arrange-icons", new ActionItem(ArrangeIcons));
            ActionManager.Global.Add("tile-horizontally", new ActionItem(TileHorizontally));
            ActionManager.Global.Add("tile-vertically", new ActionItem(TileVertically));
            ActionManager.Global.Add("cascade", new ActionItem(Cascade));
            ActionManager.Global.Add("open", new ActionItem(Open));
            ActionManager.Global.Add("hide", new ActionItem(Hide));
            ActionManager.Global.Add("execute", new ActionItem(Execute));
            ActionManager.Global.Add("echo", new ActionItem(Echo));
            ActionManager.Global.Add("open-filer-window", new ActionItem(OpenFilerWindow));
            ActionManager.Global.Add("open-rename-window", new ActionItem(OpenRenameWindow));
            ActionManager.Global.Add("show-menu", new ActionItem(ShowMenu));
            ActionManager.Global.Add("show-output", new ActionItem(ShowOutput));
            ActionManager.Global.Add("hide-output", new ActionItem(HideOutput));
            // The second argument is the overload of the same name that takes CreateMenuItemArgs,
            // chosen by delegate type, so a menu item built for this action can show a check mark.
            ActionManager.Global.Add("toggle-output", new ActionItem(ToggleOutput, ToggleOutput));
            ActionManager.Global.Add("show-windowbar", new ActionItem(ShowWindowBar));
            ActionManager.Global.Add("hide-windowbar", new ActionItem(HideWindowBar));
            ActionManager.Global.Add("toggle-windowbar", new ActionItem(ToggleWindowBar, ToggleWindowBar));
            ActionManager.Global.Add("show-statusbar", new ActionItem(ShowStatusBar));
            ActionManager.Global.Add("hide-statusbar", new ActionItem(HideStatusBar));
            ActionManager.Global.Add("toggle-statusbar", new ActionItem(ToggleStatusBar, ToggleStatusBar));
            ActionManager.Global.Add("show-mainmenu", new ActionItem(ShowMainMenu));
            ActionManager.Global.Add("hide-mainmenu", new ActionItem(HideMainMenu));
            ActionManager.Global.Add("toggle-mainmenu", new ActionItem(ToggleMainMenu, ToggleMainMenu));
            ActionManager.Global.Add("show-commandbar", new ActionItem(ShowCommandBar));
            ActionManager.Global.Add("hide-commandbar", new ActionItem(HideCommandBar));
            ActionManager.Global.Add("toggle-commandbar", new ActionItem(ToggleCommandBar, ToggleCommandBar));
            ActionManager.Global.Add("show-language-menu", new ActionItem(ShowLanguageMenu, ShowLanguageMenu));
            ActionManager.Global.Add("show-window-list-menu", new ActionItem(ShowWindowListMenu, ShowWindowListMenu));
            ActionManager.Global.Add("run-script", new ActionItem(RunScript));
            ActionManager.Global.Add("run-script-async", new ActionItem(RunScriptAsync));
            ActionManager.Global.Add("eval-script", new ActionItem(EvalScript));
            ActionManager.Global.Add("eval-script-async", new ActionItem(EvalScriptAsync));
            ActionManager.Global.Add("show-config", new ActionItem(ShowConfig));
            ActionManager.Global.Add("reload-config", new ActionItem(ReloadConfig));
            ActionManager.Global.Add("focus-commandbar", new ActionItem(FocusCommandBar));
            ActionManager.Global.Add("enter-commandbar", new ActionItem(EnterCommandBar));
            ActionManager.Global.Add("next-window", new ActionItem(NextWindow));
            ActionManager.Global.Add("prev-window", new ActionItem(PrevWindow));
            ActionManager.Global.Add("close-active-window", new ActionItem(CloseActiveWindow));
            ActionManager.Global.Add("close-inactive-windows", new ActionItem(CloseInactiveWindows));
            ActionManager.Global.Add("close-left-windows", new ActionItem(CloseLeftWindows));
            ActionManager.Global.Add("close-right-windows", new ActionItem(CloseRightWindows));
            ActionManager.Global.Add("close-all-windows", new ActionItem(CloseAllWindows));
            ActionManager.Global.Add("show-actions", new ActionItem(ShowActions));
            ActionManager.Global.Add("set-name", new ActionItem(SetName));
            ActionManager.Global.Add("sub-command", new ActionItem(SubCommand));
        }

        #region Action Handlers
        /// <summary>
        /// Builds a property list with four groups. The group indexes 0 to 3 used below follow the
        /// order in which the groups are added.
        /// </summary>
        private static void ShowAbout(object sender, ActionEventArgs e) {
            ListViewContents contents = new ListViewContents();
            contents.Columns.Add(new ColumnHeader { Name = "Property", Text = "Property", Width = 120 });
            contents.Columns.Add(new ColumnHeader { Name = "Value", Text = "Value" });
            contents.Groups.Add(new ListViewGroup("Ralvovel", "Ralvovel"));
            contents.Groups.Add(new ListViewGroup("Libraries", "Libraries"));
            contents.Groups.Add(new ListViewGroup("GCInformations", "GCInformations"));
            contents.Groups.Add(new ListViewGroup("Environment", "Environment"));
            contents.Items.Add(new ListViewItem(new string[] { "Name", Application.Name }, contents.Groups[0]));
            contents.Items.Add(new ListViewItem(new string[] { "Path", Application.ExecutablePath }, contents.Groups[0]));
            contents.Items.Add(new ListViewItem(new string[] { "ReleaseVersion", Application.Version }, contents.Groups[0]));
            contents.Items.Add(new ListViewItem(new string[] { "BuildNumber", Application.BuildNumber }, contents.Groups[0]));
            contents.Items.Add(new ListViewItem(new string[] { "Copyright", Application.Copyright }, contents.Groups[0]));
            contents.Items.Add(new ListViewItem(new string[] { "Namespace", Application.Namespace }, contents.Groups[0]));
            contents.Items.Add(new ListViewItem(new string[] { "License", Application.License }, contents.Groups[0]));
            if (Application.IsAvailableIronPython) {
                contents.Items.Add(new ListViewItem(new string[] { "IronPython", IronPythonHandler.VersionString }, contents.Groups[1]));
            }
            else {
                contents.Items.Add(new ListViewItem(new string[] { "IronPython", "NotFound" }, contents.Groups[1]));
            }
            // GetTotalMemory(true) lets a collection run before measuring. One collection-count
            // row follows per generation from 0 through MaxGeneration, so a MaxGeneration of 2
            // gives three rows.
            contents.Items.Add(new ListViewItem(new string[] { "TotalMemory", StringEx.GetFileSizeString(System.GC.GetTotalMemory(true)) }, contents.Groups[2]));
            int maxGeneration = System.GC.MaxGeneration;
            contents.Items.Add(new ListViewItem(new string[] { "MaxGeneration", maxGeneration.ToString() }, contents.Groups[2]));
            for (int i = 0; i <= maxGeneration; i++) {
                contents.Items.Add(new ListViewItem(new string[] { String.Format("CollectionCount[{0}]", i), System.GC.CollectionCount(i).ToString() }, contents.Groups[2]));
            }
            contents.Items.Add(new ListViewItem(new string[] { "CommandLine", Environment.CommandLine }, contents.Groups[3]));
            contents.Items.Add(new ListViewItem(new string[] { "MachineName", Environment.MachineName }, contents.Groups[3]));
            contents.Items.Add(new ListViewItem(new string[] { "UserDomainName", Environment.UserDomainName }, contents.Groups[3]));
            contents.Items.Add(new ListViewItem(new string[] { "UserName", Environment.UserName }, contents.Groups[3]));
            contents.Items.Add(new ListViewItem(new string[] { "OSVersion", Environment.OSVersion.ToString() }, contents.Groups[3]));
            contents.Items.Add(new ListViewItem(new string[] { "CLRVersion", Environment.Version.ToString() }, contents.Groups[3]));
            contents.Items.Add(new ListViewItem(new string[] { "ProcessorCount", Environment.ProcessorCount.ToString() }, contents.Groups[3]));
            contents.Items.Add(new ListViewItem(new string[] { "WorkingSet", StringEx.GetFileSizeString(Environment.WorkingSet) }, contents.Groups[3]));
            // The result of the list box is ignored, and only an OK button is offered.
            ListViewBox.Show(contents, "About", "About Ralvovel.", MessageBoxButtons.OK, false, new Size(480, 480));
        }

        private static void Exit(object sender, ActionEventArgs e) {
            // Application.Exit closes the main form with a reason other than UserClosing, so
            // OnFormClosing does not turn this into a hide even with the tray option on.
            System.Windows.Forms.Application.Exit();
        }

        private static void ArrangeIcons(object sender, ActionEventArgs e) {
            // Applies the chosen standard MDI layout to the children of the main form. The three
            // handlers below differ only in the layout value.
            Instance.LayoutMdi(MdiLayout.ArrangeIcons);
        }

        private static void TileHorizontally(object sender, ActionEventArgs e) {
            Instance.LayoutMdi(MdiLayout.TileHorizontal);
        }

        private static void TileVertically(object sender, ActionEventArgs e) {
            Instance.LayoutMdi(MdiLayout.TileVertical);
        }

        private static void Cascade(object sender, ActionEventArgs e) {
            Instance.LayoutMdi(MdiLayout.Cascade);
        }

        private static void Open(object sender, ActionEventArgs e) {
            // Shows the form, then brings it forward and activates it through native calls, so a
            // hidden form or one behind other windows comes to the front.
            Instance.Show();
            Win32.SetForegroundWindow(Instance.Handle);
            Win32.SetActiveWindow(Instance.Handle);
        }

        private static void Hide(object sender, ActionEventArgs e) {
            // With the tray option off, the action does nothing.
            if (ApplicationConfig.General.UseNotifyIcon) {
                Instance.Hide();
            }
        }

        private static void Execute(object sender, ActionEventArgs e) {
            // Defaults used when parameters are absent: the file "open", empty arguments,
            // directory and verb, and a normal window.
            string file = "open";
            string param = "";
            string dir = "";
            string verb = "";
            string window = "";
            ShowWindowCommand showWindow = ShowWindowCommand.NORMAL;

            // Each present parameter is macro-expanded and then environment-expanded, and a null
            // from macro expansion cancels the whole action. For example, two parameters expand
            // the file and the arguments and leave the directory, verb and window at their
            // defaults.
            if (e.Parameters.Length > 0) {
                file = ReplacementMacro.Expand(e.Parameters[0]);
                if (file == null) {
                    return;
                }
                file = StringEx.ExpandEnvironmentStrings(file);
            }
            if (e.Parameters.Length > 1) {
                param = ReplacementMacro.Expand(e.Parameters[1]);
                if (param == null) {
                    return;
                }
                param = StringEx.ExpandEnvironmentStrings(param);
            }
            if (e.Parameters.Length > 2) {
                dir = ReplacementMacro.Expand(e.Parameters[2]);
                if (dir == null) {
                    return;
                }
                dir = StringEx.ExpandEnvironmentStrings(dir);
            }
            if (e.Parameters.Length > 3) {
                verb = StringEx.ExpandEnvironmentStrings(ReplacementMacro.Expand(e.Parameters[3]));
                if (verb == null) {
                    return;
                }
                Ralvovel.Utilities.StringEx.ExpandEnvironmentStrings(verb);
            }
            if (e.Parameters.Length > 4) {
                window = ReplacementMacro.Expand(e.Parameters[4]);
                if (window == null) {
                    return;
                }
                window = Ralvovel.Utilities.StringEx.ExpandEnvironmentStrings(window);
                // Window names match case-insensitively through ToLower. Any other text keeps the
                // normal window.
                switch (window.ToLower()) {
                    case "normal":
                        showWindow = ShowWindowCommand.NORMAL;
                        break;
                    case "maximized":
                        showWindow = ShowWindowCommand.MAXIMIZED;
                        break;
                    case "minimized":
                        showWindow = ShowWindowCommand.MINIMIZED;
                        break;
                    case "hide":
                        showWindow = ShowWindowCommand.HIDE;
                        break;
                    default:
                        break;
                }

            }

            // The program is launched asynchronously, so the action returns before the started
            // process is running.
            FileOperation.ExecuteAsync(file, param, dir, verb, showWindow);
        }

        private static void Echo(object sender, ActionEventArgs e) {
            if (e.Parameters.Length > 0) {
                // The first parameter is used as the format as given, without macro expansion.
                // Only the following parameters are expanded, so ["{0}", "x"] passes one expanded
                // argument.
                string format = e.Parameters[0];
                if (e.Parameters.Length > 1) {
                    string[] args = new string[(e.Parameters.Length - 1)];
                    for (int i = 1; i < e.Parameters.Length; i++) {
                        args[i - 1] = ReplacementMacro.Expand(e.Parameters[i]);
                    }
                    Application.AddOutput(format, args);
                }
                else {
                    Application.AddOutput(format);
                }
            }
        }

        private static void OpenFilerWindow(object sender, ActionEventArgs e) {
            // Starts from default settings. If a filer window is active, it copies both filer
            // paths, each with a trailing separator, and the window state. Parameters then
            // override: two set both sides, and one sets only the left side.
            ConfigFilerForm data = new ConfigFilerForm();
            FilerForm activeFilerForm = Instance.ActiveFilerForm;
            if (activeFilerForm != null) {
                data.LeftFilerPath = activeFilerForm.LeftFiler.Path + Path.DirectorySeparatorChar;
                data.RightFilerPath = activeFilerForm.RightFiler.Path + Path.DirectorySeparatorChar;
                data.WindowState = activeFilerForm.WindowState;
            }
            if (e.Parameters.Length >= 2) {
                data.LeftFilerPath = e.Parameters[0];
                data.RightFilerPath = e.Parameters[1];
            }
            else if (e.Parameters.Length == 1) {
                data.LeftFilerPath = e.Parameters[0];
            }
            Instance.OpenFilerForm(data);
        }

        private static void ShowMenu(object sender, ActionEventArgs e) {
            if (e.Parameters.Length > 0) {
                string menuFile;
                try {
                    // The expanded path is made absolute against the current directory. Any
                    // failure, including a null expansion, shows the message with the raw
                    // parameter and stops.
                    menuFile = Path.GetFullPath(ReplacementMacro.Expand(e.Parameters[0]));
                }
                catch (Exception e1) {
                    MessageBox.Show(e1.Message + "\n" + e.Parameters[0]);
                    return;
                }
                if (menuFile != null) {
                    try {
                        ContextMenuStrip menu = new ContextMenuStrip();
                        // A fresh menu is built from the file on every call and shown at the
                        // focused control. Any exception from building or showing it is reported.
                        menu.Items.AddRange(MenuCreator.Create(menuFile, ActionNamespaceDictionary.KeyOfGlobal));
                        Application.MainForm.ShowContextMenu(menu);
                    }
                    catch (Exception e1) {
                        MessageBox.Show(e1.Message);
                    }
                }
            }
        }

        private static void ShowOutput(object sender, ActionEventArgs e) {
            Instance.Output.Visible = true;
        }

        private static void HideOutput(object sender, ActionEventArgs e) {
            Instance.Output.Visible = false;
        }

        /// <summary>
        /// Flips the output panel's visibility. The check mark on the matching menu item reads the
        /// same property.
        /// </summary>
        private static void ToggleOutput(object sender, ActionEventArgs e) {
            Instance.Output.Visible = !Instance.Output.Visible;
        }

        private static ToolStripMenuItem ToggleOutput(object sender, CreateMenuItemArgs e) {
            // The check mark is refreshed on every paint and, through CheckOnOpening, whenever the
            // parent drop-down opens. It therefore follows visibility changes made by keys or
            // other actions, and the three toggle builders below repeat this for their own bars.
            ToolStripMenuItem menuItem = new ToolStripMenuItem(e.Text, e.Image, e.ClickedEventHandler);
            menuItem.Paint += delegate(object sender1, PaintEventArgs e1) {
                menuItem.Checked = Instance.Output.Visible;
            };
            CheckOnOpening(menuItem, () => Instance.Output.Visible);
            return menuItem;
        }

        private static void ShowWindowBar(object sender, ActionEventArgs e) {
            Instance.WindowBar.Visible = true;
        }

        private static void HideWindowBar(object sender, ActionEventArgs e) {
            Instance.WindowBar.Visible = false;
        }

        private static void ToggleWindowBar(object sender, ActionEventArgs e) {
            Instance.WindowBar.Visible = !Instance.WindowBar.Visible;
        }

        private static ToolStripMenuItem ToggleWindowBar(object sender, CreateMenuItemArgs e) {
            ToolStripMenuItem menuItem = new ToolStripMenuItem(e.Text, e.Image, e.ClickedEventHandler);
            menuItem.Paint += delegate(object sender1, PaintEventArgs e1) {
                menuItem.Checked = Instance.WindowBar.Visible;
            };
            CheckOnOpening(menuItem, () => Instance.WindowBar.Visible);
            return menuItem;
        }

        private static void ShowStatusBar(object sender, ActionEventArgs e) {
            Instance.StatusBar.Visible = true;
        }

        private static void HideStatusBar(object sender, ActionEventArgs e) {
            Instance.StatusBar.Visible = false;
        }

        private static void ToggleStatusBar(object sender, ActionEventArgs e) {
            Instance.StatusBar.Visible = !Instance.StatusBar.Visible;
        }

        private static ToolStripMenuItem ToggleStatusBar(object sender, CreateMenuItemArgs e) {
            ToolStripMenuItem menuItem = new ToolStripMenuItem(e.Text, e.Image, e.ClickedEventHandler);
            menuItem.Paint += delegate(object sender1, PaintEventArgs e1) {
                menuItem.Checked = Instance.StatusBar.Visible;
            };
            CheckOnOpening(menuItem, () => Instance.StatusBar.Visible);
            return menuItem;
        }

        private static void ShowMainMenu(object sender, ActionEventArgs e) {
            Instance.MainMenuStrip.Visible = true;
        }

        private static void HideMainMenu(object sender, ActionEventArgs e) {
            Instance.MainMenuStrip.Visible = false;
        }

        private static void ToggleMainMenu(object sender, ActionEventArgs e) {
            Instance.MainMenuStrip.Visible = !Instance.MainMenuStrip.Visible;
        }

        private static ToolStripMenuItem ToggleMainMenu(object sender, CreateMenuItemArgs e) {
            ToolStripMenuItem menuItem = new ToolStripMenuItem(e.Text, e.Image, e.ClickedEventHandler);
            menuItem.Paint += delegate(object sender1, PaintEventArgs e1) {
                menuItem.Checked = Instance.MainMenuStrip.Visible;
            };
            CheckOnOpening(menuItem, () => Instance.MainMenuStrip.Visible);
            return menuItem;
        }

        private static void ShowCommandBar(object sender, ActionEventArgs e) {
            Instance.CommandBar.Visible = true;
        }

        private static void HideCommandBar(object sender, ActionEventArgs e) {
            Instance.CommandBar.Visible = false;
        }

        private static void ToggleCommandBar(object sender, ActionEventArgs e) {
            Instance.CommandBar.Visible = !Instance.CommandBar.Visible;
        }

        private static ToolStripMenuItem ToggleCommandBar(object sender, CreateMenuItemArgs e) {
            ToolStripMenuItem menuItem = new ToolStripMenuItem(e.Text, e.Image, e.ClickedEventHandler);
            menuItem.Paint += delegate(object sender1, PaintEventArgs e1) {
                menuItem.Checked = Instance.CommandBar.Visible;
            };
            CheckOnOpening(menuItem, () => Instance.CommandBar.Visible);
            return menuItem;
        }

        // Mono raises no Paint for a menu item: set the check mark when its menu opens
        private static void CheckOnOpening(ToolStripMenuItem menuItem, Func<bool> isChecked) {
            // The owner is known only after the item is placed in a drop-down, so the Opening
            // handler is attached when OwnerChanged fires. Each owner change adds a handler to the
            // new owner, and an owner that is not a ToolStripDropDown gets none.
            menuItem.OwnerChanged += delegate {
                ToolStripDropDown owner = menuItem.Owner as ToolStripDropDown;
                if (owner != null) {
                    owner.Opening += delegate { menuItem.Checked = isChecked(); };
                }
            };
        }

        private static void ShowLanguageMenu(object sender, ActionEventArgs e) {
            // An empty language list is replaced by one disabled "(none)" item, because
            // ShowContextMenu would not open an empty menu.
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.AddRange(CreateLanguageMenu());
            if (menu.Items.Count == 0) {
                ToolStripMenuItem noneMenu = new ToolStripMenuItem("(none)");
                noneMenu.Enabled = false;
                menu.Items.Add(noneMenu);
            }
            Application.MainForm.ShowContextMenu(menu);
        }

        private static ToolStripMenuItem ShowLanguageMenu(object sender, CreateMenuItemArgs e) {
            // The language submenu is filled once, when the item is built, so languages added
            // later appear only in a rebuilt menu. The "(none)" item is used only when no language
            // directory exists.
            ToolStripMenuItem menuItem = new ToolStripMenuItem(e.Text, e.Image);
            ToolStripMenuItem noneMenuItem = new ToolStripMenuItem("(none)");
            noneMenuItem.Enabled = false;
            noneMenuItem.Name = "Language";
            menuItem.DropDownItems.AddRange(CreateLanguageMenu());
            if (menuItem.DropDownItems.Count == 0) {
                menuItem.DropDownItems.Add(noneMenuItem);
            }
            return menuItem;
        }

        private static ToolStripMenuItem[] CreateLanguageMenu() {
            List<ToolStripMenuItem> items = new List<ToolStripMenuItem>();

            // Each subdirectory of the language directory counts as one language, named after the
            // last segment of its path. The item for the current setting is checked.
            foreach (string directory in System.IO.Directory.GetDirectories(Resource.Path.LanguageDirectory)) {
                string languageName = Path.GetFileName(directory);

                // languageName is declared inside the loop, so each click handler keeps its own
                // value. A click only stores the setting and tells the user it applies after a
                // restart.
                ToolStripMenuItem item = new ToolStripMenuItem(languageName, null, delegate(object sender, EventArgs e) {
                    ApplicationConfig.General.Language = languageName;
                    MessageBox.Show(Resource.Language.Get("ReflectAfterRestart"));
                });

                item.Name = "Language";
                if (ApplicationConfig.General.Language == languageName) {
                    item.Checked = true;
                }
                // A click does not toggle the check. The mark reflects the setting as it was when
                // the menu was built.
                item.CheckOnClick = false;

                items.Add(item);
            }

            return items.ToArray();
        }

        private static void ShowWindowListMenu(object sender, ActionEventArgs e) {
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.AddRange(CreateWindowListMenu());
            if (menu.Items.Count == 0) {
                ToolStripMenuItem noneMenu = new ToolStripMenuItem("(none)");
                noneMenu.Enabled = false;
                menu.Items.Add(noneMenu);
            }
            Application.MainForm.ShowContextMenu(menu);
        }

        private static ToolStripMenuItem ShowWindowListMenu(object sender, CreateMenuItemArgs e) {
            ToolStripMenuItem menuItem = new ToolStripMenuItem(e.Text, e.Image);
            ToolStripMenuItem noneMenuItem = new ToolStripMenuItem("(none)");
            noneMenuItem.Enabled = false;
            noneMenuItem.Name = "WindowList";
            // The list is rebuilt each time the submenu opens. All items named "WindowList",
            // including an earlier "(none)" item, are removed before the current children are
            // added, which is why the placeholder carries that name.
            menuItem.DropDownOpening += delegate(object sender1, EventArgs e1) {
                int index;
                while ((index = menuItem.DropDownItems.IndexOfKey("WindowList")) != -1) {
                    menuItem.DropDownItems.RemoveAt(index);
                }
                ToolStripMenuItem[] additems = CreateWindowListMenu();
                if (additems.Length == 0) {
                    menuItem.DropDownItems.Add(noneMenuItem);
                    return;
                }
                menuItem.DropDownItems.AddRange(additems);
            };
            return menuItem;
        }

        private static ToolStripMenuItem[] CreateWindowListMenu() {
            if (Instance != null) {
                // Builds one item per MDI child, in MdiChildren order, labelled with the child's
                // title at build time.
                ToolStripMenuItem[] items = new ToolStripMenuItem[Instance.MdiChildren.Length];
                int i = 0;
                foreach (Form form in Instance.MdiChildren) {
                    // Copied to a local inside the loop, so each click handler activates its own
                    // form.
                    Form thisForm = form;
                    ToolStripMenuItem item = new ToolStripMenuItem(thisForm.Text, null, delegate(object sender, EventArgs e) {
                        if (thisForm != null) {
                            thisForm.Activate();
                        }
                    });
                    item.Name = "WindowList";
                    items[i] = item;
                    i++;
                }
                return items;
            }
            else {
                return new ToolStripMenuItem[] { };
            }
        }

        private static void RunScript(object sender, ActionEventArgs e) {
            if (Application.IsAvailableIronPython) {
                // Files run one after another on the UI thread. A failure in one file is shown,
                // and the loop goes on with the next.
                foreach (string fileName in e.Parameters) {
                    try {
                        IronPythonHandler.ExecuteFile(ReplacementMacro.Expand(fileName));
                    }
                    catch (Exception e1) {
                        MessageBox.Show(IronPythonHandler.FormatException(e1));
                    }
                }
            }
            else {
                MessageBox.Show(Resource.Language.Get("IronPythonIsNotFound"));
            }
        }

        private static void RunScriptAsync(object sender, ActionEventArgs e) {
            if (Application.IsAvailableIronPython) {
                foreach (string s in e.Parameters) {
                    string fileName = s;
                    // Each file runs in its own thread pool work item, so several can run at once
                    // and finish in any order. The path is macro-expanded on the worker thread.
                    ThreadPool.QueueUserWorkItem(o => {
                        try {
                            IronPythonHandler.ExecuteFile(ReplacementMacro.Expand(fileName));
                        }
                        catch (Exception e1) {
                            // Mono: a MessageBox is a form of its own, shown from the UI thread
                            Instance.Invoke((MethodInvoker)(() => MessageBox.Show(IronPythonHandler.FormatException(e1))));
                        }
                    });
                }
            }
            else {
                MessageBox.Show(Resource.Language.Get("IronPythonIsNotFound"));
            }
        }

        private static void EvalScript(object sender, ActionEventArgs e) {
            if (Application.IsAvailableIronPython) {
                foreach (string code in e.Parameters) {
                    try {
                        // Code strings are executed as given, without macro expansion. A failure
                        // shows only the exception message, and the next string still runs.
                        IronPythonHandler.Execute(code);
                    }
                    catch (Exception e1) {
                        MessageBox.Show(e1.Message);
                    }
                }
            }
            else {
                MessageBox.Show(Resource.Language.Get("IronPythonIsNotFound"));
            }
        }

        private static void EvalScriptAsync(object sender, ActionEventArgs e) {
            if (Application.IsAvailableIronPython) {
                foreach (string s in e.Parameters) {
                    string code = s;
                    ThreadPool.QueueUserWorkItem(o => {
                        try {
                            IronPythonHandler.Execute(code);
                        }
                        catch (Exception e1) {
                            // Invoke blocks the worker thread until the message box on the UI
                            // thread is closed.
                            Instance.Invoke((MethodInvoker)(() => MessageBox.Show(e1.Message)));
                        }
                    });
                }
            }
            else {
                MessageBox.Show(Resource.Language.Get("IronPythonIsNotFound"));
            }
        }

        private static void ShowConfig(object sender, ActionEventArgs e) {
            // Configuration is saved after the property box returns, whether or not anything
            // changed.
            PropertyBox.Show(ApplicationConfig.General, ApplicationConfig.FilerOption, ApplicationConfig.MainForm);
            ApplicationConfig.Save();
        }

        private static void ReloadConfig(object sender, ActionEventArgs e) {
            try {
                // Reloads resources, then actions, then configuration. An exception in any step
                // skips the steps after it, and its message is shown.
                Resource.Load();
                ActionManager.Refresh();
                ApplicationConfig.Reload();
            }
            catch (Exception e1) {
                MessageBox.Show(e1.Message);
            }
        }

        private static void FocusCommandBar(object sender, ActionEventArgs e) {
            // A hidden bar is shown first, because a hidden control cannot take focus.
            if (!Instance.CommandBar.Visible) {
                Instance.CommandBar.Visible = true;
            }
            Instance.CommandBar.Focus();
        }

        private static void EnterCommandBar(object sender, ActionEventArgs e) {
            if (!Instance.CommandBar.Visible) {
                Instance.CommandBar.Visible = true;
            }
            // Replaces the bar's text with "cd", runs it through CommandBar.Execute, then focuses
            // the bar.
            Instance.CommandBar.Text = "cd";
            Instance.CommandBar.Execute();
            Instance.CommandBar.Focus();
        }

        private static void PrevWindow(object sender, ActionEventArgs e) {
            Instance.WindowBar.ActivatePrevWindow();
        }

        private static void NextWindow(object sender, ActionEventArgs e) {
            Instance.WindowBar.ActivateNextWindow();
        }

        private static void CloseActiveWindow(object sender, ActionEventArgs e) {
            Instance.WindowBar.CloseActiveWindow();
        }

        private static void CloseInactiveWindows(object sender, ActionEventArgs e) {
            Instance.WindowBar.CloseInactiveWindows();
        }

        private static void CloseLeftWindows(object sender, ActionEventArgs e) {
            Instance.WindowBar.CloseLeftWindows();
        }

        private static void CloseRightWindows(object sender, ActionEventArgs e) {
            Instance.WindowBar.CloseRightWindows();
        }

        private static void CloseAllWindows(object sender, ActionEventArgs e) {
            Instance.WindowBar.CloseAllWindows();
        }

        private static void ShowActions(object sender, ActionEventArgs e) {
            ListViewContents contents = new ListViewContents();
            contents.Columns.Add(new ColumnHeader { Name = "Name", Text = "Name", Width = 120 });
            contents.Columns.Add(new ColumnHeader { Name = "Arguments", Text = "Arguments" });
            // Adds one group per action namespace. User actions get a trailing "*" in the name
            // column, and every row carries its ActionItem in Tag so that a chosen row can run
            // directly.
            foreach (var actionItemDictionaryPair in ActionManager.Namespace) {
                ListViewGroup group = new ListViewGroup(actionItemDictionaryPair.Key, actionItemDictionaryPair.Key);
                contents.Groups.Add(group);
                foreach (KeyValuePair<string, ActionItem> actionItemPair in actionItemDictionaryPair.Value) {
                    if (actionItemPair.Value.IsUserAction) {
                        contents.Items.Add(new ListViewItem(
                            new string[] {
                                actionItemPair.Key + "*",
                                StringEx.Join(actionItemPair.Value.Arguments.Parameters, ", ")
                            },
                            group
                        ) {
                            Tag = actionItemPair.Value
                        });
                    }
                    else {
                        contents.Items.Add(new ListViewItem(
                            new string[] {
                                actionItemPair.Key,
                                StringEx.Join(actionItemPair.Value.Arguments.Parameters, ", ")
                            },
                            group
                        ) {
                            Tag = actionItemPair.Value
                        });
                    }
                }
            }
            // A null result runs nothing. Otherwise each returned row's action runs in the order
            // the rows are returned.
            ListViewItem[] actions = ListViewBox.Show(contents, "Actions", "Select action to invoke.\nUserActions are postfixed with '*'.", MessageBoxButtons.OKCancel, true, new Size(480, 480), true);
            if (actions != null) {
                foreach (ListViewItem action in actions) {
                    ((ActionItem)action.Tag).Do();
                }
            }
        }

        private static void SetName(object sender, ActionEventArgs e) {
            // Only a ChildForm can be named. A null result from the input box leaves the name
            // unchanged, and a new name is followed by a title refresh.
            ChildForm childForm = Application.MainForm.ActiveMdiChild as ChildForm;
            if (childForm != null) {
                string name = InputBox.Show(Resource.Language.Get("SetNameMessage"), Application.Name);
                if (name != null) {
                    childForm.Name = name;
                    childForm.RefreshTitle();
                }
            }
        }

        private static void SubCommand(object sender, ActionEventArgs e) {
            // Runs each parameter as an action name, in order. An unknown name is reported and the
            // rest still run, while any other exception leaves the handler.
            foreach (string actionItem in e.Parameters) {
                try {
                    ActionManager.DoAction(actionItem);
                }
                catch (ActionNotFoundException ex) {
                    MessageBox.Show(ex.ToString());
                }
            }
        }

        private static void OpenRenameWindow(object sender, ActionEventArgs e) {
            // The files come from, in order of priority: the action parameters, then the active
            // filer's selected files, then a multi-select file dialog. Cancelling the dialog
            // creates no rename window, and the dialog is disposed in both cases.
            if (e.Parameters.Length > 0) {
                new RenameForm(Application.MainForm, e.Parameters);
            }
            else {
                Filer filer = Application.MainForm.ActiveFiler;
                if (filer != null) {
                    string[] files = filer.SelectedFiles;
                    if (files.Length > 0) {
                        new RenameForm(Application.MainForm, files);
                        return;
                    }
                }
                OpenFileDialog dialog = new OpenFileDialog();
                dialog.CheckFileExists = true;
                dialog.CheckPathExists = true;
                dialog.DereferenceLinks = false;
                dialog.Multiselect = true;
                dialog.ValidateNames = true;
                DialogResult result = dialog.ShowDialog(Application.MainForm);
                if (result == DialogResult.OK) {
                    new RenameForm(Application.MainForm, dialog.FileNames);
                }
                dialog.Dispose();
            }
        }

        /// <summary>
        /// Sends an MCI status query for the wave audio level, reads the reply into a buffer of 64
        /// characters and shows it in a message box.
        /// </summary>
        private static void Test(object sender, ActionEventArgs e) {
            System.Text.StringBuilder buffer = new System.Text.StringBuilder(64);
            Win32.MciSendString("status waveaudio level", buffer, buffer.Capacity, IntPtr.Zero);
            MessageBox.Show(buffer.ToString());
        }
        #endregion
    }
}
