using System.ComponentModel;
using System.Drawing;

namespace Ralvovel.Forms {
    /// <summary>The tray icon of the main window; double-click shows it.</summary>
    public class NotifyIcon : Component {
        /// <summary>
        /// Single shared tray icon. It is created on first use of Instance and cleared by Dispose.
        /// </summary>
        private static NotifyIcon instance;
        private System.Windows.Forms.NotifyIcon icon = new System.Windows.Forms.NotifyIcon();

        private NotifyIcon() {
            // Falls back to the stock application icon when SmallIcon is null, so the tray never
            // gets an empty image.
            icon.Icon = Application.SmallIcon ?? SystemIcons.Application;
            icon.DoubleClick += delegate { ActionManager.DoAction("open"); };
            icon.Visible = true;
        }

        /// <summary>The tray icon; a new one once the previous one is disposed.</summary>
        public static NotifyIcon Instance {
            get {
                if (instance == null) {
                    instance = new NotifyIcon();
                }
                return instance;
            }
        }

        public string Text {
            set { icon.Text = value; }
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                icon.Dispose();
                // Clearing the static field makes the next Instance get build a new icon instead
                // of returning a disposed one.
                instance = null;
            }
            base.Dispose(disposing);
        }
    }
}
