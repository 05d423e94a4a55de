/*
 * Tracks one file through renaming: its full path split into directory and name, the target name,
 * and a stack of earlier names so renames can be undone one at a time. Rename and Undo both call
 * FileOperation.Rename within the same directory and move Path only after the operation neither
 * aborts nor errors.
 */
namespace Ralvovel
{
    using System.IO;
    using System.Collections.Generic;

    using Ralvovel.IO;
    using Ralvovel.Utilities;

    public class RenameInfo
    {
        private string path;

        public RenameErrors Errors { get; set; }
        public string Directory { get; private set; }
        public string Name { get; private set; }
        public string NewName { get; set; }
        public bool Renamed { get; private set; }

        private Stack<string> nameHistory = new Stack<string>();

        public RenameInfo(string path)
        {
            this.Errors = RenameErrors.None;

            // Setting Path normalizes it with GetFullPath and refreshes Directory and Name;
            // NewName then starts equal to Name, so an untouched entry targets its own path.
            this.Path = path;
            this.NewName = Name;
        }

        public string Path
        {
            get
            {
                return path;
            }
            set
            {
                path = System.IO.Path.GetFullPath(value);
                Directory = System.IO.Path.GetDirectoryName(path);
                Name = System.IO.Path.GetFileName(path);
            }
        }

        public FileOperationResult Rename()
        {
            var result = FileOperation.Rename(this.Path, StringEx.CombinePath(Directory, NewName));
            
            this.Renamed = !result.IsAborted && !result.IsErrored;
            
            // The old name must be pushed before Path moves to the new location; swapping these
            // two lines would store the new name instead.
            if (Renamed) this.nameHistory.Push(System.IO.Path.GetFileName(this.Path));
            if (Renamed) this.Path = StringEx.CombinePath(Directory, NewName);
            
            return result;
        }

        public bool Undo()
        {
            if (this.nameHistory.Count > 0)
            {
                // Peek rather than Pop: the entry is removed only after the rename back succeeds,
                // so a failed Undo leaves it for another try.
                string oldName = this.nameHistory.Peek();
                var result = FileOperation.Rename(this.Path, StringEx.CombinePath(Directory, oldName));

                if (result.IsErrored || result.IsAborted)
                {
                    return false;
                }
                else
                {
                    this.nameHistory.Pop();
                    this.Path = StringEx.CombinePath(Directory, oldName);
                    return true;
                }
            }

            return false;
        }

        public string[] NameHistory
        {
            get
            {
                return nameHistory.ToArray();
            }
        }
    }
}
