/*
 * Configures an aggregator from its XML node. It first reads the required primary attribute and
 * the optional secondary attribute, then passes each child element to MapElement. By default,
 * MapElement appends the text of each Mapping element to the aggregator's Mapping and logs a
 * warning for any other element. Subclasses override MapElement to handle more element kinds.
 * Unlike the base configurator, it sets no properties by reflection.
 */
using System;
using System.Xml.Linq;
using System.Xml.XPath;
using MspPlatform.Contracts.Logging;
using PME.Contracts.QueryManager.Aggregators;
using PME.Contracts.QueryManager.WorkflowConfiguration;

namespace PME.QueryManager.WorkflowConfiguration
{
    /// <summary>
    /// BareBone to any Aggregator 
    /// </summary>
    internal class BaseAggregatorConfigurator : BaseConfigurator
    {
        private const string ClassName = "BaseAggregatorConfigurator";

        public BaseAggregatorConfigurator(IMspLog logger, System.Collections.Generic.Dictionary<string, object> parameters) : base(logger, parameters)
        {
        }

        /// <summary>
        /// Rejects anything that is not an aggregator with ArgumentException; any failure while
        /// reading attributes or elements is logged with the aggregator's name and rethrown.
        /// </summary>
        public override void Configure(IWorkflowElement workflowElement, XElement node)
        {
            if (!(workflowElement is IAggregator aggregator))
            {
                throw new ArgumentException(nameof(workflowElement));
            }

            try
            {
                ConfigureAttributes(workflowElement, node);
                foreach (XElement xElement in node.Elements())
                {
                    MapElement(aggregator, xElement);
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"{ClassName}.Configure => resolving properties of workflow element [{aggregator.Name}] failed", ex);
                throw;
            }
        }

        protected virtual void MapElement(IAggregator element, XElement xElement)
        {
            if (xElement.Name == "Mapping")
            {
                // Adds one entry per Mapping element, in document order.
                element.Mapping.Add(xElement.Value);
            }
            else
            {
                _logger.Warn($"{ClassName}.Configure => unsupported element [{xElement.Name}]");
            }
        }

        /// <summary>
        /// A missing primary attribute is logged and thrown as ArgumentNullException, which
        /// Configure logs again and rethrows. If secondary is absent, the aggregator's Secondary is
        /// left unchanged.
        /// </summary>
        private void ConfigureAttributes(IWorkflowElement workflowElement, XElement node)
        {
            if (!(workflowElement is IAggregator aggregatorElement))
            {
                throw new ArgumentException(nameof(workflowElement));
            }

            XAttribute primaryAttribute = node.Attribute("primary");
            if (primaryAttribute == null)
            {
                _logger.Error($"{ClassName}.Configure => missing attribute [primary] for element [" + workflowElement.Name + "]");
                throw new ArgumentNullException("primary", "missing attribute [primary]");
            }
            aggregatorElement.Primary = primaryAttribute.Value;

            XAttribute secondaryAttribute = node.Attribute("secondary");
            if (secondaryAttribute != null)
            {
                // secondary is not a requirement
                aggregatorElement.Secondary = secondaryAttribute.Value;
            }
        }
    }
}
