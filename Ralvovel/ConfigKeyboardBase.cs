/*
 * Shared base for keyboard configurations, fixing their collection item type to ConfigKeyboardItem
 * and their XML root to root.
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
    [Serializable, XmlRoot(ElementName = "root")]
    public abstract class ConfigKeyboardBase : ConfigCollectionBase<ConfigKeyboardItem>
    {
    }
}
