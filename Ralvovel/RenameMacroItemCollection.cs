/*
 * Exposes AddRange by casting the backing list, which the constructor always supplies as a List,
 * so the cast holds.
 */
namespace Ralvovel
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;

    public class RenameMacroItemCollection : Collection<RenameMacroItem>
    {
        public RenameMacroItemCollection() : base(new List<RenameMacroItem>())
        {
        }

        public void AddRange(ICollection<RenameMacroItem> collection)
        {
            var items = (List<RenameMacroItem>)Items;
            items.AddRange(collection);
        }
    }
}
