using System;

namespace Ralvovel.IO
{
    /// <summary>The relation type of the result of multiple comparisons.</summary>
    public enum LogicalOperation
    {
        /// <summary>Negation.</summary>
        Not = 1,
        /// <summary>Logical conjunction.</summary>
        And = 0,
        /// <summary>Logical inclusive disjunction.</summary>
        Or = 2,
        /// <summary>Logical exclusive disjunction.</summary>
        Xor = 3,
        /// <summary>The names FilerForm uses for Not and Or.</summary>
        NotOperator = Not,
        /// <summary>
        /// The aliases share values with Not and Or, so text for those values may show either name.
        /// And is 0, so an unset value means And.
        /// </summary>
        OrOperator = Or,
    }

    /// <summary>The type to be compared with the file information.</summary>
    public enum FileInfoComparisonType
    {
        /// <summary>File name.</summary>
        FileName = 0x1,
        /// <summary>File extension.</summary>
        Extension = 0x2,
        /// <summary>File size.</summary>
        Size = 0x3,
        /// <summary>The date and time the file was created.</summary>
        Created = 0x4,
        /// <summary>The date and time the file was last modified.</summary>
        Modified = 0x5,
        /// <summary>The attributes of the file.</summary>
        Attribute = 0x6,
    }
}
