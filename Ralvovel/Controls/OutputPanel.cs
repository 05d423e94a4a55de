/*
 * Shows text output as list box lines in a panel docked at the bottom, which grows to a larger
 * configured height while it has focus. Each write first moves itself onto the UI thread with
 * BeginInvoke. It then splits the text on newlines, drops blank pieces when TrimWhiteLine is set,
 * and appends them directly or through a ListBoxColorPrinter for colored output. Finally it trims
 * the oldest lines beyond LimitLines and scrolls to the end. Write appends its first piece to the
 * last existing line, so partial output can be continued later.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Ralvovel.IO;
using Ralvovel.Utilities;

namespace Ralvovel.Controls
{
	/// <summary>
	/// Represents control for output the strings.
	/// </summary>
	public class OutputPanel : ListBox
	{
		/// <summary>
		/// Most lines kept; CutLines removes lines from the top until the count is no more than
		/// this, and setting LimitLines trims at once.
		/// </summary>
		int limitLines = 1024;
		ListBoxColorPrinter colorPrinter;
		bool trimWhiteLine;
		
		public OutputPanel()
		{
			Dock = DockStyle.Bottom;
			DoubleBuffered = true;
			Height = 64;
			HorizontalScrollbar = false;
		
			// Without a configured terminal font, the generic monospace family is used at the
			// default size and style.
			if (ApplicationConfig.MainForm.TerminalFont != null) {
				Font = ApplicationConfig.MainForm.TerminalFont.GetFont();
			} else {
				Font = new Font(FontFamily.GenericMonospace, DefaultFont.Size, DefaultFont.Style);
			}
			SelectionMode = SelectionMode.MultiExtended;
			colorPrinter = new ListBoxColorPrinter(this);
		}
		
		protected override void OnKeyDown(KeyEventArgs e)
		{
			// Ctrl+C and Ctrl+Insert copy the selected lines joined with CRLF and return without
			// reaching the base list box, even when nothing is selected; other keys fall through.
			switch (e.Modifiers) {
				case Keys.Control:
				switch (e.KeyCode) {
					case Keys.C:
					case Keys.Insert:
					if (SelectedItems.Count > 0)
						Clipboard.SetText(Sequence.ToStringArray(SelectedItems).Join("\r\n"));
					return;
				}
				break;
			}
			base.OnKeyDown(e);
		}
		
		protected override void OnEnter(EventArgs e)
		{
			Height = ApplicationConfig.MainForm.MaximizedOutputHeight;
			base.OnEnter(e);
		}
		
		protected override void OnLeave(EventArgs e)
		{
			Height = ApplicationConfig.MainForm.OutputHeight;
			base.OnLeave(e);
		}
		
		public void Add(string str)
		{
			WriteLine(str);
		}
		
		/// <summary>
		/// Print an empty line to the control.
		/// </summary>
		public virtual void WriteLine()
		{
			// Called off the UI thread, the method queues itself and returns at once, so the
			// caller does not wait. Writes made before the handle exists or after disposal are
			// dropped.
			if (InvokeRequired) {
				BeginInvoke(new MethodInvoker(this.WriteLine));
				return;
			}
			
			if (!IsDisposed && IsHandleCreated) {
				Items.Add("");
				CutLines();
				ScrollToBottom();
			}
		}
		
		/// <summary>
		/// Print into the control.
		/// </summary>
		public virtual void WriteLine(string str)
		{
			if (InvokeRequired) {
				BeginInvoke(new Action<string>(this.WriteLine), new object[]{str});
				return;
			}
			
			if (!IsDisposed && IsHandleCreated) {
				// Splits only on '\n', so a '\r' from CRLF text stays at the end of each piece. A
				// trailing newline yields an empty last piece, which is added unless TrimWhiteLine
				// is set.
				foreach (string i in str.Split('\n')) {
					if (!(TrimWhiteLine && String.IsNullOrEmpty(i.Trim()))) {
						Items.Add(i);
						CutLines();
						ScrollToBottom();
					}
				}
			}
		}
		
		/// <summary>
		/// Print into the control with specifing foreground color.
		/// </summary>
		public virtual void WriteLine(string str, Color color)
		{
			if (InvokeRequired) {
				BeginInvoke(new Action<string, Color>(this.WriteLine), new object[]{str, color});
				return;
			}
			
			if (!IsDisposed && IsHandleCreated) {
				foreach (string i in str.Split('\n')) {
					if (!(TrimWhiteLine && String.IsNullOrEmpty(i.Trim()))) {
						colorPrinter.AddItem(i, color);
						CutLines();
						ScrollToBottom();
					}
				}
			}
		}
		
		/// <summary>
		/// Output the specified string partially.
		/// </summary>
		public virtual void Write(string str)
		{
			if (InvokeRequired) {
				BeginInvoke(new Action<string>(this.Write), new object[]{str});
				return;
			}
			
			if (!IsDisposed && IsHandleCreated) {
				int count = 0;
				foreach (string s in str.Split('\n')) {
					if (!(TrimWhiteLine && String.IsNullOrEmpty(s.Trim()))) {
						// The first kept piece continues the last line: with last line "ab",
						// Write("c\nd") gives "abc" and then a new line "d". With TrimWhiteLine
						// set, a leading blank piece is skipped, so for "\nd" the "d" joins the
						// last line instead.
						if (count == 0) {
							if (Items.Count == 0) {
								Items.Add(s);
							} else {
								Items[Items.Count-1] = Items[Items.Count-1] + s;
							}
						} else {
							Items.Add(s);
							CutLines();
							ScrollToBottom();
						}
						count++;
					}
				}
			}
		}
		
		/// <summary>
		/// Output the specified string partially.
		/// </summary>
		public virtual void Write(string str, Color color)
		{
			if (InvokeRequired) {
				BeginInvoke(new Action<string, Color>(this.Write), new object[]{str, color});
				return;
			}
			
			if (!IsDisposed && IsHandleCreated) {
				int count = 0;
				foreach (string s in str.Split('\n')) {
					if (!(TrimWhiteLine && String.IsNullOrEmpty(s.Trim()))) {
						if (count == 0) {
							if (Items.Count == 0) {
								colorPrinter.AddItem(s, color);
							} else {
								Items[Items.Count-1] = Items[Items.Count-1] + s;
							}
						} else {
							colorPrinter.AddItem(s, color);
							CutLines();
							ScrollToBottom();
						}
						count++;
					}
				}
			}
		}
		
		/// <summary>
		/// Clear the output.
		/// </summary>
		public void Clear()
		{
			if (InvokeRequired) {
				BeginInvoke(new MethodInvoker(this.Clear));
				return;
			}
			
			if (!IsDisposed && IsHandleCreated) {
				Items.Clear();
			}
		}
		
		void CutLines()
		{
			// Zero or a negative difference removes nothing; for example, 1030 items with a limit
			// of 1024 removes the first 6.
			int count = Items.Count - limitLines;
			
			while (count-- > 0) {
				Items.RemoveAt(0);
			}
		}
		
		/// <summary>
		/// Scroll up without changing selected index.
		/// </summary>
		public void ScrollUp()
		{
			int index = TopIndex - 1;
			if (index >= 0) {
				TopIndex = index;
			}
		}
		
		/// <summary>
		/// Scroll down without changing selected index.
		/// </summary>
		public void ScrollDown()
		{
			int index = TopIndex + 1;
			// Moving down is allowed up to Items.Count.
			if (index <= Items.Count) {
				TopIndex = index;
			}
		}
		
		/// <summary>
		/// Scroll page up.
		/// </summary>
		public void PageUp()
		{
			// Moves by one visible page less one line, so one line stays in view; with Height 64
			// and ItemHeight 16 it moves 3 lines, clamped at 0.
			int index = TopIndex - (Height / ItemHeight) + 1;
			if (index >= 0) {
				TopIndex = index;
			} else {
				TopIndex = 0;
			}
		}
		
		/// <summary>
		/// Scroll page down.
		/// </summary>
		public void PageDown()
		{
			int index = TopIndex + (Height / ItemHeight) - 1;
			if (index <= Items.Count) {
				TopIndex = index;
			} else {
				// Past Items.Count the top index is set to the last item.
				TopIndex = Items.Count - 1;
			}
		}
		
		/// <summary>
		/// Scroll to the bottom.
		/// </summary>
		public void ScrollToBottom()
		{
			// Making the last item the top one brings the newest output into view.
			TopIndex = Items.Count-1;
		}
		
		public bool TrimWhiteLine { get { return trimWhiteLine; } set { trimWhiteLine = value; } }
		public int LimitLines
		{
			get { return limitLines; }
			set { limitLines = value; CutLines(); }
		}
	}
}
