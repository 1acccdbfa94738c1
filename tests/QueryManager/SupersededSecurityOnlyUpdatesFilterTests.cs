/*
 * Runs the SupersededSecurityOnlyUpdatesFilter, configured with SecurityOnly as its source
 * provider, over rows built by Update, against a SecurityUpdates.xml served as the monthly
 * metadata repository. Rows that an installed update supersedes are removed, directly or through a
 * chain, and so are security-only rows dated no later than an installed preview rollup of the same
 * family, but only rows of the source provider. How a row without IsInstalled counts depends on
 * its family, and a missing repository makes the filter throw.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PME.Contracts.Common;
using PME.Contracts.QueryManager;
using PME.Core;
using PME.Core.RepositoryProviders;
using Xunit;
using static PME.Tests.QueryManager.Rows;

namespace PME.Tests.QueryManager
{
    /// <summary>
    /// Runs in the ProcessState collection because each test adds repositories through a
    /// ProcessStateScope.
    /// </summary>
    [Collection("ProcessState")]
    public class SupersededSecurityOnlyUpdatesFilterTests
    {
        /// <summary>
        /// Two chains of superseding updates and four title pattern blocks; each block gives the
        /// text that marks a family, a regex for the month in the title and the format that month
        /// is parsed with.
        /// </summary>
        private const string SecurityUpdates = @"<WSUSScanResult>
  <SupersedingUpdates>
    <Update guid='root'><SupersededUpdate guid='mid' /></Update>
    <Update guid='mid'><SupersededUpdate guid='leaf' /></Update>
    <Update guid='notInstalled'><SupersededUpdate guid='keep' /></Update>
  </SupersedingUpdates>
  <SecurityOnlyUpdatePattern>
    <TextPattern>Security Only Quality Update</TextPattern><DatePattern>\d{4}-\d{2}</DatePattern><ParseDateFormat>yyyy-MM</ParseDateFormat>
  </SecurityOnlyUpdatePattern>
  <PreviewRollupPattern>
    <TextPattern>Preview of Monthly Quality Rollup</TextPattern><DatePattern>\d{4}-\d{2}</DatePattern><ParseDateFormat>yyyy-MM</ParseDateFormat>
  </PreviewRollupPattern>
  <SecurityOnlyUpdateForDotNetPattern>
    <TextPattern>Security Only Update for \.NET</TextPattern><DatePattern>\d{4}-\d{2}</DatePattern><ParseDateFormat>yyyy-MM</ParseDateFormat>
  </SecurityOnlyUpdateForDotNetPattern>
  <PreviewRollupForDotNetPattern>
    <TextPattern>Preview of Quality Rollup for \.NET</TextPattern><DatePattern>\d{4}-\d{2}</DatePattern><ParseDateFormat>yyyy-MM</ParseDateFormat>
  </PreviewRollupForDotNetPattern>
</WSUSScanResult>";

        /// <summary>
        /// With installed null the row has no IsInstalled field at all, which the second test
        /// relies on; otherwise the field holds the given bool.
        /// </summary>
        private static MetadataRow Update(string source, string guid, string title, bool? installed = false) =>
            installed == null ? Row(source, "Guid", guid, "Title", title) : Row(source, "Guid", guid, "Title", title, "IsInstalled", installed.Value);

        /// <summary>
        /// Each call builds a new container and provider and runs the one configured filter on
        /// rows, changing the list in place.
        /// </summary>
        private static void Filter(IList<MetadataRow> rows)
        {
            using (var container = PmeContainer.Create())
            {
                var provider = new XmlWorkflowConfigurationProvider(container, "<QueryManager><Filters>" +
                    "<SupersededSecurityOnlyUpdatesFilter name='SecurityOnly'><SourceDataProvider>SecurityOnly</SourceDataProvider></SupersededSecurityOnlyUpdatesFilter>" +
                    "</Filters></QueryManager>");
                provider.GetFilters(null).Single().FilterMetadata(CancellationToken.None, rows);
            }
        }

        [Fact]
        public void FilterMetadata_RemovesWhatInstalledUpdatesSupersede_AndSecurityOnlyUpdatesUpToTheInstalledPreviewRollups()
        {
            using (var scope = new ProcessStateScope())
            {
                // The repository has to be in place before Filter runs, since the filter reads
                // SecurityUpdates.xml from it.
                scope.AddRepository(RepositoryGuids.MonthlyMetadata, "SecurityUpdates.xml", SecurityUpdates);
                // root is installed, so mid goes, and leaf through mid, both SecurityOnly rows;
                // keep stays because notInstalled isn't installed.
                var root = Update("Wua", "root", "Cumulative Update", true);
                var mid = Update("SecurityOnly", "mid", "Update mid");
                var leaf = Update("SecurityOnly", "leaf", "Update leaf");
                var notInstalled = Update("Wua", "notInstalled", "Cumulative Update 2");
                var keep = Update("SecurityOnly", "keep", "Update keep");
                // The installed Windows preview removes the security-only row of its own month but
                // not the one a month later; otherSource matches the pattern but comes from Wua
                // and stays.
                var preview = Update("Wua", "preview", "2019-05 Preview of Monthly Quality Rollup for Windows 8.1", true);
                var olderSecurityOnly = Update("SecurityOnly", "so1", "2019-05 Security Only Quality Update for Windows 8.1");
                var newerSecurityOnly = Update("SecurityOnly", "so2", "2019-06 Security Only Quality Update for Windows 8.1");
                var otherSource = Update("Wua", "so3", "2019-04 Security Only Quality Update for Windows 8.1");
                // The installed .NET preview works the same way for the .NET pattern, so the
                // earlier dnSo row goes.
                var dotNetPreview = Update("Wua", "dnPreview", "2019-05 Preview of Quality Rollup for .NET Framework", true);
                var dotNetSecurityOnly = Update("SecurityOnly", "dnSo", "2019-04 Security Only Update for .NET Framework");
                var rows = new List<MetadataRow>
                {
                    root, mid, leaf, notInstalled, keep, preview, olderSecurityOnly, newerSecurityOnly, otherSource,
                    dotNetPreview, dotNetSecurityOnly
                };

                Filter(rows);

                // Removed are mid, leaf, olderSecurityOnly and dotNetSecurityOnly; the rest keep
                // their order.
                Assert.Equal(new[] { root, notInstalled, keep, preview, newerSecurityOnly, otherSource, dotNetPreview }, rows);

                // Without rows of the source provider nothing is removed, not even what root supersedes.
                var withoutRowsOfTheSource = new List<MetadataRow> { root, Update("Wua", "mid", "Update mid") };
                Filter(withoutRowsOfTheSource);
                Assert.Equal(2, withoutRowsOfTheSource.Count);
            }
        }

        [Fact]
        public void FilterMetadata_CountsRowsWithoutIsInstalledAsInstalled_ExceptForWindowsPreviewRollups()
        {
            using (var scope = new ProcessStateScope())
            {
                scope.AddRepository(RepositoryGuids.MonthlyMetadata, "SecurityUpdates.xml", SecurityUpdates);
                // Without IsInstalled, root counts as installed, so mid goes, and the .NET preview
                // counts too, so dnSo goes; the Windows preview doesn't, so the security-only row
                // of its month stays.
                var root = Update("Wua", "root", "Cumulative Update", null);
                var mid = Update("SecurityOnly", "mid", "Update mid");
                var preview = Update("Wua", "preview", "2019-05 Preview of Monthly Quality Rollup for Windows 8.1", null);
                var securityOnly = Update("SecurityOnly", "so1", "2019-05 Security Only Quality Update for Windows 8.1");
                var dotNetPreview = Update("Wua", "dnPreview", "2019-05 Preview of Quality Rollup for .NET Framework", null);
                var dotNetSecurityOnly = Update("SecurityOnly", "dnSo", "2019-04 Security Only Update for .NET Framework");
                var rows = new List<MetadataRow> { root, mid, preview, securityOnly, dotNetPreview, dotNetSecurityOnly };

                Filter(rows);

                Assert.Equal(new[] { root, preview, securityOnly, dotNetPreview }, rows);
            }
        }

        [Fact]
        public void FilterMetadata_Throws_WhenTheMonthlyRepositoryIsMissing()
        {
            using (new ProcessStateScope())
            {
                var rows = new List<MetadataRow> { Update("SecurityOnly", "so1", "Update") };
                // With no monthly repository served the filter can't read SecurityUpdates.xml and
                // throws this exception rather than leaving the rows unchanged.
                Assert.Throws<Pme003FileCacheServiceAgentCannotDownloadFromSisException>(() => Filter(rows));
            }
        }
    }
}
