/*
 * Repository provider for `SecurityOnlyUpdateForDotNetPattern` records. It only passes its logger
 * and utilities to `AbstractSecurityUpdatesRepositoryProvider`, which fixes the monthly
 * repository, the `SecurityUpdates.xml` inner file and the `WSUSScanResult` root.
 */
using PME.Contracts.QueryManager.Filters.SupersededSecurityOnlyUpdatesFilter;
using PME.Core.Logging;
using PME.QueryManager.RepositoryProviders;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;

namespace PME.QueryManager.Filters.SupersededSecurityOnlyUpdatesFilter
{
    public class SecurityOnlyUpdateForDotNetPatternProvider : AbstractSecurityUpdatesRepositoryProvider<SecurityOnlyUpdateForDotNetPattern>, ISecurityOnlyUpdateForDotNetPatternProvider 
    {
        public SecurityOnlyUpdateForDotNetPatternProvider(IMspLogT<MspLogTypePmeQueryManager> logger, IDownloadUtility downloadUtility, IFileIoUtility fileIoUtility) :
            base(logger, downloadUtility, fileIoUtility)
        {
        }
    }
}
