using System.Collections.Generic;
using System.Linq;
using WUApiLib;

namespace PME.Core.Common
{
    public static class StringCollectionExtensions
    {
        /// <summary>
        /// The strings of a WUA string collection, in order; an empty list for null.
        /// </summary>
        public static List<string> StringCollectionToList(this StringCollection collection)
        {
            return collection?.Cast<string>().ToList() ?? new List<string>();
        }
    }
}
