using PME.Contracts.Common;
using PME.QueryManager.DataProviders.SecurityOnlyUpdatesProvider;

namespace PME.QueryManager.DataProviders.CumulativeUpdatesDataProvider
{
    /// <summary>
    /// Gives the cumulative updates.
    /// </summary>
    public interface ICumulativeUpdatesRepositoryProvider : IRepositoryProvider<PatchMetadata>
    {
    }
}
