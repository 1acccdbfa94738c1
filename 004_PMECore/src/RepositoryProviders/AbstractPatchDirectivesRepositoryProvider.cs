using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;

namespace PME.Core.RepositoryProviders
{
    /// <summary>
    /// Base class for providers that read PatchDirectives.xml with root PatchDirectives from the
    /// daily repository. T must match the item shape in that file.
    /// </summary>
    public abstract class AbstractPatchDirectivesRepositoryProvider<T> : AbstractRepositoryProvider<T>
    {
        protected override string RepositoryGuid => RepositoryGuids.DailyMetadata;

        protected override string InnerFileName => "PatchDirectives.xml";

        protected override string XmlRoot => "PatchDirectives";

        protected AbstractPatchDirectivesRepositoryProvider(IMspLog logger, IDownloadUtility downloadUtility, IFileIoUtility fileIoUtility)
            : base(logger, downloadUtility, fileIoUtility)
        {
        }
    }
}
