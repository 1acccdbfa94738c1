/*
 * Base for aggregators that relabel rows by category. Aggregate walks every row, and for each row
 * whose Categories field holds a category with an Id equal to CategoryId (compared
 * case-insensitively), it sets DataProviderType to OutputDataProviderType. Primary, Secondary and
 * Mapping are not read here. Subclasses narrow the selection through IsSelectedCategory or add
 * field changes through ApplyChangesToRow; rows are never added or removed.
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
using PME.QueryManager.DataProviders.WuaDataProvider;

namespace PME.QueryManager.Aggregators
{
	public abstract class BaseChangeDataProviderTypeByCategory : IAggregator
	{
		protected readonly IMspLogT<MspLogTypePmeQueryManager> _logger;

		private readonly string _className;

		public string Name { get; set; }
		public bool Enabled { get; set; }
		public int Priority { get; set; }

		public string Primary { get; set; }
		public string Secondary { get; set; }
		public List<string> Mapping { get; set; }

		public string CategoryId { get; set; }
		public string OutputDataProviderType { get; set; }


		public BaseChangeDataProviderTypeByCategory(IWindsorContainer container)
		{
			_logger = container.Resolve<IMspLogT<MspLogTypePmeQueryManager>>();
			_className = GetType().FullName;
		}

		public void Aggregate(CancellationToken cancellationToken, IList<MetadataRow> metadata)
		{
			foreach (var metadataRow in metadata)
			{
				// Checked per row, so a cancelled run leaves the rows before the stop point
				// changed and the rest untouched.
				if (cancellationToken.IsCancellationRequested)
				{
					_logger.Warn($"{_className}.Aggregate => cancellation requested.");
					return;
				}

				if (IsSelectedCategory(metadataRow))
				{
					ApplyChangesToRow(metadataRow);
				}
			}
		}

		protected virtual bool IsSelectedCategory(MetadataRow metadataRow)
		{
			if (metadataRow.Fields.ContainsKey(MetadataRowFieldName.Categories))
			{
				// Only a value of type IList<WuaMetadataRowCategory> is accepted; any other value,
				// including null, is logged as an error and the row is not selected.
				if (metadataRow.Fields[MetadataRowFieldName.Categories] is IList<WuaMetadataRowCategory> categories)
				{
					// A null CategoryId matches nothing, because string.Equals with a null
					// argument returns false.
					return categories.Any(cat => cat.CategoryId.Equals(CategoryId, StringComparison.OrdinalIgnoreCase));
				}

				_logger.Error($"{_className}.Aggregate => " +
						$"Unable to get categories for patch with GUID '{metadataRow.Fields[MetadataRowFieldName.Guid]}'.");
			}

			return false;
		}

		protected virtual void ApplyChangesToRow(MetadataRow metadataRow)
		{
			_logger.Debug($"{_className}.Aggregate => setting DataProviderType = \"{OutputDataProviderType}\" " +
						  $"for patch {metadataRow.Fields[MetadataRowFieldName.Guid]}.");

			metadataRow.Fields[MetadataRowFieldName.DataProviderType] = OutputDataProviderType;
		}
	}
}
