/*
 * Supplies FilterPatchDirective records by passing the logger, download and file utilities to the
 * generic patch-directive repository base, adding no behaviour of its own.
 */
using System.IO.Abstractions;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;
using PME.Core.Logging;
using PME.Core.RepositoryProviders;

namespace PME.QueryManager.Filters.PatchDirectivesFilter
{
    public class FilterPatchDirectiveProvider : AbstractPatchDirectivesRepositoryProvider<FilterPatchDirective>, IFilterPatchDirectiveProvider
    {
        public FilterPatchDirectiveProvider(
            IMspLogT<MspLogTypePmeQueryManager> logger,
            IDownloadUtility downloadUtility,
            IFileIoUtility fileIoUtility) : base(logger, downloadUtility, fileIoUtility)
        {
        }
    }
}
