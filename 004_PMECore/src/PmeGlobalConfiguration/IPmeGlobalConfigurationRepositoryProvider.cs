using PME.Contracts.Common;

namespace PME.Core.PmeGlobalConfiguration
{
    public interface IPmeGlobalConfigurationRepositoryProvider : IRepositoryProvider<IPmeGlobalConfiguration>
    {
        /// <summary>
        /// Reads and returns the cached data.
        /// </summary>
        /// <returns>The cached data.</returns>
        IPmeGlobalConfiguration GetData();
    }
}
