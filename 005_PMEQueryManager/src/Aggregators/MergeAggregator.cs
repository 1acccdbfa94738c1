/*
 * Fills primary rows with values taken from the matching secondary row: each Fields entry copies
 * the secondary row's field named Source into the primary row's field named Name. Once every
 * matched primary row has been filled, the secondary row is removed from the list, so only the
 * enriched primary rows survive.
 */
using System.Collections.Generic;
using Castle.Windsor;
using MspPlatform.Contracts.Logging;
using PME.Contracts.QueryManager;
using PME.Contracts.QueryManager.WorkflowConfiguration;
using PME.Core.Logging;
using PME.QueryManager.Utilities;
using PME.QueryManager.WorkflowConfiguration;

namespace PME.QueryManager.Aggregators
{
	/// <summary>
	/// Merge Metadata Row fields in group of DataProviders by the mapping.
	/// </summary>
	[WorkflowElement("MergeAggregator")]
	class MergeAggregator : BaseAggregator
	{
		private const string FullClassName = "PME.QueryManager.Aggregators.MergeAggregator";
		public List<DataProviderConfigurationField> Fields { get; set; }

		public MergeAggregator(IWindsorContainer container) : base(container)
		{
		}

		public MergeAggregator(IMspLog logger) : base(logger)
		{
		}

		protected override void AggregateRows(IList<MetadataRow> metadata, MetadataRow secondaryMetadataRow, IEnumerable<MetadataRow> matchingPrimaryMetadataRows)
		{
			// Fields is the outer loop: two matching primaries and three fields give six copies.
			// Every field.Source is read from the secondary row, in the log messages as well, so
			// each one must exist there.
			foreach (var field in Fields)
			{
				foreach (var metadataRow in matchingPrimaryMetadataRows)
				{
					_logger.Debug("Copying " +
								  $"{secondaryMetadataRow.Source}[{MetadataRowUtilities.ResolveMetadataRowIdentifier(secondaryMetadataRow)}].{field.Source} -> " +
								  $"{metadataRow.Source}[{MetadataRowUtilities.ResolveMetadataRowIdentifier(metadataRow)}].{field.Name}. Result: {secondaryMetadataRow.Fields[field.Source]}");
					_logger.Audit($"[{Name}] Copying {secondaryMetadataRow.Source}[{MetadataRowUtilities.ResolveMetadataRowIdentifierPreferGuid(secondaryMetadataRow)}].{field.Source} -> " +
								  $"{metadataRow.Source}[{MetadataRowUtilities.ResolveMetadataRowIdentifierPreferGuid(metadataRow)}].{field.Name}. Result: {secondaryMetadataRow.Fields[field.Source]}");

					// Either branch leaves the target set, and an existing value is overwritten.
					// If several secondary rows match one primary row, the one processed last
					// wins.
					if (!metadataRow.Fields.ContainsKey(field.Name))
					{
						metadataRow.Fields.Add(field.Name, secondaryMetadataRow.Fields[field.Source]);
					}
					else
					{
						metadataRow.Fields[field.Name] = secondaryMetadataRow.Fields[field.Source];
					}
				}
			}

			// Removal follows all copies; because the base class's primary query is deferred, a
			// removed row can no longer match as a primary in later iterations.
			metadata.Remove(secondaryMetadataRow);

			var secondaryMetadataRowIdentifier = MetadataRowUtilities.ResolveMetadataRowIdentifier(secondaryMetadataRow);
			_logger.Debug($"{FullClassName}.AggregateRows => removing {secondaryMetadataRow.Source}[{secondaryMetadataRowIdentifier}] by aggregator [{Name}]");
		}
	}
}
