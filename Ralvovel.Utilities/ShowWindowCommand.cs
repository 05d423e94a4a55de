namespace Ralvovel.Utilities
{
    /// <summary>How a started program shows its window.</summary>
    public enum ShowWindowCommand
    {
        /// <summary>
        /// The numbers are fixed: a stored or passed-on value keeps its meaning only while they
        /// stay the same.
        /// </summary>
        HIDE = 0,
        NORMAL = 1,
        MINIMIZED = 2,
        MAXIMIZED = 3,
    }
}
