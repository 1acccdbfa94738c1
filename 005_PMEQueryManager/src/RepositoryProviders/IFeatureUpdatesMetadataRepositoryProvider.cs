using PME.Contracts.Common;

namespace PME.QueryManager.RepositoryProviders
{
    /// <summary>
    /// Gives the feature update media.
    /// </summary>
    public interface IFeatureUpdatesMetadataRepositoryProvider : IRepositoryProvider<FeatureUpdatesMetadata>
    {
    }
}
