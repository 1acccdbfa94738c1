// Stand-in for Windows' Update Agent API (WUApiLib): the read-only collections the agent hands
// out (categories, files, warnings, history entries, services).
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace WUApiLib
{
    /// <summary>
    /// A fixed list of items, read by index or enumerated.
    /// </summary>
    internal class ItemCollection<T> : IEnumerable
    {
        private readonly List<T> _items;

        public ItemCollection(IEnumerable<T> items)
        {
            _items = items.ToList();
        }

        public T this[int index] => _items[index];

        public int Count => _items.Count;

        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    internal class CategoryCollection : ItemCollection<ICategory>, ICategoryCollection
    {
        public CategoryCollection(IEnumerable<ICategory> items) : base(items)
        {
        }
    }

    internal class UpdateDownloadContentCollection : ItemCollection<IUpdateDownloadContent>, IUpdateDownloadContentCollection
    {
        public UpdateDownloadContentCollection(IEnumerable<IUpdateDownloadContent> items) : base(items)
        {
        }
    }

    internal class UpdateExceptionCollection : ItemCollection<IUpdateException>, IUpdateExceptionCollection
    {
        public UpdateExceptionCollection(IEnumerable<IUpdateException> items) : base(items)
        {
        }
    }

    internal class UpdateHistoryEntryCollection : ItemCollection<IUpdateHistoryEntry>, IUpdateHistoryEntryCollection
    {
        public UpdateHistoryEntryCollection(IEnumerable<IUpdateHistoryEntry> items) : base(items)
        {
        }
    }

    internal class UpdateServiceCollection : ItemCollection<IUpdateService>, IUpdateServiceCollection
    {
        public UpdateServiceCollection(IEnumerable<IUpdateService> items) : base(items)
        {
        }
    }
}
