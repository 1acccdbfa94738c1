/*
 * Removes every metadata row whose Source equals SourceDataProvider, ignoring case, and logs each
 * removal at debug level; no other condition applies and no audit line is written.
 */
using Castle.Windsor;
using MspPlatform.Contracts.Logging;
using PME.Contracts.QueryManager;
using PME.Contracts.QueryManager.Filters;
using PME.Contracts.QueryManager.WorkflowConfiguration;
using PME.Core.Logging;
using PME.QueryManager.WorkflowConfiguration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace PME.QueryManager.Filters.UpdatesByProviderNameFilter
{
    [WorkflowElement("UpdatesByProviderNameFilter")]
    public class UpdatesByProviderNameFilter : IFilter
    {
        protected readonly IMspLogT<MspLogTypePmeQueryManager> _logger;
        protected readonly string _className;

        public string Name { get; set; }
        public bool Enabled { get; set; }
        public int Priority { get; set; }
        /// <summary>
        /// A null value matches no row, because string.Equals returns false for a null argument.
        /// </summary>
        public string SourceDataProvider { get; set; }

        public UpdatesByProviderNameFilter(IWindsorContainer container)
        {
            // Resolve/Inject all dependencies 
            _logger = container.Resolve<IMspLogT<MspLogTypePmeQueryManager>>();

            _className = this.GetType().Name;
        }

        /// <summary>
        /// Filter patches from given metadata
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <param name="metadata"></param>
        public void FilterMetadata(CancellationToken cancellationToken, IList<MetadataRow> metadata)
        {
            // Below, ToList copies the matching rows before ForEach removes them, since removing
            // from a list during its own enumeration throws.
            _logger.Debug($"Enter >>> {_className}.FilterMetadata()");

            // Remove the entries based on attribute name and values
            metadata
                .Where(data => data.Source.Equals(SourceDataProvider, StringComparison.OrdinalIgnoreCase))
                .ToList()
                .ForEach(row =>
                {
                    _logger.Debug($"{_className}.FilterMetadata() => removing entry {GetRowFields(row)}");
                    metadata.Remove(row);
                });
        }

        /// <summary>
        /// Lists every field except Description as "Key: Value", joined with ", ". Aggregate has no
        /// seed, so a row with no fields, or only Description, makes it throw
        /// InvalidOperationException.
        /// </summary>
        private static string GetRowFields(MetadataRow row)
        {
            return row.Fields
                .Where(f => !f.Key.Equals(MetadataRowFieldName.Description))
                .Select(f => $"{f.Key}: {f.Value}")
                .Aggregate((a, b) => a + ", " + b);
        }
    }
}
