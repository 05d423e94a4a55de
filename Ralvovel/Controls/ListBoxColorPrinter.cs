/*
 * Turns a ListBox into an owner-drawn list in which items added through AddItem are drawn in their
 * own color and any other item in the box's foreground color. The constructor attaches the draw
 * handler, and Dispose detaches it, on the list box's thread when called from another one.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;

namespace Ralvovel.Controls {

    public class ListBoxColorPrinter: Component {

        public ListBox ListBox {
            get;
            private set;
        }

        /// <summary>
        /// Item wrapper whose ToString gives the text that the list box and the draw handler show.
        /// </summary>
        private class ColoredListBoxItem {

            public Color Color {
                get;
                set;
            }

            public string Text {
                get;
                set;
            }

            public ColoredListBoxItem(string text, Color color) {
                Text = text;
                Color = color;
            }

            public override string ToString() {
                return Text;
            }
        }

        private bool disposed = false;

        public ListBoxColorPrinter(ListBox listBox) {

            ListBox = listBox;
            ListBox.DrawMode = DrawMode.OwnerDrawFixed;
            ListBox.DrawItem += DrawItemEventListener;
        }

        /// <summary>
        /// Index -1 arrives when there is no item to draw, and then nothing is painted. Background
        /// and focus rectangle are drawn first, then the text, with a brush created for each item
        /// and disposed right after.
        /// </summary>
        private void DrawItemEventListener(object sender, DrawItemEventArgs e) {

            if(e.Index != -1) {
                object item = this.ListBox.Items[e.Index];
                ColoredListBoxItem colorItem = item as ColoredListBoxItem;
                Brush brush;
                if(colorItem != null) {
                    brush = new SolidBrush(colorItem.Color);
                } else {
                    brush = new SolidBrush(e.ForeColor);
                }
                e.DrawBackground();
                e.DrawFocusRectangle();
                using(brush) {
                    e.Graphics.DrawString(item.ToString(), e.Font, brush, e.Bounds, StringFormat.GenericDefault);
                }
            }
        }

        public void AddItem(string text, Color color) {
            this.ListBox.Items.Add(new ColoredListBoxItem(text, color));
        }

        /// <summary>
        /// The disposed flag keeps the detach from running twice.
        /// </summary>
        protected override void Dispose(bool disposing) {

            if(!disposed && disposing) {
                if(ListBox.InvokeRequired) {
                    ListBox.BeginInvoke((MethodInvoker)delegate {
                        DetachEvents();
                    });
                } else {
                    DetachEvents();
                }
                disposed = true;
            }
            base.Dispose(disposing);
        }

        private void DetachEvents() {
            if(!ListBox.IsDisposed) {
                ListBox.DrawItem -= DrawItemEventListener;
            }
        }
    }
}
