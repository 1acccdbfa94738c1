using PME.Contracts.Common;
using PatchMetadata = PME.QueryManager.DataProviders.SecurityOnlyUpdatesProvider.PatchMetadata;

namespace PME.QueryManager.RepositoryProviders
{
    /// <summary>
    /// Gives the security-only updates.
    /// </summary>
    public interface ISecurityOnlyUpdatesRepositoryProvider : IRepositoryProvider<PatchMetadata>
    {
    }
}
