/*
 * Keeps an in-memory map from entry name to FileInfo for one folder and keeps it current from
 * FileSystemWatcher reports. Refresh lists the folder into a new map, then swaps it in under the
 * gate lock. Each created, changed, deleted or renamed report first updates the map through
 * Follow, then is raised again with this object as sender. Setting Path checks that the folder
 * exists and can be read, turns events off, and points the watcher at the full path. Watcher
 * events arrive on other threads, so every read and write of the map happens under gate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security;

namespace Ralvovel.IO
{
    /// <summary>The entries of a folder, watched by a FileSystemWatcher.</summary>
    public class Directory : FileInfoProvider
    {
        private readonly FileSystemWatcher watcher = new FileSystemWatcher();
        /// <summary>
        /// Keyed by file name only, not full path; Refresh replaces it as a whole and Follow edits
        /// it in place, both under gate.
        /// </summary>
        private Dictionary<string, FileInfo> infos = new Dictionary<string, FileInfo>();
        private readonly object gate = new object();

        public Directory(int bufferBytes)
        {
            // A larger buffer lets more changes queue before the watcher overflows and raises
            // Error.
            watcher.InternalBufferSize = bufferBytes;
            // Changed, Created and Deleted share one listener, which chooses the event to raise
            // from the ChangeType.
            watcher.Changed += WatcherEventListener;
            watcher.Created += WatcherEventListener;
            watcher.Deleted += WatcherEventListener;
            // Names are taken from the full paths: with MONO_MANAGED_WATCHER e.Name is a full path.
            watcher.Renamed += (sender, e) =>
            {
                var args = new DirectoryFileRenamedEventArgs(System.IO.Path.GetDirectoryName(e.FullPath),
                    System.IO.Path.GetFileName(e.FullPath), System.IO.Path.GetFileName(e.OldFullPath));
                // Drops the old name and stores the entry under its new name: renaming a.txt to
                // b.txt removes the key a.txt and adds b.txt.
                Follow(args.OldName, args.Info);
                Renamed?.Invoke(this, args);
            };
            // The map is not touched here; only Refresh rebuilds it from the folder.
            watcher.Error += (sender, e) => Error?.Invoke(this, e);
        }

        public override event FileSystemEventHandler Changed;
        public override event FileSystemEventHandler Created;
        public override event FileSystemEventHandler Deleted;
        public override event RenamedEventHandler Renamed;

        /// <summary>Raised when the watcher fails, e.g. when its buffer overflows.</summary>
        public event ErrorEventHandler Error;

        public override bool EnableRaisingEvents
        {
            get { return watcher.EnableRaisingEvents; }
            set { watcher.EnableRaisingEvents = value; }
        }

        public override string Path
        {
            get { return watcher.Path; }
            set
            {
                // A relative value becomes a full path, so watcher.Path always holds an absolute
                // folder.
                string path = System.IO.Path.GetFullPath(value);
                if (!System.IO.Directory.Exists(path))
                {
                    throw new DirectoryNotFoundException(path);
                }
                try
                {
                    // Taking the enumerator and its first entry makes the folder actually be
                    // opened, so an unreadable folder fails here before the watcher is changed.
                    using (IEnumerator<string> entries = System.IO.Directory.EnumerateFileSystemEntries(path).GetEnumerator())
                    {
                        entries.MoveNext();
                    }
                }
                catch (UnauthorizedAccessException e)
                {
                    // Access failures surface as SecurityException, the kind that
                    // FileInfoProvider.Path lists.
                    throw new SecurityException(e.Message, e);
                }
                // Events stay off after the path changes, even if they were on before; the caller
                // turns them on again.
                watcher.EnableRaisingEvents = false;
                watcher.Path = path;
            }
        }

        /// <summary>The size in bytes of the watcher's buffer.</summary>
        public int WatcherBufferSize
        {
            get { return watcher.InternalBufferSize; }
            set { watcher.InternalBufferSize = value; }
        }

        public override int Count
        {
            get { lock (gate) return infos.Count; }
        }

        public override void Refresh(RefreshProgressEventHandler progress)
        {
            // Lists the folder without holding gate, so readers keep the old map until the swap at
            // the end.
            string[] entries = System.IO.Directory.GetFileSystemEntries(Path);
            var list = new Dictionary<string, FileInfo>(entries.Length);
            int reported = -1;
            for (int i = 0; i < entries.Length; i++)
            {
                list[System.IO.Path.GetFileName(entries[i])] = new FileInfo(entries[i]);
                // Reports only when the whole percent changes: with 3 entries it reports 33, 66
                // and 100; with 250 entries, entry 1 gives 0 and the later calls skip repeats. An
                // empty folder never calls progress and leaves an empty map.
                int percent = (i + 1) * 100 / entries.Length;
                if (percent != reported)
                {
                    reported = percent;
                    var e = new RefreshProgressEventArgs(percent);
                    progress(this, e);
                    if (e.Cancel)
                    {
                        // A cancelled refresh returns before the swap, so the previous map is kept
                        // whole.
                        return;
                    }
                }
            }
            // Readers see either the old map or the new one, never a half-built map.
            lock (gate) infos = list;
        }

        // A copy: the watcher's events change the entries on other threads.
        public override IEnumerator GetEnumerator()
        {
            lock (gate) return new List<FileInfo>(infos.Values).GetEnumerator();
        }

        /// <summary>Whether two folder paths are equal, ignoring trailing separators.</summary>
        public static bool PathEquals(string path1, string path2)
        {
            char[] separators = { System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar };
            // Trims every trailing separator of either kind and compares case-sensitively:
            // "/home/a/" equals "/home/a", and "/" trims to "" so it equals "". Two nulls are
            // equal, but null is not equal to "".
            return string.Equals(path1?.TrimEnd(separators), path2?.TrimEnd(separators), StringComparison.Ordinal);
        }

        /// <summary>Whether a file or a folder exists at the path.</summary>
        public static bool ExistsFileSystemEntry(string path) => File.Exists(path) || System.IO.Directory.Exists(path);

        private void WatcherEventListener(object sender, FileSystemEventArgs e)
        {
            var args = new DirectoryFileEventArgs(e.ChangeType,
                System.IO.Path.GetDirectoryName(e.FullPath), System.IO.Path.GetFileName(e.FullPath));
            // Any ChangeType other than Created or Deleted goes to Changed.
            var handler = e.ChangeType == WatcherChangeTypes.Created ? Created
                : e.ChangeType == WatcherChangeTypes.Deleted ? Deleted : Changed;
            // A deletion passes null so Follow only removes the entry; Created and Changed remove
            // it and then store fresh info under the same name.
            Follow(args.Name, e.ChangeType == WatcherChangeTypes.Deleted ? null : args.Info);
            handler?.Invoke(this, args);
        }

        /// <summary>Keeps the entries as the watcher reports them: drops oldName, then adds info unless it is null.</summary>
        private void Follow(string oldName, FileInfo info)
        {
            lock (gate)
            {
                // Removing a missing key does nothing, so a Created for a new name simply adds it.
                infos.Remove(oldName);
                if (info != null)
                {
                    infos[info.Name] = info;
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The watcher is disposed only on explicit disposal, not from a finalizer.
            if (disposing)
            {
                watcher.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
