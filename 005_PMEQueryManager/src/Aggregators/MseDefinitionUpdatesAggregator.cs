/*
 * Registered as "MseDefinitionUpdatesAggregator", this aggregator selects definition-update
 * patches whose Products include the Id held in MseDefenderProductId; everything else is inherited
 * from BaseDefinitionUpdatesAggregator.
 */
using Castle.Windsor;
using MspPlatform.Contracts.Logging;
using PME.Contracts.QueryManager;
using PME.QueryManager.WorkflowConfiguration;

namespace PME.QueryManager.Aggregators
{
	[WorkflowElement("MseDefinitionUpdatesAggregator")]
	public class MseDefinitionUpdatesAggregator : BaseDefinitionUpdatesAggregator
	{
		protected override string ProductId => MseDefenderProductId;
		public const string MseDefenderProductId = "6b9e8b26-8f50-44b9-94c6-7846084383ec";

		public MseDefinitionUpdatesAggregator(IWindsorContainer container)
			: base(container)
		{
		}

		public MseDefinitionUpdatesAggregator(IMspLog logger)
			: base(logger)
		{		
		}
	}
}
