/*
 * Runs a configured chain of metadata filters over one shared list. `Filter` asks the workflow
 * configuration provider for the filters that fit the given parameters and sorts them by ascending
 * `Priority`. It then passes each filter the same `metadata` list, which is changed in place, so
 * each filter works on what the earlier ones left. Cancellation is checked before each filter, and
 * row counts are logged before and after each pass.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PME.Contracts.QueryManager;
using PME.Contracts.QueryManager.Filters;
using PME.Contracts.QueryManager.WorkflowConfiguration;
using PME.Core.Logging;
using MspPlatform.Contracts.Logging;

namespace PME.QueryManager.Filters
{
    public class FiltersManager : IFiltersManager
    {
        private readonly IMspLog _logger;
        private readonly IWorkflowConfigurationProvider _workflowConfigurationProvider;
        private const string ClassName = "FiltersManager";

        public FiltersManager(IMspLogT<MspLogTypePmeQueryManager> logger, IWorkflowConfigurationProvider workflowConfigurationProvider)
        {
            _logger = logger;
            _workflowConfigurationProvider = workflowConfigurationProvider;
        }

        public void Filter(CancellationToken cancellationToken, IList<MetadataRow> metadata, Dictionary<string, object> parameters)
        {
            // Taken before any filter runs so the closing trace can report removals. For example,
            // 120 rows in and 95 left logs "Removed 25 items, returning 95".
            var totalItems = metadata.Count();

            // `OrderBy` is a stable sort, so filters with equal `Priority` keep the order the
            // provider returned them in.
            var filters = _workflowConfigurationProvider.GetFilters(parameters).OrderBy(a => a.Priority).ToList();

            foreach (var filter in filters)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    _logger.Warn("FiltersManager.Filter => cancellation requested.");
                    // Leaves at once, without the closing trace. The list keeps whatever earlier
                    // filters already removed.
                    return;
                }

                _logger.Info(string.Format("{0}.Filter => filtering by ***** [{1}] *****, items: {2}", ClassName, filter.Name, metadata.Count()));

                filter.FilterMetadata(cancellationToken, metadata);

                _logger.Info(string.Format("{0}.Filter => filtering finished [{1}], items: {2}", ClassName, filter.Name, metadata.Count()));
                _logger.Info("----------");
            }

            _logger.Trace(string.Format("{0}.Filter => Filtering finished. Removed {1} items, returning {2}.",
                                          ClassName, totalItems - metadata.Count(), metadata.Count()));
        }
    }
}
