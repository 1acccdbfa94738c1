/*
 * Base for aggregators that reassign the definition-update patches of one product. A row qualifies
 * when its Products list holds an entry whose Id equals the subclass's ProductId and its
 * UpdateCategoryGuid parses to a GUID that WindowsUpdateCategory maps to DefinitionUpdates. Each
 * qualifying row gets DataProviderType set to OutputDataProviderType and IsUninstallable forced to
 * false, and the change is audited. An exception during the pass is logged and swallowed: the pass
 * stops, the manager's remaining aggregators still run, and rows already converted stay converted.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Castle.Windsor;
using MspPlatform.Contracts.Logging;
using PME.Contracts.QueryManager;
using PME.Contracts.QueryManager.Aggregators;
using PME.Contracts.QueryManager.WorkflowConfiguration;
using PME.Core;
using PME.Core.Logging;

namespace PME.QueryManager.Aggregators
{
	public abstract class BaseDefinitionUpdatesAggregator : IAggregator
	{
		protected readonly IMspLog _logger;
		protected readonly string ClassName;

		public string Name { get; set; }
		public bool Enabled { get; set; }
		public int Priority { get; set; }
		public string Primary { get; set; }
		public string Secondary { get; set; }
		public List<string> Mapping { get; set; }
		public string OutputDataProviderType { get; set; }
		protected abstract string ProductId { get; }

		protected BaseDefinitionUpdatesAggregator(IWindsorContainer container)
		: this(container.Resolve<IMspLogT<MspLogTypePmeQueryManager>>())
		{
		}

		protected BaseDefinitionUpdatesAggregator(IMspLog logger)
		{
			// GetType().Name yields the concrete subclass name, so log lines name the actual
			// aggregator rather than this base.
			ClassName = GetType().Name;

			_logger = logger;
		}

		public void Aggregate(CancellationToken cancellationToken, IList<MetadataRow> metadata)
		{
			try
			{
				foreach (var patch in metadata)
				{
					if (cancellationToken.IsCancellationRequested)
					{
						_logger.Warn($"{ClassName}.Aggregate => cancellation requested.");
						break;
					}

					// The product check runs first, so && skips category parsing for rows of other
					// products.
					if (IsExpectedProduct(patch) && IsUpdateCategoryDefinitionUpdate(patch))
					{
						Convert(patch);
					}
				}
			}
			catch (System.Exception e)
			{
				_logger.Error($"{ClassName}.Aggregate => aggregation failed [{Name}]. " + e.Message, e);
			}
		}

		private bool IsUpdateCategoryDefinitionUpdate(MetadataRow patch)
		{
			// A missing or null category is rejected silently; only an unparseable value is warned
			// about below.
			if (!patch.Fields.ContainsKey(MetadataRowFieldName.UpdateCategoryGuid) || patch.Fields[MetadataRowFieldName.UpdateCategoryGuid] == null)
			{
				return false;
			}
			
			if (!System.Guid.TryParse(patch.Fields[MetadataRowFieldName.UpdateCategoryGuid].ToString(), out var categoryGuid))
			{
				_logger.Warn($"{ClassName}.IsUpdateCategoryDefinitionUpdate => empty category Id for patch "+ $"[{patch.Fields[MetadataRowFieldName.Guid] ?? patch.Fields[MetadataRowFieldName.Title]}]");
				return false;
			}

			var category = WindowsUpdateCategory.GetByGuid(categoryGuid);
			return category != null && category.Code == WindowsUpdateCategoryCode.DefinitionUpdates;
		}

		private bool IsExpectedProduct(MetadataRow patch)
		{
			if (!patch.Fields.ContainsKey(MetadataRowFieldName.Products))
			{
				return false;
			}

			// The "as" cast yields null when the value is not a List<ProductMetadata>, and ?. then
			// turns the check into false instead of throwing.
			var patchProducts = patch.Fields[MetadataRowFieldName.Products] as List<ProductMetadata>;
			var expectedProduct = patchProducts?.FirstOrDefault(p => p.Id == ProductId);

			return expectedProduct != null;

		}

		private void Convert(MetadataRow patch)
		{
			_logger.Debug($"{ClassName}.Convert => setting DataProviderType={OutputDataProviderType} " + $"[{patch.Fields[MetadataRowFieldName.Guid] ?? patch.Fields[MetadataRowFieldName.Title]}]");

			patch.Fields[MetadataRowFieldName.DataProviderType] = OutputDataProviderType;
			patch.Fields[MetadataRowFieldName.IsUninstallable] = false;

			// The audit reads IsUninstallable back from the row, so it records the value actually
			// stored.
			_logger.Audit($"[{Name}] Aggregating [{patch.Fields[MetadataRowFieldName.Guid]}]: " + $"set IsUninstallable={patch.Fields[MetadataRowFieldName.IsUninstallable]}");
		}
	}
}
