/*
 * Sets a workflow element's properties by reflection from the child elements of its XML node. Each
 * child's local name is matched to a property. The value comes from the child's trimmed text or,
 * when the child has a paramKey attribute, from the run-time parameters dictionary. Children with
 * no matching property are skipped silently. Subclasses call SetPropertyValue for the children
 * they choose.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml.Linq;
using MspPlatform.Contracts.Logging;
using PME.Contracts.QueryManager.WorkflowConfiguration;

namespace PME.QueryManager.WorkflowConfiguration
{
    internal class BaseConfigurator : IWorkflowElementConfigurator
    {
        private const string ClassName = "BaseConfigurator";
        protected readonly IMspLog _logger;
        /// <summary>
        /// May be null; then paramKey mappings are skipped and only literal text values are
        /// applied.
        /// </summary>
        private readonly Dictionary<string, object> _parameters;

        public BaseConfigurator(IMspLog logger, Dictionary<string, object> parameters)
        {
            this._logger = logger;
            this._parameters = parameters;
        }

        public virtual void Configure(IWorkflowElement workflowElement, XElement node)
        {
            this._logger.Debug($"{ClassName}.Configure => configuring element [" + workflowElement.Name + "]");

            if (this._parameters == null)
            {
                _logger.Warn("Uninitialized configuration parameters");
            }

            try
            {
                foreach (XElement xElement in node.Elements())
                {
                    SetPropertyValue(workflowElement, xElement);
                }
            }
            catch (Exception ex)
            {
                this._logger.Error($"{ClassName}.Configure => resolving properties of workflow element [{workflowElement.Name}] failed", ex);
                throw;
            }
        }

        protected void SetPropertyValue(IWorkflowElement workflowElement, XElement source)
        {
            // GetProperty matches names case-sensitively and finds only public properties, so an
            // element named timeout won't set a property named Timeout.
            var property = workflowElement.GetType().GetProperty(source.Name.LocalName);
            if (property == null)
            {
                // missing property in WorkflowElement implementing class
                return;
            }

            // A paramKey attribute takes precedence: the element's text is then ignored, even when
            // the parameter turns out to be missing.
            if (ParameterMappingExists(source))
            {
                this.SetPropertyByParameterMapping(workflowElement, property, source);
                return;
            }

            // Text is converted with Convert.ChangeType, so " 30 " becomes 30 for an int property.
            // Unparsable text throws FormatException, and nullable types aren't unwrapped here, so
            // literal text for an int? property throws InvalidCastException.
            var value = System.Convert.ChangeType(source.Value.Trim(), property.PropertyType);
            property.SetValue(workflowElement, value);
        }

        private bool ParameterMappingExists(XElement source)
        {
            return source.Attribute("paramKey") != null;
        }

        /// <summary>
        /// Leaves the property untouched when the key is absent or its value is null, so any value
        /// the element already holds stays in place.
        /// </summary>
        private void SetPropertyByParameterMapping(IWorkflowElement workflowElement, PropertyInfo property, XElement source)
        {
            var paramKey = source.Attribute("paramKey");
            if (paramKey == null || this._parameters == null || !this._parameters.ContainsKey(paramKey.Value))
            {
                this._logger.Debug($"{ClassName}.SetPropertyByParameterMapping => parameters mapping wasn't found. {source.Name.LocalName}: [{paramKey}]");
                return;
            }

            var propertyType = property.PropertyType;

            object parameterValue = this._parameters[paramKey.Value];
            // A nullable property is converted to its underlying type; for example, an int?
            // property receives a boxed int, which SetValue accepts.
            var underlyingType = Nullable.GetUnderlyingType(propertyType) ?? propertyType;

            if (parameterValue != null)
            {
                // A failed conversion throws, and Configure logs and rethrows it.
                var convertedValue = System.Convert.ChangeType(parameterValue, underlyingType);

                this._logger.Debug($"{ClassName}.SetPropertyByParameterMapping => found value [{convertedValue}] " +
                                   $"in parameters for [{source.Name.LocalName}/{paramKey}], type [{propertyType.Name}]");
                property.SetValue(workflowElement, convertedValue);
            }
            else
            {
                this._logger.Debug($"{ClassName}.SetPropertyByParameterMapping => value is null for parameter" +
                                   $" [{source.Name.LocalName}/{paramKey}], type [{propertyType.Name}]");
            }
        }
    }
}
