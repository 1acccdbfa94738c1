/*
 * Builds the query manager's workflow elements (data providers, aggregators and filters) and data
 * provider field lists from an XML configuration. Each request reloads that XML from a file named
 * in the app settings, or from QueryManagerConfig.xml beside the assembly, or failing both from an
 * embedded resource. Each child element of the requested section becomes one instance. Its class
 * comes from an explicit type attribute or from a static, lazily built map of element names to
 * classes marked with WorkflowElementAttribute. A configurator chosen by the element's concrete
 * type then fills it from its node, and only elements still enabled after that are returned.
 */
using System;
using System.Xml.Linq;
using System.Configuration;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using System.IO;
using System.Reflection;
using MspPlatform.Contracts.Logging;
using Castle.Windsor;
using PME.Core.Logging;
using PME.Contracts.QueryManager.DataProviders;
using PME.Contracts.QueryManager.Filters;
using PME.Contracts.QueryManager.Aggregators;
using PME.Contracts.QueryManager.WorkflowConfiguration;

namespace PME.QueryManager.WorkflowConfiguration
{
    public class WorkflowConfigurationProvider : IWorkflowConfigurationProvider
    {
        /// <summary>
        /// Priority given to an element without a priority attribute, so an element with only a
        /// name attribute ends up with Priority 100.
        /// </summary>
        protected const int _basePriority = 100;

        protected readonly IMspLog _logger;
        protected readonly IWindsorContainer _container;

        private const string ClassName = "WorkflowConfigurationProvider";
        /// <summary>
        /// Static cache shared by every provider instance; it stays null until the
        /// WorkflowElementsMapping getter first runs.
        /// </summary>
        private static Dictionary<string, Type> _workflowElementsMapping = null;
        public static Dictionary<string, Type> WorkflowElementsMapping
        {
            get
            {
                // The scan runs once; after that the cached dictionary is returned even if more
                // assemblies are loaded later.
                if (_workflowElementsMapping == null)
                {
                    _workflowElementsMapping = GetWorkflowElementsMapping();
                }
                return _workflowElementsMapping;
            }
        }

        /// <summary>
        /// The container is not used for resolution here; it is passed to the constructor of every
        /// created workflow element.
        /// </summary>
        public WorkflowConfigurationProvider(IMspLogT<MspLogTypePmeQueryManagerWorkflowConfiguration> logger, IWindsorContainer container)
        {
            _logger = logger;
            _container = container;
        }

        public IEnumerable<IDataProvider> GetDataProviders(Dictionary<string, object> parameters)
        {
            _logger.Debug("WorkflowConfigurationProvider.GetDataProviders => start");

            // Each direct child of the DataProviders section becomes one data provider.
            return GetWorkflowElements<IDataProvider>("//QueryManager/DataProviders", parameters);
        }

        public IEnumerable<DataProviderConfigurationField> GetDataProviderFields(string dataProviderName)
        {
            XDocument config = GetConfiguration();

            // Matches Field nodes under Fields of any DataProviders child whose name attribute
            // equals dataProviderName; when no child matches, the result is an empty list.
            return GetConfigurationFields(config.XPathSelectElements("//QueryManager/DataProviders/child::node()[@name='" + dataProviderName + "']/Fields/Field"));
        }

        /// <summary>
        /// Name is required: a missing or empty name throws ArgumentNullException. Source falls
        /// back to the name and StaticValue to null, so a Field with name "Id" alone yields Source
        /// "Id" and no static value.
        /// </summary>
        internal static List<DataProviderConfigurationField> GetConfigurationFields(IEnumerable<XElement> fields)
        {
            var configurationFields = new List<DataProviderConfigurationField>();

            foreach (var field in fields)
            {
                var configurationField = new DataProviderConfigurationField
                {
                    Name = GetAttributeValue<string>(field, "name"),
                    Source = GetAttributeValue<string>(field, "source", true, GetAttributeValue<string>(field, "name")),
                    StaticValue = GetAttributeValue<string>(field, "staticValue", true)
                };
                configurationFields.Add(configurationField);
            }

            return configurationFields;
        }

