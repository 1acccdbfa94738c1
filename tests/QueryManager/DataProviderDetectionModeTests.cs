/*
 * Checks how the Windows Update Agent providers and the security-only provider respond to the
 * DetectionMode in a DataProviderContext. Each provider paired with a mode it skips must give
 * empty Data. The agent provider with WithoutFileUrls returns its row with no file URL. The
 * offline provider returns only the metadata rows whose guid the catalogue also holds, with their
 * files. NewMachine builds a ProcessStateScope that points PME_WUA_CATALOGUE at a file in the
 * scope's folder and serves one repository; each test disposes it along with a container created
 * after it.
 */
using System.IO;
using System.Threading;
using PME.Contracts.Common;
using PME.Contracts.QueryManager.DataProviders;
using PME.Core.RepositoryProviders;
using PME.QueryManager.DataProviders.SecurityOnlyUpdatesProvider;
using PME.QueryManager.DataProviders.WuaDataProvider;
using Xunit;

namespace PME.Tests.QueryManager
{
    /// <summary>
    /// Shares the ProcessState collection with the other test classes that use ProcessStateScope,
    /// so xunit doesn't run them in parallel with one another.
    /// </summary>
    [Collection("ProcessState")]
    public class DataProviderDetectionModeTests
    {
        /// <summary>
        /// Known is in both the catalogue and the offline metadata, while Unknown is only in the
        /// metadata; an offline result holding Unknown would mean the catalogue check didn't
        /// happen.
        /// </summary>
        private const string Known = "11111111-1111-1111-1111-111111111111";
        private const string Unknown = "99999999-9999-9999-9999-999999999999";

        /// <summary>
        /// A Windows Update Agent catalogue with one missing update, and offline metadata holding
        /// that update and one the agent doesn't know; no other repository is served.
        /// </summary>
        private static ProcessStateScope NewMachine()
        {
            var scope = new ProcessStateScope();
            // The variable names the same Catalogue.xml the next line writes, and the second test
            // overwrites that file through scope.Folder.
            scope.Set("PME_WUA_CATALOGUE", Path.Combine(scope.Folder, "Catalogue.xml"));
            File.WriteAllText(Path.Combine(scope.Folder, "Catalogue.xml"),
                $"<WuaCatalogue><Updates><Update UpdateID='{Known}' Title='Update (KB5034122)'><KBArticleID>5034122</KBArticleID></Update></Updates></WuaCatalogue>");
            scope.AddRepository(RepositoryGuids.DailyMetadata, "WuaOfflineMetadata.xml", "<WuaOfflineMetadata>" +
                $"<WuaOfflineMetadataRow><guid>{Known}</guid><title>Update (KB5034122)</title><fileUrls><fileUrl>http://files/kb5034122.msu</fileUrl></fileUrls></WuaOfflineMetadataRow>" +
                $"<WuaOfflineMetadataRow><guid>{Unknown}</guid><title>Unknown update</title><fileUrls><fileUrl>http://files/kb1.msu</fileUrl></fileUrls></WuaOfflineMetadataRow>" +
                "</WuaOfflineMetadata>");
            return scope;
        }

        [Fact]
        public void DataProviders_ReturnAnEmptyResult_InTheModesTheyDoNotRunIn()
        {
            // A provider that ran anyway would find the catalogue's update, or fail on a missing repository.
            using (NewMachine())
            using (var container = PmeContainer.Create())
            {
                var wua = new WuaDataProvider(container);
                var wuaOffline = new WuaOfflineDataProvider(container);
                var securityOnly = new SecurityOnlyUpdatesProvider(container);
                // The offline provider instance appears in two pairs, so it is called twice; each
                // call gets a fresh context carrying only the mode.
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
                    // An empty Data, rather than an exception or the catalogue's row, is what
                    // marks a provider as skipped here.
                    Assert.Empty(result.Data);
                }
            }
        }

        [Fact]
        public void WuaDataProvider_WithoutFileUrls_ReturnsTheRowsWithoutTheirFiles()
        {
            // The scope is kept in a variable because this test rewrites the catalogue in its
            // folder.
            using (var scope = NewMachine())
            using (var container = PmeContainer.Create())
            {
                // Replaces the catalogue NewMachine wrote with a single entry built by
                // ScanJobsTests.Update for the same guid.
                File.WriteAllText(Path.Combine(scope.Folder, "Catalogue.xml"),
                    "<WuaCatalogue><Updates>" + RpcServerApiWrapper.ScanJobsTests.Update(Known, "5034122", false) + "</Updates></WuaCatalogue>");
                // SearchCriteria picks the catalogue entries the agent reports; WithoutFileUrls
                // makes the rows come back without their file URL, which the last assertion
                // checks.
                var provider = new WuaDataProvider(container) { SearchCriteria = "IsInstalled=0", WithoutFileUrls = true };

                var result = provider.GetResult(new DataProviderContext(CancellationToken.None) { DetectionMode = DetectionMode.Hybrid });

                // Assert.Single fails unless the search gives exactly one row, and IsType fails if
                // that row isn't a WuaMetadataRow.
                var row = Assert.IsType<WuaMetadataRow>(Assert.Single(result.Data));
                Assert.Equal(Known, row.Guid);
                Assert.True(string.IsNullOrEmpty(row.FileUrl));
            }
        }

        [Fact]
        public void WuaOfflineDataProvider_ReturnsTheMetadataRowsTheAgentKnows_WithTheirFiles()
        {
            using (NewMachine())
            using (var container = PmeContainer.Create())
            {
                // In Offline mode the provider reads the daily metadata and keeps Known, with its
                // file URL, and drops Unknown, which the catalogue lacks.
                var result = new WuaOfflineDataProvider(container).GetResult(
                    new DataProviderContext(CancellationToken.None) { DetectionMode = DetectionMode.Offline });

                var row = Assert.IsType<WuaMetadataRow>(Assert.Single(result.Data));
                Assert.Equal(Known, row.Guid);
                Assert.Equal("http://files/kb5034122.msu", row.FileUrl);
            }
        }
    }
}
