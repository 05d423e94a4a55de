/*
 * Shows a directory tree for one file system root and fills it in lazily. Every path is walked
 * segment by segment through MapPath, whose callback builds or finds the node for each prefix.
 * BuildTree(path, next, parent, depth) lists one directory and adds placeholder children so that
 * expandable nodes show a plus sign. Explorer mode keeps all siblings along the path, while Picker
 * mode keeps only the chain of ancestors and brings the siblings back on collapse or reselection.
 * expandedCount lets OnAfterExpand ignore expansions made by the code itself, so only user
 * expansions reload a node's children.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using System.IO;
using System.Windows.Forms;
using System.Drawing;

using Ralvovel.Utilities;

namespace Ralvovel.Controls {
    public class DirectoryTreeView: TreeView {

        /// <summary>
        /// Carries one step of a MapPath walk: the zero-based segment Index, the total segment
        /// count Length, the path made of segments 0..Index, and the following segment name, which
        /// is null at the last step. Setting Cancel stops the walk after the current step.
        /// </summary>
        internal class MapPathArgs {

            private int index;
            private int length;
            private string path;
            private string nextName;
            private bool cancel;

            public MapPathArgs(int index, int length, string path, string nextName) {
                this.index = index;
                this.length = length;
                this.path = path;
                this.nextName = nextName;
            }

            public int Index {
                get { return this.index; }
            }
            public int Length {
                get { return this.length; }
            }
            public string Path {
                get { return this.path; }
            }
            public string NextName {
                get { return this.nextName; }
            }
            public bool Cancel {
                set { this.cancel = value; }
                get { return this.cancel; }
            }
        }

        internal delegate void MapPathCallback(MapPathArgs e);

        /// <summary>
        /// Levels that one BuildTree call handles. With 2, a directory's subdirectories become real
        /// nodes, and each of those only gets one empty placeholder node if it has subdirectories
        /// of its own.
        /// </summary>
        private const int BuildTreeDepth = 2;
        private const DirectoryTreeViewMode DefaultView = DirectoryTreeViewMode.Explorer;
        /// <summary>
        /// Image keys of the two folder icons: every node uses the closed icon, and the selected
        /// node uses the opened one.
        /// </summary>
        private const string FolderIconKey = "::Folder";
        private const string OpenedFolderIconKey = "::OpenedFolder";

        private DirectoryTreeViewMode view;
        /// <summary>
        /// Number of expansions started by Expand(TreeNode) whose AfterExpand event is still to
        /// come. OnAfterExpand lowers it instead of reloading, and reloads only when it is below 1.
        /// </summary>
        private int expandedCount;
        /// <summary>
        /// True while OnAfterSelect is reselecting a node itself, so the AfterSelect raised by that
        /// selection does not start another rebuild.
        /// </summary>
        private bool reselecting;

        /// <summary>
        /// Root of the shown path with trailing separators removed, e.g. "C:\" becomes "C:". It is
        /// the text and Name of the top node, so a node's FullPath, joined with PathSeparator, is
        /// its directory path.
        /// </summary>
        private string rootDirectory;

        public DirectoryTreeView(): base() {
            this.Initialize(Application.CurrentDirectory, DirectoryTreeViewMode.Explorer);
        }

        public DirectoryTreeView(string path): base() {
            this.Initialize(path, DirectoryTreeViewMode.Explorer);
        }

        public DirectoryTreeView(string path, DirectoryTreeViewMode view) : base() {
            this.Initialize(path, view);
        }

        private void Initialize(string path, DirectoryTreeViewMode view) {

            // Relative paths are resolved here, so the first segment of the split path is the
            // root.
            path = Path.GetFullPath(path);

            this.DoubleBuffered = true;
            this.view = view;

            this.Dock = DockStyle.Left;
            this.Width = 160;

            // With the directory separator as PathSeparator, TreeNode.FullPath yields a usable
            // file system path, which OnAfterExpand, OnAfterCollapse, OnAfterSelect and the View
            // setter rely on.
            PathSeparator = Path.DirectorySeparatorChar.ToString();
            FullRowSelect = true;
            HideSelection = false;

            switch(this.view) { // ビューを指定
                case DirectoryTreeViewMode.Explorer:    // エクスプローラ風の表示
                    ShowLines = true;
                    ShowPlusMinus = true;
                    ShowRootLines = true;
                    break;
                case DirectoryTreeViewMode.Picker:      // ディレクトリ選択ダイアログ風の表示
                    ShowLines = true;
                    ShowPlusMinus = true;
                    ShowRootLines = true;
                    break;
            }

            this.ImageList = new ImageList();
            this.ImageList.ColorDepth = ColorDepth.Depth32Bit;
            this.ImageList.ImageSize = new Size(16, 16);

            this.ImageList.Images.Add(FolderIconKey, Shell.ExtractIcon("shell32.dll", 3)[1]);
            this.ImageList.Images.Add(OpenedFolderIconKey, Shell.ExtractIcon("shell32.dll", 4)[1]);

            this.ImageKey = FolderIconKey;
            this.SelectedImageKey = OpenedFolderIconKey;

            rootDirectory = Path.GetPathRoot(path).TrimEnd(Path.DirectorySeparatorChar);

            this.BuildTree(path);   // ツリーを構成
        }

        /// <summary>
        /// Clears the tree and rebuilds it along path in the current view. expandedCount is reset
        /// because the nodes whose AfterExpand it counted are gone.
        /// </summary>
        private void BuildTree(string path) {

            this.expandedCount = 0;
            this.Nodes.Clear(); // ノードをクリア

            TreeNode parent = null;
            switch(this.view) { // ビューを指定
                case DirectoryTreeViewMode.Explorer:    // エクスプローラ風の表示
                    // Trace for C:\a\b. Step 0 (path "C:", next "a") creates the root, lists C:\
                    // and returns node a. Step 1 lists C:\a and returns b, which is expanded and
                    // selected. Step 2 lists C:\a\b and returns null because NextName is null,
                    // which cancels a walk that is already at its end.
                    MapPath(path, (e) => {
                        if(e.Index == 0) {
                            parent = new TreeNode(this.rootDirectory);
                            parent.Name = rootDirectory;
                            this.Nodes.Add(parent);
                            this.Expand(parent);
                        }
                        // ファイラーのルートとして指定したパスの名前と完全に一致しているか、
                        // ファイラーのルートとして指定したパスの名前で始まるか
                        if(rootDirectory != e.Path && rootDirectory.StartsWith(e.Path, StringComparison.OrdinalIgnoreCase)) {
                            // Steps whose path is a strict prefix of the root are skipped; the
                            // root itself still goes on to list its children.
                            return;
                        }
                        try {
                            parent = this.BuildTree(e.Path, e.NextName, parent, BuildTreeDepth);
                        } catch(DirectoryNotFoundException) {
                            // A vanished directory ends only this step, and the walk goes on with
                            // parent unchanged.
                            return;
                        }
                        // BuildTree returns the child named NextName. Null means the next segment
                        // was not found: it is missing, unreadable, or differs in case, since the
                        // match is ordinal. The walk is then cancelled.
                        if(parent == null) {
                            e.Cancel = true;
                        } else {    // パスが存在している場合
                            this.Expand(parent);
                            this.SelectedNode = parent;
                            this.TopNode = parent;
                        }
                        return;
                    });
                    break;
                // Picker mode adds only the nodes on the path itself, one per segment, and loads
                // children only for the last one.
                case DirectoryTreeViewMode.Picker:      // ディレクトリ選択ダイアログ風の表示
                    expandedCount = 0;
                    this.Nodes.Clear();
                    MapPath(path, (e) => {
                        // The separator is appended so that a drive such as "C:" is tested as its
                        // root "C:\" and not as the drive's current directory. A missing prefix
                        // stops the walk.
                        if(!Directory.Exists(e.Path + Path.DirectorySeparatorChar)) {
                            e.Cancel = true;
                            return;
                        }
                        if(e.Index == 0) {
                            parent = new TreeNode(this.rootDirectory);
                            parent.Name = this.rootDirectory;
                            this.Nodes.Add(parent);
                            this.Expand(parent);
                            return;
                        }
                        // Index 0 has already returned, so this skips only later steps that are
                        // prefixes of the root.
                        if(this.rootDirectory.StartsWith(e.Path, StringComparison.OrdinalIgnoreCase)) {
                            return;
                        }
                        if(!Directory.Exists(e.Path)) {
                            e.Cancel = true;
                            return;
                        }
                        TreeNode child = MakeTreeNode(e.Path);
                        parent.Nodes.Add(child);
                        parent = child;
                        this.Expand(child);
                        // Only at the last segment are the directory's children loaded; its first
                        // child is selected, or the directory itself when it has none.
                        if(e.Index == e.Length - 1) {
                            DoHeavyProcess(() => {
                                try {
                                    BuildTree(e.Path, null, parent, BuildTreeDepth);
                                    this.TopNode = parent;
                                    if(parent.Nodes.Count > 0) {
                                        this.SelectedNode = parent.Nodes[0];
                                    } else {
                                        this.SelectedNode = parent;
                                    }
                                } catch(DirectoryNotFoundException) { }
                            });
                        }
                        return;
                    });
                    break;
            }

        }

        /// <summary>
        /// Lists the subdirectories of path under parent and returns the node whose Name equals
        /// nextDirName, or null. depth counts down per level. At 0, a single placeholder is added
        /// when subdirectories exist. Above 0, every subdirectory becomes a node, and all but the
        /// nextDirName one are listed one level further. The nextDirName node gets no children here
        /// because the caller's next MapPath step fills it. An unreadable directory adds nothing
        /// and yields null.
        /// </summary>
        private TreeNode BuildTree(string path, string nextDirName, TreeNode parent, int depth) {

            // Leaves exactly one trailing separator: "C:" becomes "C:\" and "C:\a\" stays as it
            // is, so path + node.Name below forms a valid child path.
            path = path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            depth -= 1;

            TreeNode nextNode = null;
            try {
                string[] dirs = Directory.GetDirectories(path);
                if(depth == 0) {
                    // The placeholder only makes the node expandable; OnAfterExpand clears it
                    // before listing the real children.
                    if(dirs.Length > 0) parent.Nodes.Add(new TreeNode(""));
                } else {
                    TreeNode[] children = new TreeNode[dirs.Length];
                    int i = 0;
                    TreeNode node;
                    foreach(string dir in dirs) {
                        node = MakeTreeNode(dir);
                        children[i] = node;
                        if(node.Name == nextDirName) {
                            nextNode = node;
                        } else {
                            if(depth > 0) BuildTree(path + node.Name, null, node, depth);
                        }
                        i++;
                    }
                    // Children are added in one AddRange after the loop, in the order
                    // GetDirectories returned them.
                    parent.Nodes.AddRange(children);
                }
            } catch(UnauthorizedAccessException) {
            }
            return nextNode;
        }

        /// <summary>
        /// Node text and Name are both the last path segment. Name is the key used by ContainsKey,
        /// IndexOfKey and the nextDirName match.
        /// </summary>
        private static TreeNode MakeTreeNode(string path) {
            string name = Path.GetFileName(path);
            return new TreeNode(name) {
                Name =name
            };
        }

        /// <summary>
        /// 指定したパスのディレクトリを展開し、そのディレクトリを TreeView の選択ノードにします。
        /// </summary>
        /// <param name="path">展開するディレクトリのパス</param>
        public void Expand(string path) {
            // A path on another root first replaces the whole tree with that root, through the
            // RootDirectory setter.
            if(!path.StartsWith(this.rootDirectory, StringComparison.OrdinalIgnoreCase)) {
                this.RootDirectory = Path.GetPathRoot(path);
            }

            TreeNodeCollection nodes = null;
            string key = null;
            TreeNode parent = null;

            switch(this.View) { // ビューを指定
                case  DirectoryTreeViewMode.Explorer:   // エクスプローラ風の表示
                    // Walks the existing nodes. Step 0 starts at the top node and is then skipped
                    // as a prefix of the root. Each later step looks its segment up by Name among
                    // parent's children. A found node is expanded, scrolled to, selected and
                    // reloaded. A missing one is built from disk, and a null result cancels the
                    // walk.
                    MapPath(path, (e) =>  {
                        if(e.Index == 0) {
                            nodes = this.Nodes;
                            key = e.Path;
                            parent = nodes[rootDirectory];
                        }
                        // ファイラーのルートとして指定したパスの名前と完全に一致しているか、
                        // ファイラーのルートとして指定したパスの名前で始まるか
                        if(rootDirectory.StartsWith(e.Path, StringComparison.OrdinalIgnoreCase)) {
                            return;
                        }
                        if(e.Index > 0) {
                            nodes = parent.Nodes;
                            key = Path.GetFileName(e.Path);
                        }
                        if(nodes.ContainsKey(key)) {
                            parent = nodes[key];
                            Expand(parent);
                            this.TopNode = parent;
                            this.SelectedNode = parent;
                            // Children are cleared and listed again, so the node shows the current
                            // disk contents.
                            parent.Nodes.Clear();
                            try {
                                BuildTree(e.Path, null, parent, BuildTreeDepth);
                            } catch(DirectoryNotFoundException) { }
                        } else {
                            DoHeavyProcess(() => {
                                try {
                                    parent = BuildTree(e.Path, e.NextName, parent, BuildTreeDepth);
                                    if(parent != null) {
                                        this.TopNode = parent;
                                        Expand(parent);
                                        this.SelectedNode = parent;
                                    } else {
                                        e.Cancel = true;
                                    }
                                } catch(DirectoryNotFoundException) { }
                            });
                        }
                        return;
                    });
                    break;
                case  DirectoryTreeViewMode.Picker:    // ディレクトリ選択ダイアログ風の表示
                    MapPath(path, (e) =>  {
                        if(e.Index == 0) {
                            nodes = this.Nodes;
                            key = e.Path;
                            parent = nodes[rootDirectory];
                        }
                        // ファイラーのルートとして指定したパスの名前と完全に一致しているか、
                        // ファイラーのルートとして指定したパスの名前で始まるか
                        if(this.rootDirectory.StartsWith(e.Path, StringComparison.OrdinalIgnoreCase)) {
                            return;
                        }
                        if(e.Index > 0) {
                            nodes = parent.Nodes;
                            key = Path.GetFileName(e.Path);
                        }

                        // A found node becomes the only node left in its collection, so the tree
                        // keeps just the chain down to the target. It is selected only at the last
                        // step.
                        if(nodes.ContainsKey(key)) {
                            List<TreeNode> excess = new List<TreeNode>();
                            foreach(TreeNode node in nodes) {
                                if(node.Name != key) excess.Add(node);
                            }
                            foreach(TreeNode node in excess) {
                                nodes.Remove(node);
                            }
                            parent = nodes[key];
                            Expand(parent);
                            this.TopNode = parent;
                            if(e.Index == e.Length - 1) {
                                this.SelectedNode = parent;
                            }
                        } else if(Directory.Exists(e.Path)) {
                            TreeNode child = MakeTreeNode(e.Path);
                            nodes.Add(child);
                            parent = child;
                            Expand(parent);
                            this.TopNode = parent;
                            if(e.Index == e.Length - 1) {
                                DoHeavyProcess(() => {
                                    try {
                                        BuildTree(e.Path, null, parent, BuildTreeDepth);
                                        if(parent.Nodes.Count > 0) {
                                            this.SelectedNode = parent.Nodes[0];
                                        } else {
                                            this.SelectedNode = parent;
                                        }
                                    } catch(DirectoryNotFoundException) { }
                                });
                            }
                        } else {
                            // The segment is neither in the tree nor on disk, so the walk stops
                            // here.
                            e.Cancel = true;
                        }
                        return;
                    });
                    break;
            }

        }

        /// <summary>
        /// Calls callback once per segment of path split at the separator, passing the path of
        /// segments 0..i. "C:\a\b" gives "C:", "C:\a" and "C:\a\b", with next names "a", "b" and
        /// null. A trailing separator adds an empty last segment. The loop stops right after a
        /// callback sets Cancel.
        /// </summary>
        private static void MapPath(string path, MapPathCallback callback) {

            string[] dirs = path.Split(Path.DirectorySeparatorChar);

            for(int i = 0; i < dirs.Length; i++) {
                path = string.Join(Path.DirectorySeparatorChar.ToString(), dirs, 0, i + 1);
                string nextName =null;
                if(i + 1 != dirs.Length) nextName = dirs[i + 1];
                var e = new MapPathArgs(i, dirs.Length, path, nextName);
                callback(e);
                if(e.Cancel) break;
            }
        }

        /// <summary>
        /// Expands node and, when this will raise AfterExpand, counts it in expandedCount so that
        /// OnAfterExpand skips its reload for this expansion. Nodes that are already expanded or
        /// have no children are not counted.
        /// </summary>
        private void Expand(TreeNode node) {
            // Mono raises AfterExpand only for a collapsed node with children
            if(!node.IsExpanded && node.Nodes.Count > 0) this.expandedCount++;
            node.Expand();
        }

        /// <summary>
        /// Runs callback under the wait cursor and restores the previous cursor even when callback
        /// throws. The work itself stays on the calling thread.
        /// </summary>
        private static void DoHeavyProcess(MethodInvoker callback) {
            Cursor prev_cursor = Cursor.Current;
            Cursor.Current = Cursors.WaitCursor;
            try {
                callback();
            } finally {
                Cursor.Current = prev_cursor;
            }
        }

        /// <summary>
        /// expandedCount below 1 means the user expanded the node. Explorer reloads its children
        /// from disk, replacing the placeholder. Picker also removes the node's siblings so only
        /// the chain to it remains, and leaves the root alone. The count is then reset to 0.
        /// Otherwise the event comes from Expand(TreeNode), and only the count is lowered.
        /// </summary>
        protected override void OnAfterExpand(TreeViewEventArgs e) {
            if(expandedCount < 1) {
                switch(this.view) { // ビューを指定
                    case DirectoryTreeViewMode.Explorer:    // エクスプローラ風の表示
                        DoHeavyProcess(() => {
                            try {                               
                                e.Node.Nodes.Clear();
                                BuildTree(e.Node.FullPath, null, e.Node, BuildTreeDepth);
                            } catch(DirectoryNotFoundException) { }
                        });
                        break;
                    case DirectoryTreeViewMode.Picker:    // ディレクトリ選択ダイアログ風の表示
                        TreeNode parent = e.Node.Parent;
                        if(parent != null) {
                            DoHeavyProcess(() => {
                                try {
                                    var excess = new List<TreeNode>();
                                    foreach(TreeNode node in parent.Nodes) {
                                        if(node != e.Node) excess.Add(node);
                                    }
                                    foreach(TreeNode node in excess) {
                                        parent.Nodes.Remove(node);
                                    }
                                    e.Node.Nodes.Clear();
                                    this.BuildTree(e.Node.FullPath, null, e.Node, BuildTreeDepth);
                                    // TopNode follows the selection, which need not be the
                                    // expanded node.
                                    this.TopNode = this.SelectedNode;
                                } catch(DirectoryNotFoundException) { }
                            });
                        }
                        break;
                }
                expandedCount = 0;
            } else {
                expandedCount--;
            }
            base.OnAfterExpand(e);
        }

        /// <summary>
        /// Explorer drops the grandchildren under a collapsed node; its children stay and are
        /// reloaded on the next expansion. Picker, for any node but the root, also reloads the
        /// parent's listing, so the siblings removed on expansion reappear.
        /// </summary>
        protected override void OnAfterCollapse(TreeViewEventArgs e) {

            switch(this.view) { // ビューを指定
                case DirectoryTreeViewMode.Explorer:    // エクスプローラ風の表示
                    foreach(TreeNode node in e.Node.Nodes) {
                        node.Nodes.Clear();
                    }
                    break;
                case DirectoryTreeViewMode.Picker:    // ディレクトリ選択ダイアログ風の表示
                    if(e.Node.Parent != null) {
                        foreach(TreeNode node in e.Node.Nodes) {
                            node.Nodes.Clear();
                        }
                        DoHeavyProcess(() => {
                            try {
                                TreeNode parent = e.Node.Parent;
                                parent.Nodes.Clear();
                                BuildTree(parent.FullPath, null, parent, BuildTreeDepth);
                            } catch(DirectoryNotFoundException) { }
                        });
                    }
                    break;
            }
            base.OnAfterCollapse(e);
        }

        /// <summary>
        /// Shows the selected path on the main form's status bar. In Picker mode, selecting a node
        /// that has children and is its parent's only child rebuilds the parent's listing to bring
        /// back the siblings, then selects the node again by Name. reselecting stops that inner
        /// selection from repeating this, which would otherwise go on forever for a directory with
        /// a single subdirectory. If the directory is gone, IndexOfKey gives -1 and nothing is
        /// selected.
        /// </summary>
        protected override void OnAfterSelect(TreeViewEventArgs e) {

            Application.MainForm.StatusBar.Text = SelectedNode.FullPath;

            switch(this.view) { // ビューを指定
                case DirectoryTreeViewMode.Picker:    // ディレクトリ選択ダイアログ風の表示
                    if(
                        !reselecting
                        && e.Node.Parent != null
                        && e.Node == e.Node.Parent.Nodes[0]
                        && e.Node.Parent.Nodes.Count == 1
                        && e.Node.Nodes.Count > 0
                    ) {
                        reselecting = true;
                        DoHeavyProcess(() => {
                            try {                                
                                string parentPath = e.Node.Parent.FullPath;
                                string key = e.Node.Name;
                                TreeNode parent = e.Node.Parent;
                                parent.Nodes.Clear();
                                this.BuildTree(parentPath, null, parent, BuildTreeDepth);
                                int i = parent.Nodes.IndexOfKey(key);
                                if(i != -1) {
                                    this.SelectedNode = parent.Nodes[i];
                                    this.TopNode = this.SelectedNode;
                                }
                            } catch(DirectoryNotFoundException) { }
                        });
                        reselecting = false;
                    }
                    break;
            }
            base.OnAfterSelect(e);
        }

        /// <summary>
        /// Applies the selection's scroll position again when the control is created, after the
        /// TopNode assignments made while building.
        /// </summary>
        protected override void OnCreateControl() {
            this.TopNode = this.SelectedNode;
            base.OnCreateControl();
        }

        /// <summary>
        /// Changing the view rebuilds the whole tree along the currently selected path.
        /// </summary>
        public DirectoryTreeViewMode View {
            get { return this.view; }
            set {
                this.view = value;
                BuildTree(this.SelectedNode.FullPath);
            }
        }
        /// <summary>
        /// Trims trailing separators and rebuilds the tree from the new root under the wait cursor.
        /// </summary>
        public string RootDirectory {
            get { return this.rootDirectory; }
            set {
                this.rootDirectory = value.TrimEnd(Path.DirectorySeparatorChar);
                DoHeavyProcess(() => {
                    try {
                        Cursor.Current = Cursors.WaitCursor;
                        this.BuildTree(this.rootDirectory);
                    } catch(DirectoryNotFoundException) { }
                });
            }
        }

    }
}
