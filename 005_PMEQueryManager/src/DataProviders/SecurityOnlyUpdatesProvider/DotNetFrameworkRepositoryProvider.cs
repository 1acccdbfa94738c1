using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;

using PME.Core.Logging;
using PME.QueryManager.RepositoryProviders;

namespace PME.QueryManager.DataProviders.SecurityOnlyUpdatesProvider
{
    /// <summary>
    /// Adds no behavior of its own; downloading and parsing the framework metadata come from the
    /// generic base, and this type exists to bind it to DotNetFrameworkMetadata and to its
    /// interface.
    /// </summary>
    public class DotNetFrameworkRepositoryProvider : AbstractSecurityUpdatesRepositoryProvider<DotNetFrameworkMetadata>, IDotNetFrameworkRepositoryProvider

    {
        /// <summary>
        /// Create an instance of the Repository Provider with the specified context
        /// </summary>
        /// <param name="logger">Logger</param>
        /// <param name="downloadUtility"></param>
        /// <param name="fileIoUtility"></param>
        public DotNetFrameworkRepositoryProvider(IMspLogT<MspLogTypePmeQueryManager> logger, IDownloadUtility downloadUtility, IFileIoUtility fileIoUtility) : base(logger, downloadUtility, fileIoUtility)
        {
        }
    }
}
