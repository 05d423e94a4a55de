/*
 * Expands "$(name:arg:...)" macros inside a string by calling callbacks registered under
 * case-insensitive names in a shared dictionary that the static constructor fills. Expand scans
 * left to right, finds each macro's matching ')' while counting nested "$(", splits its body on
 * top-level ':' with SplitMacroParameters, expands each piece recursively and then calls the macro
 * named by the first piece. A macro may set Cancel on its ReplacementMacroArgs; the whole
 * expansion then returns null, which callers take as a signal to abandon their work. The built-in
 * macros read filers, paths, dialogs, the clipboard, environment variables and apply text
 * transforms; MacroDictionary lets other code register more.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Text.RegularExpressions;

using Ralvovel.Controls;
using Ralvovel.Dialogs;
using Ralvovel.Forms;
using Ralvovel.Remoting;
using Ralvovel.Utilities;
using Ralvovel.IO;

namespace Ralvovel
{
	/// <summary>
	/// 置換マクロを展開するクラス
	/// </summary>
    public static class ReplacementMacro
    {
        /// <summary>
        /// 置換マクロを管理するクラスを表します。
        /// </summary>
        private static ReplacementMacroDictionary macroDictionary;

        /// <summary>
        /// ReplacementMacroクラスの静的メンバーを初期化します。
        /// </summary>
        static ReplacementMacro()
        {
            // OrdinalIgnoreCase makes $(filer:...) and $(Filer:...) find the same entry; option
            // words inside each macro are matched after ToLower instead.
            macroDictionary = new ReplacementMacroDictionary(StringComparer.OrdinalIgnoreCase);
            AssignMacros();
        }

        /// <summary>
        /// 置換マクロを展開します。
        /// </summary>
        /// <param name="source">展開するソース文字列</param>
        /// <returns>展開された文字列</returns>
        public static string Expand(string source)
        {
            StringBuilder result = new StringBuilder(source);

            // i is moved past each replacement so inserted text is never scanned again; a macro
            // whose result contains "$(" stays literal.
            for (int i = 0; i < result.Length; i++)
            {
                int parenthesisStart = -1;

                if (result[i] == '$' && i + 1 < result.Length && result[i + 1] == '(')
                    parenthesisStart = i;

                if (parenthesisStart != -1)
                {
                    int parenthesisEnd = -1;
                    // Only "$(" opens a level while every ')' closes one, so a bare '(' does not
                    // nest: in "$(Echo:f(x))" the macro body ends at the first ')', and
                    // $(EndParenthesis) is needed for a literal ')'.
                    int level = 1;

                    for (int j = parenthesisStart + 2; j < result.Length; j++)
                    {
                        switch (result[j])
                        {
                            case '$':
                                if (j + 1 < result.Length && result[j + 1] == '(')
                                    level++;
                                break;

                            case ')':
                                level--;
                                break;
                        }

                        if (level == 0)
                        {
                            parenthesisEnd = j;
                            break;
                        }
                    }

                    // An unmatched "$(" stops scanning altogether, leaving it and everything after
                    // it unexpanded.
                    if (parenthesisEnd <= parenthesisStart)
                        break;

                    // Example: "$(Path:name:C$(:)\a.txt)" splits into Path, name and C$(:)\a.txt;
                    // the nested $(:) expands to ':' so the path becomes C:\a.txt and the result
                    // is a.txt. A colon written directly would have split the path in two.
                    string[] parameters = SplitMacroParameters(result.ToString().Substring(parenthesisStart + 2, parenthesisEnd - parenthesisStart - 2));

                    for (int j = 0; j < parameters.Length; j++)
                    {
                        parameters[j] = Expand(parameters[j]);

                        // A cancelled inner macro cancels the outer expansion as well.
                        if (parameters[j] == null)
                            return null;
                    }

                    string replacement = null;

                    ReplacementMacroItem item;

                    // Unknown names, and macros that return null without cancelling, leave the
                    // macro text in place; scanning resumes one character later, so inner macros
                    // are then expanded where they stand.
                    if (macroDictionary.TryGetValue(parameters[0], out item))
                    {
                        ReplacementMacroArgs args = new ReplacementMacroArgs(parameters);

                        replacement = item.Expand(args);

                        if (args.Cancel)
                            return null;
                    }

                    if (replacement != null)
                    {
                        // Example: replacing "$(ToUpper:ab)" found at index 4 with "AB" sets i to
                        // 5, and the loop's i++ continues at 6, just past the inserted text.
                        result.Remove(parenthesisStart, parenthesisEnd - parenthesisStart + 1);
                        result.Insert(parenthesisStart, replacement);
                        // ループ変数修正
                        i = parenthesisStart + replacement.Length - 1;
                    }
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Splits on ':' only at nesting level zero, so colons inside nested $(...) stay with their
        /// argument. The result always has at least one element: "" gives one empty piece and ":"
        /// gives two, which is how $(:) reaches MacroColon.
        /// </summary>
        private static string[] SplitMacroParameters(string source)
        {
            List<string> result = new List<string>();

            int level = 0;
            int startIndex = 0;

            for (int i = 0; i < source.Length; i++)
            {
                switch (source[i])
                {
                    case '$':
                        if (i + 1 < source.Length && source[i + 1] == '(')
                            level++;
                        break;

                    case ')':
                        level--;
                        break;

                    case ':':
                        if (level == 0)
                        {
                            result.Add(source.Substring(startIndex, i - startIndex));
                            startIndex = i + 1;
                        }
                        break;
                }
            }

            result.Add(source.Substring(startIndex));

            return result.ToArray();
        }

        #region プロパティ

        /// <summary>
        /// 置換マクロを管理するクラスを取得します。
        /// </summary>
        public static ReplacementMacroDictionary MacroDictionary
        {
            // Returns the live dictionary, so entries added through it become macro names for
            // every later Expand call.
            get { return macroDictionary; }
        }

        #endregion

        #region マクロ群の定義

        /// <summary>
        /// A duplicate name here would make Dictionary.Add throw during type initialization. The
        /// empty name serves $(:), and "$Parenthesis" is reached by $($Parenthesis), whose body
        /// contains no "$(" and so does not nest.
        /// </summary>
        private static void AssignMacros()
        {
            macroDictionary.Add("Global", new ReplacementMacroItem(MacroGlobal));
            macroDictionary.Add("Filer", new ReplacementMacroItem(MacroFiler));
            macroDictionary.Add("Dialog", new ReplacementMacroItem(MacroDialog));
            macroDictionary.Add("Path", new ReplacementMacroItem(MacroPath));
            macroDictionary.Add("Replace", new ReplacementMacroItem(MacroReplace));
            macroDictionary.Add("RegExp", new ReplacementMacroItem(MacroRegExp));
            macroDictionary.Add("Echo", new ReplacementMacroItem(MacroEcho));
            macroDictionary.Add("Expand", new ReplacementMacroItem(MacroExpand));
            macroDictionary.Add("Env", new ReplacementMacroItem(MacroEnv));
            macroDictionary.Add("Clipboard", new ReplacementMacroItem(MacroClipboard));
            macroDictionary.Add("ToLower", new ReplacementMacroItem(MacroToLower));
            macroDictionary.Add("ToUpper", new ReplacementMacroItem(MacroToUpper));
            macroDictionary.Add("ToCamel", new ReplacementMacroItem(MacroToCamel));
            macroDictionary.Add("", new ReplacementMacroItem(MacroColon));
            macroDictionary.Add("$Parenthesis", new ReplacementMacroItem(MacroParenthesis));
            macroDictionary.Add("EndParenthesis", new ReplacementMacroItem(MacroEndParenthesis));
        }

        /// <summary>
        /// Returns application and configuration directories chosen by the second piece, as in
        /// $(Global:exedir); unknown selectors yield null, which leaves the macro unexpanded.
        /// </summary>
        private static string MacroGlobal(ReplacementMacroArgs args)
        {
            string[] parameters = args.Parameters;

            if (parameters.Length > 1)
            {
                switch (parameters[1].ToLower())
                {
                    case "currentdir":
                        return Application.CurrentDirectory;

                    case "exedir":
                        return Resource.Path.ExeDirectory;

                    case "xmldir":
                        return Resource.Path.ConfigDirectory;

                    case "languagedir":
                        return Resource.Path.LanguageDirectory;

                    case "languagename":
                        return ApplicationConfig.General.Language;

					case "pydir":
					case "scriptdir":
						return Resource.Path.ScriptDirectory;

					case "configdir":
						return Resource.Path.ConfigDirectory;

					case "defaultconfigdir":
						return Resource.Path.DefaultConfigDirectory;

					case "specialfolder":
						// The folder name is parsed case-insensitively as an
						// Environment.SpecialFolder, so $(Global:specialfolder:desktop) works; an
						// unparsable name returns null without cancelling.
						if (parameters.Length > 2)
						{
							try
							{
								return Environment.GetFolderPath((Environment.SpecialFolder)Enum.Parse(typeof(Environment.SpecialFolder), parameters[2], true));
							}
							catch (ArgumentException)
							{
								return null;
							}
						}
						break;
                }
            }

            return null;
        }

        private static string MacroFiler(ReplacementMacroArgs args)
        {
            string[] parameters = args.Parameters;

            // The third piece picks the filer (act, inact or list, anything else meaning the
            // active one) and the second picks what to read from it.
            Filer filer = null;

            if (parameters.Length > 2)
            {
                switch (parameters[2].ToLower())
                {
                    case "act":
                        filer = Application.MainForm.ActiveFiler;
                        break;

                    // 非アクティブフィラー
                    case "inact":
                        filer = Application.MainForm.InactiveFiler;
                        break;

                    // フィラー選択
                    case "list":
                        // The list choice shows both panes of every filer window before the second
                        // piece is looked at; closing it without a selection cancels the
                        // expansion.
                        ListViewContents contents = new ListViewContents();

                        contents.Columns.Add(new ColumnHeader()
                        {
                            Name = "Path",
                            Text = "Path",
                            Width = 360,
                        }
                        );

                        contents.Columns.Add(new ColumnHeader()
                        {
                            Name = "Window",
                            Text = "Window",
                        }
                        );

                        foreach (FilerForm form in Application.MainForm.FilerForms)
                        {
                            contents.Items.Add(new ListViewItem(new string[] { form.DoubleWindowFiler.LeftFiler.Path, form.Text }) { Tag = form.DoubleWindowFiler.LeftFiler });
                            contents.Items.Add(new ListViewItem(new string[] { form.DoubleWindowFiler.RightFiler.Path, form.Text }) { Tag = form.DoubleWindowFiler.RightFiler });
                        }

                        ListViewItem[] items = ListViewBox.Show(contents, "Macro", "Select filer.", MessageBoxButtons.OKCancel, false, new System.Drawing.Size(480, 360));

                        if (items.Length > 0)
                            filer = (Filer)items[0].Tag;
                        else
                            args.Cancel = true;

                        break;

                    default:
                        filer = Application.MainForm.ActiveFiler;
                        break;
                }
            }
            else
            {
                filer = Application.MainForm.ActiveFiler;
            }

            if (filer != null)
            {
                if (parameters.Length > 1)
                {
                    switch (parameters[1].ToLower())
                    {
                        // 選択されているファイルを取得する
                        case "selfile":
                            // Each selected path is quoted and the quoted paths are joined by
                            // spaces, so files a and b give "a" "b"; no selection cancels.
                            string[] files = filer.SelectedFiles;

                            if (files.Length > 0)
                                return "\"" + String.Join("\" \"", files) + "\"";
                            else
                                args.Cancel = true;
                            break;

                        // アイテムにフォーカスが充てられているファイルを取得する
                        case "focusedfile":
                            string focus = filer.FocusedFile;

                            if (focus != null)
                                return focus;
                            else
                                args.Cancel = true;
                            break;

                        // 現在のフィラーにおけるパスを取得する
                        case "dir":
                            string currentDir = filer.Path;

                            if (currentDir != null)
                                return filer.Path;
                            else
                                args.Cancel = true;
                            break;
                    }
                }
            }
            else
            {
                // Having no filer to read from cancels the expansion, whereas an unknown second
                // piece only returns null.
                args.Cancel = true;
            }

            return null;
        }

        private static string MacroDialog(ReplacementMacroArgs args)
        {
            string[] parameters = args.Parameters;

            if (parameters.Length > 1)
            {
                switch (parameters[1].ToLower())
                {
                    // 入力ボックス
                    case "input":
                        string text;

                        // Optional third and fourth pieces set the prompt and the default text; a
                        // dismissed box returns null and cancels.
                        if (parameters.Length > 3)
                            text = InputBox.Show(parameters[2], "Macro", parameters[3]);
                        else if (parameters.Length > 2)
                            text = InputBox.Show(parameters[2], "Macro");
                        else
                            text = InputBox.Show("Input here.", "Macro");

                        if (text == null)
                            args.Cancel = true;

                        return text;

                    // リストボックスからの選択
                    case "list":
                        ListViewContents contents = new ListViewContents();
                        string[] itemStrings = new string[0];
                        string title = "List";
                        string message = "Choose item from list.";
                        bool multiSelect = false;

                        // The items come from a single piece parsed by
                        // StringEx.ParseCommandLineString; a sixth piece equal to multiselect
                        // allows several choices.
                        if (parameters.Length > 2)
                            itemStrings = StringEx.ParseCommandLineString(parameters[2]);

                        if (parameters.Length > 3)
                            title = parameters[3];

                        if (parameters.Length > 4)
                            message = parameters[4];

                        if (parameters.Length > 5)
                            multiSelect = parameters[5].ToLower() == "multiselect";

                        contents.Columns.Add(new ColumnHeader() { Name = "Item", Text = "Item" });

                        foreach (string itemString in itemStrings)
                            contents.Items.Add(new ListViewItem(itemString));

                        ListViewItem[] selectedItems = ListViewBox.Show(contents, title, message, MessageBoxButtons.OKCancel, multiSelect);

                        if (selectedItems.Length == 0)
                        {
                            args.Cancel = true;
                            return null;
                        }

                        itemStrings = new string[selectedItems.Length];

                        // Chosen items are passed through SupplyQuote and joined with spaces, so
                        // the result can serve as several command-line parameters.
                        for (int i = 0; i < selectedItems.Length; i++)
                            itemStrings[i] = StringEx.SupplyQuote(selectedItems[i].Text, '"', true);

                        return String.Join(" ", itemStrings);
                }
            }

            return null;
        }

        private static string MacroPath(ReplacementMacroArgs args)
        {
            string[] parameters = args.Parameters;

            // Every path operation needs the path as the third piece; a literal ':' in it must be
            // written $(:).
            if (parameters.Length > 2)
            {
                switch (parameters[1].ToLower())
                {
                    // フルパスへ変換
                    case "fullpath":
                        return System.IO.Path.GetFullPath(parameters[2]);

                    // ファイル名部分
                    case "name":
                        return System.IO.Path.GetFileName(parameters[2]);

                    // ファイル名部分- 拡張子
                    case "namenoext":
                        return System.IO.Path.GetFileNameWithoutExtension(parameters[2]);

                    // ディレクトリパス
                    case "dir":
                        return System.IO.Path.GetDirectoryName(parameters[2]);

                    // 拡張子
                    case "ext":
                        return System.IO.Path.GetExtension(parameters[2]);

                    // ルートドライブ
                    case "root":
                        return System.IO.Path.GetPathRoot(parameters[2]);
                }
            }

            return null;
        }

        private static string MacroReplace(ReplacementMacroArgs args)
        {
            string[] parameters = args.Parameters;

            // Plain, case-sensitive text replacement: $(Replace:abc:b:x) gives axc.
            if (parameters.Length > 3)
                return parameters[1].Replace(parameters[2], parameters[3]);

            return null;
        }

        private static string MacroRegExp(ReplacementMacroArgs args)
        {
            string[] parameters = args.Parameters;

            if (parameters.Length > 3)
            {
                try
                {
                    RegexOptions regexOptions = RegexOptions.None;

                    // A fifth piece containing i makes the match ignore case; $(RegExp:a1b2:\d:#)
                    // gives a#b#.
                    if (parameters.Length > 4 && parameters[4].Contains("i"))
                        regexOptions |= RegexOptions.IgnoreCase;

                    Regex regex = new Regex(parameters[2], regexOptions);

                    return regex.Replace(parameters[1], parameters[3]);
                }
                catch (ArgumentException e)
                {
                    // An invalid pattern is reported in a message box and cancels the whole
                    // expansion.
                    MessageBox.Show(e.Message);
                    args.Cancel = true;
                    return null;
                }
            }

            return null;
        }

        private static string MacroEcho(ReplacementMacroArgs args)
        {
            string[] parameters = args.Parameters;

            if (parameters.Length > 1)
            {
                string format = parameters[1];

                // The second piece goes to Application.AddOutput and the third is what the macro
                // expands to, both given the pieces from the fourth onward as format values:
                // $(Echo:Hi {0}:v{0}:7) returns v7. With only a message it expands to an empty
                // string.
                if (parameters.Length > 3)
                {
                    string[] formatArgs = new string[parameters.Length - 3];

                    for (int i = 3; i < parameters.Length; i++)
                        formatArgs[i - 3] = parameters[i];

                    Application.AddOutput(format, formatArgs);

                    return String.Format(parameters[2], formatArgs);
                }

                Application.AddOutput(format);

                if (parameters.Length > 2)
                    return parameters[2];

                return "";
            }

            return null;
        }

        private static string MacroExpand(ReplacementMacroArgs args)
        {
            string[] parameters = args.Parameters;

            if (parameters.Length > 1)
            {
                // Each item from ExpandSequentialNumbers is wrapped in the quote (default none)
                // and joined by the separator (default a space): items a and b with quote ' and
                // separator , give 'a','b'.
                string[] prms = StringEx.ExpandSequentialNumbers(parameters[1]);

                string quote = parameters.Length > 2 ? parameters[2] : "";

                string separator = parameters.Length > 3 ? parameters[3] : " ";

                return quote + String.Join(quote + separator + quote, prms) + quote;
            }

            return null;
        }

        private static string MacroEnv(ReplacementMacroArgs args)
        {
            string[] parameters = args.Parameters;

            // The name is wrapped in % signs, so $(Env:TEMP) expands %TEMP%.
            if (parameters.Length > 1)
                return StringEx.ExpandEnvironmentStrings("%" + parameters[1] + "%");

            return null;
        }

        private static string MacroClipboard(ReplacementMacroArgs args)
        {
            string[] parameters = args.Parameters;

            if (parameters.Length > 1)
            {
                switch (parameters[1].ToLower())
                {
                    // クリップボードの中のファイルリストを取得
                    case "files":
                        // Clipboard files are quoted and space-joined in the same form as selfile.
                        return "\"" + String.Join("\" \"", FileOperation.ClipboardFiles) + "\"";

                    // クリップボードのモードを取得
                    case "mode":
                        DropEffect dropEffect = FileOperation.ClipboardDropEffect;
                        // Pieces at indices 2 to 5 give the text for None, Copy, Move and Link;
                        // when the matching piece is absent the enum name is returned, so Move
                        // with only four pieces gives "Move".
                        switch (dropEffect)
                        {
                            case DropEffect.None:
                                if (parameters.Length > 2)
                                    return parameters[2];
                                break;
                            case DropEffect.Copy:
                                if (parameters.Length > 3)
                                    return parameters[3];
                                break;
                            case DropEffect.Move:
                                if (parameters.Length > 4)
                                    return parameters[4];
                                break;
                            case DropEffect.Link:
                                if (parameters.Length > 5)
                                    return parameters[5];
                                break;
                        }
                        return dropEffect.ToString();
                }
            }

            return null;
        }

        private static string MacroToLower(ReplacementMacroArgs args)
        {
            string[] parameters = args.Parameters;

            if (parameters.Length > 1)
                return parameters[1].ToLower();

            return null;
        }

        private static string MacroToUpper(ReplacementMacroArgs args)
        {
            string[] parameters = args.Parameters;

            if (parameters.Length > 1)
                return parameters[1].ToUpper();

            return null;
        }

        private static string MacroToCamel(ReplacementMacroArgs args)
        {
            string[] parameters = args.Parameters;

            // Upper-cases the first character and lower-cases the rest, so hELLO gives Hello; an
            // empty argument returns null.
            if (parameters.Length > 1 && parameters[1].Length > 0)
                return Char.ToUpper(parameters[1][0]) + parameters[1].Substring(1).ToLower();

            return null;
        }

        private static string MacroColon(ReplacementMacroArgs args)
        {
            string[] parameters = args.Parameters;

            // Only the exact body ":" (split into two empty pieces) yields a colon; other bodies
            // with an empty name, including $(), stay unexpanded.
            if (parameters.Length == 2 && parameters[1] == "")
                return ":";

            return null;
        }

        /// <summary>
        /// Both return fixed text that Expand does not rescan, giving a literal "$(" or ")" in the
        /// result.
        /// </summary>
        private static string MacroParenthesis(ReplacementMacroArgs args)
        {
            return "$(";
        }

        private static string MacroEndParenthesis(ReplacementMacroArgs args)
        {
            return ")";
        }

        #endregion
    }

    // 置換マクロの辞書を表すクラス
    public class ReplacementMacroDictionary : Dictionary<string, ReplacementMacroItem> {
        public ReplacementMacroDictionary () : base () {}
        /// <summary>
        /// This comparer overload is what makes macro names case-insensitive in ReplacementMacro.
        /// </summary>
        public ReplacementMacroDictionary (StringComparer comparer) : base (comparer) {}
    }

    /// <summary>
    /// 置換マクロの各マクロを表すクラスです。
    /// </summary>
    public class ReplacementMacroItem
    {
        public ReplacementMacroItem()
        {
        }

        public ReplacementMacroItem(ReplacementMacroCallback callback)
        {
            this.callback = callback;
        }

        /// <summary>
        /// A null callback makes Expand return null, so the macro stays unexpanded.
        /// </summary>
        private ReplacementMacroCallback callback;

        public string Expand(ReplacementMacroArgs args)
        {
            if (callback != null)
                return callback(args);

            return null;
        }

        public ReplacementMacroCallback Callback
        {
            get { return this.callback; }
            set { this.callback = value; }
        }
    }

    /// <summary>
    /// 置換マクロの実行結果内容を保持するクラスです。
    /// </summary>
    public class ReplacementMacroArgs : System.ComponentModel.CancelEventArgs
    {
        /// <summary>
        /// Element 0 is the macro name and the rest are its arguments, each already expanded;
        /// setting the inherited Cancel makes ReplacementMacro.Expand return null.
        /// </summary>
        private string[] parameters;

        public ReplacementMacroArgs(string[] prms)
            : base()
        {
            this.parameters = prms;
        }

        public ReplacementMacroArgs(string[] prms, bool cancel)
            : base(cancel)
        {
            this.parameters = prms;
        }

        public string[] Parameters
        {
            get { return parameters; }
        }
    }
}
