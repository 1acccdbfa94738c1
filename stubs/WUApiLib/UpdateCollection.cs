// Stand-in for Windows' Update Agent API (WUApiLib): the update collection, a plain list of
// updates that callers create, fill and hand to a downloader or an installer.
using System.Collections;
using System.Collections.Generic;

namespace WUApiLib
{
    /// <summary>
    /// An ordered list of updates.
    /// </summary>
    public class UpdateCollection : IEnumerable
    {
        private readonly List<IUpdate> _updates = new List<IUpdate>();

        public IUpdate this[int index] => _updates[index];

        public int Count => _updates.Count;

        /// <summary>
        /// Appends an update and returns its index.
        /// </summary>
        public int Add(IUpdate value)
        {
            _updates.Add(value);
            return _updates.Count - 1;
        }

        public IEnumerator GetEnumerator() => _updates.GetEnumerator();
    }

    /// <summary>
    /// The creatable form of the update collection.
    /// </summary>
    public class UpdateCollectionClass : UpdateCollection
    {
    }
}
