/*
 * Supplies the repository settings used by AbstractRepositoryProvider to read Cumulative Update
 * PatchMetadata: the MonthlyMetadata repository id, the CumulativeUpdates.xml file inside it, and
 * the CumulativeUpdates XML root.
 */
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;
using PME.Contracts.QueryManager.DataProviders;
using PME.Core.RepositoryProviders;
using PME.QueryManager.DataProviders.SecurityOnlyUpdatesProvider;

namespace PME.QueryManager.DataProviders.CumulativeUpdatesDataProvider
{
    /// <summary>
    /// All behaviour comes from the base class; this type only fixes the three values below and
    /// passes its constructor dependencies through.
    /// </summary>
    public class CumulativeUpdatesRepositoryProvider : AbstractRepositoryProvider<PatchMetadata>, ICumulativeUpdatesRepositoryProvider
    {
        protected override string RepositoryGuid
        {
            get { return RepositoryGuids.MonthlyMetadata; }
        }

        protected override string InnerFileName
        {
            get { return "CumulativeUpdates.xml"; }
        }

        protected override string XmlRoot
        {
            get { return "CumulativeUpdates"; }
        }

        public CumulativeUpdatesRepositoryProvider(IMspLog logger, IDownloadUtility downloadUtility, IFileIoUtility fileIoUtility) : base(logger, downloadUtility, fileIoUtility)
        {
        }
    }
}
