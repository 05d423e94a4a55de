/*
 * Holds an RGB color as three plain ints so it can be written to XML as r, g and b attributes and
 * turned back into a System.Drawing.Color when needed; alpha is never stored.
 */
using System;

using System.Drawing;

using Ralvovel.Utilities;
using System.Xml.Serialization;

namespace Ralvovel
{
    [Serializable, XmlRoot(ElementName = "color")]
    public class ConfigColor : ICloneable
    {
        /// <summary>
        /// With no arguments the color starts as the system window background, and this
        /// parameterless constructor is also what XmlSerializer uses when reading.
        /// </summary>
        public ConfigColor() :
            this(SystemColors.Window)
        {
        }

        public ConfigColor(Color color)
        {
            r = color.R;
            g = color.G;
            b = color.B;
        }

        public ConfigColor(int r, int g, int b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
        }

        public Color GetColor()
        {
            // FromArgb with three values gives an opaque color and throws ArgumentException if any
            // component was set outside 0 to 255.
            return Color.FromArgb(r, g, b);
        }

        #region ICloneable メンバ

        public object Clone()
        {
            return this.MemberwiseClone();
        }

        #endregion

        [XmlAttribute("r")]
        public int R
        {
            get { return r; }
            set { r = value; }
        }

        [XmlAttribute("g")]
        public int G
        {
            get { return g; }
            set { g = value; }
        }

        [XmlAttribute("b")]
        public int B
        {
            get { return b; }
            set { b = value; }
        }

        private int r;
        private int g;
        private int b;
    }
}
