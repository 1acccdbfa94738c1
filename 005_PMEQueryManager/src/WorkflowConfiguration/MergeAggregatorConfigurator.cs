/*
 * Extends the aggregator configurator so that a Fields element fills a MergeAggregator's Fields
 * from its Field children; every other element gets the base handling.
 */
using System.Xml.Linq;
using System.Xml.XPath;
using MspPlatform.Contracts.Logging;
using PME.Contracts.QueryManager.Aggregators;
using PME.Contracts.QueryManager.WorkflowConfiguration;
using PME.QueryManager.Aggregators;

namespace PME.QueryManager.WorkflowConfiguration
{
    internal class MergeAggregatorConfigurator : BaseAggregatorConfigurator
    {
        public MergeAggregatorConfigurator(IMspLog logger, System.Collections.Generic.Dictionary<string, object> parameters) : base(logger, parameters)
        {

        }

        /// <summary>
        /// The cast assumes a MergeAggregator; any other aggregator with a Fields element throws
        /// InvalidCastException, which Configure logs and rethrows.
        /// </summary>
        protected override void MapElement(IAggregator element, XElement xElement)
        {
            if (xElement.Name == "Fields")
            {
                // Only direct Field children are selected.
                var fieldsElements = xElement.XPathSelectElements("./Field");
                ((MergeAggregator) element).Fields = WorkflowConfigurationProvider.GetConfigurationFields(fieldsElements);
            }
            else
            {
                base.MapElement(element, xElement);
            }
        }
    }
}
