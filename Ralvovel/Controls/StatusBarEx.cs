using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Ralvovel.Controls
{
	/// <summary>
	/// A StatusBar class.
	/// </summary>
	public class StatusBarEx : StatusStrip
	{
		bool disposed;
      
		ProgressBarEx progress = new ProgressBarEx();
		ToolStripStatusLabel label = new ToolStripStatusLabel();
		
		/// <summary>
		/// Owns the label and the progress bar, so disposing the strip disposes them too.
		/// </summary>
		IContainer container = new System.ComponentModel.Container();
		
		/// <summary>
		/// Initializes a StatusBarEx instance.
		/// </summary>
		public StatusBarEx()
		{
			// Status Label
			container.Add(label);
			// Spring lets the label fill the free width, which keeps the progress bar at the right
			// edge.
			label.Spring = true;
			label.TextAlign = ContentAlignment.MiddleLeft;
			
			// Status Progress
			container.Add(progress);
			progress.Alignment = ToolStripItemAlignment.Right;
			
			Items.Add(label);
			Items.Add(progress);
		}
		
		public ProgressBarEx Progress { get { return progress; }}
		
		/// <summary>
		/// Status string at left side of StatusBarEx.
		/// </summary>
		public string Text { get { return label.Text; } set { label.Text = value; }}
		
		protected override void Dispose(bool disposing)
		{
			// The flag keeps the container from being disposed a second time.
			if(disposing && !disposed)
			{
				container.Dispose();
				disposed = true;
			}
			base.Dispose(disposing);
		}
	}
}
