using System;
using System.IO;

namespace Ralvovel.IO
{
    /// <summary>Options of a file operation; both the names and the shell's FOF_* names.</summary>
    [Flags]
    public enum FileOperationOptions
    {
        /// <summary>
        /// Each value has two names with the same bits, so either spelling works and both compare
        /// equal.
        /// </summary>
        None = 0,
        FOF_NOOPTION = 0,
        HidesAllProcessDialog = 0x4,
        FOF_SILENT = 0x4,
        NoConfirmationDialogs = 0x10,
        FOF_NOCONFIRMATION = 0x10,
        UseRecycleBin = 0x40,
        FOF_ALLOWUNDO = 0x40,
        HidesErrorDialogs = 0x400,
        FOF_NOERRORUI = 0x400,
        /// <summary>
        /// This has no FOF_ name. It makes a delete ask even with NoConfirmationDialogs.
        /// </summary>
        AreYouSure = 0x4000,
    }

    /// <summary>The kind of a file operation.</summary>
    public enum FileOperationFunc
    {
        FO_MOVE = 1,
        FO_COPY = 2,
        FO_DELETE = 3,
        FO_RENAME = 4,
    }

    /// <summary>What the clipboard's files are for.</summary>
    public enum DropEffect
    {
        None = 0,
        Copy = 1,
        Move = 2,
        Link = 4,
    }

    /// <summary>The outcome of a file operation.</summary>
    public class FileOperationResult
    {
        /// <summary>
        /// The array is held, not copied, so changing it afterwards changes FromFiles.
        /// </summary>
        internal FileOperationResult(FileOperationFunc operation, string[] fromFiles, string to)
        {
            Operation = operation;
            FromFiles = fromFiles;
            To = to;
        }

        public FileOperationFunc Operation { get; }
        public string[] FromFiles { get; }
        public string To { get; }
        /// <summary>The user cancelled the operation.</summary>
        public bool IsAborted { get; internal set; }
        /// <summary>At least one file failed.</summary>
        public bool IsErrored { get; internal set; }
    }

    /// <summary>Thrown when a file cannot be created.</summary>
    public class FileCreationException : IOException
    {
        public FileCreationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
