/*
 * Prompts for one line of text under a message label and returns the typed text on OK, or null on
 * Cancel or close. The Show overloads pass empty strings for missing arguments and end in the
 * three-argument Show. That overload runs a Dialog built on DialogBase, which places the label and
 * text box in the container and then shrinks the client height to fit them.
 */
using System.Windows.Forms;
using System.Drawing;

namespace Ralvovel.Dialogs
{
    /// <summary>
    /// 入力を求めるダイアログボックスの表示と取得が行えるクラスを提供します。
    /// </summary>
    public abstract class InputBox
    {
        /// <summary>
        /// The private constructor keeps the class from being instantiated or subclassed from
        /// outside; it is used only through the static Show methods.
        /// </summary>
        private InputBox()
        {
        }

        /// <summary>
        /// 入力を求めるダイアログボックスを表示します。
        /// </summary>
        public static string Show()
        {
            return Show("", "", "");
        }

        /// <summary>
        /// 入力を求めるダイアログボックスを表示します。
        /// </summary>
        public static string Show(string message)
        {
            return Show(message, "", "");
        }

        /// <summary>
        /// 入力を求めるダイアログボックスを表示します。
        /// </summary>
        public static string Show(string message, string caption)
        {
            return Show(message, caption, "");
        }

        /// <summary>
        /// 入力を求めるダイアログボックスを表示します。
        /// </summary>
        public static string Show(string message, string caption, string defaultString)
        {
            // The text is read inside the using block, before the dialog is disposed.
            using (Dialog dialog = new Dialog(message, caption, defaultString))
            {
                DialogResult result = dialog.ShowDialog();
                // Returning null on cancel lets callers tell a cancelled prompt apart from an
                // empty entry, which returns "".
                return result == DialogResult.OK ? dialog.TextBox.Text : null;
            }
        }

        /// <summary>
        /// 入力を求めるダイアログボックスを提供します。
        /// </summary>
        protected class Dialog : DialogBase
        {
            string defaultString = "";
            TextBox textBox = new TextBox();
            Label messageLabel = new Label();

            /// <summary>
            /// プロンプト ダイアログ ボックスの新しいインスタンスを初期化します。
            /// </summary>
            /// <param name="message">入力を求めるダイアログ ボックスにメッセージを表示するために使用する省略可能な文字列。</param>
            /// <param name="caption">ダイアログ ボックスのタイトル バーに表示する文字列。</param>
            /// <param name="defaultString">入力ボックスに最初に表示するテキストを指定する省略可能な文字列。</param>
            public Dialog(string message, string caption, string defaultString)
            : base(MessageBoxButtons.OKCancel, new Size(320, 320), caption)
            {
                this.defaultString = defaultString;

                this.ContainerControl.Controls.Add(messageLabel);
                this.ContainerControl.Controls.Add(textBox);

                messageLabel.Text = message;
                // The label spans the full container width; its height follows its preferred
                // height for the message text.
                messageLabel.Width = this.ContainerControl.ClientSize.Width;
                messageLabel.Height = messageLabel.PreferredHeight;

                textBox.Text = this.defaultString;
                // Places the text box one margin below the label.
                textBox.Top = messageLabel.Bottom + Margin.Top;
                textBox.Width = this.ContainerControl.ClientSize.Width;
                textBox.Height = textBox.PreferredHeight;

                // Uses the main form's terminal font when one is configured, and otherwise a
                // generic monospace font at the default control size and style.
                if (ApplicationConfig.MainForm.TerminalFont != null)
                {
                    textBox.Font = ApplicationConfig.MainForm.TerminalFont.GetFont();
                }
                else
                {
                    textBox.Font = new Font(FontFamily.GenericMonospace, Control.DefaultFont.Size, Control.DefaultFont.Style);
                }

                // Replaces the 320-pixel starting height with one fitted to the content. For
                // example, a label of 15, a text box of 20 and a button of 24 give 15 + 20 + 24 +
                // 8 + 8*3 = 91. The anchored container shrinks along with it.
                this.ClientSize = new Size(ClientSize.Width, messageLabel.Height + textBox.Height + AcceptButton.Height + Margin.Top + Margin.Bottom * 3);
            }

            /// <summary>
            /// InputBox で使用する TextBox を取得します。
            /// </summary>
            public TextBox TextBox
            {
                get { return textBox; }
            }
        }
    }
}
