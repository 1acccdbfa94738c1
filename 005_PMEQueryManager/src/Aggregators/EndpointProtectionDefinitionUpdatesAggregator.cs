/*
 * Registered as "EndpointProtectionDefinitionUpdatesAggregator", this aggregator selects
 * definition-update patches whose Products include the Id held in EndpointProtectionProductId; the
 * matching and conversion come entirely from BaseDefinitionUpdatesAggregator.
 */
using Castle.Windsor;
using MspPlatform.Contracts.Logging;
using PME.Contracts.QueryManager;
using PME.QueryManager.WorkflowConfiguration;

namespace PME.QueryManager.Aggregators
{
	[WorkflowElement("EndpointProtectionDefinitionUpdatesAggregator")]
	public class EndpointProtectionDefinitionUpdatesAggregator : BaseDefinitionUpdatesAggregator
	{
		protected override string ProductId => EndpointProtectionProductId;
		public const string EndpointProtectionProductId = "a38c835c-2950-4e87-86cc-6911a52c34a3";

		public EndpointProtectionDefinitionUpdatesAggregator(IWindsorContainer container)
			: base(container)
		{
		}

		public EndpointProtectionDefinitionUpdatesAggregator(IMspLog logger)
			: base(logger)
		{		
		}
	}
}
