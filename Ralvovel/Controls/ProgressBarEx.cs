using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Ralvovel.Controls
{
	/// <summary>
	/// An addintional ProgressBar that can be treat multiple task at the same time.
	/// </summary>
	/// <example><code>
	/// 	// For single task
	/// 	var pb = new Ralvovel.Controls.ProgressBarEx();
	/// 	pb.Start("Task");
	/// 	for (int i = 0; i < 100; i++) {
	///         pb.Report("Task", i);
	/// 	}
	/// 	pb.Complete("Task");
	/// 	
	/// 	// For multiple tasks
	/// 	var pb = new Ralvovel.Controls.ProgressBarEx();
	/// 	pb.Start("Name of Task 1");
	/// 	pb.Start("Name of Task 2");
	/// 	
	/// 	// Stop the task if i= 50.
	/// 	pb.Report("Name of Task 1", 50);
	/// 	pb.Complete("Name of Task 1");
	/// 	
	/// 	// Stop the task if i= 100.
	/// 	pb.Report("Name of Task 2", 100);
	/// 	pb.Complete("Name of Task 2");
	/// </code></example>
	public class ProgressBarEx : ToolStripProgressBar
	{
		/// <summary>
		/// Maps each running task id to its last reported percentage; the bar shows their average.
		/// </summary>
		public Dictionary<object, int> Reports = new Dictionary<object, int>();
		
		/// <summary>
		/// Initializes a ProgressBarEx instance.
		/// </summary>
		public ProgressBarEx(): base()
		{
			Maximum = 100;
			Minimum = 0;
			Visible = false;
			AutoToolTip = true;
		}
		
		public void Start(object id)
		{
			// Starting an id that is already running, or a null id, throws, because Dictionary.Add
			// rejects both.
			Reports.Add(id, 0);
			Visible = true;
			Text = "0 %";
		}
		
		/// <summary>
		/// Reports current progress.
		/// </summary>
		public void Report(object id, int pt)
		{
			// Only 0 to 100 is accepted, the same as Minimum and Maximum.
			if (pt < 0 || pt > 100)
				throw new ArgumentOutOfRangeException();
			
			// size: 0 - 100
			if (Reports.ContainsKey(id)) {
				Reports[id] = pt;

				// Calc
				int temp = 0;
				foreach (var i in Reports) {
					temp += i.Value;
				}

				// Truncating integer average: tasks at 50 and 75 show 62. Count is at least one
				// here because id was found.
				temp = (Reports.Count > 0) ? temp / Reports.Count : 100;
				Value = temp;
				Text = temp.ToString() + " %";
			} else {
				// Reporting an id that was never started or has already completed throws.
				throw new InvalidOperationException();
			}
		}
		
		public void Complete(object id)
		{
			// Removing an unknown id does nothing. The bar resets and hides only when the last
			// task completes, and the text is cleared every time.
			Reports.Remove(id);
			if (Reports.Count == 0) {
				Value = 0;
				Visible = false;
			}
			Text = null;
		}
	}
}
