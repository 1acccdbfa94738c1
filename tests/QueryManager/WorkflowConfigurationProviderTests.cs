/*
 * Loads one XML configuration through XmlWorkflowConfigurationProvider and checks what it builds.
 * The data provider comes from its type attribute and the filter from its element name, each with
 * the name and priority given or defaulted. A parameter can override a mapped property, and the
 * provider's field mappings are returned. A disabled filter is skipped, and an aggregator element
 * naming no known type throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PME.QueryManager.DataProviders.SecurityOnlyUpdatesProvider;
using PME.QueryManager.Filters.SupersededUpdatesFilter;
using Xunit;

namespace PME.Tests.QueryManager
{
    public class WorkflowConfigurationProviderTests
    {
        /// <summary>
        /// paramKey names the parameter that may replace SecurityUpdatesFeatureEnabled's text
        /// value, and each Field maps an output name to a source field or a static value.
        /// </summary>
        private const string Configuration = @"<QueryManager>
  <DataProviders>
    <SecurityOnlyUpdatesProvider name='SecurityOnlyUpdates' priority='50'
        type='PME.QueryManager.DataProviders.SecurityOnlyUpdatesProvider.SecurityOnlyUpdatesProvider, PME.QueryManager'>
      <SecurityUpdatesFeatureEnabled paramKey='securityUpdates'>true</SecurityUpdatesFeatureEnabled>
      <Fields>
        <Field name='Title' />
        <Field name='Kb' source='KbId' />
        <Field name='Vendor' staticValue='Microsoft' />
      </Fields>
    </SecurityOnlyUpdatesProvider>
  </DataProviders>
  <Filters>
    <SupersededUpdatesFilter name='Superseded'>
      <ExcludedDataProviders>Wmi,Registry</ExcludedDataProviders>
    </SupersededUpdatesFilter>
    <SupersededUpdatesFilter name='Disabled' enabled='false' />
  </Filters>
  <Aggregators>
    <UnknownAggregator name='Unknown' primary='A' />
  </Aggregators>
</QueryManager>";

        [Fact]
        public void WorkflowElements_AreCreatedByTypeOrElementName_AndConfiguredFromTheXmlAndParameters()
        {
            using (var container = PmeContainer.Create())
            {
                var provider = new XmlWorkflowConfigurationProvider(container, Configuration);

                // The securityUpdates parameter arrives as the string "false" and overrides the
                // true written in the XML.
                var dataProvider = Assert.IsType<SecurityOnlyUpdatesProvider>(
                    Assert.Single(provider.GetDataProviders(new Dictionary<string, object> { { "securityUpdates", "false" } })));
                Assert.Equal("SecurityOnlyUpdates", dataProvider.Name);
                Assert.Equal(50, dataProvider.Priority);
                Assert.False(dataProvider.SecurityUpdatesFeatureEnabled);
                // Without the parameter the mapped property keeps its value.
                Assert.True(((SecurityOnlyUpdatesProvider)provider.GetDataProviders(new Dictionary<string, object>()).Single()).SecurityUpdatesFeatureEnabled);

                // A Field without source takes its own name as source, as Title and Vendor show;
                // StaticValue stays null unless the element gives one.
                var fields = provider.GetDataProviderFields("SecurityOnlyUpdates").ToList();
                Assert.Equal(new[] { "Title", "Kb", "Vendor" }, fields.Select(f => f.Name));
                Assert.Equal(new[] { "Title", "KbId", "Vendor" }, fields.Select(f => f.Source));
                Assert.Equal(new[] { null, null, "Microsoft" }, fields.Select(f => f.StaticValue));
                // A name no provider has gives an empty sequence, not an error.
                Assert.Empty(provider.GetDataProviderFields("Other"));

                // The Disabled filter has enabled='false' and isn't returned, so Single sees only
                // Superseded; with no priority attribute the filter gets 100.
                var filter = Assert.IsType<SupersededUpdatesFilter>(Assert.Single(provider.GetFilters(null)));
                Assert.Equal("Superseded", filter.Name);
                Assert.True(filter.Enabled);
                Assert.Equal(100, filter.Priority);
                Assert.Equal("Wmi,Registry", filter.ExcludedDataProviders);

                // ToList enumerates the aggregators inside the lambda, so an error raised during
                // lazy enumeration is caught by Assert.Throws as well.
                Assert.Throws<ArgumentException>(() => provider.GetAggregators(null).ToList());
            }
        }
    }
}
