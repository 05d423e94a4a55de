using System.Collections;
using System.ComponentModel;
using System.IO;

namespace Ralvovel.IO
{
    /// <summary>A source of file information that reports its changes.</summary>
    public abstract class FileInfoProvider : Component, IEnumerable
    {
        /// <summary>
        /// The four events take FileSystemWatcher's handler types, so a watcher's events can be
        /// passed on as they are. Each reported change also updates Count and what the enumeration
        /// returns.
        /// </summary>
        public abstract event FileSystemEventHandler Changed;
        public abstract event FileSystemEventHandler Created;
        public abstract event FileSystemEventHandler Deleted;
        public abstract event RenamedEventHandler Renamed;

        /// <summary>Whether the change events are raised.</summary>
        public abstract bool EnableRaisingEvents { get; set; }

        /// <summary>The listed path; a bad path throws DirectoryNotFound, IO or Security exceptions.</summary>
        public abstract string Path { get; set; }

        /// <summary>The number of entries in the last snapshot, kept up to date by the reported changes.</summary>
        public abstract int Count { get; }

        /// <summary>Re-reads Path synchronously, reporting 0..100 and stopping when Cancel is set.</summary>
        public abstract void Refresh(RefreshProgressEventHandler progress);

        /// <summary>Enumerates the <see cref="FileInfo"/> of the last snapshot, kept up to date by the reported changes.</summary>
        public abstract IEnumerator GetEnumerator();
    }
}
