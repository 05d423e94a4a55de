/*
 * Hosts two Filer controls in the two panels of a SplitContainer and tracks which of them last
 * received the focus. Each filer's Enter event records it as active, highlights it and
 * unhighlights the other. When ToggleSplitterDistance is on, Enter also posts a resize with
 * BeginInvoke that mirrors the splitter so the entered filer gets the larger panel. ActiveFiler
 * and InactiveFiler expose that state, and OnGotFocus passes the focus on to the active filer.
 * Orientation and splitter settings come from ApplicationConfig.FilerOption at construction.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;

using Ralvovel.Utilities;

namespace Ralvovel.Controls {
    /// <summary>
    /// <see cref="DoubleWindowFiler"/> は、２つの<see cref="Filer"/> を保持する 
    /// <see cref="SplitContainer"/> サブクラスであり、<see cref="LeftFiler"/> 、及び 
    /// <see cref="RightFiler"/> で操作される <see cref="Filer"/> を保持します。
    /// </summary>
    /// <remarks>
    /// <see cref="DoubleWindowFiler"/> は Ralvovel 内で使用することを目的として作られたので、
    /// それ以外の目的で使用しても役には立ちません。
    /// <see cref="Controls.Filer"/>
    /// </remarks>
    public class DoubleWindowFiler: SplitContainer {

        /// <summary>
        /// Which panel's filer was entered last. Only Left and Right are assigned in this class;
        /// None maps to null in ActiveFiler and InactiveFiler.
        /// </summary>
        internal enum WhichFiler {
            None  =0,
            Left  =1,
            Right =2
        }

        private Filer leftFiler;
        private Filer rightFiler;
        /// <summary>
        /// Starts as Left, so ActiveFiler returns the left filer before either filer has been
        /// entered.
        /// </summary>
        private WhichFiler activatedFiler = WhichFiler.Left;
        private System.ComponentModel.IContainer container = new System.ComponentModel.Container();

        /// <summary>
        /// When set, entering a filer swaps the splitter so the entered filer's panel becomes the
        /// larger one.
        /// </summary>
        private bool toggleSplitterDistance;

        public DoubleWindowFiler(ConfigFilerForm data) {
            this.Initialize(data.LeftFilerPath, data.RightFilerPath, data.LeftNavigationLockPath, data.RightNavigationLockPath);
        }

        /// <summary>
        /// Both filer paths are required. Null or empty navigation lock paths are skipped and leave
        /// each filer's own setting. Layout is suspended while the panels, filers and splitter are
        /// set up.
        /// </summary>
        private void Initialize(string leftFilerPath, string rightFilerPath, string leftNavigationLockPath, string rightNavigationLockPath) {

            if(leftFilerPath == null || rightFilerPath == null) {
                throw new ArgumentNullException();
            }

            this.SuspendLayout();

            this.leftFiler = new Filer(leftFilerPath);
            this.rightFiler = new Filer(rightFilerPath);

            this.container.Add(leftFiler);
            this.container.Add(rightFiler);

            if(!string.IsNullOrEmpty(leftNavigationLockPath)) leftFiler.NavigationLockPath = leftNavigationLockPath;

            if(!string.IsNullOrEmpty(rightNavigationLockPath)) rightFiler.NavigationLockPath = rightNavigationLockPath;

            this.Orientation = ApplicationConfig.FilerOption.Orientation;

            this.BorderStyle = BorderStyle.None;
            this.TabStop     = false;
            this.Dock        = DockStyle.Fill;

            // Minimum sizes of 0 let the splitter move to either edge, so a panel can shrink to
            // nothing.
            this.Panel1MinSize = 0;
            this.Panel2MinSize = 0;
            this.Panel1.AutoScroll = true;
            this.Panel2.AutoScroll = true;

            this.Panel1.Controls.Add(this.leftFiler);
            this.Panel2.Controls.Add(this.rightFiler);

            this.leftFiler.Enter += LeftFilerEnterEventListener;
            this.rightFiler.Enter += RightFilerEnterEventListener;

            // The percentage is converted using the size the control has at this point.
            this.SplitterDistancePercentage = ApplicationConfig.FilerOption.SplitterDistancePercentage;
            this.ToggleSplitterDistance = ApplicationConfig.FilerOption.ToggleSplitterDistance;

            this.ResumeLayout();
            return;
        }


        /// <summary>
        /// Puts the splitter in the middle. Vertical orientation splits left and right, so the
        /// width is halved, otherwise the height; a width of 801 gives 400.
        /// </summary>
        public void DefaultSplitterDistance() {
            if(this.Orientation == Orientation.Vertical) {
                SplitterDistance = this.Width / 2;
            } else {
                SplitterDistance = this.Height / 2;
            }
        }

        // Mono gives the focus to the SplitContainer itself when a dialog closes: hand it on to the active filer
        protected override void OnGotFocus(EventArgs e) {
            base.OnGotFocus(e);
            ActiveFiler.Activate();
        }

        /// <summary>
        /// Marks the left filer active and highlights it. With toggling on, dropping onto it is
        /// turned off and the resize is posted to run after the Enter event has been handled;
        /// LeftFilerInvokeResize turns AllowDrop back on.
        /// </summary>
        private void LeftFilerEnterEventListener(object sender, EventArgs e) {

            this.ImeMode = ImeMode.Close;
            activatedFiler = WhichFiler.Left;
            leftFiler.Highlight();
            rightFiler.Unhighlight();

            if(this.toggleSplitterDistance) {
                this.leftFiler.AllowDrop = false;
                if(!IsDisposed && IsHandleCreated) {
                    BeginInvoke((MethodInvoker)this.LeftFilerInvokeResize);
                }
            }

            return;
        }

        /// <summary>
        /// Same as the left listener, but the whole body is skipped when the control is disposed or
        /// has no handle, and activatedFiler then stays unchanged.
        /// </summary>
        private void RightFilerEnterEventListener(object sender, EventArgs e) {

            if(!IsDisposed && IsHandleCreated) {

                this.ImeMode = ImeMode.Close;
                activatedFiler = WhichFiler.Right;
                rightFiler.Highlight();
                leftFiler.Unhighlight();

                if(toggleSplitterDistance) {
                    this.rightFiler.AllowDrop = false;
                    if(!IsDisposed && IsHandleCreated) {
                        BeginInvoke((MethodInvoker)this.RightFilerInvokeResize);
                    }
                }
            }
            
            return;
        }

        /// <summary>
        /// Mirrors the splitter when the left panel is the smaller one. With width 800 and distance
        /// 240 the new distance is 800 - 240 = 560, so the left panel becomes the larger. It runs
        /// later through BeginInvoke, so it checks again that the control is still alive.
        /// </summary>
        private void LeftFilerInvokeResize() {
            if(!IsDisposed && IsHandleCreated) {
                if(this.Orientation == Orientation.Vertical) {
                    if(Panel1.Width < Panel2.Width) {
                        SplitterDistance = this.Width - SplitterDistance;
                    }
                } else {
                    if(Panel1.Height < Panel2.Height) {
                        SplitterDistance = this.Height - SplitterDistance;
                    }
                }
                this.leftFiler.AllowDrop = true;
            }
            return;
        }

        /// <summary>
        /// Mirror image of LeftFilerInvokeResize for the right panel: with width 800 and distance
        /// 560 the new distance is 240.
        /// </summary>
        private void RightFilerInvokeResize() {
            if(!IsDisposed && IsHandleCreated) {
                if(Orientation == Orientation.Vertical) {
                    if(Panel2.Width < Panel1.Width) {
                        SplitterDistance = Width - SplitterDistance;
                    }
                } else {
                    if(Panel2.Height < Panel1.Height) {
                        SplitterDistance = Height - SplitterDistance;
                    }
                }
                this.rightFiler.AllowDrop = true;
            }
            return;
        }

        /// <summary>
        /// <see cref="Control.Parent"/> がインスタンスの場合、<see cref="DoubleWindowFiler"/> であれば
        /// <see cref="Control.Parent"/> をキャストして返します。インスタンスでない場合は、<see langword="null"/> を返します。
        /// </summary>
        /// <param name="filer">インスタンス</param>
        /// <returns>
        /// <see cref="Control.Parent"/> が <see cref="DoubleWindowFiler"/> インスタンスであれば それをキャストして返し、<br/>
        /// インスタンスでない場合は、<see langword="null"/> を返します。
        /// </returns>
        public static DoubleWindowFiler GetDoubleWindowFiler(Filer filer) {
            // A filer's Parent is the panel it sits in, and that panel's Parent is the
            // SplitContainer; as yields null when that is not a DoubleWindowFiler.
            return filer.Parent.Parent as DoubleWindowFiler;
        }


        /// <summary><see cref="DoubleWindowFiler"/> の左側に配置されている <see cref="Filer"/> を取得します。</summary>
        /// <value>
        /// <see cref="DoubleWindowFiler"/> の左側に配置されている <see cref="Filer"/>。
        /// </value>
        public Filer LeftFiler {
            get {
                return this.leftFiler;
            }
        }

        /// <summary><see cref="DoubleWindowFiler"/> の右側に配置されている <see cref="Filer"/> を取得します。</summary>
        /// <value>
        /// <see cref="DoubleWindowFiler"/> の右側に配置されている <see cref="Filer"/>。
        /// </value>
        public Filer RightFiler {
            get {
                return this.rightFiler;
            }
        }

        /// <summary><see cref="DoubleWindowFiler"/> に配置されている <see cref="Filer"/> のうち、入力焦点が存在する方を表す <see cref="Filer"/> のインスタンスを取得します。</summary>
        /// <value>入力焦点が存在する方を表す <see cref="Filer"/> のインスタンス。存在しなければ<see langword="null"/>。</value>
        public Filer ActiveFiler {
            get {
                switch(this.activatedFiler) {
                    case WhichFiler.Left: return this.leftFiler;
                    case WhichFiler.Right: return this.rightFiler;
                    default: return null;  // WhichFiler.None
                }
            }
        }

        /// <summary><see cref="DoubleWindowFiler"/> に配置されている <see cref="Filer"/> のうち、入力焦点が存在しない方を表す<see cref="Filer"/> のインスタンスを取得します。</summary>
        /// <value>入力焦点が存在しない方を表す <see cref="Filer"/> のインスタンス。存在しなければ<see langword="null"/>。</value>
        public Filer InactiveFiler {
            get {
                switch(activatedFiler) {
                    case WhichFiler.Left: return rightFiler;
                    case WhichFiler.Right: return leftFiler;
                    default: return null;  // WhichFiler.None
                }
            }
        }

        /// <summary>
        /// Share of the width (Vertical) or of the height taken by the first panel, truncated:
        /// distance 300 of width 800 gives 37. A zero size reports 50.
        /// </summary>
        public int SplitterDistancePercentage {
            get {
                return (int)((this.Orientation == Orientation.Vertical) ?
                    ((this.Width > 0) ? SplitterDistance * 100.0 / this.Width : 50.0 /* default */)
                    : ((this.Height > 0) ? SplitterDistance * 100.0 / this.Height : 50.0));
            }
            // Converts back with the current size and truncates: 37 of width 800 gives 296, so a
            // get followed by a set can move the splitter slightly.
            set {
                SplitterDistance = (int)((this.Orientation == Orientation.Vertical) ?
                    ((double)this.Width * value / 100.0)
                    : ((double)this.Height * value / 100.0));
            }
        }


        public bool ToggleSplitterDistance {
            get { return this.toggleSplitterDistance; }
            set { this.toggleSplitterDistance = value; }
        }
    }
}
