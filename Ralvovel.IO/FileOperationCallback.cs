using System;

namespace Ralvovel.IO
{
    /// <summary>Delegate representing the call-back methods called when callbacks occur.</summary>
    /// <param name="result">File operation result.</param>
    public delegate void FileOperationCallback(FileOperationResult result);
}
