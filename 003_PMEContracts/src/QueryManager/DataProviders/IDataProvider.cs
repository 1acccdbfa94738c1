/*
 * Declares a workflow element that turns a DataProviderContext into a DataProviderResult.
 */
using PME.Contracts.QueryManager.WorkflowConfiguration;

namespace PME.Contracts.QueryManager.DataProviders
{
	public interface IDataProvider : IWorkflowElement
	{
		DataProviderResult GetResult(DataProviderContext context);
	}
}
