/*
 * Repository provider for `PreviewRollupPattern` records. It has no members beyond its
 * constructor, so the repository id, the `SecurityUpdates.xml` inner file and the `WSUSScanResult`
 * root come from `AbstractSecurityUpdatesRepositoryProvider`.
 */
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;
using PME.Contracts.QueryManager.Filters.SupersededSecurityOnlyUpdatesFilter;
using PME.Core.Logging;
using PME.QueryManager.RepositoryProviders;

namespace PME.QueryManager.Filters.SupersededSecurityOnlyUpdatesFilter
{
    public class PreviewRollupPatternRepositoryProvider : AbstractSecurityUpdatesRepositoryProvider<PreviewRollupPattern>, IPreviewRollupPatternRepositoryProvider 
    {
        public PreviewRollupPatternRepositoryProvider(IMspLogT<MspLogTypePmeQueryManager> logger,  IDownloadUtility downloadUtility, IFileIoUtility fileIoUtility) :
            base(logger, downloadUtility, fileIoUtility)
        {
        }
    }
}
