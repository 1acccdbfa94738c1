/*
 * Base for providers that read the semi-annual metadata repository. It overrides
 * `AbstractRepositoryProvider`'s repository id, inner file name and XML root, and leaves only the
 * record type `T` to subclasses.
 */
using PME.Core.RepositoryProviders;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;

namespace PME.QueryManager.RepositoryProviders
{
    public abstract class AbstractFeatureUpdatesRepositoryProvider<T> : AbstractRepositoryProvider<T>
    {
        protected override string RepositoryGuid
        {
            get { return RepositoryGuids.SemiAnnualMetadata; }
        }

        protected override string InnerFileName
        {
            get { return "FeatureUpdates.xml"; }
        }

        protected override string XmlRoot
        {
            // The root element name does not follow the file name: `FeatureUpdates.xml` is rooted
            // at `AnniversaryUpdates`.
            get { return "AnniversaryUpdates"; }
        }

        public AbstractFeatureUpdatesRepositoryProvider(IMspLog logger, IDownloadUtility downloadUtility, IFileIoUtility fileIoUtility) :
            base(logger,downloadUtility, fileIoUtility)
        {
        }
    }
}
