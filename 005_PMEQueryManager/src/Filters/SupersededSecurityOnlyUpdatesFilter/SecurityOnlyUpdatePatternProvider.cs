/*
 * Exposes the security-only update pattern list through the shared repository-provider base class,
 * adding no loading or parsing logic of its own.
 */
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;
using PME.Contracts.QueryManager.Filters.SupersededSecurityOnlyUpdatesFilter;
using PME.Core.Logging;
using PME.QueryManager.RepositoryProviders;

namespace PME.QueryManager.Filters.SupersededSecurityOnlyUpdatesFilter
{
    public class SecurityOnlyUpdatePatternProvider : AbstractSecurityUpdatesRepositoryProvider<SecurityOnlyUpdatePattern>, ISecurityOnlyUpdatePatternProvider
    {
        /// <summary>
        /// Hands the logger and the download and file utilities to the base class, which does all
        /// the work.
        /// </summary>
        public SecurityOnlyUpdatePatternProvider(IMspLogT<MspLogTypePmeQueryManager> logger, IDownloadUtility downloadUtility, IFileIoUtility fileIoUtility)
            : base(logger, downloadUtility, fileIoUtility)
        {
        }
    }
}
