/*
 * Drops a secondary row from the list whenever at least one primary row matches it on every
 * Mapping field; the matching primary rows are kept unchanged. This keeps the first source's
 * record and removes the duplicate reported by the second.
 */
using System.Collections.Generic;
using Castle.Windsor;
using MspPlatform.Contracts.Logging;
using PME.Contracts.QueryManager;
using PME.QueryManager.Utilities;
using PME.QueryManager.WorkflowConfiguration;

namespace PME.QueryManager.Aggregators
{
	/// <summary>
	/// Remove Metadata Row within specified data providers from the list
	/// </summary>
	[WorkflowElement("RemoveAggregator")]
	internal class RemoveAggregator : BaseAggregator
	{
		private const string FullClassName = "PME.QueryManager.Aggregators.RemoveAggregator";

		public RemoveAggregator(IWindsorContainer container) : base(container)
		{
		}

		public RemoveAggregator(IMspLog logger) : base(logger)
		{
		}

		protected override void AggregateRows(IList<MetadataRow> metadata, MetadataRow secondaryMetadataRow, IEnumerable<MetadataRow> matchingPrimaryMetadataRows)
		{
			metadata.Remove(secondaryMetadataRow);
			_logger.Debug(FullClassName + ".AggregateRows => removing [" + MetadataRowUtilities.ResolveMetadataRowIdentifier(secondaryMetadataRow) + "] by aggregator [" + Name + "]");
			// The debug line is always written, but the audit entry is skipped when the Secondary
			// source name contains "Wmi" or "Registry".
			if (!Secondary.Contains("Wmi") && !Secondary.Contains("Registry"))
			{
				_logger.Audit($"[{Name}] Aggregating patch: " +
					$"[{MetadataRowUtilities.ResolveMetadataRowIdentifierPreferGuid(secondaryMetadataRow)}]. " +
					$"Keep [{Primary}] record, remove [{Secondary}] record.");
			}
		}
	}
}
