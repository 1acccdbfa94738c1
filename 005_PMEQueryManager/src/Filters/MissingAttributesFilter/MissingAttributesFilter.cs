/*
 * Removes every metadata row whose configured attribute is missing, null or blank, logging each
 * removed row at debug level; with no attribute name set it removes nothing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Castle.Windsor;
using MspPlatform.Contracts.Logging;
using PME.Contracts.QueryManager;
using PME.Contracts.QueryManager.Filters;
using PME.Contracts.QueryManager.WorkflowConfiguration;
using PME.Core.Logging;
using PME.QueryManager.WorkflowConfiguration;

namespace PME.QueryManager.Filters.MissingAttributesFilter
{
    [WorkflowElement("MissingAttributesFilter")]
    public class MissingAttributesFilter : IFilter
    {
        private readonly IMspLogT<MspLogTypePmeQueryManager> _logger;
        private readonly string _className;

        public string Name { get; set; }
        public bool Enabled { get; set; }
        public int Priority { get; set; }

        /// <summary>
        /// Field key to test; null or empty turns the filter off.
        /// </summary>
        public string AttributeName { get; set; }

        public MissingAttributesFilter(IWindsorContainer container)
        {
            // Resolve/Inject all dependencies 
            _logger = container.Resolve<IMspLogT<MspLogTypePmeQueryManager>>();

            _className = this.GetType().Name;
        }

        /// <summary>
        /// Filter applied to metadata
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <param name="metadata"></param>
        public void FilterMetadata(CancellationToken cancellationToken, IList<MetadataRow> metadata)
        {
            _logger.Debug($"Enter >>> {_className}.FilterMetadata(AttributeName={AttributeName})");
            // The value is cast to string, so a non-string value throws InvalidCastException,
            // which is not caught here. ToList collects the matches before any removal, because
            // changing a list while enumerating it throws.
            if (!string.IsNullOrEmpty(AttributeName))
            {
                // Remove the entries without an attribute
                metadata
                    .Where(
                        data =>
                            !data.Fields.ContainsKey(AttributeName) || data.Fields[AttributeName] == null ||
                            string.IsNullOrWhiteSpace((string)data.Fields[AttributeName])).ToList().ForEach(row =>
                            {
                                _logger.Debug($"{_className}.FilterMetadata() => removing entry {GetRowFields(row)}");
                                metadata.Remove(row);
                            });
            }
        }

        /// <summary>
        /// The Count guard is there because Aggregate without a seed throws on an empty sequence; a
        /// row with no fields yields an empty string instead.
        /// </summary>
        private static string GetRowFields(MetadataRow row)
        {
            string ret = string.Empty;
            if (row.Fields != null && row.Fields.Count > 0)
                ret = row.Fields
                    .Select(f => $"{f.Key}: {f.Value}")
                    .Aggregate((a, b) => a + ", " + b);
            return ret;
        }
    }
}
