/*
 * Exercises the IO layer directly, without windows: file comparison, directory listing and
 * watching, directory size, filters, file operations, the trash and directory differences. Each
 * test instance makes its own temporary root in the constructor and deletes it with its contents
 * in Dispose; Make and P build paths under it by relative name. Asynchronous operations report
 * through a callback, which Wait turns into a blocking result with a ten-second limit. Watcher
 * events are queued as they arrive and read back by change type with Next.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Ralvovel.IO;
using Xunit;
using Directory = Ralvovel.IO.Directory;
using FileInfo = Ralvovel.IO.FileInfo;
using SysDir = System.IO.Directory;

namespace Ralvovel.Tests
{
    public class IOTests : IDisposable
    {
        /// <summary>
        /// Every operation here runs without confirmation dialogs.
        /// </summary>
        private const FileOperationOptions Quiet = FileOperationOptions.NoConfirmationDialogs;
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets a fresh root.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "iotests-" + Guid.NewGuid().ToString("N"));

        public IOTests() => SysDir.CreateDirectory(root);

        public void Dispose() => SysDir.Delete(root, true);

        private string P(string relative) => Path.Combine(root, relative);

        /// <summary>
        /// A null content makes a folder; otherwise the parent folders are created and the file is
        /// written. Either way the full path is returned.
        /// </summary>
        private string Make(string relative, string content = null)
        {
            SysDir.CreateDirectory(content == null ? P(relative) : Path.GetDirectoryName(P(relative)));
            if (content != null)
            {
                File.WriteAllText(P(relative), content);
            }
            return P(relative);
        }

        private static FileOperationResult Wait(Action<FileOperationCallback> operation)
        {
            var done = new TaskCompletionSource<FileOperationResult>();
            // The task's SetResult serves as the callback, so the operation's result completes the
            // task.
            operation(done.SetResult);
            Assert.True(done.Task.Wait(10000));
            return done.Task.Result;
        }

        /// <summary>
        /// Events of other types are consumed and dropped, for example a Changed event that arrives
        /// before the awaited Created. Each take waits up to 5 s, and the TimeoutException names
        /// the type that never came.
        /// </summary>
        private static FileSystemEventArgs Next(BlockingCollection<FileSystemEventArgs> events, WatcherChangeTypes type)
        {
            while (events.TryTake(out var e, 5000))
            {
                if (e.ChangeType == type)
                {
                    return e;
                }
            }
            throw new TimeoutException(type.ToString());
        }

        /// <summary>
        /// Runs posted callbacks at once on the posting thread, so callbacks arrive without a
        /// message loop.
        /// </summary>
        private class InlineContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => d(state);
        }

        /// <summary>
        /// Root type for reading filter lists and a pattern from XML elements named filter and
        /// pattern.
        /// </summary>
        public class Item
        {
            [XmlElement("filter")] public FileFilterCollection Filters;
            [XmlElement("pattern")] public FilePattern Pattern;
        }

        [Fact]
        public void ComparerRaisesFoldersThenOrdersByExtensionAndNaturalName()
        {
            string[] names = { "b10.txt", "c", "a.md", "b9.txt", "Dir/" };
            var files = names.Select(name => name.EndsWith("/") ? Make(name.TrimEnd('/')) : Make(name, new string('x', name.Length))).Select(path => new FileInfo(path)).ToList();
            var comparer = new FileInfoComparer();
            // Default order: the folder first, then extensions ascending (none, .md, .txt), then
            // natural names, so b9 comes before b10.
            Assert.Equal(new[] { "Dir", "c", "a.md", "b9.txt", "b10.txt" }, files.OrderBy(f => f, comparer).Select(f => f.Name));

            comparer.PrimaryOrder = Ralvovel.Utilities.Order.Descending;
            // Only the primary, extension order flips; the folder stays first and b9 still
            // precedes b10 because the secondary order remains ascending.
            Assert.Equal(new[] { "Dir", "b9.txt", "b10.txt", "a.md", "c" }, files.OrderBy(f => f, comparer).Select(f => f.Name));

            comparer.PrimaryComparisonType = FileInfoComparisonType.Size;
            comparer.SecondaryOrder = Ralvovel.Utilities.Order.Descending;
            comparer.RaiseDirectory = false;
            // Contents are as long as the names: b10.txt 7, b9.txt 6, a.md 4, c 1 byte. The
            // primary order is still descending from above, so the largest comes first, and the
            // folder is left out because it is no longer raised.
            Assert.Equal(new[] { "b10.txt", "b9.txt", "a.md", "c" }, files.Where(f => f.Name != "Dir").OrderBy(f => f, comparer).Select(f => f.Name));
        }

        [Fact]
        public void DirectoryListsWatchesAndRejectsBadPaths()
        {
            Make("a.txt", "12345");
            Make("sub");
            using (var dir = new Directory(8192))
            {
                // A trailing separator is accepted.
                dir.Path = root + "/";
                var percents = new List<int>();
                // Progress reports run up to 100.
                dir.Refresh((s, e) => percents.Add(e.ProgressPercentage));
                var infos = dir.Cast<FileInfo>().ToDictionary(i => i.Name);
                Assert.Equal(new[] { "a.txt", "sub" }, infos.Keys.OrderBy(n => n));
                Assert.True(infos["a.txt"].Length == 5 && infos["sub"].IsDirectory && infos["sub"].Exists && percents.Last() == 100);
                Make("b.txt", "");
                // Cancelling from progress keeps the earlier listing, so b.txt is not counted and
                // the count stays at 2.
                dir.Refresh((s, e) => e.Cancel = true);
                Assert.Equal(2, dir.Count);

                var events = new BlockingCollection<FileSystemEventArgs>();
                dir.Created += (s, e) => events.Add(e);
                dir.Deleted += (s, e) => events.Add(e);
                dir.Renamed += (s, e) => events.Add(e);
                // Events flow only once raising is enabled.
                dir.EnableRaisingEvents = true;
                Make("new.txt", "xy");
                var created = (DirectoryFileEventArgs)Next(events, WatcherChangeTypes.Created);
                Assert.Equal(new[] { "new.txt", P("new.txt") }, new[] { created.Name, created.Info.FullName });
                // Mono's watcher reports File.Move as Created + Deleted; a rename over a name gives Renamed.
                File.Replace(Make("r.txt", "r"), P("new.txt"), null);
                // Replacing new.txt with r.txt reports a rename to new.txt from r.txt, and Info
                // reflects the 1-byte content of r.txt.
                var renamed = (DirectoryFileRenamedEventArgs)Next(events, WatcherChangeTypes.Renamed);
                Assert.Equal(new[] { "new.txt", "r.txt", "new.txt" }, new[] { renamed.Name, renamed.OldName, renamed.Info.Name });
                Assert.Equal(1, renamed.Info.Length);
                File.Delete(P("new.txt"));
                Assert.Equal("new.txt", Next(events, WatcherChangeTypes.Deleted).Name);
                // A trailing separator does not change path equality.
                Assert.True(Directory.PathEquals(root + "/", root));
                // The setter rejects both a missing folder and a path that names a file.
                Assert.Throws<DirectoryNotFoundException>(() => dir.Path = root + "/missing/");
                Assert.Throws<DirectoryNotFoundException>(() => dir.Path = P("a.txt"));
            }
        }

        [Fact]
        public void DirectorySizeIsSummedFromListWorkerBatches()
        {
            Make("a", "12345");
            Make("sub/b", "123");
            Make("sub/deeper/c", "12");
            var info = new FileInfo(root);
            var names = new List<string>();
            var done = new ManualResetEventSlim();
            var previous = SynchronizationContext.Current;
            // The inline context is current only while the calculation starts and is then
            // restored; this test thread runs no message loop.
            SynchronizationContext.SetSynchronizationContext(new InlineContext());
            info.CalculateDirectoryFileSize(
                (s, e) => names.AddRange(((FileInfo[])e.UserState).Select(i => i.Name)), (s, e) => done.Set());
            SynchronizationContext.SetSynchronizationContext(previous);
            Assert.True(done.Wait(10000));
            // 5 + 3 + 2 bytes from all three levels.
            Assert.Equal(10, info.Length);
            Assert.Equal(new[] { "a", "b", "c", "deeper", "sub" }, names.OrderBy(n => n));
        }

        [Fact]
        public void FiltersCombineByModeAndReadTheirXml()
        {
            FileInfo png = new FileInfo(Make("p.png", "")), txt = new FileInfo(Make("t.txt", "")), dir = new FileInfo(Make("d"));
            var infos = new[] { png, txt, new FileInfo(Make("d.png")), dir };
            // The infos are p.png (file), t.txt (file), d.png (folder) and d (folder), tested
            // against a mask for images and a file-type filter.
            var filters = new FileFilterCollection { new FileFilter { Mask = "*.png;*.jpg" }, new FileFilter { Type = "file" } };
            var modes = new[] { LogicalOperation.And, LogicalOperation.Or, LogicalOperation.Not, LogicalOperation.Xor };
            // And needs both, giving p.png only; Or needs either, giving all but d; Not keeps what
            // matches neither, giving d; Xor keeps exactly one match, giving t.txt by type and
            // d.png by mask.
            Assert.Equal(new[] { "TFFF", "TTTF", "FFFT", "FTTF" },
                modes.Select(mode => string.Concat(infos.Select(i => filters.IsMatch(i, mode) ? "T" : "F"))));

            var xml = "<item><filter mask=\"*.txt\"/><filter mask=\"*\" type=\"directory\"/><pattern mask=\"*\" type=\"directory\"/></item>";
            var item = (Item)new XmlSerializer(typeof(Item), new XmlRootAttribute("item")).Deserialize(new StringReader(xml));
            // Under Or, t.txt matches the mask and d matches the directory filter, while p.png
            // matches neither.
            Assert.Equal("TTF", string.Concat(new[] { txt, dir, png }.Select(i => item.Filters.IsMatch(i, LogicalOperation.Or) ? "T" : "F")));
            Assert.True(item.Pattern.IsMatch(dir) && !item.Pattern.IsMatch(txt));
        }

        [Fact]
        public void CopyMoveAndPasteFilesAndFolders()
        {
            string f = Make("src/f.txt", "new"), d = Make("src/d"), dst = Make("dst"), dup = P("dst/dup.txt");
            Make("src/d/g.txt", "g");
            Make("dst/f.txt", "old");
            // The copy overwrites dst/f.txt ("old") without asking and leaves the source in place.
            Assert.False(Wait(cb => FileOperation.CopyAsync(new[] { f, d }, dst, Quiet, IntPtr.Zero, "", cb)).IsErrored);
            Assert.Equal(new[] { "new", "g", "new" }, new[] { "dst/f.txt", "dst/d/g.txt", "src/f.txt" }.Select(n => File.ReadAllText(P(n))));
            // The destination is a name that does not exist yet, so the file is copied under that
            // name.
            Wait(cb => FileOperation.CopyAsync(new[] { f }, dup, Quiet, IntPtr.Zero, "", cb));
            Assert.Equal("new", File.ReadAllText(dup));

            File.WriteAllText(P("dst/f.txt"), "old");
            Assert.False(Wait(cb => FileOperation.MoveAsync(new[] { f, d }, dst, Quiet, IntPtr.Zero, "", cb)).IsErrored);
            Assert.Equal("new", File.ReadAllText(P("dst/f.txt")));
            // The move overwrites the target and empties src.
            Assert.Empty(SysDir.GetFileSystemEntries(P("src")));

            string inner = P("dst/d");
            // Moving a folder into itself is an error and leaves its contents in place.
            Assert.True(Wait(cb => FileOperation.MoveAsync(new[] { inner }, inner, Quiet, IntPtr.Zero, "", cb)).IsErrored);
            Assert.True(File.Exists(P("dst/d/g.txt")));
            FileOperation.CopyToClipboard(new[] { P("dst") });
            // Pasting dst into its own child errors, and nothing is created.
            Assert.True(Wait(cb => FileOperation.PasteClipboardFiles(inner, Quiet, IntPtr.Zero, "", cb)).IsErrored);
            Assert.False(SysDir.Exists(P("dst/d/dst")));
            string other = Path.Combine("/dev/shm", Path.GetFileName(root)); // another mount
            // This step is skipped where /dev/shm does not exist.
            if (SysDir.Exists("/dev/shm"))
            {
                SysDir.CreateDirectory(other);
                try
                {
                    Assert.False(Wait(cb => FileOperation.MoveAsync(new[] { inner }, other, Quiet, IntPtr.Zero, "", cb)).IsErrored);
                    Assert.True(File.Exists(Path.Combine(other, "d/g.txt")) && !SysDir.Exists(inner));
                }
                finally
                {
                    SysDir.Delete(other, true);
                }
            }

            FileOperation.CopyToClipboard(new[] { dup });
            Assert.Equal(new[] { dup }, FileOperation.ClipboardFiles);
            Wait(cb => FileOperation.PasteClipboardFiles(Make("paste"), Quiet, IntPtr.Zero, "", cb));
            Assert.True(File.Exists(dup) && File.Exists(P("paste/dup.txt")));
            FileOperation.CutToClipboard(new[] { dup });
            var pasted = Wait(cb => FileOperation.PasteClipboardFiles(Make("paste2"), Quiet, IntPtr.Zero, "", cb));
            // A cut pastes as a move, removes the source, and clears the clipboard's drop effect
            // afterwards.
            Assert.True(pasted.Operation == FileOperationFunc.FO_MOVE && !File.Exists(dup) && File.Exists(P("paste2/dup.txt")));
            Assert.Equal(DropEffect.None, FileOperation.ClipboardDropEffect);
        }

        [Fact]
        public void DeleteToTrashAndDeletePermanently()
        {
            string old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // The trash is placed under the test root, and the old value is restored in finally.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Make("data"));
            try
            {
                string trash = P("data/Trash/"), a = Make("x y.txt", "1"), d = Make("dir");
                Assert.False(FileOperation.Delete(new[] { a, d }, FileOperationOptions.UseRecycleBin | Quiet).IsErrored);
                Assert.True(!File.Exists(a) && !SysDir.Exists(d) && SysDir.Exists(trash + "files/dir"));
                Assert.Equal("1", File.ReadAllText(trash + "files/x y.txt"));
                // The .trashinfo file records the original path with the space percent-encoded as
                // %20, followed by the deletion date.
                Assert.StartsWith("[Trash Info]\nPath=" + root + "/x%20y.txt\nDeletionDate=", File.ReadAllText(trash + "info/x y.txt.trashinfo"));

                Make("x y.txt", "2");
                Wait(cb => FileOperation.DeleteAsync(new[] { a }, FileOperationOptions.FOF_ALLOWUNDO | Quiet, IntPtr.Zero, "", cb));
                // The second x y.txt clashes in the trash, so it is stored as x y.2.txt, with the
                // number before the extension; FOF_ALLOWUNDO also sends to the trash.
                Assert.Equal("2", File.ReadAllText(trash + "files/x y.2.txt"));
                Assert.True(File.Exists(trash + "info/x y.2.txt.trashinfo"));

                string b = Make("b.txt", "b");
                // Without a trash flag the file is deleted for good.
                Assert.False(Wait(cb => FileOperation.DeleteAsync(new[] { b }, Quiet, IntPtr.Zero, "", cb)).IsErrored || File.Exists(b));
                // Deleting the now missing file reports an error.
                Assert.True(FileOperation.Delete(new[] { b }, Quiet).IsErrored);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", old);
            }
        }

        [Fact]
        public void RenameAndCreateFile()
        {
            string a = Make("a", "a"), b = P("b"), c = Make("c", "c");
            var results = new[] { FileOperation.Rename(a, b), FileOperation.Rename(b, b), FileOperation.Rename(b, c), FileOperation.Rename(a, c) };
            // a to b works; b to b is not an error; b to c fails because c exists; a to c fails
            // because a is gone.
            Assert.Equal(new[] { false, false, true, true }, results.Select(r => r.IsErrored));
            Assert.True(File.Exists(b) && !File.Exists(a));
            Assert.False(Wait(cb => FileOperation.RenameAsync(Make("dir"), P("dir2"), Quiet, IntPtr.Zero, "", cb)).IsErrored);
            Assert.True(SysDir.Exists(P("dir2")));

            FileOperation.CreateFile(P("new.txt"));
            Assert.Equal(0, new System.IO.FileInfo(P("new.txt")).Length);
            // A missing parent folder and an existing folder path both throw.
            Assert.Throws<FileCreationException>(() => FileOperation.CreateFile(P("missing/new.txt")));
            Assert.Throws<FileCreationException>(() => FileOperation.CreateFile(P("dir2")));
        }

        [Fact]
        public void DifferenceSortsEntriesIntoDisjointSets()
        {
            Array.ForEach(new[] { "s/same", "s/upd", "s/onlysrc", "s/common/inner", "t/onlytgt" }, file => Make(file, "1"));
            Array.ForEach(new[] { "s/srcdir", "t/tgtdir", "t/common" }, dir => Make(dir));
            Make("t/upd", "22");
            // The pause puts over a second between the source's write time and now, so same counts
            // as unchanged only because the copy keeps that time.
            Thread.Sleep(1100);
            File.Copy(P("s/same"), P("t/same")); // keeps the write time

            var diff = new DirectoryDifference(P("s") + "/", P("t"), true);
            diff.List();
            var sets = new[] { diff.AddedDirectories, diff.AddedFiles, diff.UpdatedFiles, diff.UnchangedFiles, diff.RemovedDirectories, diff.RemovedFiles };
            Assert.Equal(new[] { "/srcdir", "/common/inner,/onlysrc", "/upd", "/same", "/tgtdir", "/onlytgt" },
                sets.Select(set => string.Join(",", set.Select(p => p.Key.FullName.Substring(diff.SourcePath.Length)).OrderBy(n => n))));
            // For removed entries the Value is the target-side entry.
            Assert.Equal(P("t/onlytgt"), diff.RemovedFiles.Single().Value.FullName);
        }
    }
}
