/*
 * Shows a gray hint message inside a text box while it is empty and not being edited. Enter
 * removes the hint, and Leave puts it back if the box is still empty; MessageVisibled makes the
 * actual text and color change.
 */
using System;

using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

namespace Ralvovel.Controls {
	public class TextBoxMessageShower: Component {

		private TextBoxBase target;

		private string message;
		private bool messageVisibled;

        private bool disposed = false;

		public TextBoxMessageShower(TextBoxBase target) {
			this.Initialize(target, "");
		}

		public TextBoxMessageShower(TextBoxBase target, string message) {
			this.Initialize(target, message);
		}

		private void Initialize(TextBoxBase target, string message) {
			// A null target is rejected before any handler is attached.
			if(target == null) throw new ArgumentException();

			this.target = target;
			this.target.Enter += EnterEventListener;
			this.target.Leave += LeaveEventListener;

			this.message = message;

			// A box that starts empty shows the hint at once.
			if(this.target.Text == "") MessageVisibled = true;
		}

        /// <summary>
        /// Detaching is skipped once the target is disposed, and it is marshalled to the target's
        /// thread when needed.
        /// </summary>
        protected override void Dispose(bool disposing) {

            if(!this.disposed && !target.IsDisposed) {
                if(target.InvokeRequired) {
                    target.BeginInvoke((MethodInvoker)this.DetachEvents);
                } else {
                    this.DetachEvents();
                }
                this.disposed = true;
            }
            base.Dispose(disposing);
        }

        private void DetachEvents() {
            if(!target.IsDisposed) {
                target.Enter -= EnterEventListener;
                target.Leave -= LeaveEventListener;
            }
        }

		/// <summary>
		/// While the hint is shown, target.Text holds the message, so only messageVisibled tells a
		/// hint from user text.
		/// </summary>
		private void EnterEventListener(object sender, EventArgs e) {
			if(messageVisibled) MessageVisibled = false;
		}

		private void LeaveEventListener(object sender, EventArgs e) {
			if(string.IsNullOrEmpty(target.Text)) MessageVisibled = true;
		}

		public TextBoxBase Target {
			get { return this.target; }
		}

		public string Message {

			get { return this.message; }
			set { this.message = value; }
		}

		/// <summary>
		/// Acts only on a change. True writes the message in GrayText; false clears the text and
		/// restores WindowText. Setting Message later does not update a hint that is already shown.
		/// </summary>
		public bool MessageVisibled {
			get { return this.messageVisibled; }
			set {
				if(value != messageVisibled) {
					messageVisibled = value;
					if(value) {
						target.Text = message;
						target.ForeColor = Color.FromKnownColor(KnownColor.GrayText);
						return;
					}
					target.Text = "";
					target.ForeColor = Color.FromKnownColor(KnownColor.WindowText);
				}
			}
		}
	}
}
