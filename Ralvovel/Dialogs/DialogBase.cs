/*
 * Builds a fixed-size dialog that has an OK button, or OK and Cancel buttons, at the bottom right
 * and a container above them for the subclass's own controls. Every constructor calls
 * InitializeForm, which rejects other button sets. It then lays out the container and buttons
 * inside an 8-pixel margin and makes them the form's accept and cancel buttons. Subclasses add
 * their controls to ContainerControl after base construction. They can resize through
 * ContainerWidth and ContainerHeight, which change ClientSize so the anchored container and
 * buttons follow.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Ralvovel.Dialogs
{
    /// <summary>
    /// ダイアログの基礎クラスオブジェクトです。
    /// </summary>
    public abstract class DialogBase : Form
    {
        /// <summary>
        /// Created at field initialization so it exists before InitializeForm runs; InitializeForm
        /// anchors it on all four sides, so it stretches when ClientSize later changes.
        /// </summary>
        ContainerControl container = new ContainerControl();
        Button acceptButton;
        /// <summary>
        /// Stays null unless the dialog was built with OKCancel; the CancelButton property exposes
        /// this null as-is.
        /// </summary>
        Button cancelButton = null;
        MessageBoxButtons messageBoxButtons;

        /// <summary>
        /// Pixel sizes used in the layout arithmetic; margin becomes the form's Margin on every
        /// side and is read back through Margin below.
        /// </summary>
        private const int btnWidth = 80;
        private const int btnHeight = 24;
        private const int margin = 8;

        /// <summary>
        /// ダイアログの新しいインスタンスを初期化します。
        /// </summary>
        public DialogBase()
        {
            InitializeForm(MessageBoxButtons.OK, new Size(320, 340), "");
        }

        /// <summary>
        /// ダイアログの新しいインスタンスを初期化します。
        /// </summary>
        public DialogBase(MessageBoxButtons buttons)
        {
            InitializeForm(buttons, new Size(320, 240), "");
        }

        /// <summary>
        /// ダイアログの新しいインスタンスを初期化します。
        /// </summary>
        public DialogBase(Size size)
        {
            InitializeForm(MessageBoxButtons.OK, size, "");
        }

        /// <summary>
        /// ダイアログの新しいインスタンスを初期化します。
        /// </summary>
        public DialogBase(MessageBoxButtons buttons, Size size)
        {
            InitializeForm(buttons, size, "");
        }

        /// <summary>
        /// ダイアログの新しいインスタンスを初期化します。
        /// </summary>
        public DialogBase(MessageBoxButtons buttons, Size size, string title)
        {
            InitializeForm(buttons, size, title);
        }

        /// <summary>
        /// フォームを初期化します。
        /// </summary>
        /// <param name="buttons">表示するメッセージボックスボタン</param>
        /// <param name="size">フォームのクライアント領域のサイズ</param>
        /// <param name="title">フォームのタイトル</param>
        private void InitializeForm(MessageBoxButtons buttons, Size size, string title)
        {
            // Any button set other than OK or OKCancel, for example YesNo, throws before any
            // control is created.
            if (buttons != MessageBoxButtons.OK && buttons != MessageBoxButtons.OKCancel) throw new ArgumentException();

            // Paired with ResumeLayout at the end so the many size and position changes below are
            // laid out once.
            SuspendLayout();

            Font = SystemFonts.MessageBoxFont;
            Text = title;
            this.ClientSize = size;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Margin = new Padding(margin);
            // Lets the form see key presses before the focused child control; LogDisk.Dialog's
            // OnKeyDown depends on this for F5, Apps and Alt+Enter.
            this.KeyPreview = true;

            container.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
            container.Left = Margin.Left;
            container.Top = Margin.Top;
            // For a 320-pixel-wide client area the container is 320 - 8 - 8 = 304 pixels wide.
            container.Width = ClientSize.Width - Margin.Left - Margin.Right;
            this.Controls.Add(container);

            messageBoxButtons = buttons;

            acceptButton = new Button();
            this.Controls.Add(acceptButton);
            // Assigned through base because this class hides Form.AcceptButton with its own
            // Button-typed property; the base assignment is what makes Enter click OK.
            base.AcceptButton = acceptButton;

            if (buttons == MessageBoxButtons.OKCancel)
            {
                cancelButton = new Button();
                this.Controls.Add(cancelButton);
                // Through base for the same reason as AcceptButton; this is what makes Escape
                // close the dialog with Cancel.
                base.CancelButton = cancelButton;
            }

            acceptButton.Text = Resource.Language.Get("OkeyButton");
            acceptButton.Width = btnWidth;
            acceptButton.Height = btnHeight;
            acceptButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            // Bottom-aligned inside the margin: with a client height of 240 the button top is 240
            // - 8 - 24 = 208.
            acceptButton.Top = this.ClientSize.Height - this.Margin.Bottom - acceptButton.Height;
            acceptButton.DialogResult = DialogResult.OK;

            if (buttons == MessageBoxButtons.OKCancel)
            {
                cancelButton.Text = Resource.Language.Get("CancelButton");
                cancelButton.Width = btnWidth;
                cancelButton.Height = btnHeight;
                cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                cancelButton.Top = acceptButton.Top;
                cancelButton.DialogResult = DialogResult.Cancel;
                // For width 320, OK sits at 320 - 16 - 80 - 80 = 144 and Cancel at 320 - 8 - 80 =
                // 232, which leaves an 8-pixel gap between OK's right edge (224) and Cancel.
                acceptButton.Left = ClientSize.Width - Margin.Right * 2 - cancelButton.Width - acceptButton.Width;
                cancelButton.Left = ClientSize.Width - Margin.Right - cancelButton.Width;
            }
            else
            {
                acceptButton.Left = ClientSize.Width - Margin.Right - acceptButton.Width;
            }

            // For height 240 this gives 240 - 24 - 8 - 16 = 192, so the container ends at 200 and
            // leaves one margin above the buttons at 208.
            container.Height = ClientSize.Height - acceptButton.Height - Margin.Top - Margin.Bottom * 2;

            ResumeLayout();
        }

        /// <summary>
        /// メッセージボックスのボタンの組み合わせを取得します。
        /// </summary>
        public MessageBoxButtons MessageBoxButtons
        {
            get { return messageBoxButtons; }
        }

        /// <summary>
        /// ダイアログの受け入れボタン(OK)を取得します。
        /// </summary>
        public Button AcceptButton
        {
            get { return acceptButton; }
        }

        /// <summary>
        /// ダイアログのキャンセルボタンを取得します。
        /// </summary>
        /// <remarks>
        /// MessageBoxButtons.OKCancel で初期化されていない状態でアクセスすると null が返ります。
        /// </remarks>
        public Button CancelButton
        {
            get { return cancelButton; }
        }

        /// <summary>
        /// コンテナを取得します。
        /// </summary>
        public ContainerControl ContainerControl
        {
            get { return container; }
        }

        /// <summary>
        /// 任意のコントロールを配置する介在領域の幅を取得および指定します。
        /// </summary>
        public int ContainerWidth
        {
            get { return container.Width; }
            // Sets the client width rather than the container; the all-side anchor then stretches
            // the container. A value of 300 gives a client width of 316.
            set { ClientSize = new Size(Margin.Left + Margin.Right + value, ClientSize.Height); }
        }

        /// <summary>
        /// 任意のコントロールを配置する介在領域の高さを取得および指定します。
        /// </summary>
        public int ContainerHeight
        {
            get { return container.Height; }
            // Inverse of the container height formula in InitializeForm: a value of 192 gives 8*2
            // + 192 + 24 + 8 = 240.
            set { ClientSize = new Size(ClientSize.Width, Margin.Top * 2 + value + AcceptButton.Height + Margin.Bottom); }
        }
    }
}
