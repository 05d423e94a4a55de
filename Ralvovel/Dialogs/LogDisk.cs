/*
 * Lists the machine's logical drives with icons and volume labels, and returns the chosen drive
 * path on OK or null otherwise. The path is the focused item's text up to the first space.
 * RefreshDriveList queues one thread pool work item per drive. Each worker reads the volume
 * information off the UI thread and then uses Invoke to add the item and update a shared counter
 * that drives the status bar progress. Result and OnFormClosing both take the path from the
 * focused item and keep it in the result field. OnKeyDown adds F5 to refresh, the Apps key for a
 * context menu and Alt+Enter for drive properties.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Ralvovel.Utilities;
using Ralvovel.Controls;

namespace Ralvovel.Dialogs
{
    /// <summary>
    /// ログディスク参照ダイアログボックスの表示と取得が行えるクラスを提供します。
    /// </summary>
    public abstract class LogDisk
    {
        /// <summary>
        /// ログディスク参照ダイアログボックスを表示します。
        /// </summary>
        public static string Show()
        {
            Dialog dialog = new Dialog();
            DialogResult result = dialog.ShowDialog();
            // Read before Dispose; if no item is focused at this point, Result falls back to the
            // value cached in OnFormClosing.
            string results = dialog.Result;
            dialog.Dispose();
            return result == DialogResult.OK ? results : null;
        }

        /// <summary>
        /// ログディスク参照ダイアログボックスを提供します。
        /// </summary>
        protected class Dialog : DialogBase
        {
            /// <summary>
            /// Holds the last drive path derived from the focused item, so Result still has a value
            /// when no item is focused.
            /// </summary>
            string result;
            Label labelDriveList = new Label();
            ListViewEx driveList = new ListViewEx();
            StatusBarEx statusBar = new StatusBarEx();

            /// <summary>
            /// LogDisk.Dialog の新しいインスタンスを初期化します。
            /// </summary>
            public Dialog()
                : base(MessageBoxButtons.OKCancel, new Size(240, 240), Resource.Language.Get("LogDisk"))
            {
                ContainerControl.Controls.Add(labelDriveList);
                ContainerControl.Controls.Add(driveList);
                ContainerControl.Controls.Add(statusBar);

                statusBar.GripStyle = ToolStripGripStyle.Hidden;
                statusBar.SizingGrip = false;

                labelDriveList.Text = Resource.Language.Get("DriveListLabel");
                labelDriveList.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                labelDriveList.Top = 0;
                labelDriveList.Left = 0;
                labelDriveList.Width = labelDriveList.PreferredWidth;
                labelDriveList.Height = labelDriveList.PreferredHeight;

                driveList.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                driveList.Top = labelDriveList.Bottom + Margin.Top;
                driveList.Left = 0;
                driveList.Width = ContainerControl.ClientSize.Width;
                // Fills the container below the label, leaving room for the status bar at the
                // bottom.
                driveList.Height = ContainerControl.ClientSize.Height - driveList.Top - statusBar.Height;
                driveList.Sorting = SortOrder.Ascending;
                // Sorting by text keeps drives in path order no matter which worker finishes
                // first.
                driveList.ListViewItemSorter = new ListViewItemComparer();
                driveList.Columns.Add("Name");
                driveList.AutoFitColumn = true;
                driveList.SmallImageList = new ImageList();
                driveList.SmallImageList.ColorDepth = ColorDepth.Depth32Bit;
                driveList.SmallImageList.ImageSize = new Size(16, 16);
                driveList.View = Ralvovel.Controls.View.Details;

                // A right click selects and focuses the item under the cursor, so the MouseUp
                // handler, which reads FocusedItem, opens the menu for that item.
                driveList.MouseDown += delegate(object sender, MouseEventArgs e)
                {
                    if (e.Button == MouseButtons.Right)
                    {
                        ListViewItem item = driveList.GetItemAt(e.X, e.Y);
                        if (item != null)
                        {
                            item.Selected = true;
                            item.Focused = true;
                        }
                    }
                };
                driveList.MouseUp += delegate(object sender, MouseEventArgs e)
                {
                    Control ctl = (Control)sender;
                    if (e.Button == MouseButtons.Right)
                    {
                        ListViewItem item = driveList.FocusedItem;
                        if (item != null)
                        {
                            // Item text is built as path + " " + label, so it contains a space;
                            // for "D:\ Backup" this yields "D:\".
                            string path = item.Text.Substring(0, item.Text.IndexOf(" "));
                            if (!String.IsNullOrEmpty(path))
                            {
                                Ralvovel.IO.FileOperation.ShowContextMenu(ctl, e.Location, new string[] { path });
                            }
                        }
                    }
                };

                this.CreateAllControl();

                RefreshDriveList();
            }

            #region プロパティ

            /// <summary>
            /// ダイアログボックスで選択した値を取得します。
            /// </summary>
            public string Result
            {
                get
                {
                    ListViewItem item = driveList.FocusedItem;
                    if (item != null)
                    {
                        // Recomputed from the focused item on every read, which also updates the
                        // cached field.
                        result = item.Text.Substring(0, item.Text.IndexOf(" "));
                    }
                    return result;
                }
            }

            #endregion

            #region イベントオーバーライド

            /// <summary>
            /// System.Windows.Forms.Form.OnShown(System.EventArgs) イベントの既定の動作を行います。
            /// </summary>
            /// <param name="e">Shown イベントのイベント データを格納する System.EventArgs。</param>
            protected override void OnShown(EventArgs e)
            {
                base.OnShown(e);
                // Moves focus to the drive list so the keyboard shortcuts and arrow keys work
                // straight away.
                driveList.Focus();
            }

            /// <summary>
            /// System.Windows.Forms.Form.OnFormClosing(System.Windows.Forms.FormClosingEventArgs) イベントの既定の動作を行います。
            /// </summary>
            /// <param name="e">FormClosing イベントのイベント データを格納する System.Windows.Forms.FormClosingEventArgs。</param>
            protected override void OnFormClosing(FormClosingEventArgs e)
            {
                ListViewItem item = driveList.FocusedItem;
                if (item != null)
                {
                    // Cached while the form is closing, before Show reads Result and disposes the
                    // dialog.
                    result = item.Text.Substring(0, item.Text.IndexOf(" "));
                }
                base.OnFormClosing(e);
            }

            #endregion

            #region プライベートメソッド

            private void RefreshDriveList()
            {
                // Clears both items and icons before a refresh, since icons are keyed by drive
                // path and would otherwise be added again.
                if (driveList.Items.Count > 0)
                {
                    driveList.Items.Clear();
                    driveList.SmallImageList.Images.Clear();
                }
                string[] drives = Win32.GetLogicalDrives();
                // One counter is shared by every worker for this refresh; it is changed only
                // inside RefreshDriveListCompleted, which runs on the UI thread through Invoke, so
                // the increments never run at the same time.
                RefreshDriveListCounter counter = new RefreshDriveListCounter(drives.Length);
                // The same counter object is passed to the status bar's Start, Report and Complete
                // calls.
                statusBar.Progress.Start(counter);
                foreach (string drive in drives)
                {
                    // Each drive gets its own work item, so a slow volume query for one drive does
                    // not hold up the others or the UI.
                    System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(RefreshDriveListThread), new RefreshDriveListParameter(drive, counter));
                }
            }

            private void RefreshDriveListThread(object obj)
            {
                RefreshDriveListParameter param = (RefreshDriveListParameter)obj;
                try
                {
                    // A drive whose root does not exist here gets no list item but still counts
                    // toward completion below.
                    if (System.IO.Directory.Exists(param.DrivePath))
                    {
                        string volumeLabel;
                        string fileSystemName;
                        Win32.GetVolumeInformation(param.DrivePath, out volumeLabel, out fileSystemName);
                        // InvokeRequired is false once the form's handle is gone, so a worker that
                        // finishes after the dialog closes does not call into it.
                        if (InvokeRequired)
                        {
                            Invoke(new Action<RefreshDriveListUserState>(RefreshDriveListInvoker), new RefreshDriveListUserState(param.DrivePath, volumeLabel));
                        }
                    }
                    // Completion is reported for every drive, listed or not, so the processed
                    // count can reach DriveCount.
                    if (InvokeRequired)
                    {
                        Invoke(new Action<RefreshDriveListCounter>(RefreshDriveListCompleted), param.Counter);
                    }
                }
                catch (InvalidOperationException)
                {
                    // The dialog has been closed.
                }
            }

            /// <summary>
            /// Runs on the UI thread; it skips the work when the list has been disposed or has no
            /// handle between the Invoke call and its execution.
            /// </summary>
            private void RefreshDriveListInvoker(RefreshDriveListUserState state)
            {
                if (!driveList.IsDisposed && driveList.IsHandleCreated)
                {
                    ListViewItem item = new ListViewItem();
                    item.Text = state.DrivePath + " " + state.VolumeLabel;
                    item.ImageKey = state.DrivePath;
                    // The icon is stored under the drive path, which is also the item's ImageKey.
                    driveList.SmallImageList.Images.Add(item.ImageKey, Shell.GetIconImage(state.DrivePath, IconSize.Small));
                    driveList.Items.Add(item);
                    // The first item to arrive gets selection and focus, so Result has a value as
                    // soon as any drive is listed.
                    if (driveList.Items.Count == 1)
                    {
                        driveList.Items[0].Selected = true;
                        driveList.Items[0].Focused = true;
                    }
                }
            }

            private void RefreshDriveListCompleted(RefreshDriveListCounter counter)
            {
                if (!statusBar.IsDisposed && statusBar.IsHandleCreated)
                {
                    // Counted on the UI thread; the last drive completes the progress and clears
                    // the text.
                    counter.IncrementProcessedDriveCount();
                    if (counter.ProcessedDriveCount >= counter.DriveCount)
                    {
                        statusBar.Progress.Complete(counter);
                        statusBar.Text = "";
                    }
                    else
                    {
                        // Integer percentage and a fraction: 3 of 4 drives gives 75 and "3 / 4".
                        statusBar.Progress.Report(counter, counter.ProcessedDriveCount * 100 / counter.DriveCount);
                        statusBar.Text = String.Concat(counter.ProcessedDriveCount, " / ", counter.DriveCount);
                    }
                }
            }

            #endregion

            #region イベント修飾

            /// <summary>
            /// Receives keys before the focused control because DialogBase sets KeyPreview.
            /// </summary>
            protected override void OnKeyDown(KeyEventArgs e)
            {
                string path;
                switch (e.Modifiers)
                {
                    case Keys.None: //修飾キー無し
                        {
                            if (e.KeyCode == Keys.F5)
                            {
                                RefreshDriveList();
                            }
                            else if (e.KeyCode == Keys.Apps) //Application/Menu key
                            {
                                path = Result;
                                // Reading Result also refreshes the cached path as a side effect.
                                if (!String.IsNullOrEmpty(path) && driveList.FocusedItem != null)
                                {
                                    // Places the menu 16 pixels in and 16 pixels per row down: the
                                    // item at index 2 gets the point (16, 48).
                                    System.Drawing.Point location = new System.Drawing.Point(16, 16 * (driveList.FocusedItem.Index + 1));
                                    Ralvovel.IO.FileOperation.ShowContextMenu(driveList, location, new string[] { path });
                                }
                            }
                        }
                        break;
                    case Keys.Alt: //Alt修飾
                        {
                            if (e.KeyCode == Keys.Return)
                            {
                                // Alt+Enter opens the drive's property dialog, owned by the main
                                // form's handle, only while the drive list has focus.
                                if (driveList.Focused)
                                {
                                    path = Result;
                                    if (!String.IsNullOrEmpty(path))
                                    {
                                        Ralvovel.IO.FileOperation.ShowProperty(Application.MainForm.Handle, new string[] { path });
                                    }
                                }
                            }
                        }
                        break;
                }
                // Called after the custom handling and without setting Handled, so the base class
                // still processes every key.
                base.OnKeyDown(e);
            }

            #endregion

            #region プライベートクラス

            /// <summary>
            /// Carries one drive path and the shared counter into a thread pool work item.
            /// </summary>
            private class RefreshDriveListParameter
            {
                public string DrivePath { get; private set; }
                public RefreshDriveListCounter Counter { get; private set; }

                public RefreshDriveListParameter(string drivePath, RefreshDriveListCounter counter)
                {
                    DrivePath = drivePath;
                    Counter = counter;
                }
            }

            /// <summary>
            /// Carries a drive path and its volume label from the worker to the UI-thread invoker.
            /// </summary>
            private class RefreshDriveListUserState
            {
                public string DrivePath { get; private set; }
                public string VolumeLabel { get; private set; }

                public RefreshDriveListUserState(string drivePath, string volumeLabel)
                {
                    DrivePath = drivePath;
                    VolumeLabel = volumeLabel;
                }
            }

            /// <summary>
            /// Tracks how many of this refresh's drives have reported; it is only incremented
            /// through RefreshDriveListCompleted.
            /// </summary>
            private class RefreshDriveListCounter
            {
                public int DriveCount { get; private set; }
                public int ProcessedDriveCount { get; private set; }

                public RefreshDriveListCounter(int driveCount)
                {
                    DriveCount = driveCount;
                    ProcessedDriveCount = 0;
                }

                public void IncrementProcessedDriveCount()
                {
                    ++ProcessedDriveCount;
                }
            }

            /// <summary>
            /// Orders drive items by their text with the culture-sensitive String.CompareTo; the
            /// object overload casts and delegates.
            /// </summary>
            private class ListViewItemComparer : IComparer, IComparer<ListViewItem>
            {
                #region IComparer メンバー

                public int Compare(object x, object y)
                {
                    return Compare((ListViewItem)x, (ListViewItem)y);
                }

                #endregion

                #region IComparer<ListViewItem> メンバー

                public int Compare(ListViewItem x, ListViewItem y)
                {
                    return x.Text.CompareTo(y.Text);
                }

                #endregion
            }

            #endregion
        }
    }
}
