/*
 * Gives the window message numbers as an enum, and the two key-down ones again as int constants
 * for direct integer comparison.
 */
namespace Ralvovel.Utilities
{
    /// <summary>Window message numbers.</summary>
    public enum WindowMessage
    {
        SHOWWINDOW = 0x18,
        MOUSEACTIVATE = 0x21,
        KEYDOWN = 0x100,
        SYSKEYDOWN = 0x104,
        HOTKEY = 0x312,
    }

    public static class UnsafeNativeMethods
    {
        public const int WM_KEYDOWN = 0x100;
        public const int WM_SYSKEYDOWN = 0x104;
    }
}
