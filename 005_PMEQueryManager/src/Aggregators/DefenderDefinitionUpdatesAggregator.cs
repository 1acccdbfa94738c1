/*
 * Registered under the workflow name "DefenderDefinitionUpdatesAggregator", this aggregator
 * selects definition-update patches whose Products include the Id held in
 * WindowsDefenderProductId; all selection and conversion logic comes from
 * BaseDefinitionUpdatesAggregator.
 */
using Castle.Windsor;
using MspPlatform.Contracts.Logging;
using PME.Contracts.QueryManager;
using PME.Core;
using PME.QueryManager.WorkflowConfiguration;

namespace PME.QueryManager.Aggregators
{
	[WorkflowElement("DefenderDefinitionUpdatesAggregator")]
	public class DefenderDefinitionUpdatesAggregator : BaseDefinitionUpdatesAggregator
	{
		protected override string ProductId => WindowsDefenderProductId;
		public const string WindowsDefenderProductId = "8c3fcc84-7410-4a95-8b89-a166a0190486";

		public DefenderDefinitionUpdatesAggregator(IWindsorContainer container)
			: base(container)
		{
		}

		public DefenderDefinitionUpdatesAggregator(IMspLog logger)
			: base(logger)
		{		
		}
	}
}
