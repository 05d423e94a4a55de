/*
 * Compares two folder trees by entry name and sorts each difference into one of six lists. Compare
 * first walks the source entries and looks up the same name under the target: a missing name is
 * added, folders on both sides are descended into, and any other pair is unchanged or updated. A
 * second pass over the target picks up names missing from the source. List clears the lists and
 * runs the walk again, so the properties hold the result of the last List call. In every pair the
 * Key describes the source side and the Value the target side.
 */
using System;
using System.Collections.Generic;

namespace Ralvovel.IO
{
    /// <summary>
    /// Compares a source folder with a target folder. Added entries are only in the source, removed
    /// ones only in the target; every Key is a path under the source.
    /// </summary>
    public class DirectoryDifference
    {
        /// <summary>
        /// Made absolute in the constructor; target is kept as given and only combined with entry
        /// names.
        /// </summary>
        private readonly string source;
        private readonly string target;
        private readonly bool recursive;
        private readonly List<KeyValuePair<FileInfo, FileInfo>> addedDirectories = new List<KeyValuePair<FileInfo, FileInfo>>();
        private readonly List<KeyValuePair<FileInfo, FileInfo>> addedFiles = new List<KeyValuePair<FileInfo, FileInfo>>();
        private readonly List<KeyValuePair<FileInfo, FileInfo>> updatedFiles = new List<KeyValuePair<FileInfo, FileInfo>>();
        private readonly List<KeyValuePair<FileInfo, FileInfo>> unchangedFiles = new List<KeyValuePair<FileInfo, FileInfo>>();
        private readonly List<KeyValuePair<FileInfo, FileInfo>> removedDirectories = new List<KeyValuePair<FileInfo, FileInfo>>();
        private readonly List<KeyValuePair<FileInfo, FileInfo>> removedFiles = new List<KeyValuePair<FileInfo, FileInfo>>();

        public DirectoryDifference(string source, string target, bool recursive)
        {
            this.source = System.IO.Path.GetFullPath(source);
            this.target = target;
            this.recursive = recursive;
            // Only the primary separator is trimmed: "/data/" becomes "/data", and the root "/"
            // becomes "".
            SourcePath = this.source.TrimEnd(System.IO.Path.DirectorySeparatorChar);
        }

        /// <summary>The source folder without a trailing separator.</summary>
        public string SourcePath { get; }

        public IEnumerable<KeyValuePair<FileInfo, FileInfo>> AddedDirectories => addedDirectories;
        public IEnumerable<KeyValuePair<FileInfo, FileInfo>> AddedFiles => addedFiles;
        /// <summary>Files in both folders whose size or write time (to the second) differ, and entries whose kind differs.</summary>
        public IEnumerable<KeyValuePair<FileInfo, FileInfo>> UpdatedFiles => updatedFiles;
        public IEnumerable<KeyValuePair<FileInfo, FileInfo>> UnchangedFiles => unchangedFiles;
        public IEnumerable<KeyValuePair<FileInfo, FileInfo>> RemovedDirectories => removedDirectories;
        public IEnumerable<KeyValuePair<FileInfo, FileInfo>> RemovedFiles => removedFiles;

        /// <summary>Compares the folders synchronously.</summary>
        public void List()
        {
            // Without clearing, a second List call would add every entry again.
            foreach (var set in new[] { addedDirectories, addedFiles, updatedFiles, unchangedFiles, removedDirectories, removedFiles })
            {
                set.Clear();
            }
            // A folder that cannot be listed throws out of List and leaves the lists partly
            // filled.
            Compare(source, target);
        }

        private void Compare(string sourceDir, string targetDir)
        {
            foreach (string entry in System.IO.Directory.GetFileSystemEntries(sourceDir))
            {
                var s = new FileInfo(entry);
                string other = System.IO.Path.Combine(targetDir, s.Name);
                // The check is by name only; a name present on both sides is never added or
                // removed, whatever its kind.
                if (!Directory.ExistsFileSystemEntry(other))
                {
                    (s.IsDirectory ? addedDirectories : addedFiles).Add(new KeyValuePair<FileInfo, FileInfo>(s, null));
                    continue;
                }
                var t = new FileInfo(other);
                // A folder present on both sides goes into no list; only its contents are
                // compared.
                if (s.IsDirectory && t.IsDirectory)
                {
                    // Symbolic links to folders are not followed: they may loop.
                    if (recursive && ((s.Attributes | t.Attributes) & System.IO.FileAttributes.ReparsePoint) == 0)
                    {
                        Compare(entry, other);
                    }
                }
                else
                {
                    // Unchanged needs two files of equal length whose write times are less than a
                    // second apart: 10:00:00.2 against 10:00:01.1 differ by 0.9 s, so the pair is
                    // unchanged. A file facing a folder of the same name counts as updated.
                    bool same = !s.IsDirectory && !t.IsDirectory && s.Length == t.Length
                        && Math.Abs((s.LastWriteTime - t.LastWriteTime).TotalSeconds) < 1;
                    (same ? unchangedFiles : updatedFiles).Add(new KeyValuePair<FileInfo, FileInfo>(s, t));
                }
            }
            // This pass only adds names missing from the source, since the first pass already
            // handled names present on both sides.
            foreach (string entry in System.IO.Directory.GetFileSystemEntries(targetDir))
            {
                var t = new FileInfo(entry);
                string path = System.IO.Path.Combine(sourceDir, t.Name);
                if (!Directory.ExistsFileSystemEntry(path))
                {
                    (t.IsDirectory ? removedDirectories : removedFiles).Add(new KeyValuePair<FileInfo, FileInfo>(new FileInfo(path), t));
                }
            }
        }
    }
}
