/*
 * Shows a modal OK/Cancel dialog with one property-grid tab per config, titled with that config's
 * name. Each grid edits a clone, so Cancel leaves every config as it was. Only on OK does each
 * config take its clone's values and then get the parameterless Apply, in the order the configs
 * were passed.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Ralvovel.Dialogs
{
    /// <summary>
    /// Edits settings in property grids.
    /// </summary>
    public static class PropertyBox
    {
        /// <summary>
        /// One tab per config edits its clone; OK applies the clone to the config.
        /// </summary>
        public static DialogResult Show(params ConfigBase[] configs)
        {
            using (Dialog dialog = new Dialog())
            {
                TabControl tabControl = new TabControl();
                tabControl.Dock = DockStyle.Fill;
                ConfigBase[] clones = new ConfigBase[configs.Length];
                for (int i = 0; i < configs.Length; i++)
                {
                    // The grid is bound to this copy and never to the config itself, so a
                    // cancelled dialog just lets the clones go.
                    clones[i] = (ConfigBase)configs[i].Clone();
                    PropertyGrid grid = new PropertyGrid();
                    grid.Dock = DockStyle.Fill;
                    grid.SelectedObject = clones[i];
                    TabPage page = new TabPage(configs[i].Name);
                    page.Controls.Add(grid);
                    tabControl.TabPages.Add(page);
                }
                dialog.ContainerControl.Controls.Add(tabControl);

                DialogResult result = dialog.ShowDialog();
                if (result == DialogResult.OK)
                {
                    for (int i = 0; i < configs.Length; i++)
                    {
                        // The clone's edited values go into the config first, so the parameterless
                        // Apply on the next line works with the new settings.
                        configs[i].Apply(clones[i]);
                        configs[i].Apply();
                    }
                }
                return result;
            }
        }

        private class Dialog : DialogBase
        {
            public Dialog()
                : base(MessageBoxButtons.OKCancel, new Size(480, 480), Application.Name)
            {
            }
        }
    }
}
