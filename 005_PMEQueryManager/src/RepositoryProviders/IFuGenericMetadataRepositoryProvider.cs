using PME.Contracts.Common;

namespace PME.QueryManager.RepositoryProviders
{
    /// <summary>
    /// Gives the generic metadata of each feature update version.
    /// </summary>
    public interface IFuGenericMetadataRepositoryProvider : IRepositoryProvider<FuGenericMetadata>
    {
    }
}
