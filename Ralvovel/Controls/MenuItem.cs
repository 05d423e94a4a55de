/*
 * Defines the XML shape of a menu definition. A root element holds item elements, each item keeps
 * its settings in attributes, and nested item elements become its sub-items. Attributes that are
 * left out keep the field defaults: centered text, image at middle left, horizontal text, and
 * image before text.
 */
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Serialization;
using Ralvovel.Utilities;
using Ralvovel.IO;

namespace Ralvovel.Controls
{
	/// <summary>
	/// Serves as the document root element and, through MenuItem.SubItems, as the list of nested
	/// item children.
	/// </summary>
	[Serializable]
	[XmlType("subitems")]
	[XmlRoot(ElementName="root")]
	public class MenuItemCollection : Collection<MenuItem>
	{
		public MenuItemCollection() : base()
		{
		}
	}
	
	[Serializable]
	[XmlRoot(ElementName="item")]
	[XmlType("item")]
	public class MenuItem
	{
		/// <summary>
		/// A missing text attribute leaves this null, which MenuCreator turns into a separator
		/// instead of a menu item.
		/// </summary>
		[XmlAttribute("text")]  public string     Text                { get { return text; }                 set { text = value; }}
		/// <summary>
		/// Passed to ActionManager.ParseActionName by MenuCreator; when empty or missing, a plain
		/// item with no action is built.
		/// </summary>
		[XmlAttribute("action")]public string     Action              { get { return action; }               set { action = value; }}
		[XmlAttribute("index")] public int        MergeIndex          { get { return mergeIndex; }           set { mergeIndex = value; }}
		[XmlAttribute("merge")] public MergeAction MergeAction        { get { return mergeAction; }          set { mergeAction = value; }}
		[XmlAttribute("image")] public string     ImagePath           { get { return imagePath; }            set { imagePath = value; }}
		[XmlAttribute("align")] public ContentAlignment TextAlign     { get { return textAlign; }            set { textAlign = value; }}
		[XmlAttribute("imagealign")] public ContentAlignment ImageAlign { get { return imageAlign; } 		 set { imageAlign = value; }}
		[XmlAttribute("alignment")] public ToolStripItemAlignment Alignment { get { return alignment; }      set { alignment = value; }}
		[XmlAttribute("direction")] public ToolStripTextDirection TextDirection { get { return textDirection; } set { textDirection = value; }}
		[XmlAttribute("textimagerelation")]   public TextImageRelation TextImageRelation { get { return textImageRelation; }  set { textImageRelation = value; }}
		[XmlAttribute("title")] public string     ToolTipText         { get { return toolTipText; }          set { toolTipText = value; }}
		/// <summary>
		/// Item elements nested directly under this item are gathered here and become MenuCreator's
		/// drop-down items.
		/// </summary>
		[XmlElement("item")]    public MenuItemCollection SubItems    { get { return subItems; }             set { subItems = value; }}
		
		string text;
		string action;
		/// <summary>
		/// Fields without an initializer take the zero value of their type: merge index 0,
		/// MergeAction.Append and ToolStripItemAlignment.Left.
		/// </summary>
		int mergeIndex;
		MergeAction mergeAction;
		string imagePath;
		ContentAlignment textAlign = ContentAlignment.MiddleCenter;
		ContentAlignment imageAlign = ContentAlignment.MiddleLeft;
		ToolStripItemAlignment alignment;
		ToolStripTextDirection textDirection = ToolStripTextDirection.Horizontal;
		TextImageRelation textImageRelation = TextImageRelation.ImageBeforeText;
		string toolTipText;
		MenuItemCollection subItems;
		
		public MenuItem()
		{
		}
	}
}
