using System.IO;

namespace Ralvovel.IO
{
    /// <summary>Handles a file event of a <see cref="Directory"/>.</summary>
    public delegate void DirectoryFileEventHandler(object sender, DirectoryFileEventArgs e);

    /// <summary>Handles a rename event of a <see cref="Directory"/>.</summary>
    public delegate void DirectoryFileRenamedEventHandler(object sender, DirectoryFileRenamedEventArgs e);

    /// <summary>A file system event with the information of the file.</summary>
    public class DirectoryFileEventArgs : FileSystemEventArgs
    {
        public DirectoryFileEventArgs(WatcherChangeTypes changeType, string directory, string name)
            : base(changeType, directory, name)
        {
            // Read from disk when the event is handled; for a deleted file this describes an entry
            // that no longer exists.
            Info = new FileInfo(FullPath);
        }

        public FileInfo Info { get; }
    }

    /// <summary>A rename event with the information of the renamed file.</summary>
    public class DirectoryFileRenamedEventArgs : RenamedEventArgs
    {
        public DirectoryFileRenamedEventArgs(string directory, string name, string oldName)
            : base(WatcherChangeTypes.Renamed, directory, name, oldName)
        {
            // Describes the entry under its new name.
            Info = new FileInfo(FullPath);
        }

        public FileInfo Info { get; }
    }
}