        public IEnumerable<IAggregator> GetAggregators(Dictionary<string, object> parameters)
        {
            _logger.Debug("WorkflowConfigurationProvider.GetAggregators => start");

            return GetWorkflowElements<IAggregator>("//QueryManager/Aggregators", parameters);
        }

        public IEnumerable<IFilter> GetFilters(Dictionary<string, object> parameters)
        {
            _logger.Debug("WorkflowConfigurationProvider.GetFilters => start");

            return GetWorkflowElements<IFilter>("//QueryManager/Filters", parameters);
        }

        /// <summary>
        /// Returns null when the file does not exist, which makes GetPreferredConfigurationStream
        /// fall back to the embedded resource.
        /// </summary>
        private Stream GetConfigurationFromFile()
        {
            string path = ConfigurationManager.AppSettings["QueryManager.WorkflowConfiguration.ConfigFile"];
            // Without the app setting, the default file name is looked up in the directory of the
            // executing assembly.
            if (path == null)
            {
                path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "QueryManagerConfig.xml");
            }
            else
            {
                _logger.Debug($"WorkflowConfigurationProvider.GetConfigurationFromFile => found key 'QueryManager.WorkflowConfiguration.ConfigFile' in application config: {path}");
            }
            if (File.Exists(path))
            {
                _logger.Info($"WorkflowConfigurationProvider.GetConfigurationFromFile => loading workflow configuration from file: {path}");
                // The whole file is copied into a MemoryStream, so no file handle stays open while
                // the XML is parsed.
                var text = File.ReadAllText(path);
                var stream = new MemoryStream();
                var writer = new StreamWriter(stream);
                writer.Write(text);
                // The writer is flushed but not disposed, because disposing it would close the
                // stream. Position is reset to 0 so the reader starts at the first character.
                writer.Flush();
                stream.Position = 0;
                return stream;
            }

            return null;
        }
        
        /// <summary>
        /// Virtual so a subclass can supply a different built-in configuration. The resource name
        /// is this class's namespace plus ".QueryManagerConfig.xml"; GetManifestResourceStream
        /// returns null if no such resource exists.
        /// </summary>
        protected virtual Stream GetDefaultConfiguration()
        {
            return Assembly.GetExecutingAssembly().GetManifestResourceStream(typeof(WorkflowConfigurationProvider).Namespace + ".QueryManagerConfig.xml");
        }
        
        /// <summary>
        /// A configuration file, when present, always takes precedence over the embedded resource.
        /// </summary>
        private Stream GetPreferredConfigurationStream()
        {
            Stream configurationStream = GetConfigurationFromFile();
            if (configurationStream == null)
            {
                _logger.Debug($"WorkflowConfigurationProvider.GetPreferredConfigurationStream => loading built-in workflow configuration");
                configurationStream = GetDefaultConfiguration();
            }
            return configurationStream;
        }

