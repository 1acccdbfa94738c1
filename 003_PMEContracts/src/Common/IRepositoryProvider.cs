/*
 * Read-only data source; the covariant T lets a provider of a derived reference type stand in for
 * a provider of its base type.
 */
using System.Collections.Generic;

namespace PME.Contracts.Common
{
    public interface IRepositoryProvider<out T>
    {
        IEnumerable<T> GetData();
    }
}
