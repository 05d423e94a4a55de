using System.Collections.Generic;
using System.Xml.Serialization;
using Ralvovel.Utilities;

namespace Ralvovel.IO
{
    /// <summary>
    /// Matches files by name and kind; serialised as <c>&lt;filter mask="*.png;*.jpg" type="file"/&gt;</c>.
    /// </summary>
    public class FileFilter
    {
        /// <summary>Wildcards separated by ';'.</summary>
        [XmlAttribute("mask")]
        public string Mask { get; set; } = "*";

        /// <summary>"any", "file" or "directory".</summary>
        [XmlAttribute("type")]
        public string Type { get; set; } = "any";

        public bool IsMatch(FileInfo info)
        {
            // "file" keeps non-folders and "directory" keeps folders; any other type matches both.
            // The mask is tested against the name only, not the path.
            return (Type == "file" ? !info.IsDirectory : Type != "directory" || info.IsDirectory)
                && Win32.PathMatchSpec(info.Name, Mask);
        }
    }

    /// <summary>The <c>&lt;pattern mask="*" type="directory"/&gt;</c> of a colour rule; same shape as a filter.</summary>
    public class FilePattern : FileFilter
    {
    }

    /// <summary>Filters combined by a <see cref="LogicalOperation"/>.</summary>
    public class FileFilterCollection : List<FileFilter>
    {
        /// <summary>And: all match; Or: any; Not: none; Xor: an odd number.</summary>
        public bool IsMatch(FileInfo info, LogicalOperation operation)
        {
            // Every filter is tested, with no early exit. An empty collection matches for And and
            // Not, and not for Or and Xor.
            int matches = FindAll(filter => filter.IsMatch(info)).Count;
            switch (operation)
            {
                case LogicalOperation.And:
                    return matches == Count;
                case LogicalOperation.Or:
                    return matches > 0;
                case LogicalOperation.Not:
                    return matches == 0;
                default:
                    // Xor, and any value not listed above.
                    return matches % 2 == 1;
            }
        }
    }
}
