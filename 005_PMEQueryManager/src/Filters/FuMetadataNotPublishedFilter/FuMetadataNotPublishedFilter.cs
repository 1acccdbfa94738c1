/*
 * Workflow filter that, when the PME setting HideFeatureUpdatesWithoutMetadata is on, removes
 * feature-update rows produced by any provider other than the one named in
 * FuAggregatorOutputDataProviderType. The configuration is read on every call. The metadata list
 * is changed in place. Exceptions are logged and swallowed, so rows removed before a failure stay
 * removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Castle.Windsor;
using MspPlatform.Contracts.Logging;
using PME.Contracts.QueryManager;
using PME.Contracts.QueryManager.Filters;
using PME.Contracts.QueryManager.WorkflowConfiguration;
using PME.Core;
using PME.Core.Configuration;
using PME.Core.Logging;
using PME.QueryManager.Utilities;
using PME.QueryManager.WorkflowConfiguration;

namespace PME.QueryManager.Filters.FuMetadataNotPublishedFilter
{
    [WorkflowElement("FuMetadataNotPublishedFilter")]
    public class FuMetadataNotPublishedFilter : IFilter, IWorkflowElement
    {
        private readonly IMspLog _logger;
        private readonly string _className;
        private readonly IPmeConfigProvider _pmeConfigProvider;

        public string Name { get; set; }
        public bool Enabled { get; set; }
        public int Priority { get; set; }
        public string FuAggregatorOutputDataProviderType { get; set; }

        public FuMetadataNotPublishedFilter(IWindsorContainer container) : this(container.Resolve<IMspLogT<MspLogTypePmeQueryManager>>(), container.Resolve<IPmeConfigProvider>())
        {
        }

        public FuMetadataNotPublishedFilter(IMspLog logger, IPmeConfigProvider pmeConfigProvider)
        {
            _className = GetType().Name;
            _logger = logger;
            _pmeConfigProvider = pmeConfigProvider;
        }

        public void FilterMetadata(CancellationToken cancellationToken, IList<MetadataRow> metadata)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                _logger.Warn(_className + ".FilterMetadata => cancellation requested. Skipping filtering.");
                return;
            }

            // The configuration is re-read on each call, so changing the setting takes effect on
            // the next filtering pass.
            if (!_pmeConfigProvider.ReadConfiguration().HideFeatureUpdatesWithoutMetadata)
            {
                _logger.Trace($"{_className}.FilterMetadata => Filter is disabled by PME config:HideFeatureUpdatesWithoutMetadata.");
                return;
            }

            try
            {
                var fuCategory = WindowsUpdateCategory.GetByCode(WindowsUpdateCategoryCode.FeatureUpdates);
                // UpdateCategoryGuid must be a boxed Guid equal to the Feature Updates category,
                // so a string form of the same GUID does not match. DataProviderType must be
                // present and non-null, and rows lacking it are kept. A non-string provider value
                // becomes null through as, so it is not equal to the aggregator type and the row
                // is removed. ToList snapshots the matches before any removal.
                foreach (var featureUpdate in metadata.Where(m =>
                        m.Fields.ContainsKey(MetadataRowFieldName.UpdateCategoryGuid) &&
                        m.Fields[MetadataRowFieldName.UpdateCategoryGuid] is Guid &&
                        fuCategory.Guid.Equals(m.Fields[MetadataRowFieldName.UpdateCategoryGuid])
                        && m.Fields.ContainsKey(MetadataRowFieldName.DataProviderType) && m.Fields[MetadataRowFieldName.DataProviderType] != null && !FuAggregatorOutputDataProviderType.Equals(m.Fields[MetadataRowFieldName.DataProviderType] as string)).ToList())
                {
                    string message = $"Removing patch [{MetadataRowUtilities.ResolveMetadataRowIdentifierPreferGuid(featureUpdate)}] {MetadataRowUtilities.GetStringFieldValue(featureUpdate, MetadataRowFieldName.Title, false)} because metadata for processing this Feature Update by PME hasn't been published yet.";
                    _logger.Debug($"{_className}.FilterMetadata() => {message}");
                    _logger.Audit($"[{Name}] {message}");
                    metadata.Remove(featureUpdate);
                }
            }
            catch (Exception ex)
            {
                // The error is not rethrown, so the workflow continues with whatever list remains.
                _logger.Error($"{_className}.FilterMetadata() => Error. {ex}");
            }
        }
    }
}
