using System.Windows.Forms;

using Ralvovel.Utilities;

namespace Ralvovel.Controls {
    /// <summary>
    /// A menu strip that answers WM_MOUSEACTIVATE with MA_ACTIVATE instead of MA_ACTIVATEANDEAT.
    /// This lets the click that activates the window also reach the menu item.
    /// </summary>
    public class ClickThroughMenuStrip: MenuStrip {

        private const uint MA_ACTIVATE = 1;
        private const uint MA_ACTIVATEANDEAT = 2;

        // Mono leaves the grip margin out of the preferred width, so the last item overflows,
        // and its ToolStripPanel keeps the strip's old width when MDI menus are merged into it
        public override System.Drawing.Size GetPreferredSize(System.Drawing.Size proposedSize) {
            return base.GetPreferredSize(proposedSize) + new System.Drawing.Size(GripMargin.Horizontal, 0);
        }

        protected override void OnItemAdded(ToolStripItemEventArgs e) {
            base.OnItemAdded(e);
            // The width is resynced after each item so it always includes the grip margin added by
            // GetPreferredSize.
            Width = PreferredSize.Width;
        }

        protected override void WndProc(ref Message m) {

            // The base runs first so that m.Result holds the default answer before it is checked.
            base.WndProc(ref m);

            switch((WindowMessage)m.Msg) {
                case WindowMessage.MOUSEACTIVATE:       // WM_MOUSEACTIVATE 

                    // 不要なクリック情報を無視するために 
                    // WM_MOUSEACTIVATE をハンドリングする。 

                    if((uint)m.Result == MA_ACTIVATEANDEAT) {
                        // クリックによって「ウィンドウが 
                        // アクティブになる」場合。 
                        // デフォルトの値は 2 (MA_ACTIVATEANDEAT)
                        // 本来は 1 (MA_ACTIVATE) を返す必要がある。
                        m.Result = (System.IntPtr)MA_ACTIVATE;
                    }
                    break;
            }
        }
    }
}
