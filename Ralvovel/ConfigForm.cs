/*
 * Records a window's position, size and state; one constructor captures them from a live Form, the
 * other supplies fixed starting values.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;
using Ralvovel.Utilities;
using Ralvovel.Controls;
using System.Xml.Serialization;

namespace Ralvovel
{
    [Serializable]
    public class ConfigForm : ConfigBase
    {
        /// <summary>
        /// These assignments run after the field initializers, so a default-built instance starts
        /// at (60, 60) with size 480 x 320, not at the 64, 64 and 640 x 480 given on the fields.
        /// </summary>
        public ConfigForm()
        {
            Location = new Point(60, 60);
            Size = new Size(480, 320);
            WindowState = FormWindowState.Normal;
        }

        public ConfigForm(Form form)
        {
            // For any state other than Normal the bounds come from RestoreBounds, so a maximized
            // form whose restore bounds are (100, 80, 800, 600) stores Location (100, 80) and Size
            // 800 x 600 instead of its maximized area.
            WindowState = form.WindowState;

            if(WindowState == FormWindowState.Normal)
            {
                Location = form.Location;
                Size = form.Size;
            }
            else
            {
                var r = form.RestoreBounds;
                Location = new Point(r.Left, r.Top);
                Size = new Size(r.Width, r.Height);
            }
        }

        public override string Name
        {
            get { throw new NotImplementedException(); }
        }

        public override void Load()
        {
            throw new NotImplementedException();
        }

        public override void Save()
        {
            throw new NotImplementedException();
        }

        [Description("LocationDescription"), Category("WindowCategory")]
        public Point Location
        {
            get { return location; }
            set { location = value; }
        }

        [Description("SizeDescription"), Category("WindowCategory")]
        public Size Size
        {
            get { return size; }
            set { size = value; }
        }

        [Description("WidthStateDescription"), Category("WindowCategory"), DefaultValue(FormWindowState.Normal)]
        public FormWindowState WindowState
        {
            get { return windowState; }
            set { windowState = value; }
        }

        private FormWindowState windowState;
        private Point location = new Point(64, 64);
        private Size size = new Size(640, 480);
    }
}
