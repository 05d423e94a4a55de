/*
 * Builds a modal OK/Cancel dialog for choosing how files are sorted and grouped. The dialog has
 * one drop-down per enum setting and check boxes for directories-first and set-as-default, and
 * each control starts at the current value. On OK it returns a clone of the given comparer
 * carrying the chosen values and writes the grouping and default flag back through the ref
 * parameters. On Cancel it returns null and both ref parameters keep the values they came in with.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Ralvovel.Controls;
using Ralvovel.IO;
using Ralvovel.Utilities;

namespace Ralvovel.Dialogs
{
    /// <summary>
    /// Asks for a sort type: primary and secondary key and order, grouping, directories first, set as default.
    /// </summary>
    public static class Sort
    {
        /// <summary>
        /// Returns a new comparer built from comparer and the answers, or null when cancelled.
        /// </summary>
        public static FileInfoComparer Show(FileInfoComparer comparer, ref bool setAsDefault, ref FileGrouping grouping)
        {
            using (Dialog dialog = new Dialog())
            {
                TableLayoutPanel table = new TableLayoutPanel();
                table.Dock = DockStyle.Fill;
                // Controls flow left to right in three columns. The Primary and Secondary rows
                // each hold a label, a type and an order. The Grouping row holds a label, its
                // drop-down and the Directories first box. Set as default fills a last row of its
                // own.
                table.ColumnCount = 3;
                dialog.ContainerControl.Controls.Add(table);

                table.Controls.Add(new Label { Text = "Primary", AutoSize = true });
                ComboBox primaryType = AddComboBox(table, comparer.PrimaryComparisonType);
                ComboBox primaryOrder = AddComboBox(table, comparer.PrimaryOrder);
                table.Controls.Add(new Label { Text = "Secondary", AutoSize = true });
                ComboBox secondaryType = AddComboBox(table, comparer.SecondaryComparisonType);
                ComboBox secondaryOrder = AddComboBox(table, comparer.SecondaryOrder);
                table.Controls.Add(new Label { Text = "Grouping", AutoSize = true });
                ComboBox groupingBox = AddComboBox(table, grouping);
                CheckBox raiseDirectory = new CheckBox { Text = "Directories first", Checked = comparer.RaiseDirectory, AutoSize = true };
                table.Controls.Add(raiseDirectory);
                CheckBox isDefault = new CheckBox { Text = "Set as default", Checked = setAsDefault, AutoSize = true };
                table.Controls.Add(isDefault);
                // Spanning all three columns puts the check box on a full row instead of a single
                // cell.
                table.SetColumnSpan(isDefault, 3);

                // Returning here leaves setAsDefault and grouping untouched, since they are
                // assigned only after OK.
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return null;
                }

                // Starting from a clone keeps every comparer setting that the dialog does not show
                // and leaves the caller's comparer unchanged.
                FileInfoComparer result = (FileInfoComparer)comparer.Clone();
                result.PrimaryComparisonType = (FileInfoComparisonType)primaryType.SelectedItem;
                result.PrimaryOrder = (Order)primaryOrder.SelectedItem;
                result.SecondaryComparisonType = (FileInfoComparisonType)secondaryType.SelectedItem;
                result.SecondaryOrder = (Order)secondaryOrder.SelectedItem;
                result.RaiseDirectory = raiseDirectory.Checked;
                setAsDefault = isDefault.Checked;
                grouping = (FileGrouping)groupingBox.SelectedItem;
                return result;
            }
        }

        /// <summary>
        /// Adds a drop-down list of the values of value's enum, with value selected.
        /// </summary>
        private static ComboBox AddComboBox(Control parent, object value)
        {
            // The same helper serves every enum setting. The list is filled from the runtime type
            // of the boxed value, so the caller passes only the current value.
            ComboBox box = new ComboBox();
            // DropDownList forbids free text, so SelectedItem can only hold one of the listed enum
            // values, which the casts after OK rely on.
            box.DropDownStyle = ComboBoxStyle.DropDownList;
            foreach (object item in Enum.GetValues(value.GetType()))
            {
                box.Items.Add(item);
            }
            // The item is found by equality on the boxed enum, so a value of the same type and
            // number selects its entry.
            box.SelectedItem = value;
            parent.Controls.Add(box);
            return box;
        }

        private class Dialog : DialogBase
        {
            public Dialog()
                : base(MessageBoxButtons.OKCancel, new Size(400, 170), Application.Name)
            {
            }
        }
    }
}
