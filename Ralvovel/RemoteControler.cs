/*
 * Lets another process drive this instance's main form as a MarshalByRefObject implementing
 * IRemoteControler. When called off the UI thread, each form method posts itself to the UI thread
 * with BeginInvoke and returns at once. On the UI thread it acts only if the form is alive and has
 * a handle. ObjectDisposedException and NullReferenceException are rethrown as RemotingException
 * with an empty message. Errors that occur in a posted call are not seen by the caller.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Serialization.Formatters;
using System.Windows.Forms;

using Ralvovel.Controls;
using Ralvovel.Remoting;

namespace Ralvovel {
	public class RemoteControler : MarshalByRefObject, IRemoteControler {
		public RemoteControler() {
		}
		
		#region IRemoteControler member

		/// <summary>
		/// Requiring a handle before BeginInvoke avoids posting to a form that cannot take messages
		/// yet.
		/// </summary>
		public void ActivateMainForm() {
			if (Application.MainForm.InvokeRequired && Application.MainForm.IsHandleCreated) {
				Application.MainForm.BeginInvoke(new MethodInvoker(this.ActivateMainForm));
				return;
			}
			if (!Application.MainForm.IsDisposed && Application.MainForm.IsHandleCreated) {
				try {
					Application.MainForm.Activate();
				} catch(NullReferenceException e) {
					throw new RemotingException(string.Empty, e);
				}
			}
		}

		public void ShowMainForm() {
			try {
				if (Application.MainForm.InvokeRequired && Application.MainForm.IsHandleCreated) {
					Application.MainForm.BeginInvoke(new MethodInvoker(this.ShowMainForm));
				} else if (!Application.MainForm.IsDisposed && Application.MainForm.IsHandleCreated) {
					Application.MainForm.Show();
				}
			} catch(ObjectDisposedException e) {
				throw new RemotingException(string.Empty, e);
			} catch(NullReferenceException e) {
				throw new RemotingException(string.Empty, e);
			}
		}

		public void HideMainForm() {
			try {
				if (Application.MainForm.InvokeRequired && Application.MainForm.IsHandleCreated) {
					Application.MainForm.BeginInvoke(new MethodInvoker(this.HideMainForm));
				} else if (!Application.MainForm.IsDisposed && Application.MainForm.IsHandleCreated) {
					Application.MainForm.Hide();
				}
			} catch(ObjectDisposedException e) {
				throw new RemotingException(string.Empty, e);
			} catch(NullReferenceException e) {
				throw new RemotingException(string.Empty, e);
			}
		}

		public void DoAction(string action) {
			try {
				if (Application.MainForm.InvokeRequired && Application.MainForm.IsHandleCreated) {
					Application.MainForm.BeginInvoke(new Action<string>(this.DoAction), action);
				} else if (!Application.MainForm.IsDisposed && Application.MainForm.IsHandleCreated) {
					ActionManager.DoAction(action);
				}
			} catch(ObjectDisposedException e) {
				throw new RemotingException(string.Empty, e);
			} catch(NullReferenceException e) {
				throw new RemotingException(string.Empty, e);
			}
		}

		/// <summary>
		/// An empty array throws ArgumentException, which is not wrapped. On the posted path that
		/// check runs later, on the UI thread. The cast to object makes BeginInvoke pass the array
		/// as one argument instead of spreading it as its params list.
		/// </summary>
		public void OpenFilerWindow(params string[] files) {
			try {
				if (Application.MainForm.InvokeRequired && Application.MainForm.IsHandleCreated) {
					Application.MainForm.BeginInvoke(new Action<string[]>(this.OpenFilerWindow), 
						(object)files);
				} else if (!Application.MainForm.IsDisposed && Application.MainForm.IsHandleCreated) {
					if (files.Length > 0) {
						ActionManager.DoAction("open-filer-window",
								"global",
								Application.MainForm,
								new ActionEventArgs(files));
					} else {
						throw new ArgumentException();
					}
				}
			} catch(ObjectDisposedException e) {
				throw new RemotingException(string.Empty, e);
			} catch(NullReferenceException e) {
				throw new RemotingException(string.Empty, e);
			}
		}

		/// <summary>
		/// The mode picks which filer gets files[0] and which gets files[1]. For example,
		/// RightFollowedByLeft with [a, b] sets the right filer to a and the left to b. With one
		/// file only the first filer changes. Any other mode value acts as LeftFollowedByRight.
		/// With no active filer form, a new filer window opens with the files instead.
		/// </summary>
		public void ChangeDirectory(ChangeDirectoryMode mode, params string[] files) {
			try {
				if (Application.MainForm.InvokeRequired && Application.MainForm.IsHandleCreated) {
					Application.MainForm.BeginInvoke(new Action<ChangeDirectoryMode,string[]>(this.ChangeDirectory), 
						mode, files);
				} else if (!Application.MainForm.IsDisposed && Application.MainForm.IsHandleCreated) {
					if (files.Length > 0) {
						if (Application.MainForm.ActiveFilerForm != null) {
							Filer filer, inactiveFiler;
							switch(mode) {
								case ChangeDirectoryMode.ActiveFollowedByInactive:
									filer = Application.MainForm.ActiveFiler;
									inactiveFiler = Application.MainForm.InactiveFiler;
								break;
								case ChangeDirectoryMode.InactiveFollowedByActive:
									filer = Application.MainForm.InactiveFiler;
									inactiveFiler = Application.MainForm.ActiveFiler;
								break;
								case ChangeDirectoryMode.LeftFollowedByRight:
									filer = Application.MainForm.ActiveFilerForm.LeftFiler;
									inactiveFiler = Application.MainForm.ActiveFilerForm.RightFiler;
								break;
								case ChangeDirectoryMode.RightFollowedByLeft:
									filer = Application.MainForm.ActiveFilerForm.RightFiler;
									inactiveFiler = Application.MainForm.ActiveFilerForm.LeftFiler;
								break;
								default:
									goto case ChangeDirectoryMode.LeftFollowedByRight;
							}
							if (filer != null) {
								filer.Path = files[0];
							}
							if (files.Length > 1 && inactiveFiler != null) {
								inactiveFiler.Path = files[1];
							}
						} else {
							ActionManager.DoAction("open-filer-window",
									"global",
									Application.MainForm,
									new ActionEventArgs(files));
						}
					} else {
						throw new ArgumentException();
					}
				}
			} catch(ObjectDisposedException e) {
				throw new RemotingException(string.Empty, e);
			} catch(NullReferenceException e) {
				throw new RemotingException(string.Empty, e);
			}
		}

		/// <summary>
		/// Application.Exit does its own marshaling to the UI thread.
		/// </summary>
		public void Exit() {
			Application.Exit();
		}

		/// <summary>
		/// Ends the process immediately, without leaving the message loop or raising its exit
		/// events.
		/// </summary>
		public void Kill() {
			System.Diagnostics.Process.GetCurrentProcess().Kill();
		}

		#endregion
	}
}
