/*
 * Base for providers that read `SecurityUpdates.xml` from the monthly metadata repository. Its
 * overrides of `AbstractRepositoryProvider` fix the repository id, the inner file and the root
 * element, so each subclass only chooses the record type `T`.
 */
using PME.Core.Logging;
using PME.Core.RepositoryProviders;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;
using PatchMetadata = PME.QueryManager.DataProviders.SecurityOnlyUpdatesProvider.PatchMetadata;

namespace PME.QueryManager.RepositoryProviders
{
    public abstract class AbstractSecurityUpdatesRepositoryProvider<T> : AbstractRepositoryProvider<T>
    {
        protected override string RepositoryGuid
        {
            get { return RepositoryGuids.MonthlyMetadata; }
        }

        protected override string InnerFileName
        {
            get { return "SecurityUpdates.xml"; }
        }

        protected override string XmlRoot
        {
            // Root element expected in `SecurityUpdates.xml`. Every provider built on this base
            // shares it, whatever its record type.
            get { return "WSUSScanResult"; }
        }

        protected AbstractSecurityUpdatesRepositoryProvider(IMspLog logger, IDownloadUtility downloadUtility, IFileIoUtility fileIoUtility)
            : base(logger, downloadUtility, fileIoUtility)
        {
        }
    }
}
