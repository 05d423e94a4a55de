/*
 * Loads the application-wide key bindings from GlobalKeyboard.xml, preferring the user's copy in
 * the config directory and falling back to the default directory when safe mode is on or the user
 * file is missing; Reload repeats Load.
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
    public class ConfigGlobalKeyboard : ConfigKeyboardBase, IReloadable
    {
        public override string Name
        {
            get { return Resource.Language.Get("GlobalKeyboardConfig"); }
        }

        public override void Load()
        {
            var file = StringEx.JoinPath(Resource.Path.ConfigDirectory, "GlobalKeyboard.xml");

            // Safe mode is checked first, so while it is on the user file is not even tested for
            // existence.
            if(!ApplicationConfig.Safe && System.IO.File.Exists(file))
            {
                Collection = Ralvovel.Utilities.XmlSerializer.Load<ConfigItemCollection>(file);
            }
            else
            {
                Collection = Ralvovel.Utilities.XmlSerializer.Load<ConfigItemCollection>(
                    StringEx.JoinPath(Resource.Path.DefaultConfigDirectory, "GlobalKeyboard.xml"));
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
