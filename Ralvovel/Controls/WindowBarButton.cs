/*
 * Mirrors one MDI child form as a window bar button. The button takes the form's title and icon,
 * follows the form's activation with its checked state, and activates or closes the form on mouse
 * clicks. When the form closes, the button may activate the neighbor on the side set by the bar.
 * It then removes itself from the bar and disposes the icon bitmap and the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Ralvovel.Forms;
using Ralvovel.IO;

namespace Ralvovel.Controls
{
	public class WindowBarButton : ToolStripButton
	{
		ChildForm form;
		
		public WindowBarButton(ChildForm form)
		{
			// Uses the main form's window bar; the other constructor takes a bar explicitly.
			Initialize(form, Application.MainForm.WindowBar);
		}

		public WindowBarButton(ChildForm form, WindowBar windowBar)
		{
			Initialize(form, windowBar);
		}
		
		void Initialize(ChildForm form, WindowBar windowBar)
		{
			this.windowBar = windowBar;
			
			Alignment = ToolStripItemAlignment.Left;
			ImageAlign = ContentAlignment.MiddleLeft;
			TextAlign = ContentAlignment.MiddleLeft;
			TextDirection = ToolStripTextDirection.Inherit;
			TextImageRelation = ApplicationConfig.MainForm.WindowBarTextImageRelation;
			
	
			this.form = form;
			this.Text = form.Text;
			Checked = form.IsActiveMdiChild;
			// The bitmap made from the icon belongs to this button and is disposed when the form
			// closes.
			this.Image = form.Icon.ToBitmap();
			
			this.form.Activated    += new EventHandler(FormActivatedEventListener);
			this.form.Deactivate   += new EventHandler(FormDeactivatedEventListener);
			this.form.Closed       += new EventHandler(FormClosedEventListener);
			
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			// Left and right clicks both activate the form; a middle click asks it to close, and
			// the close handling runs only if the form actually closes.
			if (e.Button == MouseButtons.Left) {
				Checked = true;
				form.Activate();
			} else if (e.Button == MouseButtons.Middle) {
				Close();
			} else if (e.Button == MouseButtons.Right) {
				Checked = true;
				form.Activate();
			}
			base.OnMouseUp(e);
		}

		void FormActivatedEventListener(object sender, EventArgs e)
		{
			Checked = true;
		}
		
		void FormDeactivatedEventListener(object sender, EventArgs e)
		{
			Checked = false;
		}

		void FormClosedEventListener(object sender, EventArgs e)
		{
			// The neighbor is picked by Index before this button is removed, so positions still
			// include it: at index 2, Left activates item 1 and Right activates item 3.
			WindowBar windowBar = (WindowBar)Owner;
			ChildForm form = (ChildForm)sender;

			int index;
			switch (windowBar.ActivateAfterClosePosition) {
				case ActivateAfterClosePosition.Left:
					index = this.Index - 1;
					if (index >= 0)
						((WindowBarButton)windowBar.Items[index]).Activate();
				break;
				case ActivateAfterClosePosition.Right:
					index = this.Index + 1;
					if (index < windowBar.Items.Count)
						((WindowBarButton)windowBar.Items[index]).Activate();					
				break;
			}
			
			this.windowBar.Items.Remove(this);
			Image.Dispose();
			form.Dispose();
		}
		
		public void Activate()
		{
			form.Activate();
		}
		
		public void Close()
		{
			form.Close();
		}
		
		public ChildForm Form { get { return form; } }
		public WindowBar WindowBar { get { return windowBar; } }
		/// <summary>
		/// Position among the owner's items, compared by reference; -1 when the button has no owner
		/// or is not among its items.
		/// </summary>
		public int Index {
			get {
				WindowBar owner = (WindowBar)this.Owner;
				if (owner != null) {
					int count = 0;
					foreach (ToolStripButton i in owner.Items) {
						if (i == this)
							return count;
						count++;
					}
					
					return -1;
				}
				return -1;
			}
		}

		WindowBar windowBar;
	}
}
