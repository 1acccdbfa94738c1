/*
 * Runs FiltersManager over hand-built rows with filters declared in XML through
 * XmlWorkflowConfigurationProvider, then checks the rows left in the list, which Filter changes in
 * place. One test shows that the priority attribute, not document order, decides which filter runs
 * first. The other shows an SsuFilter dropping servicing stack updates older than the newest
 * installed one, whatever their architecture.
 */
using System.Collections.Generic;
using System.Threading;
using MspPlatform.Contracts.Logging;
using PME.Contracts.QueryManager;
using PME.Core.Logging;
using PME.QueryManager.Filters;
using Xunit;
using static PME.Tests.QueryManager.Rows;

namespace PME.Tests.QueryManager
{
    public class FiltersManagerTests
    {
        [Fact]
        public void Filter_RunsTheFiltersByPriority()
        {
            // Each filter excludes the other source, so OnlyK can only remove K rows and OnlyS
            // only S rows; r1 being an S row doesn't stop its list from removing r2 under OnlyK.
            var r1 = Row("S", "Guid", "r1", "SupersededUpdateIDs", new List<string> { "r2" });
            var r2 = Row("K", "Guid", "r2", "SupersededUpdateIDs", new List<string> { "r3" });
            var r3 = Row("S", "Guid", "r3");
            var rows = new List<MetadataRow> { r1, r2, r3 };

            using (var container = PmeContainer.Create())
            {
                // Run in document order, OnlyS would drop r3 while r2 still supersedes it.
                var provider = new XmlWorkflowConfigurationProvider(container, "<QueryManager><Filters>" +
                    "<SupersededUpdatesFilter name='OnlyS' priority='2'><ExcludedDataProviders>K</ExcludedDataProviders></SupersededUpdatesFilter>" +
                    "<SupersededUpdatesFilter name='OnlyK' priority='1'><ExcludedDataProviders>S</ExcludedDataProviders></SupersededUpdatesFilter>" +
                    "</Filters></QueryManager>");
                // FiltersManager gets the provider's filters and runs them on the same list, so
                // each filter sees what the previous one left.
                new FiltersManager(container.Resolve<IMspLogT<MspLogTypePmeQueryManager>>(), provider)
                    .Filter(CancellationToken.None, rows, new Dictionary<string, object>());
            }

            // OnlyK (priority 1) runs first and removes r2, so when OnlyS (priority 2) runs
            // nothing left supersedes r3 and it stays.
            Assert.Equal(new[] { r1, r3 }, rows);
        }

        [Fact]
        public void SsuFilter_RemovesEverySsuOlderThanTheLatestInstalledOne()
        {
            // Every Ssu row is a Wua row whose title differs only in month and architecture, with
            // its IsInstalled field set.
            MetadataRow Ssu(string month, string architecture, bool installed) =>
                Row("Wua", "Title", $"{month} Servicing Stack Update for Windows 10 Version 22H2 for {architecture}-based Systems", "IsInstalled", installed);
            // Both rows of the earliest month go, the x86 one included, because they are older
            // than the installed row; the installed row and the later uninstalled one stay.
            var x64 = Ssu("2024-01", "x64", false);
            var x86 = Ssu("2024-01", "x86", false);
            var installed = Ssu("2024-02", "x64", true);
            var newer = Ssu("2024-03", "x64", false);
            var rows = new List<MetadataRow> { x64, x86, installed, newer };

            using (var container = PmeContainer.Create())
            {
                // The SsuFilter element has only a name, so the filter runs with its default
                // settings.
                var provider = new XmlWorkflowConfigurationProvider(container, "<QueryManager><Filters><SsuFilter name='Ssu' /></Filters></QueryManager>");
                new FiltersManager(container.Resolve<IMspLogT<MspLogTypePmeQueryManager>>(), provider)
                    .Filter(CancellationToken.None, rows, new Dictionary<string, object>());
            }

            Assert.Equal(new[] { installed, newer }, rows);
        }
    }
}
