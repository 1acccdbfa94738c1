using System.Threading;
using MspPlatform.Contracts.Logging;
using PME.Contracts.Common;
using PME.Contracts.QueryManager.DataProviders;
using PME.Core.Configuration;
using PME.Core.Logging;
using PME.Core.Wua;
using PME.QueryManager.DataProviders.SecurityOnlyUpdatesProvider;
using PME.QueryManager.DataProviders.WuaDataProvider;
using PME.QueryManager.WuaOffline;
using Xunit;

namespace PME.Tests.QueryManager
{
    [Collection("ProcessState")]
    public class DataProviderDetectionModeTests
    {
        [Fact]
        public void DataProviders_ReturnAnEmptyResult_InTheModesTheyDoNotRunIn()
        {
            // Empty repository source: a provider that ran anyway would fail or find data.
            using (new ProcessStateScope())
            using (var container = PmeContainer.Create())
            {
                var wua = new WuaDataProvider(container);
                // PME.QueryManager has no IWuaOfflineEngine implementation yet.
                var wuaOffline = new WuaOfflineDataProvider("WuaOfflineDataProvider",
                    container.Resolve<IMspLogT<MspLogTypePmeQueryManager>>(), container.Resolve<IWuaServiceWrapper>(),
                    container.Resolve<IRepositoryProvider<WuaOfflineMetadataRow>>(), container.Resolve<IPmeConfigProvider>(), null);
                var securityOnly = new SecurityOnlyUpdatesProvider(container);
                var skipped = new (IDataProvider Provider, DetectionMode Mode)[]
                {
                    (wua, DetectionMode.Offline),
                    (wuaOffline, DetectionMode.Offline),
                    (wuaOffline, DetectionMode.WuaOnly),
                    (securityOnly, DetectionMode.WuaOnly)
                };

                foreach (var (provider, mode) in skipped)
                {
                    var result = provider.GetResult(new DataProviderContext(CancellationToken.None) { DetectionMode = mode });
                    Assert.Empty(result.Data);
                }
            }
        }
    }
}
