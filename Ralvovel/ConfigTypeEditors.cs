/*
 * Provides modal property-grid editors for colour, font and sort settings. Each opens a dialog and
 * returns a new value on OK, or the unchanged one otherwise. The sort editor also writes the
 * chosen grouping into the ConfigFilerOption being edited.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Windows.Forms;
using Ralvovel.Controls;
using Ralvovel.IO;

namespace Ralvovel
{
	/// <summary>Edits a ConfigColor with a ColorDialog.</summary>
	public class ConfigColorTypeEditor : UITypeEditor
	{
		public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
		{ return UITypeEditorEditStyle.Modal; }

		public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
		{
			using(var dialog = new ColorDialog())
			{
				var color = value as ConfigColor;
				if(color != null)
				{ dialog.Color = color.GetColor(); }
				// A fresh ConfigColor is returned instead of changing the old one.
				return dialog.ShowDialog() == DialogResult.OK ? new ConfigColor(dialog.Color) : value;
			}
		}
	}


	/// <summary>Edits a ConfigFont with a FontDialog.</summary>
	public class ConfigFontTypeEditor : UITypeEditor
	{
		public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
		{ return UITypeEditorEditStyle.Modal; }

		public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
		{
			using(var dialog = new FontDialog())
			{
				var font = value as ConfigFont;
				// Without a ConfigFont, the dialog starts from the system default font.
				dialog.Font = font != null ? font.GetFont() : SystemFonts.DefaultFont;
				return dialog.ShowDialog() == DialogResult.OK ? new ConfigFont(dialog.Font) : value;
			}
		}
	}


	/// <summary>Edits a FileInfoComparer with the Sort dialog; the grouping goes to the edited ConfigFilerOption.</summary>
	public class SortTypeEditor : UITypeEditor
	{
		public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
		{ return UITypeEditorEditStyle.Modal; }

		public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
		{
			// context.Instance is the object whose property is being edited, and grouping is read
			// from and written to it only when it is a ConfigFilerOption.
			var option = context != null ? context.Instance as ConfigFilerOption : null;
			bool setAsDefault = false;
			FileGrouping grouping = option != null ? option.Grouping : FileGrouping.None;
			// setAsDefault is filled by the dialog but not used afterwards.
			var comparer = Dialogs.Sort.Show((FileInfoComparer)value, ref setAsDefault, ref grouping);
			// A null comparer returns the old value and leaves the grouping untouched.
			if(comparer == null)

				return value;
			if(option != null)
			{ option.Grouping = grouping; }
			return comparer;
		}
	}
}
