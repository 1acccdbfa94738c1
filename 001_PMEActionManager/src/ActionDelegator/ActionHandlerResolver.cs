/*
 * Picks the handler for an action by matching the action type and the simple properties of its
 * cached metadata against rows built once from XML configuration at construction. Each
 * configuration element names a handler type and mapping fields whose values may list
 * comma-separated alternatives, and every combination of alternatives becomes its own row with its
 * own handler instance built with the Windsor container. Rows with identical mappings are reduced
 * to the first one. Resolve returns the first row whose fields all equal the action's values, or
 * logs an error and returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using Castle.Windsor;
using MspPlatform.Common.Utility;
using MspPlatform.Contracts.Logging;
using PME.Contracts.ActionManager;
using PME.Contracts.ActionManager.ActionDelegator;
using PME.Contracts.ActionManager.ActionHandlers;
using PME.Core.Logging;

namespace PME.ActionManager.ActionDelegator
{
    public class ActionHandlerResolver : IActionHandlerResolver
    {
        /// <summary>
        /// Holds one expanded configuration combination: the handler instance to return and the
        /// exact field values an action must carry for that handler to be chosen.
        /// </summary>
        private class ActionHandlerResolverRow
        {
            public IActionHandler ActionHandler { get; set; }
            public Dictionary<string, string> MappingFields { get; set; }
        }

        private const string ClassName = "ActionHandlerResolver";
        protected readonly IMspLog _logger;
        /// <summary>
        /// Rows stay in configuration order after expansion and duplicate removal, and Resolve
        /// returns the first match, so earlier configuration elements take priority over later ones
        /// that also match.
        /// </summary>
        private readonly List<ActionHandlerResolverRow> _resolverList;
        private readonly IActionHandlerResolverConfigurationProvider _configurationProvider;
        protected readonly IWindsorContainer _container;

        public ActionHandlerResolver(IWindsorContainer container)
            : this(container.Resolve<IMspLogT<MspLogTypePmeActionManager>>(),
                container.Resolve<IActionHandlerResolverConfigurationProvider>(),
                container)
        {
        }

        public ActionHandlerResolver(IMspLogT<MspLogTypePmeActionManager> logger, IActionHandlerResolverConfigurationProvider configurationProvider, IWindsorContainer container)
        {
            _logger = logger;
            _configurationProvider = configurationProvider;
            _container = container;
            // Runs last so the provider and container it reads are already set; an invalid handler
            // type or unreadable configuration throws here and no resolver is built.
            _resolverList = LoadConfiguration();
        }

        public IActionHandler Resolve(ActionWithMetadata actionWithMetadata)
        {
            var propertyBag = LoadActionPropertyBag(actionWithMetadata);

            foreach (var resolverRow in _resolverList)
            {
                // Starts true, so a row with no mapping fields matches every action.
                var isMatch = true;
                foreach (var mappingField in resolverRow.MappingFields)
                {
                    // A key missing from the property bag never matches, and comparison is exact
                    // and case-sensitive against the trimmed configured value. Enum, integer and
                    // boolean fields are compared in their text form, e.g. "True".
                    if (!propertyBag.ContainsKey(mappingField.Key)
                        || propertyBag[mappingField.Key]?.ToString() != mappingField.Value)
                    {
                        isMatch = false;
                        break;
                    }
                }
                if (isMatch)
                {
                    _logger.Debug("ActionHandlerResolver.Resolve => resolved action handler [" + resolverRow.ActionHandler.GetType().Name + "]. Mapping: keys [" + string.Join(",", resolverRow.MappingFields.Keys) + "], values [" + string.Join(",", resolverRow.MappingFields.Values) + "]");
                    return resolverRow.ActionHandler;
                }
            }
            // Reached when no row matches, so callers receive null rather than an exception.
            _logger.Error("ActionHandlerResolver.Resolve => action handler is not defined for " +
                          $"[{actionWithMetadata.Action.ActionType}]-[{actionWithMetadata.CachedMetadata.DataProviderType}]" +
                          $"-[{actionWithMetadata.Action.Guid}]");
            return null;
        }

        /// <summary>
        /// Collects the values a mapping can test: the action type as text, plus every public
        /// property of the metadata's runtime type whose type is a value type or string. A metadata
        /// property named ActionType is written later and replaces the action's value. A null
        /// value, such as an empty nullable or a null string, never equals a configured value.
        /// </summary>
        private Dictionary<string, object> LoadActionPropertyBag(ActionWithMetadata actionWithMetadata)
        {
            var propertyBag = new Dictionary<string, object>();
            
            //add action fields
            propertyBag["ActionType"] = actionWithMetadata.Action.ActionType.ToString();

            //add metadata fields
            var propertyList = actionWithMetadata.CachedMetadata.GetType().GetProperties();
            foreach (var property in propertyList)
            {
                // Other reference types are left out, so a mapping on such a property can never
                // match.
                if (property.PropertyType.IsValueType || property.PropertyType == typeof(string))
                {
                    propertyBag[property.Name] = property.GetValue(actionWithMetadata.CachedMetadata);
                }
                else
                {
                    _logger.Debug("ActionHandlerResolver.LoadPropertyBag => skipping field [" + property.Name + "], not a simple type.");
                }
            }
            return propertyBag;
        }       

        private List<ActionHandlerResolverRow> LoadConfiguration()
        {
            var resolverRowList = new List<ActionHandlerResolverRow>();
            var xDocument = _configurationProvider.GetConfiguration();
            // Takes every child element of any ActionHandlerResolver element in the document,
            // whatever its name; only its type attribute and its Mapping children are read.
            var configurationRows = xDocument.XPathSelectElements("//ActionHandlerResolver/*");//all action elements from resource

            foreach (var configurationRow in configurationRows)
            {
                var instanceType = GetActionHandlerType(configurationRow);

                var mappingList = new List<List<Tuple<string, string>>>();
                // Each child of a Mapping element becomes one list of alternatives: the child's
                // element name is the key and each comma-separated part of its text is a value.
                foreach (var mapping in configurationRow.Elements("Mapping").Elements())
                {
                    var mappingRow = new List<Tuple<string, string>>();

                    //NOTE: separator for multi value mapping is: ','  - Key="Value1, Value2" ==> Key="Value1", Key="value2"
                    foreach (var keyValue in mapping.Value.Split(','))
                    {
                        // For example, a DataProviderType child with text "A, B" gives the pairs
                        // (DataProviderType, "A") and (DataProviderType, " B"); the space is
                        // trimmed when the row is built.
                        mappingRow.Add(new Tuple<string, string>(mapping.Name.LocalName, keyValue));
                    }
                    mappingList.Add(mappingRow);
                }

                //All permutations of Mapping nodes, cartesian product, every node needs to be calculated against each other.
                var listCartesianSet = CollectionUtility.CartesianSet(mappingList).ToList();

                foreach (var cartesianSet in listCartesianSet)
                {
                    var resolverRow = new ActionHandlerResolverRow();

                    // Creates a separate handler instance for every combination and passes the
                    // container as the single constructor argument; a handler type without a
                    // matching public constructor makes the load throw.
                    resolverRow.ActionHandler = (IActionHandler)Activator.CreateInstance(instanceType, _container);

                    resolverRow.MappingFields = new Dictionary<string, string>();
                    foreach (var row in cartesianSet)
                    {
                        // Values are trimmed but keys are not. Add throws when a combination
                        // carries the same key twice, as when two Mapping children share an
                        // element name.
                        resolverRow.MappingFields.Add(row.Item1, row.Item2.Trim());
                    }

                    resolverRowList.Add(resolverRow);
                }
            }

            RemoveDuplicatedHandlers(resolverRowList);

            return resolverRowList;
        }

        private void RemoveDuplicatedHandlers(List<ActionHandlerResolverRow> resolverRows)
        {
            // we need make sure that there is not a duplicated handler definition,
            // because if definition is duplicated, the first one is used always
            //
            //Dictionary Key = String representation of KeyValuePair List 
            var examineRows = new Dictionary<string, IActionHandler>();
            // Removal waits until after the loop because removing from resolverRows while
            // enumerating it would throw.
            var duplicateRows = new List<ActionHandlerResolverRow>();

            foreach (var resolverRow in resolverRows)
            {
                var stringRow = new System.Text.StringBuilder();
                var prefix = string.Empty;
                foreach (var keyValuePair in resolverRow.MappingFields)
                {
                    // Produces a key such as "ActionType=Install, DataProviderType=A", with fields
                    // in the dictionary's enumeration order.
                    stringRow.Append(prefix + keyValuePair.Key + "=" + keyValuePair.Value);
                    prefix = ", ";
                }

                //build string rep. of mappings in exact form of: 'Key1=Value1, Key2=Value2'
                var key = stringRow.ToString();

                //Check if dictionary containts Key
                if (examineRows.ContainsKey(key))
                {
                    // has been already defined what is about to be defined so warn and then remove the duplicated
                    _logger.Warn("Handler for " + key + " is not unique. " + examineRows[key].GetType().Name +
                                 " will be used, " + resolverRow.ActionHandler.GetType().Name + " will be ignored.");
                    // Rows are scanned in list order, so the first definition of a mapping wins
                    // and every later one with the same key is dropped.
                    duplicateRows.Add(resolverRow);

                }
                else
                {
                    // add to the distinct mappings
                    examineRows[key] = resolverRow.ActionHandler;
                }
            }

            // removing rows with duplicated mappings
            foreach (var resolverRow in duplicateRows)
            {
                resolverRows.Remove(resolverRow);
            }
        }

        /// <summary>
        /// The type attribute must be present and must name a type that Type.GetType can load,
        /// which needs an assembly-qualified name for types outside this assembly and the core
        /// library. That type must also implement IActionHandler. Each failure throws and aborts
        /// the configuration load.
        /// </summary>
        private Type GetActionHandlerType(System.Xml.Linq.XElement xElement)
        {
            var xAttribute = xElement.Attribute("type");
            if (xAttribute == null)
            {
                throw new ArgumentNullException(string.Format("Missing type of action handler [{0}]", xElement.Name));
            }
            var instanceType = Type.GetType(xAttribute.Value);
            if (instanceType == null)
            {
                throw new ArgumentException(string.Format("Wrong type of action handler [{0}]", xElement.Name));
            }
            if (!typeof(IActionHandler).IsAssignableFrom(instanceType))
            {
                throw new ArgumentException(string.Format("The type [{0}] of [{1}] isn't 'action handler'", xAttribute, xElement.Name));
            }
            return instanceType;
        }
    }
}
