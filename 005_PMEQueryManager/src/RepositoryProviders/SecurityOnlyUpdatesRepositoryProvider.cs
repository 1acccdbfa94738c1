/*
 * Repository provider for `PatchMetadata` records. It inherits the monthly repository, the
 * `SecurityUpdates.xml` inner file and the `WSUSScanResult` root from
 * `AbstractSecurityUpdatesRepositoryProvider`.
 */
using PME.Core.Logging;
using PME.Core.RepositoryProviders;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;
using PatchMetadata = PME.QueryManager.DataProviders.SecurityOnlyUpdatesProvider.PatchMetadata;

namespace PME.QueryManager.RepositoryProviders
{
    public class SecurityOnlyUpdatesRepositoryProvider : AbstractSecurityUpdatesRepositoryProvider<PatchMetadata>, ISecurityOnlyUpdatesRepositoryProvider
    {
        public SecurityOnlyUpdatesRepositoryProvider(IMspLogT<MspLogTypePmeQueryManager> logger, IDownloadUtility downloadUtility, IFileIoUtility fileIoUtility) :
            base(logger, downloadUtility, fileIoUtility)
        {
        }
    }
}
