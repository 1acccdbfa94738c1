// Replacement of the maker's collection helpers (MspPlatform.Common.Utility.CollectionUtility): the
// cartesian product of sequences. Reads no settings.
using System.Collections.Generic;
using System.Linq;

namespace MspPlatform.Common.Utility
{
    public static class CollectionUtility
    {
        /// <summary>
        /// Every combination that takes one item from each sequence, in order: {a,b} and {1,2}
        /// give {a,1}, {a,2}, {b,1}, {b,2}. No sequences give one empty combination.
        /// </summary>
        public static IEnumerable<IEnumerable<T>> CartesianSet<T>(IEnumerable<IEnumerable<T>> sequences)
        {
            IEnumerable<IEnumerable<T>> result = new[] { Enumerable.Empty<T>() };
            foreach (var sequence in sequences)
            {
                var items = sequence;
                result = result.SelectMany(combination => items, (combination, item) => combination.Concat(new[] { item }));
            }
            return result;
        }
    }
}
