/*
 * A single-line command box docked under an output panel that runs what the user types and echoes
 * each command and its result into that panel. Enter calls Execute, which sends text starting with
 * '>' to IronPython and text starting with '!' to the action system after macro expansion.
 * Everything else goes to PowerShell on a BackgroundWorker whose completion handler clears the
 * box, or to the action system when PowerShell is unavailable. Focus changes resize the output
 * panel and keep the PowerShell current directory and the status bar prompt in step with the
 * active filer. Unmodified navigation keys scroll the output rather than the box.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Ralvovel.Controls;
using Ralvovel.Forms;
using Ralvovel.Remoting;
using Ralvovel.Utilities;
using Path = System.IO.Path;

namespace Ralvovel.Controls
{
    public class CommandBar : TextBox
    {
        /// <summary>
        /// Panel that receives every echoed command, result and error; it is also resized on focus
        /// changes through the Output property.
        /// </summary>
        private OutputPanel output;

		/// <summary>
		/// Runs one PowerShell command at a time off the UI thread; a command typed while it is
		/// busy is rejected rather than queued.
		/// </summary>
		private BackgroundWorker powerShellWorker = new BackgroundWorker();

        /// <summary>
        /// Owns components whose lifetime is tied to this control; they are disposed together in
        /// Dispose(bool).
        /// </summary>
        private Container container = new Container();

        public CommandBar(OutputPanel output)
        {
            // A panel is required up front because every execution path writes to it.
            if (output == null)
                throw new ArgumentNullException();

            this.output = output;

            // The message shower is added to the container so it is released when the bar is
            // disposed.
            container.Add(new TextBoxMessageShower(this, "Command:"));

            this.Dock = DockStyle.Bottom;

            // Uses the configured terminal font when one is set, otherwise a monospace font at the
            // default size and style.
            if (ApplicationConfig.MainForm.TerminalFont != null)
                this.Font = ApplicationConfig.MainForm.TerminalFont.GetFont();
            else
                this.Font = new Font(FontFamily.GenericMonospace, DefaultFont.Size, DefaultFont.Style);

            powerShellWorker.DoWork += new DoWorkEventHandler(ExecutePowerShell_Thread);
            powerShellWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(ExecutePowerShell_OnComplete);
            // Cancellation support is needed for the CancelAsync call made when a command arrives
            // while the worker is busy.
            powerShellWorker.WorkerSupportsCancellation = true;
        }

        protected override void Dispose(bool disposing)
        {
            // The IsDisposed check keeps a repeated Dispose from reaching the container again, and
            // only managed disposal releases it.
            if (!this.IsDisposed)
            {
                if (disposing)
                    container.Dispose();
            }

            base.Dispose(disposing);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            Keys modifiers = e.Modifiers;

            // With no modifier keys the base handler is not called for any key, so the four paging
            // keys drive the output panel and other keys get no base KeyDown processing; any
            // modifier combination falls through to the TextBox.
            switch (modifiers)
            {
                // 修飾キーなし
                case Keys.None:

                    switch (e.KeyCode)
                    {
                        case Keys.PageUp:
                            output.PageUp();
                            break;

                        case Keys.PageDown:
                            output.PageDown();
                            break;

                        case Keys.Up:
                            output.ScrollUp();
                            break;

                        case Keys.Down:
                            output.ScrollDown();
                            break;
                    }

                    break;

                default:
                    base.OnKeyDown(e);
                    break;
            }
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            // Enter arrives as '\r'; marking it handled keeps the TextBox from processing it after
            // the command has run.
            if (e.KeyChar == '\r')
            {
                this.Execute();
                e.Handled = true;
            }

            base.OnKeyPress(e);
        }

        protected override void OnEnter(EventArgs e)
        {
            // Before showing the prompt, the PowerShell current directory is set to the active
            // filer's path with a trailing separator, so C:\work becomes C:\work\.
            if (Application.IsAvailablePowerShell)
            {
                Filer filer = Application.MainForm.ActiveFiler;

                if (filer != null)
                    PowerShellHandler.SetCurrentDirectory(filer.Path + Path.DirectorySeparatorChar);

                Application.MainForm.StatusBar.Text = PowerShellHandler.GetCurrentDirectory() + ">";
            }

            // While the bar has focus the output panel grows to the configured maximized height;
            // OnLeave restores the normal height.
            this.Output.Height = ApplicationConfig.MainForm.MaximizedOutputHeight;

            base.OnEnter(e);
        }

        protected override void OnLeave(EventArgs e)
        {
            Application.MainForm.StatusBar.Text = "";

            this.Output.Height = ApplicationConfig.MainForm.OutputHeight;

            base.OnLeave(e);
        }

        public void Execute()
        {
            // Dispatch by first character: with IronPython available, ">1+1" runs "1+1" as Python;
            // "!Copy a" runs action "Copy a"; anything else goes to PowerShell when present,
            // otherwise it is treated as an action without the '!'. An empty box does nothing.
            string command = this.Text;

            if (!String.IsNullOrEmpty(command))
            {
                if (Application.IsAvailableIronPython && command[0] == '>')
                {
                    string code = command.Substring(1);
                    ExecuteIronPython(code);
                    return;
                }

                if (command[0] == '!')
                {
                    string action = command.Substring(1);
                    ExecuteAction(action);
                    return;
                }

                if (Application.IsAvailablePowerShell)
                {
                    ExecutePowerShell(command);
                    return;
                }

                // PowerShellが使えない場合はアクション実行とする
                ExecuteAction(command);
            }
        }

        private void ExecuteAction(string action)
        {
            // Actions target the global namespace unless the active MDI child is a filer window,
            // in which case they go to the "filer" namespace.
            string targetControl = ActionNamespaceDictionary.KeyOfGlobal;

            if (Application.MainForm.ContainsMdiChild && Application.MainForm.ActiveMdiChild is FilerForm)
                targetControl = "filer";

            string actionString;
            string[] parameters;               // アクションのパラメータ

            // Only the first space separates the action name from its arguments; the remainder is
            // parsed by StringEx.ParseCommandLineString and each piece is macro-expanded, so in
            // "Open $(Filer:dir)" the action is Open and its parameter becomes the active filer's
            // path.
            int index = action.IndexOf(' ');

            if (index != -1)
            {
                actionString = action.Substring(0, index);
                parameters = StringEx.ParseCommandLineString(action.Substring(index + 1));

                for (int i = 0; i < parameters.Length; i++)
                {
                    parameters[i] = ReplacementMacro.Expand(parameters[i]);
                    // Expand returns null when a macro was cancelled, for example by a dismissed
                    // dialog, which abandons the whole action before it is echoed.
                    if (parameters[i] == null)
                        return;
                }
            }
            else
            {
                actionString = action;
                parameters = null;
            }

            output.WriteLine("Action> " + action, ApplicationConfig.MainForm.InvokeActionOutputForeColor != null
                                                      ? ApplicationConfig.MainForm.InvokeActionOutputForeColor.GetColor()
                                                      : Color.Olive
            );

            try
            {
                // A failing action prints only its exception message and leaves the typed text so
                // it can be corrected.
                ActionManager.DoAction(actionString, targetControl, this, new ActionEventArgs(parameters));
            }
            catch (Exception e)
            {
                output.WriteLine(e.Message);
                return;
            }

            // On success the box is reset to "!" with the caret after it, ready for the next
            // action.
            this.Text = "!";
            this.SelectionStart = 1;
        }

        private void ExecuteIronPython(string code)
        {
            string result;

            output.WriteLine(">>> " + code, ApplicationConfig.MainForm.InvokeIronPythonOutputForeColor != null
                                                ? ApplicationConfig.MainForm.InvokeIronPythonOutputForeColor.GetColor()
                                                : Color.Green
            );

            try
            {
                result = IronPythonHandler.ExecuteToConsole(code);
            }
            catch (Exception e)
            {
                output.WriteLine(e.Message);
                return;
            }

            // Empty output produces no blank line; the box then resets to ">" with the caret after
            // it for the next Python line.
            if (!String.IsNullOrEmpty(result))
                output.WriteLine(result);

            this.Text = ">";
            this.SelectionStart = 1;
        }

        private void ExecutePowerShell(string command)
        {
            // A command typed while the previous one is still running asks the worker to cancel
            // and is dropped; the user must send it again.
            if (powerShellWorker.IsBusy)
            {
                powerShellWorker.CancelAsync();
                Output.WriteLine("PowerShell is currently busy.", Color.Red);
                return;
            }

            powerShellWorker.RunWorkerAsync(command);
        }

        private void ExecutePowerShell_Thread(object sender, DoWorkEventArgs e)
        {
            string arg = (string)e.Argument;
            // Each cancellation check marks the result cancelled so the completion handler keeps
            // the typed text instead of clearing it.
            if (this.powerShellWorker.CancellationPending) e.Cancel = true;

            // Aliases are resolved first so that anything resolving to Clear-Host empties the
            // output panel without echoing or executing the command.
            string cmd = PowerShellHandler.GetAlias(arg);
            if (!String.IsNullOrEmpty(cmd) && cmd == "Clear-Host")
            {
                output.Clear();
                return;
            }
            output.WriteLine(PowerShellHandler.GetCurrentDirectory() + "> " + arg, ApplicationConfig.MainForm.InvokePowerShellOutputForeColor != null
                                                                                       ? ApplicationConfig.MainForm.InvokePowerShellOutputForeColor.GetColor()
                                                                                       : Color.Blue
            );

            if (this.powerShellWorker.CancellationPending) e.Cancel = true;

            // A command resolving to Set-Location is not executed when a filer is active; the
            // PowerShell directory is instead reset to that filer's path.
            if (!String.IsNullOrEmpty(cmd) && cmd == "Set-Location")
            {
                Filer filer = Application.MainForm.ActiveFiler;

                if (filer != null)
                {
                    PowerShellHandler.SetCurrentDirectory(filer.Path + Path.DirectorySeparatorChar);
                    return;
                }
            }

            try
            {
                PowerShellHandler.ExecuteCommand(arg);
            }
            catch (Exception ex)
            {
                // Command failures are written to the panel here, so they do not reach the
                // completion handler's e.Error.
                output.WriteLine(ex.Message);
            }
            finally
            {
                if (this.powerShellWorker.CancellationPending) e.Cancel = true;
            }
        }

        private void ExecutePowerShell_OnComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            // The worker may finish after the control is gone, so nothing is touched once it is
            // disposed or has no window handle.
            if (!this.IsDisposed && this.IsHandleCreated)
            {
                // Finished runs clear the box, including ones whose error was printed; a cancelled
                // run keeps the text.
                if (!e.Cancelled)
                {
                    this.Text = "";
                }

                if (e.Error != null)
                {
                    Application.AddOutput(e.Error.ToString());
                }

                // The prompt is refreshed only while the bar has focus, because OnLeave blanks the
                // status bar.
                if (this.Focused)
                {
                    Application.MainForm.StatusBar.Text = PowerShellHandler.GetCurrentDirectory() + ">";
                }
            }
        }

        public OutputPanel Output
        {
            get { return output; }
            set { output = value; }
        }
    }
}
