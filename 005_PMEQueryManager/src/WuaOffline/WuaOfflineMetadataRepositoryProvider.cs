/*
 * Repository provider for `WuaOfflineMetadataRow` records. It derives straight from
 * `AbstractRepositoryProvider` and reads `WuaOfflineMetadata.xml`, with root element
 * `WuaOfflineMetadata`, from the daily metadata repository.
 */
using PME.Core.RepositoryProviders;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;

namespace PME.QueryManager.WuaOffline
{
    public class WuaOfflineMetadataRepositoryProvider : AbstractRepositoryProvider<WuaOfflineMetadataRow>
    {

        protected override string RepositoryGuid
        {
            get { return RepositoryGuids.DailyMetadata; }
        }

        protected override string InnerFileName
        {
            get { return "WuaOfflineMetadata.xml"; }
        }

        protected override string XmlRoot
        {
            get { return "WuaOfflineMetadata"; }
        }

        public WuaOfflineMetadataRepositoryProvider(IMspLog logger, IDownloadUtility downloadUtility, IFileIoUtility fileIoUtility) 
            : base(logger,downloadUtility,fileIoUtility)
        {
        }
    }
}
