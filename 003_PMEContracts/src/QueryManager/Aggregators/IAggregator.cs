/*
 * Declares a workflow element with name, enabled flag and priority that aggregates a cancellable
 * list of metadata rows, configured through Primary, Secondary and Mapping.
 */
using System.Collections.Generic;
using PME.Contracts.QueryManager.WorkflowConfiguration;
using System.Threading;

namespace PME.Contracts.QueryManager.Aggregators
{
	public interface IAggregator : IWorkflowElement
	{
		void Aggregate(CancellationToken cancellationToken, IList<MetadataRow> metadata);

		string Primary { get; set; }
		string Secondary { get; set; }
		List<string> Mapping { get; set; }
	}
}
