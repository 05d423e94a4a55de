/*
 * Loads the filer's key bindings from FilerKeyboard.xml, choosing the user's copy in the config
 * directory unless safe mode is on or that file is absent, and the default directory's copy
 * otherwise; Reload repeats Load.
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
    public class ConfigFilerKeyboard : ConfigKeyboardBase, IReloadable
    {
        public override string Name
        {
            get { return Resource.Language.Get("FilerKeyboardConfig"); }
        }

        public override void Load()
        {
            // The user path is built twice, once for the existence check and once for the read, so
            // both expressions must stay identical or the check would test a different file than
            // the one loaded.
            if(!ApplicationConfig.Safe && System.IO.File.Exists(
                Resource.Path.ConfigDirectory + System.IO.Path.DirectorySeparatorChar + "FilerKeyboard.xml"))
            {
                Collection = Ralvovel.Utilities.XmlSerializer.Load<ConfigItemCollection>(
                    Resource.Path.ConfigDirectory + System.IO.Path.DirectorySeparatorChar + "FilerKeyboard.xml");
            }
            else
            {
                Collection = Ralvovel.Utilities.XmlSerializer.Load<ConfigItemCollection>(
                    Resource.Path.DefaultConfigDirectory + System.IO.Path.DirectorySeparatorChar + "FilerKeyboard.xml");
            }
        }

        public override void Save()
        {
            throw new NotImplementedException();
        }

        public void Reload()
        {
            Load();
        }
    }
}
