/*
 * Carries out file commands with System.IO on a POSIX file system: an in-process clipboard with a
 * Move or Copy effect, copy, move, delete, rename, the trash, launching programs, and a simple
 * properties box and context menu. Each command builds a FileOperationResult listing its paths and
 * asks any confirmation on the calling thread. Perform then applies a per-entry action to each
 * path; a failing entry sets IsErrored and writes a Trace line, and the rest still run. The
 * asynchronous forms queue Perform on the thread pool and call the callback on that pool thread,
 * so UI code must marshal back itself. Moves fall back to copy then delete, and deletion can go
 * through the freedesktop trash under TrashDirectory.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Ralvovel.Utilities;

namespace Ralvovel.IO
{
    /// <summary>
    /// The shell's file operations, done here with System.IO, the freedesktop trash, xdg-open and an
    /// in-process file clipboard. Asynchronous operations run on a pool thread and call their callback there.
    /// The window handles and titles of the Windows progress dialogs are not used; a title captions the
    /// confirmation boxes. Errors are written to Trace, which the output panel listens to.
    /// </summary>
    public static class FileOperation
    {
        /// <summary>
        /// SetClipboard only ever replaces this array and never changes it, so a reference taken
        /// earlier keeps its contents.
        /// </summary>
        private static string[] clipboardFiles = new string[0];

        /// <summary>The files put on the clipboard by <see cref="CutToClipboard"/> or <see cref="CopyToClipboard"/>.</summary>
        public static string[] ClipboardFiles => (string[])clipboardFiles.Clone();

        /// <summary>Move after a cut, Copy after a copy, None when empty.</summary>
        public static DropEffect ClipboardDropEffect { get; private set; }

        public static void CutToClipboard(string[] files) => SetClipboard(files, DropEffect.Move);

        public static void CopyToClipboard(string[] files) => SetClipboard(files, DropEffect.Copy);

        /// <summary>Moves the files after a cut, copies them after a copy.</summary>
        public static void PasteClipboardFiles(string toDir, FileOperationOptions options, IntPtr hwnd, string title, FileOperationCallback callback)
        {
            // Read once: the clear below swaps in a new array, so the move still gets the files
            // that were cut.
            string[] files = clipboardFiles;
            if (files.Length == 0)
            {
                return;
            }
            if (ClipboardDropEffect == DropEffect.Move)
            {
                // A cut is pasted once, since the sources are gone after the move; a copy keeps
                // the clipboard for further pastes.
                SetClipboard(new string[0], DropEffect.None);
                MoveAsync(files, toDir, options, hwnd, title, callback);
            }
            else
            {
                CopyAsync(files, toDir, options, hwnd, title, callback);
            }
        }

        /// <summary>Copies into toDir; a single file is copied to the name toDir when that is no folder.</summary>
        public static void CopyAsync(string[] files, string toDir, FileOperationOptions options, IntPtr hwnd, string title, FileOperationCallback callback)
            => Transfer(FileOperationFunc.FO_COPY, files, toDir, options, title, callback);

        /// <summary>Moves into toDir, also across mounts; a single file is moved to the name toDir when that is no folder.</summary>
        public static void MoveAsync(string[] files, string toDir, FileOperationOptions options, IntPtr hwnd, string title, FileOperationCallback callback)
            => Transfer(FileOperationFunc.FO_MOVE, files, toDir, options, title, callback);

        /// <summary>Deletes the files, or moves them to the trash with UseRecycleBin.</summary>
        public static FileOperationResult Delete(string[] files, FileOperationOptions options)
            => Perform(PrepareDelete(files, options, null), DeleteOperation(options));

        /// <summary>
        /// The confirmation is asked here on the caller's thread; only the deletions run on the
        /// pool.
        /// </summary>
        public static void DeleteAsync(string[] files, FileOperationOptions options, IntPtr hwnd, string title, FileOperationCallback callback)
            => Run(PrepareDelete(files, options, title), callback, DeleteOperation(options));

        /// <summary>Renames; an error sets IsErrored. Renaming a path to itself succeeds.</summary>
        public static FileOperationResult Rename(string from, string to)
            => Perform(new FileOperationResult(FileOperationFunc.FO_RENAME, new[] { from }, to), file => RenameEntry(file, to));

        public static void RenameAsync(string from, string to, FileOperationOptions options, IntPtr hwnd, string title, FileOperationCallback callback)
            => Run(new FileOperationResult(FileOperationFunc.FO_RENAME, new[] { from }, to), callback, file => RenameEntry(file, to));

        /// <summary>Empties the user's trash after a Yes, as the shell asks when no flags are given.</summary>
        public static void EmptyRecycleBin()
        {
            // PrepareDelete only asks the question here; AreYouSure makes the box appear, and
            // anything but Yes stops.
            if (PrepareDelete(new[] { Path.Combine(TrashDirectory, "files") }, FileOperationOptions.AreYouSure, "Empty the trash").IsAborted)
            {
                return;
            }
            // Both the moved entries and their info records are deleted permanently; a failing
            // entry is traced and the others go on.
            foreach (string part in new[] { "files", "info" })
            {
                string dir = Path.Combine(TrashDirectory, part);
                if (System.IO.Directory.Exists(dir))
                {
                    Perform(new FileOperationResult(FileOperationFunc.FO_DELETE, System.IO.Directory.GetFileSystemEntries(dir), null), DeleteEntry);
                }
            }
        }

        /// <summary>Creates an empty file, or empties an existing one.</summary>
        public static void CreateFile(string path)
        {
            try
            {
                // FileMode.Create truncates an existing file, and the stream is closed at once;
                // any failure is wrapped with the original as inner exception.
                new FileStream(path, FileMode.Create).Dispose();
            }
            catch (Exception e)
            {
                throw new FileCreationException(e.Message, e);
            }
        }

        /// <summary>Starts a program, or opens a document with xdg-open. Linux has no shell verbs: verb is not used.</summary>
        public static void Execute(string verb, string file, string args) => Start(file, args, null, ShowWindowCommand.NORMAL);

        /// <summary>
        /// verb is not used; the start runs on a pool thread.
        /// </summary>
        public static void ExecuteAsync(string file, string param, string dir, string verb, ShowWindowCommand showWindow)
            => ThreadPool.QueueUserWorkItem(state => Start(file, param, dir, showWindow));

        /// <summary>
        /// The files start one after another on one pool thread; Start traces its own failures, so
        /// one failure does not stop the rest.
        /// </summary>
        public static void ExecuteDefaultActionAsync(string[] files)
            => ThreadPool.QueueUserWorkItem(state => Array.ForEach(files, file => Start(file, null, null, ShowWindowCommand.NORMAL)));

        public static void ShowProperty(IntPtr owner, string[] files)
        {
            // There is no shell property sheet here: the properties are shown in a simple dialog.
            var text = new StringBuilder();
            foreach (string file in files)
            {
                var info = new FileInfo(file);
                // The size is read only for files; a folder shows "-".
                text.AppendFormat("{0}\r\nFolder: {1}\r\nType: {2}\r\nSize: {3}\r\nCreated: {4}\r\nModified: {5}\r\nAccessed: {6}\r\nAttributes: {7}\r\n\r\n",
                    info.Name, info.DirectoryName, info.IsDirectory ? "Folder" : "File",
                    info.IsDirectory ? "-" : info.Length.ToString("N0") + " bytes", info.CreationTime,
                    info.LastWriteTime, info.LastAccessTime, FileInfo.AttributesToString(info.Attributes));
            }
            var close = new Button { Text = "Close", Dock = DockStyle.Bottom };
            // CancelButton makes Escape press Close as well.
            var form = new Form { Text = "Properties", Size = new Size(420, 320), CancelButton = close, ShowInTaskbar = false };
            form.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Text = text.ToString() });
            form.Controls.Add(close);
            close.Click += (sender, e) => form.Close();
            // Shown modeless; the owner is looked up with Control.FromHandle, so it must be a
            // control of this process for the form to be owned.
            form.Show(Control.FromHandle(owner));
        }

        public static void ShowContextMenu(Control owner, Point clientPoint, string[] files)
        {
            // There is no shell context menu here: this menu offers the operations of FileOperation itself.
            var menu = new ContextMenuStrip();
            menu.Items.Add("Open", null, (sender, e) => ExecuteDefaultActionAsync(files));
            menu.Items.Add("Cut", null, (sender, e) => CutToClipboard(files));
            menu.Items.Add("Copy", null, (sender, e) => CopyToClipboard(files));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Move to Trash", null, (sender, e) => DeleteAsync(files, FileOperationOptions.UseRecycleBin, IntPtr.Zero, "Move to Trash", null));
            menu.Items.Add("Delete", null, (sender, e) => DeleteAsync(files, FileOperationOptions.None, IntPtr.Zero, "Delete", null));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Properties", null, (sender, e) => ShowProperty(owner.Handle, files));
            // Disposal is deferred to a later message, so the menu is not disposed while it is
            // still raising its own event.
            menu.Closed += (sender, e) => owner.BeginInvoke(new MethodInvoker(menu.Dispose));
            menu.Show(owner, clientPoint);
        }

        private static string TrashDirectory
        {
            get
            {
                // An unset or empty XDG_DATA_HOME falls back to ~/.local/share, so the trash is
                // $XDG_DATA_HOME/Trash or ~/.local/share/Trash.
                string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
                if (string.IsNullOrEmpty(data))
                {
                    data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local/share");
                }
                return Path.Combine(data, "Trash");
            }
        }

        private static void SetClipboard(string[] files, DropEffect effect)
        {
            // A copy, so later changes to the caller's array do not change the clipboard.
            clipboardFiles = (string[])files.Clone();
            ClipboardDropEffect = effect;
            try
            {
                // The system clipboard also gets a FileDrop list; true keeps the data after this
                // process exits.
                Clipboard.SetDataObject(new DataObject(DataFormats.FileDrop, clipboardFiles), true);
            }
            catch (Exception)
            {
                // The in-process list above is the clipboard that counts.
            }
        }

        private static void Transfer(FileOperationFunc operation, string[] files, string to, FileOperationOptions options, string title, FileOperationCallback callback)
        {
            // A pane at the root has the path "" (as "C:" on Windows).
            to = to.Length == 0 ? "/" : to;
            // A single source whose target is not an existing folder is copied or moved to that
            // exact name: ["/a/x.txt"] to "/b/y.txt" gives /b/y.txt, while to an existing "/b" it
            // gives /b/x.txt. With two or more files everything goes into to.
            bool toName = files.Length == 1 && !System.IO.Directory.Exists(to);
            Func<string, string> target = file => toName ? to : Path.Combine(to, Path.GetFileName(file));
            var chosen = new List<string>();
            bool aborted = false;
            foreach (string file in files)
            {
                string dest = target(file);
                // Copying an entry onto its own path asks nothing; otherwise each clash asks
                // unless NoConfirmationDialogs is set.
                if (dest != file && Directory.ExistsFileSystemEntry(dest) && (options & FileOperationOptions.NoConfirmationDialogs) == 0)
                {
                    DialogResult answer = MessageBox.Show(dest + "\nalready exists. Replace it?", title, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                    // Cancel marks the whole result aborted, so Perform skips even the files
                    // already chosen; No only leaves out this file.
                    aborted = answer == DialogResult.Cancel;
                    if (aborted)
                    {
                        break;
                    }
                    if (answer == DialogResult.No)
                    {
                        continue;
                    }
                }
                chosen.Add(file);
            }
            var result = new FileOperationResult(operation, chosen.ToArray(), to) { IsAborted = aborted };
            if (operation == FileOperationFunc.FO_MOVE)
            {
                // The target is worked out again per file, with the same rule used for the
                // questions above.
                Run(result, callback, file => MoveEntry(file, target(file)));
            }
            else
            {
                Run(result, callback, file => CopyEntry(file, target(file)));
            }
        }

        private static FileOperationResult PrepareDelete(string[] files, FileOperationOptions options, string title)
        {
            var result = new FileOperationResult(FileOperationFunc.FO_DELETE, files, null);
            // None and AreYouSure ask; only NoConfirmationDialogs without AreYouSure skips the
            // box. Any answer but Yes aborts.
            if ((options & FileOperationOptions.AreYouSure) != 0 || (options & FileOperationOptions.NoConfirmationDialogs) == 0)
            {
                string question = (options & FileOperationOptions.UseRecycleBin) != 0 ? "Move to the trash?\n" : "Delete permanently?\n";
                result.IsAborted = MessageBox.Show(question + string.Join("\n", files), title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes;
            }
            return result;
        }

        private static Action<string> DeleteOperation(FileOperationOptions options)
            => (options & FileOperationOptions.UseRecycleBin) != 0 ? (Action<string>)MoveToTrash : DeleteEntry;

        /// <summary>
        /// The callback runs on the pool thread, and it is called even when the result was aborted.
        /// </summary>
        private static void Run(FileOperationResult result, FileOperationCallback callback, Action<string> operation)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                Perform(result, operation);
                callback?.Invoke(result);
            });
        }

        private static FileOperationResult Perform(FileOperationResult result, Action<string> operation)
        {
            // An aborted result comes back untouched, with IsErrored false.
            if (!result.IsAborted)
            {
                foreach (string file in result.FromFiles)
                {
                    try
                    {
                        // Each entry is independent: a failure is traced as "path: message" and
                        // the loop goes on with the next path.
                        operation(file);
                    }
                    catch (Exception e)
                    {
                        result.IsErrored = true;
                        Trace.WriteLine(file + ": " + e.Message);
                    }
                }
            }
            return result;
        }

        private static void Start(string file, string args, string dir, ShowWindowCommand showWindow)
        {
            // With UseShellExecute off, file must be an executable. The numeric value of
            // showWindow indexes the array: 0 Hidden, 1 Normal, 2 Minimized, 3 Maximized.
            var info = new ProcessStartInfo(file, args ?? "")
            {
                UseShellExecute = false,
                WorkingDirectory = dir ?? "",
                WindowStyle = new[] { ProcessWindowStyle.Hidden, ProcessWindowStyle.Normal, ProcessWindowStyle.Minimized, ProcessWindowStyle.Maximized }[(int)showWindow],
            };
            try
            {
                try
                {
                    Process.Start(info)?.Dispose();
                }
                catch (Win32Exception) when (Directory.ExistsFileSystemEntry(file) || file.Contains("://"))
                {
                    // Not executable: a document, a folder or a URL.
                    info.Arguments = "\"" + file + "\"";
                    info.FileName = "xdg-open";
                    Process.Start(info)?.Dispose();
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(file + ": " + e.Message);
            }
        }

        private static void RenameEntry(string from, string to)
        {
            // An ordinal string comparison; a path renamed to itself does nothing.
            if (from == to)
            {
                return;
            }
            // A folder is moved with Directory.Move and anything else with File.Move; MoveEntry
            // calls this only when the destination does not exist.
            if (System.IO.Directory.Exists(from))
            {
                System.IO.Directory.Move(from, to);
            }
            else
            {
                File.Move(from, to);
            }
        }

        private static void CopyEntry(string from, string to)
        {
            if (System.IO.Directory.Exists(from))
            {
                // A copy into one of its subfolders would list itself again at every level: refused, as by the shell.
                if (Path.GetDirectoryName(to).StartsWith(from + "/", StringComparison.Ordinal))
                {
                    throw new IOException("Cannot copy " + from + " into its own subfolder.");
                }
                // Listed before the copy is made, so that copying a folder into itself ends.
                string[] entries = System.IO.Directory.GetFileSystemEntries(from);
                // Copying onto an existing folder merges into it, and the overwrite flag on
                // File.Copy replaces files of the same name.
                System.IO.Directory.CreateDirectory(to);
                foreach (string entry in entries)
                {
                    CopyEntry(entry, Path.Combine(to, Path.GetFileName(entry)));
                }
            }
            else
            {
                File.Copy(from, to, true);
            }
        }

        private static void MoveEntry(string from, string to)
        {
            // Appending "/" to both also refuses a move onto its own path: /a to /a and /a to /a/b
            // are refused, /a to /ab is not.
            if ((to + "/").StartsWith(from + "/", StringComparison.Ordinal))
            {
                throw new IOException("Cannot move " + from + " into itself.");
            }
            // A rename is tried only when the destination is free; replacing an existing entry
            // always goes through the copy below.
            if (!Directory.ExistsFileSystemEntry(to))
            {
                try
                {
                    RenameEntry(from, to);
                    return;
                }
                catch (IOException)
                {
                    // Another mount: copied and deleted below.
                }
            }
            // If the copy throws, DeleteEntry is never reached, so the source stays in place.
            CopyEntry(from, to);
            DeleteEntry(from);
        }

        private static void DeleteEntry(string path)
        {
            // A symbolic link is removed itself, never what it points to.
            if ((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == FileAttributes.Directory)
            {
                System.IO.Directory.Delete(path, true);
            }
            else
            {
                File.Delete(path);
            }
        }

        private static void MoveToTrash(string file)
        {
            // The freedesktop.org trash: the entry goes to files/, where it came from to info/NAME.trashinfo.
            string full = Path.GetFullPath(file);
            string files = Path.Combine(TrashDirectory, "files");
            string infos = Path.Combine(TrashDirectory, "info");
            // Both trash folders are created on first use.
            System.IO.Directory.CreateDirectory(files);
            System.IO.Directory.CreateDirectory(infos);
            string name = Path.GetFileName(full);
            for (int n = 1; ; n++)
            {
                // A clash gets a number before the extension: report.txt, then report.2.txt,
                // report.3.txt; a name without an extension such as notes becomes notes.2.
                string trashName = n == 1 ? name : Path.GetFileNameWithoutExtension(name) + "." + n + Path.GetExtension(name);
                string info = Path.Combine(infos, trashName + ".trashinfo");
                // A slot is free only when neither its info record nor an entry in files/ exists.
                if (File.Exists(info) || Directory.ExistsFileSystemEntry(Path.Combine(files, trashName)))
                {
                    continue;
                }
                // The record is written before the move. Each path segment is percent-encoded with
                // the slashes kept, so /home/u/my file becomes /home/u/my%20file, and the date is
                // local time.
                File.WriteAllText(info, string.Format("[Trash Info]\nPath={0}\nDeletionDate={1:yyyy-MM-ddTHH:mm:ss}\n",
                    string.Join("/", Array.ConvertAll(full.Split('/'), Uri.EscapeDataString)), DateTime.Now));
                try
                {
                    // MoveEntry is used so that a file on another mount reaches the trash by copy
                    // and delete.
                    MoveEntry(full, Path.Combine(files, trashName));
                }
                catch
                {
                    // A failed move takes its info record back out, and the exception goes on to
                    // Perform, which traces it.
                    File.Delete(info);
                    throw;
                }
                return;
            }
        }
    }
}
