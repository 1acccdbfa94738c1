/*
 * Runs the aggregators that the workflow configuration returns for the given parameters over one
 * shared metadata list, in ascending Priority order. Each aggregator changes the list in place by
 * merging fields, removing rows or rewriting values. Cancellation is checked only before an
 * aggregator starts, so a running aggregator finishes its own pass; the rest are then skipped with
 * a warning.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MspPlatform.Contracts.Logging;
using PME.Contracts.QueryManager;
using PME.Contracts.QueryManager.Aggregators;
using PME.Contracts.QueryManager.WorkflowConfiguration;
using PME.Core.Logging;

namespace PME.QueryManager.Aggregators
{
	public class AggregatorsManager : IAggregatorsManager
	{
		private readonly IMspLog _logger;
		private readonly IWorkflowConfigurationProvider _workflowConfigurationProvider;
		private const string ClassName = "AggregatorsManager";


		public AggregatorsManager(IMspLogT<MspLogTypePmeQueryManager> logger, IWorkflowConfigurationProvider workflowConfigurationProvider)
		{
			_logger = logger;
			_workflowConfigurationProvider = workflowConfigurationProvider;
		}

		public void Aggregate(CancellationToken cancellationToken, IList<MetadataRow> metadata, Dictionary<string, object> parameters)
		{
			// Captured so the final trace line can report how many rows all aggregators removed
			// together; for example, 120 rows in and 95 out logs "Removed 25".
			var initialCount = metadata.Count;

			// OrderBy is a stable sort, so aggregators with equal Priority keep the order in which
			// the provider returned them.
			var aggregators = _workflowConfigurationProvider.GetAggregators(parameters).OrderBy(a => a.Priority).ToList();
			foreach (var aggregator in aggregators)
			{
				if (cancellationToken.IsCancellationRequested)
				{
					_logger.Warn("AggregatorsManager.Aggregate => cancellation requested.");
					return;
				}

				_logger.Info($"{ClassName}.Aggregate => Aggregating by ***** [{aggregator.Name}] *****, items: {metadata.Count}.");

				aggregator.Aggregate(cancellationToken, metadata);

				_logger.Info($"{ClassName}.Aggregate => Aggregation finished [{aggregator.Name}], items: {metadata.Count}.");

				_logger.Info("----------");
			}
			
			_logger.Trace($"{ClassName}.Aggregate => Aggregation finished. Removed {initialCount - metadata.Count} items, returning {metadata.Count}.");
		}
	}
}
