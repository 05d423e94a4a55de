/*
 * Defines the macro item base, whose defaults ignore parameters and return null, and the nestable
 * item that joins its children's output in order; a null child result adds nothing through
 * StringBuilder.Append.
 */
namespace Ralvovel
{
    using System.Text;
    using Ralvovel.IO;

    abstract public class RenameMacroItem
    {
        virtual public void ReceiveParameter(string[] prms)
        {
        }

        virtual public string GetString(FileInfo info, int index)
        {
            return null;
        }
    }

    public class NestableRenameMacroItem : RenameMacroItem
    {
        public RenameMacroItemCollection Items { get; private set; }

        public NestableRenameMacroItem()
        {
            Items = new RenameMacroItemCollection();
        }

        public override string GetString(FileInfo info, int index)
        {
            var result = new StringBuilder();

            foreach (var item in Items)
            {
                result.Append(item.GetString(info, index));
            }

            return result.ToString();
        }
    }
}
