using System;
using System.Drawing;
using System.Windows.Forms;

namespace Ralvovel.Forms
{
	/// <summary>
	/// Represent a child of MainForm.
	/// </summary>
	public class ChildForm : Form
	{
		
		public ChildForm(MainForm parent)
		{
			Font = SystemFonts.MessageBoxFont;
			MdiParent = parent;
		}
		
		/// <summary>
		/// Registers this child in the main form's window bar once its control is first created.
		/// </summary>
		protected override void OnCreateControl()
		{
			Ralvovel.Controls.WindowBarButton button = new Ralvovel.Controls.WindowBarButton(this);
			Application.MainForm.WindowBar.Add(button);
			
			base.OnCreateControl();
		}
		
		/// <summary>
		/// Refresh title of whole tree.
		/// </summary>
		public virtual void RefreshTitle()
		{
			Text = GetTitle();
		}
		
		/// <summary>
		/// Generates title of the whole tree.
		/// </summary>
		protected virtual string GetTitle()
		{
			// An unnamed form gets an empty title rather than null.
			if (!String.IsNullOrEmpty(Name))
				return Name;
			return "";
		}
		
		/// <summary>
		/// Settings of this formt class.
		/// </summary>
		public virtual ConfigChildForm Config
		{
			// The base form has no settings; subclasses override this to supply them.
			get { return null; }
		}
		/// <summary>
		/// Indecates whether this instance is active.
		/// </summary>
		public bool IsActiveMdiChild
		{
			get {
				// Depends on MdiParent, which the constructor assigns; a null parent throws here.
				return MdiParent.ActiveMdiChild == this;
			}
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			// Only a close by the user is blocked, and only for named windows while the setting is
			// on; closes from code or shutdown still go through.
			if (e.CloseReason == CloseReason.UserClosing &&
			    ApplicationConfig.General.ProhibitClosingNamedWindow &&
			    !String.IsNullOrEmpty(this.Name)) {
				e.Cancel = true;
			}
			base.OnFormClosing(e);
		}
		
	}
}
