/*
 * Builds a SupersededUpdatesFilter directly with a log and an ExcludedDataProviders list, runs
 * FilterMetadata on one set of rows and checks which rows stay in the list, which it changes in
 * place.
 */
using System.Collections.Generic;
using System.Threading;
using MspPlatform.Logging;
using PME.Contracts.QueryManager;
using PME.Core.Logging;
using PME.QueryManager.Filters.SupersededUpdatesFilter;
using Xunit;
using static PME.Tests.QueryManager.Rows;

namespace PME.Tests.QueryManager
{
    public class SupersededUpdatesFilterTests
    {
        [Fact]
        public void FilterMetadata_RemovesRowsAnotherRowSupersedes_ExceptFromExcludedProvidersOrWithoutGuid()
        {
            // u1's list holds a blank entry, an excluded Wmi row (u5) and a row without a Guid
            // field (u9), and those rows stay; u8 goes although only the removed u2 names it, so a
            // removed row's list still counts.
            var superseder = Row("Wua", "Guid", "u1", "SupersededUpdateIDs", new List<string> { "u2", " ", "u5", "u9" });
            var superseded = Row("Wua", "Guid", "u2", "SupersededUpdateIDs", new List<string> { "u8" });
            var supersededBySuperseded = Row("Wua", "Guid", "u8");
            var excluded = Row("Wmi", "Guid", "u5");
            // Here SupersededUpdateIDs is a string, not a list, and u7 stays, so only list values
            // name superseded rows.
            var notAList = Row("Wua", "Guid", "u6", "SupersededUpdateIDs", "u7");
            var namedInAString = Row("Wua", "Guid", "u7");
            var withoutGuid = Row("Wua", "Title", "u9");
            var rows = new List<MetadataRow> { superseder, superseded, supersededBySuperseded, excluded, notAList, namedInAString, withoutGuid };

            new SupersededUpdatesFilter(new MspLogT<MspLogTypePmeQueryManager>()) { ExcludedDataProviders = "Wmi,Registry" }
                .FilterMetadata(CancellationToken.None, rows);

            Assert.Equal(new[] { superseder, excluded, notAList, namedInAString, withoutGuid }, rows);
        }
    }
}
