/*
 * ActionItem wraps a handler that runs either with caller-given arguments or with its stored
 * Arguments, and can be turned into a menu item. ActionNamespaceDictionary groups actions by
 * namespace and starts with three empty ones, so lookups of those keys never miss.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Ralvovel {
    public delegate void ActionEventHandler(object sender, ActionEventArgs e);

    public delegate ToolStripMenuItem CreateMenuItemCallback(object sender, CreateMenuItemArgs e);

    /// <summary>Actions by name.</summary>
    public class ActionItemDictionary : Dictionary<string, ActionItem> {
    }

    /// <summary>Action dictionaries by namespace; global, filer and renamer always exist.</summary>
    public class ActionNamespaceDictionary : Dictionary<string, ActionItemDictionary> {
        public const string KeyOfGlobal = "global";
        public const string KeyOfFiler = "filer";
        public const string KeyOfRenamer = "renamer";

        public ActionNamespaceDictionary() {
            Add(KeyOfGlobal, new ActionItemDictionary());
            Add(KeyOfFiler, new ActionItemDictionary());
            Add(KeyOfRenamer, new ActionItemDictionary());
        }
    }

    public class ActionItem {
        private ActionEventHandler handler;
        private CreateMenuItemCallback createMenuItem;

        public ActionItem(ActionEventHandler handler) : this(handler, null) {
        }

        /// <summary>
        /// createMenuItem may be null, and Arguments starts as an empty parameter list.
        /// </summary>
        public ActionItem(ActionEventHandler handler, CreateMenuItemCallback createMenuItem) {
            this.handler = handler;
            this.createMenuItem = createMenuItem;
            Arguments = new ActionEventArgs();
        }

        /// <summary>True for the actions of UserAction.xml.</summary>
        public bool IsUserAction { get; internal set; }

        /// <summary>The arguments Do() passes.</summary>
        public ActionEventArgs Arguments { get; internal set; }

        public void Do() {
            Do(null, Arguments);
        }

        /// <summary>
        /// The handler is called directly with the given sender and arguments, and nothing is
        /// caught here.
        /// </summary>
        public void Do(object sender, ActionEventArgs e) {
            handler(sender, e);
        }

        /// <summary>A menu item that runs the action; the callback, if any, builds it.</summary>
        public ToolStripMenuItem GetMenuItem(string text, Image image) {
            // The click ignores its own sender and event data and runs Do(), so the handler gets a
            // null sender and the stored Arguments.
            EventHandler clicked = delegate { Do(); };
            if (createMenuItem != null) {
                // The callback receives this item as sender and must attach ClickedEventHandler
                // itself for a click to run the action.
                return createMenuItem(this, new CreateMenuItemArgs(text, image, clicked));
            }
            return new ToolStripMenuItem(text, image, clicked);
        }
    }

    public class ActionEventArgs : EventArgs {
        public ActionEventArgs(params string[] parameters) {
            // Passing null for the params array stores an empty array, so Parameters is never
            // null.
            Parameters = parameters ?? new string[0];
        }

        public string[] Parameters { get; private set; }
    }

    public class CreateMenuItemArgs : EventArgs {
        public CreateMenuItemArgs(string text, Image image, EventHandler clickedEventHandler) {
            Text = text;
            Image = image;
            ClickedEventHandler = clickedEventHandler;
        }

        public string Text { get; private set; }

        public Image Image { get; private set; }

        public EventHandler ClickedEventHandler { get; private set; }
    }

    public class ActionNotFoundException : Exception {
        /// <summary>
        /// The message comes from the language resource with the action name filled in.
        /// </summary>
        public ActionNotFoundException(string name)
            : base(Resource.Language.Get("ActionNotFound", name)) {
        }
    }
}
