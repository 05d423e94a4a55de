/*
 * Keeps the list of filer coloring rules, each pairing a column and a file pattern with foreground
 * and background colors, and moves that list between XML and memory. Load reads the user's
 * FilerColors.xml unless safe mode is on or the file is missing, in which case the copy in the
 * default config directory is read instead. Save always writes to the user config directory, so a
 * later Load in normal mode picks up what was saved. Reload is just Load.
 */
using System;
using System.Windows.Forms;

using System.Management.Automation;
using System.Management.Automation.Runspaces;

using Ralvovel.Utilities;
using Ralvovel.Forms;
using Ralvovel.Controls;
using Ralvovel.IO;

using System.Xml.Serialization;

namespace Ralvovel
{
    public class ConfigFilerColors : ConfigCollectionBase<ConfigFilerColorItem>, IReloadable
    {
        public override string Name
        {
            get { return Resource.Language.Get("FilerColors"); }
        }

        public override void Load()
        {
            var file = StringEx.JoinPath(Resource.Path.ConfigDirectory, "FilerColors.xml");

            // Safe mode is tested first, so it forces the default file even when a user file
            // exists.
            if(!ApplicationConfig.Safe && System.IO.File.Exists(file))
            {
                Collection =
                    Ralvovel.Utilities.XmlSerializer.Load<ConfigItemCollection>(file);
            }
            else
            {
                Collection =
                    Ralvovel.Utilities.XmlSerializer.Load<ConfigItemCollection>(
                        StringEx.JoinPath(Resource.Path.DefaultConfigDirectory, "FilerColors.xml"));
            }

            // TrimExcess only drops spare capacity left after deserialization; the items
            // themselves are unchanged.
            Collection.TrimExcess();
        }

        public override void Save()
        {
            Ralvovel.Utilities.XmlSerializer.Save(
                Collection, Resource.Path.ConfigDirectory + System.IO.Path.DirectorySeparatorChar + "FilerColors.xml");
        }

        public void Reload()
        {
            Load();
        }
    }

    /// <summary>
    /// One coloring rule: ForeColor, BackColor, Column and Pattern are child elements and stay null
    /// until set or read from XML, while UseItemStyleForSubItems is an attribute that defaults to
    /// false.
    /// </summary>
    [Serializable, XmlRoot(ElementName = "item"), XmlType("item")]
    public class ConfigFilerColorItem : ConfigItemBase
    {
        [XmlAttribute("useitemstyleforsubitems")]
        public bool UseItemStyleForSubItems
        {
            get { return useItemStyleForSubItems; }
            set { useItemStyleForSubItems = value; }
        }

        [XmlElement(ElementName = "forecolor")]
        public ConfigColor ForeColor
        {
            get { return foreColor; }
            set { foreColor = value; }
        }

        [XmlElement(ElementName = "backcolor")]
        public ConfigColor BackColor
        {
            get { return backColor; }
            set { backColor = value; }
        }

        [XmlElement(ElementName = "column")]
        public Ralvovel.Controls.Column Column
        {
            get { return column; }
            set { column = value; }
        }

        [XmlElement(ElementName = "pattern")]
        public FilePattern Pattern
        {
            get { return pattern; }
            set { pattern = value; }
        }

        private bool useItemStyleForSubItems;
        private ConfigColor foreColor;
        private ConfigColor backColor;
        private Column column;
        private FilePattern pattern;
    }
}
