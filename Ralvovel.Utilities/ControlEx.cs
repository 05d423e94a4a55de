using System;
using System.Windows.Forms;

namespace Ralvovel.Utilities
{
    public static class ControlEx
    {
        /// <summary>The innermost control under control that holds the focus, or control itself when none does.</summary>
        public static Control GetFocusedControl(Control control)
        {
            Control focused = control;
            // Stops at the first control that holds the focus itself.
            while (focused != null && !focused.Focused)
            {
                Control inner = null;
                // If several children report ContainsFocus, the last one in the collection is
                // followed.
                foreach (Control child in focused.Controls)
                {
                    if (child.ContainsFocus)
                    {
                        inner = child;
                    }
                }
                if (inner == null)
                {
                    break;
                }
                focused = inner;
            }
            return focused;
        }

        /// <summary>Creates the handles of the control and all its descendants, even when the form is hidden.</summary>
        public static void CreateAllControl(this Control control)
        {
            // Reading Handle creates it; KeepAlive only gives the read a use.
            GC.KeepAlive(control.Handle);
            foreach (Control child in control.Controls)
            {
                child.CreateAllControl();
            }
        }
    }
}
