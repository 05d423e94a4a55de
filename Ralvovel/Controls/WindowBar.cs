using System;
using System.Windows.Forms;
using Ralvovel.Forms;

namespace Ralvovel.Controls
{
	/// <summary>
	/// Tool bar holding one WindowBarButton for each child window.
	/// </summary>
	public class WindowBar : ToolStrip
	{
		static WindowBar instance;

		/// <summary>
		/// Created lazily, and created again once the previous instance is disposed.
		/// </summary>
		public static WindowBar Instance
		{
			get {
				if (instance == null || instance.IsDisposed)
					instance = new WindowBar();
				return instance;
			}
		}

		public ActivateAfterClosePosition ActivateAfterClosePosition { get; set; }

		public NewWindowPosition NewWindowPosition { get; set; }

		// Mono: a ToolStrip in a ToolStripPanel keeps its width as buttons come and go
		protected override void OnLayout(LayoutEventArgs e)
		{
			Width = GetPreferredSize(System.Drawing.Size.Empty).Width;
			base.OnLayout(e);
		}

		public void Add(WindowBarButton button)
		{
			if (NewWindowPosition == NewWindowPosition.First)
				Items.Insert(0, button);
			else
				Items.Add(button);
		}

		public WindowBarButton GetWindowBarButton(ChildForm form)
		{
			// Every item must be a WindowBarButton, or the cast throws.
			foreach (WindowBarButton button in Items) {
				if (button.Form == form)
					return button;
			}
			return null;
		}

		public void ActivatePrevWindow()
		{
			int count = Items.Count;
			if (count > 0)
				ButtonAt(Math.Max(ActiveIndex, 0) + count - 1).Activate();
		}

		public void ActivateNextWindow()
		{
			if (Items.Count > 0)
				ButtonAt(ActiveIndex + 1).Activate();
		}

		public void CloseActiveWindow()
		{
			int active = ActiveIndex;
			if (active >= 0)
				ButtonAt(active).Close();
		}

		public void CloseInactiveWindows()
		{
			int active = ActiveIndex;
			// With no active window, active is -1 and matches no index, so every window closes.
			CloseWhere(i => i != active);
		}

		public void CloseLeftWindows()
		{
			int active = ActiveIndex;
			if (active >= 0)
				CloseWhere(i => i < active);
		}

		public void CloseRightWindows()
		{
			int active = ActiveIndex;
			if (active >= 0)
				CloseWhere(i => i > active);
		}

		public void CloseAllWindows()
		{
			CloseWhere(i => true);
		}

		// Index of the button of the active child window, or -1.
		int ActiveIndex
		{
			get {
				for (int i = 0; i < Items.Count; i++) {
					if (ButtonAt(i).Form.IsActiveMdiChild)
						return i;
				}
				return -1;
			}
		}

		WindowBarButton ButtonAt(int index)
		{
			// The modulo wraps indexes past the end. With no items it divides by zero, so callers
			// check the count first.
			return (WindowBarButton)Items[index % Items.Count];
		}

		// Closing a window removes its button, so work on a copy.
		void CloseWhere(Predicate<int> match)
		{
			var buttons = new WindowBarButton[Items.Count];
			Items.CopyTo(buttons, 0);
			for (int i = 0; i < buttons.Length; i++) {
				if (match(i))
					buttons[i].Close();
			}
		}
	}
}
