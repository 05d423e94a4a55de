/*
 * One key binding: an action name paired with a Keys value, stored as the action and keys
 * attributes of an item element.
 */
using System;
using System.Windows.Forms;

using System.Management.Automation;
using System.Management.Automation.Runspaces;

using Ralvovel.Utilities;
using Ralvovel.Forms;
using Ralvovel.Controls;

using System.Xml.Serialization;

namespace Ralvovel
{
    [Serializable, XmlType("item"), XmlRoot(ElementName = "item")]
    public class ConfigKeyboardItem : ConfigItemBase
    {
        /// <summary>
        /// XmlSerializer uses this parameterless constructor when reading items; the action name
        /// then stays null and the keys stay at Keys.None.
        /// </summary>
        public ConfigKeyboardItem() { }

        public ConfigKeyboardItem(string actionName, Keys keyData)
        {
            this.actionName = actionName;
            this.keys = keyData;
        }

        [XmlAttribute("action")]
        public string ActionName
        {
            get { return actionName; }
            set { actionName = value; }
        }

        [XmlAttribute("keys")]
        public Keys Keys
        {
            get { return keys; }
            set { keys = value; }
        }

        private string actionName;
        private Keys keys;
    }
}
