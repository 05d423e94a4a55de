/*
 * Walks a folder tree on the BackgroundWorker thread and hands each folder's entries to
 * ReportProgress. A folder that throws an IO or access error is reported with that exception
 * instead, and the walk goes on with the other folders. The percentage is the start of the
 * folder's share of 0..100. Start and Stop wrap RunWorkerAsync and CancelAsync.
 */
using System;
using System.ComponentModel;
using System.IO;

namespace Ralvovel.IO
{
    /// <summary>
    /// Lists a folder on a worker. ProgressChanged carries a <see cref="FileInfo"/>[] batch per folder,
    /// or the Exception that a folder gave.
    /// </summary>
    public class DirectoryListWorker : BackgroundWorker
    {
        private readonly string path;
        private readonly bool recursive;

        public DirectoryListWorker(string path, bool recursive)
        {
            this.path = path;
            this.recursive = recursive;
            WorkerReportsProgress = true;
            WorkerSupportsCancellation = true;
        }

        public void Start() => RunWorkerAsync();

        public void Stop() => CancelAsync();

        protected override void OnDoWork(DoWorkEventArgs e)
        {
            List(path, 0, 100);
            // Set after the walk, so RunWorkerCompleted sees Cancelled whenever Stop was called
            // during the run.
            e.Cancel = CancellationPending;
        }

        private void List(string dir, double start, double span)
        {
            if (CancellationPending)
            {
                return;
            }
            FileInfo[] infos;
            try
            {
                infos = Array.ConvertAll(System.IO.Directory.GetFileSystemEntries(dir), entry => new FileInfo(entry));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // The error is reported at the folder's start, and its subfolders are skipped.
                ReportProgress((int)start, e);
                return;
            }
            ReportProgress((int)start, infos);
            if (recursive)
            {
                // Symbolic links to folders are not followed: they may loop.
                FileInfo[] dirs = Array.FindAll(infos, info => info.IsDirectory
                    && (info.Attributes & FileAttributes.ReparsePoint) == 0);
                for (int i = 0; i < dirs.Length; i++)
                {
                    // Each subfolder gets an equal slice: with 4 subfolders of the root they start
                    // at 0, 25, 50 and 75 with span 25. Two children of the second start at 25 and
                    // 37.5, reported as 37.
                    List(dirs[i].FullName, start + span * i / dirs.Length, span / dirs.Length);
                }
            }
        }
    }
}
