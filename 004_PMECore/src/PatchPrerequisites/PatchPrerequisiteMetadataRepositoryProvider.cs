/*
 * Supplies PatchPrerequisite metadata by pointing the shared repository provider at the
 * semi-annual metadata repository, its WindowsUpdateAgent.xml file and WindowsUpdateAgents root
 * element; downloading and parsing stay in the base class.
 */
using MspPlatform.Contracts.Logging;
using PME.Core.PatchPrerequisites.Objects;
using PME.Core.RepositoryProviders;
using MspPlatform.Contracts.Common.Utility;

namespace PME.Core.PatchPrerequisites
{
    public class PatchPrerequisiteMetadataRepositoryProvider : AbstractRepositoryProvider<PatchPrerequisite>

    {
        protected override string RepositoryGuid => RepositoryGuids.SemiAnnualMetadata;
        protected override string InnerFileName => "WindowsUpdateAgent.xml";
        protected override string XmlRoot => "WindowsUpdateAgents";

        public PatchPrerequisiteMetadataRepositoryProvider(IMspLog logger, IDownloadUtility downloadUtility, IFileIoUtility fileIoUtility) : base(logger, downloadUtility, fileIoUtility)
        {
        }
    }
}
