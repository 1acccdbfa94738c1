using PME.Contracts.Common;
using PatchMetadata = PME.QueryManager.DataProviders.SecurityOnlyUpdatesProvider.PatchMetadata;

namespace PME.QueryManager.RepositoryProviders
{
    /// <summary>
    /// Gives the servicing stack updates.
    /// </summary>
    public interface ISsuRepositoryProvider : IRepositoryProvider<PatchMetadata>
    {
    }
}
