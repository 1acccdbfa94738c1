/*
 * Base for aggregators that pair rows of a "secondary" source with rows of a "primary" source and
 * let a subclass act on each pair. Aggregate selects the secondary rows first. For each one it
 * filters the primary rows whose every Mapping field is present, non-null and equal to the
 * secondary row's value, and it passes a non-empty match set to AggregateRows. Primary or
 * Secondary may be "*" or empty, which means every source except the other side's; at least one of
 * them must name a concrete source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Castle.Windsor;
using MspPlatform.Contracts.Logging;
using PME.Contracts.QueryManager;
using PME.Contracts.QueryManager.Aggregators;
using PME.Contracts.QueryManager.WorkflowConfiguration;
using PME.Core.Logging;
using PME.QueryManager.Utilities;

namespace PME.QueryManager.Aggregators
{
	internal abstract class BaseAggregator : IAggregator
	{
		protected readonly IMspLog _logger;
		private const string FullClassName = "PME.QueryManager.Aggregators.BaseAggregator";
		public string Name { get; set; }
		public List<string> Mapping { get; set; } = new List<string>();
		public bool Enabled { get; set; }
		public int Priority { get; set; }
		public string Primary { get; set; }
		public string Secondary { get; set; }

		public BaseAggregator(IWindsorContainer container) : this(container.Resolve<IMspLogT<MspLogTypePmeQueryManager>>())
		{
		}

		public BaseAggregator(IMspLog logger)
		{
			_logger = logger;
		}

		public virtual void Aggregate(CancellationToken cancellationToken, IList<MetadataRow> metadata)
		{
			// Both sides unspecific is rejected: each selection would then exclude only a
			// wildcard, and rows would match against themselves.
			if (string.IsNullOrEmpty(Primary) || Primary == "*")
			{
				if (string.IsNullOrEmpty(Secondary) || Secondary == "*")
				{
					throw new ArgumentException();
				}
			}

			// Secondary rows are materialised before the loop because AggregateRows
			// implementations remove rows from metadata, which would break enumeration of a live
			// query.
			var secondaryMetadata = GetSecondaryMetadata(metadata);
			var secondaryMetadataList = secondaryMetadata.ToList();
			if (!secondaryMetadataList.Any())
			{
				_logger.Info(FullClassName + ".Aggregate => empty secondary collection");
				return;
			}
			// Left as a deferred Where over metadata, so each lookup below re-reads the current
			// list and no longer sees rows removed by earlier iterations.
			var primaryMetadata = GetPrimaryMetadata(metadata);

			foreach (var secondaryMetadataRow in secondaryMetadataList)
			{
				var matchingPrimaryMetadataRows = GetMatchingPrimaryMetadataRows(primaryMetadata, secondaryMetadataRow);
				var matchingPrimaryMetadataList = matchingPrimaryMetadataRows.ToList();
				try
				{
					if (matchingPrimaryMetadataList.Any())
					{
						AggregateRows(metadata, secondaryMetadataRow, matchingPrimaryMetadataList);
					}
				}
				catch (KeyNotFoundException)
				{
					_logger.Error(FullClassName + ".Aggregate => Error in configuration. Check mapping fields [" + string.Join(",", Mapping) + "] in [" + Primary + "], [" + Secondary + "] and [" + Name + "]");
					throw;
				}
			}
		}

		protected abstract void AggregateRows(IList<MetadataRow> metadata, MetadataRow secondaryMetadataRow, IEnumerable<MetadataRow> matchingPrimaryMetadataRows);

		protected virtual IEnumerable<MetadataRow> GetPrimaryMetadata(IList<MetadataRow> metadata)
		{
			return string.IsNullOrEmpty(Primary) || Primary == "*" ?
				metadata.Where(x => x.Source != Secondary)
				: metadata.Where(x => x.Source == Primary);
		}

		protected virtual IEnumerable<MetadataRow> GetSecondaryMetadata(IList<MetadataRow> metadata)
		{
			return string.IsNullOrEmpty(Secondary) || Secondary == "*"?
				metadata.Where(x => x.Source != Primary).ToList()
				: metadata.Where(x => x.Source == Secondary).ToList();
		}

		/// <summary>
		/// Each Mapping entry narrows the candidates with another Where. With Mapping
		/// ["Guid","Title"], a primary row matches only if both fields equal the secondary row's
		/// values. An empty Mapping lets every primary row match. Values are compared with
		/// object.Equals, so a boxed int 5 does not equal a boxed long 5.
		/// </summary>
		protected virtual IEnumerable<MetadataRow> GetMatchingPrimaryMetadataRows(IEnumerable<MetadataRow> primaryMetadata, MetadataRow secondaryRow)
		{
			var primaryRowQueryable = primaryMetadata;
			foreach (var mapping in Mapping)
			{
				primaryRowQueryable = primaryRowQueryable
					.Where(x => x.Fields.ContainsKey(mapping) && (x.Fields[mapping] != null) 
					&& (secondaryRow.Fields.ContainsKey(mapping) && secondaryRow.Fields[mapping] != null)
					&& x.Fields[mapping].Equals(secondaryRow.Fields[mapping]));
			}

			// ToList evaluates against the list as it stands now, before AggregateRows changes it.
			return primaryRowQueryable.ToList();
		}
	}
}
