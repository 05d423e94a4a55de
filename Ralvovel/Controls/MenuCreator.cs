/*
 * Builds WinForms tool strip items from a menu definition loaded from a file. Each MenuItem with
 * no text becomes a separator. Any other MenuItem becomes a menu item, which comes from a
 * registered ActionManager action when its action name resolves and is a plain item otherwise.
 * Layout settings are copied onto both kinds, and sub-item collections are built recursively into
 * drop-downs.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Ralvovel.Utilities;

namespace Ralvovel.Controls
{
	/// <summary>
	/// MenuCreator class that generate menu items from menu definition XML.
	/// </summary>
	public static class MenuCreator
	{
		public static ToolStripItem[] Create(string path, string defaultNamespace)
		{
			return Create(Ralvovel.Utilities.Serializer.Load<MenuItemCollection>(path), defaultNamespace);
		}
		
		static ToolStripItem[] Create(MenuItemCollection data, string defaultNamespace)
		{
			var items = new List<ToolStripItem>();
			foreach (var i in data) {
				// Only a null Text marks a separator; an empty string still yields a menu item.
				if (i.Text == null) {
					var s = new ToolStripSeparator();
					s.Alignment = i.Alignment;
					s.TextAlign = i.TextAlign;
					s.ImageAlign = i.ImageAlign;
					s.MergeIndex = i.MergeIndex;
					s.MergeAction = i.MergeAction;
					s.TextDirection = i.TextDirection;
					s.TextImageRelation = i.TextImageRelation;
					if (i.ToolTipText != null) {
						s.ToolTipText = i.ToolTipText;
					}
					items.Add(s);
				} else {
					System.Drawing.Image image = null;
					if (!String.IsNullOrEmpty(i.ImagePath)) {
						// An image that fails to load is reported in a message box, and the item
						// is built without an image, so one bad path does not stop the rest of the
						// menu.
						try {
							image = System.Drawing.Image.FromFile(i.ImagePath);
						} catch (Exception ex) {
							MessageBox.Show(ex.Message + "\n" + i.ImagePath, Application.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
						}
					}


					ToolStripMenuItem m;
					if (String.IsNullOrEmpty(i.Action)) {
						m = new ToolStripMenuItem(i.Text, image);
					} else {
						// An action name that is not registered under its namespace falls back to
						// a plain item carrying only text and image.
						var n = ActionManager.ParseActionName(i.Action, defaultNamespace);
						if (ActionManager.Namespace.ContainsKey(n.Namespace) &&
						    ActionManager.Namespace[n.Namespace].ContainsKey(n.ActionName)) {
							m = ActionManager.Namespace[n.Namespace][n.ActionName].GetMenuItem(i.Text, image);
						} else {
							m = new ToolStripMenuItem(i.Text, image);
						}
					}
					
					m.Alignment = i.Alignment;
					m.TextAlign = i.TextAlign;
					m.ImageAlign = i.ImageAlign;
					m.MergeIndex = i.MergeIndex;
					m.MergeAction = i.MergeAction;
					m.TextDirection = i.TextDirection;
					m.TextImageRelation = i.TextImageRelation;
					if (i.ToolTipText != null) {
						m.ToolTipText = i.ToolTipText;
					}

					// The same default namespace is passed down, so nested items resolve their
					// actions the same way as top-level ones.
					if (i.SubItems != null) {
						m.DropDownItems.AddRange(Create(i.SubItems, defaultNamespace));
					}
					items.Add(m);
				}
			}
			return items.ToArray();
		}
	}
}
