/*
 * Keeps every action in one shared namespace dictionary and resolves command lines against it.
 * LoadActions lets the three forms register their built-in actions before reading the user's file,
 * whose entries replace same-named ones. Refresh drops only the user entries and reads the file
 * again. A line is split into words: the first word picks the action and the rest become its
 * parameters.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;

using Ralvovel.Forms;
using Ralvovel.Utilities;

namespace Ralvovel {
    /// <summary>Registers the named actions and runs them.</summary>
    public static class ActionManager {
        public static ActionNamespaceDictionary Namespace { get; } = new ActionNamespaceDictionary();

        public static ActionItemDictionary Global {
            get { return Namespace[ActionNamespaceDictionary.KeyOfGlobal]; }
        }

        public static ActionItemDictionary Renamer {
            get { return Namespace[ActionNamespaceDictionary.KeyOfRenamer]; }
        }

        public static void LoadActions() {
            // User actions are read last, so they win over built-ins of the same name.
            MainForm.AssignActions();
            FilerForm.AssignActions();
            RenameForm.AssignActions();
            LoadUserActions();
        }

        /// <summary>Removes the user actions and reads UserAction.xml again.</summary>
        public static void Refresh() {
            foreach (ActionItemDictionary actions in Namespace.Values) {
                // The names are copied with ToArray first, since removing from a dictionary while
                // enumerating it throws.
                foreach (string name in actions.Where(p => p.Value.IsUserAction).Select(p => p.Key).ToArray()) {
                    actions.Remove(name);
                }
            }
            LoadUserActions();
        }

        // <root><item name="my-action" namespace="global">!action args</item></root>;
        // a missing or unknown namespace is global, the leading '!' is optional.
        private static void LoadUserActions() {
            string file = StringEx.JoinPath(Resource.Path.RalvovelAppDataDirectory, Resource.Path.UserAction);
            if (!File.Exists(file)) {
                return;
            }
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            foreach (XmlElement item in doc.DocumentElement.GetElementsByTagName("item")) {
                // TrimStart removes every leading '!', so "  !copy a b " becomes "copy a b".
                string line = item.InnerText.Trim().TrimStart('!');
                // An empty or unknown namespace attribute falls back to Global, and a repeated
                // name keeps the last item. The handler ignores its arguments and runs the whole
                // line through DoAction in the global namespace.
                ActionItemDictionary actions;
                (Namespace.TryGetValue(item.GetAttribute("namespace"), out actions) ? actions : Global)[item.GetAttribute("name")] =
                    new ActionItem(delegate { DoAction(line); }) { IsUserAction = true, Arguments = new ActionEventArgs(line) };
            }
        }

        /// <summary>Returns the action mapped to keys, or null.</summary>
        public static string GetActionNameByKeys(ConfigKeyboardBase keyboard, Keys keys) {
            ConfigKeyboardItem item = keyboard.FirstOrDefault(i => i.Keys == keys);
            return item != null ? item.ActionName : null;
        }

        /// <summary>Runs a line "[ns:]name [arg "arg 2" ...]" in the global namespace.</summary>
        public static void DoAction(string line) {
            DoAction(line, ActionNamespaceDictionary.KeyOfGlobal, null);
        }

        public static void DoAction(string line, string defaultNamespace, object sender) {
            string[] words = StringEx.ParseCommandLineString(line);
            // With no words the raw line is used as the name, so an empty line ends in
            // ActionNotFoundException.
            DoAction(words.Length > 0 ? words[0] : line, defaultNamespace, sender, new ActionEventArgs(words.Skip(1).ToArray()));
        }

        /// <summary>Runs action ("[ns:]name") from its namespace, else from global.</summary>
        public static void DoAction(string action, string defaultNamespace, object sender, ActionEventArgs e) {
            var name = ParseActionName(action, defaultNamespace);
            ActionItemDictionary actions;
            ActionItem item;
            // The given namespace is tried first, then Global. "filer:copy" runs the filer copy if
            // there is one, else the global copy, and an unknown namespace also falls back to
            // Global.
            if ((Namespace.TryGetValue(name.Namespace, out actions) && actions.TryGetValue(name.ActionName, out item))
                || Global.TryGetValue(name.ActionName, out item)) {
                item.Do(sender, e);
            }
            else {
                throw new ActionNotFoundException(action);
            }
        }

        /// <summary>Splits "ns:name"; without a prefix the namespace is defaultNamespace.</summary>
        public static (string Namespace, string ActionName) ParseActionName(string action, string defaultNamespace) {
            // Only the first ':' splits, so "a:b:c" gives namespace "a" and name "b:c".
            int i = action.IndexOf(':');
            return i < 0 ? (defaultNamespace, action) : (action.Substring(0, i), action.Substring(i + 1));
        }
    }
}