        private XDocument GetConfiguration()
        {
            using (var stream = GetPreferredConfigurationStream())
            {
                if (stream == null)
                {
                    // Reached only when neither the file nor the embedded resource is available.
                    throw new ArgumentNullException("stream");
                }

                // Parse failures are logged and rethrown unchanged; the using blocks still dispose
                // the reader and the stream.
                try
                {
                    using (var streamReader = new StreamReader(stream))
                    {
                        return XDocument.Load(streamReader);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error("WorkflowConfigurationProvider.GetConfiguration => read configuration failed.", ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// A missing attribute and an empty one are treated alike. A required attribute throws
        /// ArgumentNullException; an optional one returns defaultValue cast to T. Otherwise the
        /// text goes through Convert.ChangeType, with Nullable&lt;T&gt; unwrapped first, so "250"
        /// becomes 250 for int or int?. Text that cannot be converted, such as "abc" for int,
        /// throws ArgumentException wrapping the original error.
        /// </summary>
        private static T GetAttributeValue<T>(XElement node, string attributeName, bool canBeOmmited = false, object defaultValue = null)
        {
            var attribute = node.Attribute(attributeName);
            if (attribute == null || string.IsNullOrEmpty(attribute.Value))
            {
                if (!canBeOmmited)
                {
                    throw new ArgumentNullException(string.Format("{0}.GetAttributeValue => attribute '{1}' of workflow element '{2}' cannot be null", ClassName, attributeName, node.Name), attributeName);
                }

                return (T)defaultValue;
            }

            try
            {
                var underlyingType = Nullable.GetUnderlyingType(typeof(T));
                return underlyingType == null ? (T)Convert.ChangeType(attribute.Value, typeof(T)) : (T)Convert.ChangeType(attribute.Value, underlyingType);
            }
            catch (Exception ex)
            {
                throw new ArgumentException($"{nameof(WorkflowConfigurationProvider)}.{nameof(GetAttributeValue)} => Couldn't parse attribute '{attributeName}'", attributeName, ex);
            }
        }

        /// <summary>
        /// Scans the concrete, non-abstract classes implementing IWorkflowElement in every
        /// non-dynamic assembly loaded in the current AppDomain. Classes without
        /// WorkflowElementAttribute are ignored.
        /// </summary>
        private static Dictionary<string, Type> GetWorkflowElementsMapping()
        {
            var workflowElementsMapping = new Dictionary<string, Type>();

            var iType = typeof(IWorkflowElement);

            foreach (var item in AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic)
                .SelectMany(a => a.GetTypes())
                .Where(t => iType.IsAssignableFrom(t) && t.IsClass && !t.IsAbstract)
                .ToList())
            {
                WorkflowElementAttribute attribute = (WorkflowElementAttribute)Attribute.GetCustomAttributes(item).FirstOrDefault(x => x is WorkflowElementAttribute);
                if (attribute != null)
                {
                    var key = attribute.ElementName;
                    // Each ElementName must map to exactly one class; a second class with the same
                    // name stops the whole scan with InvalidOperationException.
                    if (!workflowElementsMapping.ContainsKey(key))
                    {
                        workflowElementsMapping.Add(key, item);
                    }
                    else
                    {
                        throw new InvalidOperationException("duplicity record in 'workflowElementsMapping': [" + key + "]");
                    }
                }
            }
            return workflowElementsMapping;
        }

        /// <summary>
        /// Elements are returned in document order. The cast to T throws if a configured class does
        /// not implement the requested interface.
        /// </summary>
        public IEnumerable<T> GetWorkflowElements<T>(string xPath, Dictionary<string, object> parameters) where T : IWorkflowElement
        {
            _logger.Debug("WorkflowConfigurationProvider.GetWorkflowElements => start");
            
            List<T> workflowElements = new List<T>();
            
            XDocument config = GetConfiguration();

            // Elements() takes the direct children of every node the XPath matches; a missing
            // section gives an empty result.
            IEnumerable<XElement> elements = config.XPathSelectElements(xPath).Elements();
            
            foreach (var node in elements)
            {
                IWorkflowElement workflowElement = CreateWorkflowElement(node);
                
                var parser = ResolveConfigurator(workflowElement, parameters);
                // Enabled is checked only after Configure, so it reflects the element's state
                // after configuration and not just its enabled attribute.
                parser.Configure(workflowElement, node);
                if (workflowElement.Enabled)
                {
                    workflowElements.Add((T)workflowElement);
                }
                else
                {
                    _logger.Info($"WorkflowConfigurationProvider.GetWorkflowElements => skipping disabled workflow element [{workflowElement.Name}]");
                }
            }
            return workflowElements;
        }

        /// <summary>
        /// Name is required. Enabled defaults to true and Priority to _basePriority.
        /// </summary>
        private IWorkflowElement CreateWorkflowElement(XElement node)
        {
            _logger.Debug("WorkflowConfigurationProvider.ResolveWorkflowElement => start");

            string name = GetAttributeValue<string>(node, "name");
            string typeName = GetAttributeValue<string>(node, "type", true);
            bool enabled = GetAttributeValue<bool>(node, "enabled", true, true);
            int priority = GetAttributeValue<int>(node, "priority", true, _basePriority);
            Type type = null;
            // An explicit type attribute wins and is resolved with Type.GetType, which needs an
            // assembly-qualified name for types outside the calling assembly and the core library.
            // Otherwise the element's local tag name is looked up in WorkflowElementsMapping; an
            // element tagged Foo with no type attribute uses the class registered under "Foo".
            if (!string.IsNullOrEmpty(typeName))
            {
                type = Type.GetType(typeName);
            }
            else if (WorkflowElementsMapping.ContainsKey(node.Name.LocalName))
            {
                type = WorkflowElementsMapping[node.Name.LocalName];
            }

            if (type == null)
            {
                _logger.Error("WorkflowConfigurationProvider.ResolveWorkflowElement => missing type for workflow element [" + name + "]");
                throw new ArgumentException("Missing type for workflow element [" + name + "]");
            }

            try
            {
                // The class must have a public constructor taking the Windsor container; creation
                // failures are logged and rethrown.
                IWorkflowElement workflowElement = (IWorkflowElement)Activator.CreateInstance(type, _container);
                _logger.Debug($"WorkflowConfigurationProvider.CreateWorkflowElement => workflow element [{name}] resolved successfully");

                // Name, Enabled and Priority are set only after construction, so the constructor
                // cannot rely on them.
                workflowElement.Name = name;
                workflowElement.Enabled = enabled;
                workflowElement.Priority = priority;
                return workflowElement;
            }
            catch (Exception ex)
            {
                _logger.Error("WorkflowConfigurationProvider.CreateWorkflowElement => resolving workflow element [" + name + "] failed", ex);
                throw;
            }
        }

        /// <summary>
        /// Checks run top to bottom and the first match wins, so the listed concrete types get
        /// BaseConfigurator before the general IAggregator and IDataProvider checks are reached.
        /// </summary>
        private IWorkflowElementConfigurator ResolveConfigurator(IWorkflowElement workflowElement, Dictionary<string, object> parameters)
        {
            if (workflowElement is PME.QueryManager.Aggregators.MergeAggregator)
            {
                return new MergeAggregatorConfigurator(_logger, parameters);
            }
            else if (workflowElement is PME.QueryManager.Aggregators.DefenderDefinitionUpdatesAggregator
                    || workflowElement is PME.QueryManager.Aggregators.EndpointProtectionDefinitionUpdatesAggregator
                    || workflowElement is PME.QueryManager.Aggregators.MseDefinitionUpdatesAggregator
                    || workflowElement is PME.QueryManager.Aggregators.FeatureUpdatesAggregator.FeatureUpdatesAggregator
                    || workflowElement is PME.QueryManager.Aggregators.WuaFeatureUpdatesAggregator.WuaFeatureUpdatesAggregator
                    || workflowElement is PME.QueryManager.Aggregators.BaseChangeDataProviderTypeByCategory)
            {
                return new BaseConfigurator(_logger, parameters);
            }
            else if (workflowElement is IAggregator)
            {
                return new BaseAggregatorConfigurator(_logger, parameters);
            }
            else if (workflowElement is IDataProvider)
            {
                return new DataProviderConfigurator(_logger, parameters);
            }

            // Elements that match none of the checks above, for example those that are neither
            // aggregators nor data providers, get the plain BaseConfigurator.
            return new BaseConfigurator(_logger, parameters);
        }
    }
}
