/*
 * Configures a data provider by setting its properties from every child element except Fields,
 * which it skips.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using MspPlatform.Contracts.Logging;
using PME.Contracts.QueryManager.DataProviders;
using PME.Contracts.QueryManager.WorkflowConfiguration;
using PME.Core.Configuration;

namespace PME.QueryManager.WorkflowConfiguration
{
    internal class DataProviderConfigurator : BaseConfigurator
    {
        private const string ClassName = "DataProviderConfigurator";

        public DataProviderConfigurator(IMspLog logger, System.Collections.Generic.Dictionary<string, object> parameters) : base(logger, parameters)
        {
        }

        /// <summary>
        /// Rejects anything that is not a data provider with ArgumentException; unlike the base
        /// Configure, it writes no debug line and doesn't warn about a null parameters dictionary.
        /// </summary>
        public override void Configure(IWorkflowElement workflowElement, XElement node)
        {
            if (!(workflowElement is IDataProvider dataProvider))
            {
                throw new ArgumentException(nameof(workflowElement));
            }

            try
            {
                // The comparison uses a name without a namespace, so a Fields element in a
                // namespace would not be excluded.
                var customFieldsConfigurationElements = node.Elements().Where(e => e.Name != "Fields");
                foreach (var xElement in customFieldsConfigurationElements)
                {
                    SetPropertyValue(workflowElement, xElement);
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"{ClassName}.Configure => resolving properties of workflow element [{dataProvider.Name}] failed", ex);
                throw;
            }
        }
    }
}
