/*
 * Declares a workflow element that filters a list of metadata rows in a call that takes a
 * cancellation token and returns nothing.
 */
using System.Collections.Generic;
using PME.Contracts.QueryManager.WorkflowConfiguration;
using System.Threading;

namespace PME.Contracts.QueryManager.Filters
{
	public interface IFilter : IWorkflowElement
	{
		void FilterMetadata(CancellationToken cancellationToken, IList<MetadataRow> metadata);
	}
}
