/*
 * Repository provider for `PreviewRollupForDotNetPattern` records. It adds nothing of its own: the
 * monthly metadata repository, the `SecurityUpdates.xml` inner file and the `WSUSScanResult` root
 * all come from `AbstractSecurityUpdatesRepositoryProvider`.
 */
using PME.Contracts.QueryManager.Filters.SupersededSecurityOnlyUpdatesFilter;
using PME.Core.Logging;
using PME.QueryManager.RepositoryProviders;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;

namespace PME.QueryManager.Filters.SupersededSecurityOnlyUpdatesFilter
{
    public class PreviewRollupForDotNetPatternProvider : AbstractSecurityUpdatesRepositoryProvider<PreviewRollupForDotNetPattern>, IPreviewRollupForDotNetPatternProvider 
    {
        public PreviewRollupForDotNetPatternProvider(IMspLogT<MspLogTypePmeQueryManager> logger, IDownloadUtility downloadUtility, IFileIoUtility fileIoUtility) :
            base(logger, downloadUtility, fileIoUtility)
        {
        }
    }
}
