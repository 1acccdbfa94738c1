using System.Threading;
using PME.Contracts.Common;
using PME.Contracts.QueryManager.DataProviders;
using PME.QueryManager.DataProviders.SecurityOnlyUpdatesProvider;
using PME.QueryManager.DataProviders.WuaDataProvider;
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
                var wuaOffline = new WuaOfflineDataProvider(container);
                var securityOnly = new SecurityOnlyUpdatesProvider(container);
                var skipped = new (IDataProvider Provider, DetectionMode Mode)[]
                {
                    (wua, DetectionMode.Offline),
                    (wuaOffline, DetectionMode.Hybrid),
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
