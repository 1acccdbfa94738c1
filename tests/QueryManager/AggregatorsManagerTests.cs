/*
 * Runs AggregatorsManager over in-memory MetadataRow lists, with the aggregators declared in an
 * XML workflow string. Aggregate edits the list in place: it drops rows and writes fields onto the
 * rows that remain. Each test therefore asserts on the same list and row objects afterwards,
 * comparing the remaining order and single field values.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using MspPlatform.Contracts.Logging;
using PME.Contracts.QueryManager;
using PME.Core.Logging;
using PME.QueryManager.Aggregators;
using Xunit;
using static PME.Tests.QueryManager.Rows;

namespace PME.Tests.QueryManager
{
    public class AggregatorsManagerTests
    {
        /// <summary>
        /// Wraps the aggregator elements in a QueryManager workflow document and runs them once
        /// with no cancellation and an empty context. The container is disposed after each run.
        /// </summary>
        private static void Aggregate(string aggregators, IList<MetadataRow> rows)
        {
            using (var container = PmeContainer.Create())
            {
                var provider = new XmlWorkflowConfigurationProvider(container, $"<QueryManager><Aggregators>{aggregators}</Aggregators></QueryManager>");
                new AggregatorsManager(container.Resolve<IMspLogT<MspLogTypePmeQueryManager>>(), provider)
                    .Aggregate(CancellationToken.None, rows, new Dictionary<string, object>());
            }
        }

        [Fact]
        public void Aggregate_RunsByPriority_MergeCopiesFieldsOntoMatchingPrimaries_RemoveDropsSecondaryDuplicates()
        {
            // Expected trace: Merge maps on Kb, so a1 and a3 (Kb 100) take s1's MsrcSeverity
            // Critical as Severity, while a2 (Kb 200) finds no match for 201 and keeps Low. Remove
            // then maps on Guid and drops s1 and s2, whose g1 and g2 appear on Wua rows, so s3
            // (g9) and s4 (g4) stay.
            var a1 = Row("Wua", "Guid", "g1", "Kb", "100");
            var a2 = Row("Wua", "Guid", "g2", "Kb", "200", "Severity", "Low");
            var a3 = Row("Wua", "Guid", "g3", "Kb", "100");
            var s1 = Row("Security", "Guid", "g1", "Kb", "100", "MsrcSeverity", "Critical");
            var s2 = Row("Security", "Guid", "g2", "Kb", "201", "MsrcSeverity", "Important");
            var s3 = Row("Security", "Guid", "g9", "Kb", "900", "MsrcSeverity", "Low");
            var s4 = Row("Security", "Guid", "g4", "Kb", null, "MsrcSeverity", "Low");
            // w1 comes from Wmi, which is neither primary nor secondary, so neither aggregator
            // touches it.
            var w1 = Row("Wmi", "Guid", "g1", "Kb", "100");
            var rows = new List<MetadataRow> { a1, a2, a3, s1, s2, s3, s4, w1 };

            // Remove is listed first but Merge has the lower priority, so s1 is merged before
            // Remove could drop it as the duplicate of a1.
            Aggregate(
                "<RemoveAggregator name='Remove' primary='Wua' secondary='Security' priority='20'><Mapping>Guid</Mapping></RemoveAggregator>" +
                "<MergeAggregator name='Merge' primary='Wua' secondary='Security' priority='10'><Mapping>Kb</Mapping>" +
                "<Fields><Field name='Severity' source='MsrcSeverity' /></Fields></MergeAggregator>",
                rows);

            Assert.Equal(new[] { a1, a2, a3, s3, s4, w1 }, rows);
            Assert.Equal("Critical", a1.Fields["Severity"]);
            Assert.Equal("Critical", a3.Fields["Severity"]);
            Assert.Equal("Low", a2.Fields["Severity"]);
            Assert.False(w1.Fields.ContainsKey("Severity"));
        }

        [Fact]
        public void FeatureUpdatesAggregator_KeepsOneRowPerRelease()
        {
            // f1 and f2 share release 22H2, so only the first of them is kept. f3 is 21H2 and also
            // stays. The kept f1 is relabelled with the OutputDataProviderType.
            var f1 = Row("Fu", "DataProviderType", "Fu", "Guid", "f1", "Title", "Feature update to Windows 10, version 22H2");
            var f2 = Row("Fu", "DataProviderType", "Fu", "Guid", "f2", "Title", "Feature update to Windows 10 Enterprise, version 22H2");
            var f3 = Row("Fu", "DataProviderType", "Fu", "Guid", "f3", "Title", "Feature update to Windows 10, version 21H2");
            var rows = new List<MetadataRow> { f1, f2, f3 };

            Aggregate("<FeatureUpdatesAggregator name='Fu'><FeatureUpdatesDataProviderType>Fu</FeatureUpdatesDataProviderType>" +
                "<WuaDataProviderType>Wua</WuaDataProviderType><OutputDataProviderType>Out</OutputDataProviderType></FeatureUpdatesAggregator>", rows);

            Assert.Equal(new[] { f1, f3 }, rows);
            Assert.Equal("Out", f1.Fields["DataProviderType"]);
        }

        [Fact]
        public void CumulativeUpdatesAggregator_MatchesByKb_PastASecondaryRowWithoutKb()
        {
            // w1 has a null Kb, and the test expects that not to stop the search. w2 shares cu's
            // Kb, so it is removed and its Guid is written onto cu.
            var cu = Row("Cu", "Guid", "cu", "Title", "2024-01 Cumulative Update (KB5034122)", "Kb", "5034122");
            var w1 = Row("Wua", "Guid", "w1", "Title", "Other update", "Kb", null);
            var w2 = Row("Wua", "Guid", "w2", "Title", "2024-01 Cumulative Update for Windows 10 (KB5034122)", "Kb", "5034122");
            var rows = new List<MetadataRow> { cu, w1, w2 };

            Aggregate("<CumulativeUpdatesAggregator name='Cu' primary='Cu' secondary='Wua' />", rows);

            Assert.Equal(new[] { cu, w1 }, rows);
            Assert.Equal("w2", cu.Fields["Guid"]);
        }

        [Fact]
        public void Aggregate_FailsOnConfigurationErrors()
        {
            // A local function, so each assertion works on a fresh list.
            List<MetadataRow> Rows() => new List<MetadataRow> { Row("Wua", "Kb", "100"), Row("Security", "Kb", "100") };

            // A wildcard primary and secondary are expected to give ArgumentException, and a
            // missing primary ArgumentNullException. A merge whose source field MsrcSeverity is
            // absent from the matched Security row is expected to give KeyNotFoundException.
            Assert.Throws<ArgumentException>(() => Aggregate("<RemoveAggregator name='Any' primary='*' secondary='*' />", Rows()));
            Assert.Throws<ArgumentNullException>(() => Aggregate("<RemoveAggregator name='NoPrimary' secondary='Security' />", Rows()));
            Assert.Throws<KeyNotFoundException>(() => Aggregate(
                "<MergeAggregator name='Merge' primary='Wua' secondary='Security'><Mapping>Kb</Mapping>" +
                "<Fields><Field name='Severity' source='MsrcSeverity' /></Fields></MergeAggregator>", Rows()));
        }
    }
}
