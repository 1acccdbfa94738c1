// Stand-in for Windows' Update Agent API (WUApiLib): the string collection, a plain list of
// strings (KB ids, URLs, file paths...).
using System.Collections;
using System.Collections.Generic;

namespace WUApiLib
{
    /// <summary>
    /// An ordered list of strings.
    /// </summary>
    public class StringCollection : IEnumerable
    {
        private readonly List<string> _items = new List<string>();

        public StringCollection()
        {
        }

        internal StringCollection(IEnumerable<string> items)
        {
            _items.AddRange(items);
        }

        public int Count => _items.Count;

        /// <summary>
        /// Appends a string and returns its index.
        /// </summary>
        public int Add(string bstrVal)
        {
            _items.Add(bstrVal);
            return _items.Count - 1;
        }

        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
}
