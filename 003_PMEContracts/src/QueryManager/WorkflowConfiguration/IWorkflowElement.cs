/*
 * Declares the name, enabled flag and priority that every workflow element carries.
 */
namespace PME.Contracts.QueryManager.WorkflowConfiguration
{
	public interface IWorkflowElement
	{
		string Name { get; set; }
		bool Enabled { get; set; }
		int Priority { get; set; }
	}
}
