/*
 * Reads servicing stack update records as `PatchMetadata` from the monthly metadata repository. It
 * derives straight from `AbstractRepositoryProvider` and sets its own inner file and root, in
 * place of the security-updates base.
 */
using PME.Core.RepositoryProviders;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;
using PatchMetadata = PME.QueryManager.DataProviders.SecurityOnlyUpdatesProvider.PatchMetadata;

namespace PME.QueryManager.RepositoryProviders
{
    public class SsuRepositoryProvider : AbstractRepositoryProvider<PatchMetadata>, ISsuRepositoryProvider
    {
        protected override string RepositoryGuid
        {
            get { return RepositoryGuids.MonthlyMetadata; }
        }

        protected override string InnerFileName
        {
            // A different inner file from `SecurityUpdates.xml`, but in the same monthly
            // repository.
            get {return "ServicingStackUpdates.xml"; }
        }

        protected override string XmlRoot
        {
            get { return "ServicingStackUpdates"; }
        }
        public SsuRepositoryProvider(IMspLog logger, IDownloadUtility downloadUtility, IFileIoUtility fileIoUtility) 
        : base(logger,downloadUtility,fileIoUtility)
        {
        }
    }
}
