namespace Ralvovel.Utilities
{
    /// <summary>Unit of a shown file size; Dynamic picks the largest that keeps the value at least 1.</summary>
    public enum FileSizeScale
    {
        /// <summary>
        /// A fixed scale gives the unit power as its value minus 1: Kilo gives 1.
        /// </summary>
        Dynamic = 0,
        Byte,
        Kilo,
        Mega,
        Giga,
    }

    /// <summary>Binary: 1024 and KiB, MiB...; SI: 1000 and kB, MB...</summary>
    public enum ByteScalePrefix
    {
        Binary = 0,
        SI,
    }
}
