/*
 * Relabels the patches of the configured CategoryId, but only rows whose DataProviderType is
 * currently "Wua", and marks each relabelled row deployable.
 */
using Castle.Windsor;
using PME.Contracts.QueryManager;
using PME.QueryManager.WorkflowConfiguration;

namespace PME.QueryManager.Aggregators
{
	/// <summary>
	/// Wua patches of the configured category shall get new DataProviderType.
	/// </summary>
	[WorkflowElement("DriverUpdatesAggregator")]
	public class DriverUpdatesAggregator : BaseChangeDataProviderTypeByCategory
	{
		public DriverUpdatesAggregator(IWindsorContainer container) : base(container)
		{
		}

		/// <summary>
		/// The provider check runs first, so other providers' rows are skipped without inspecting
		/// categories. The (string) cast throws InvalidCastException if the field holds a
		/// non-string value. A relabelled row no longer reads "Wua" unless OutputDataProviderType
		/// is "Wua".
		/// </summary>
		protected override bool IsSelectedCategory(MetadataRow metadataRow)
		{
			return metadataRow.Fields.ContainsKey(MetadataRowFieldName.DataProviderType)
				   && (string)metadataRow.Fields[MetadataRowFieldName.DataProviderType] == "Wua"
				   && base.IsSelectedCategory(metadataRow);
		}

		protected override void ApplyChangesToRow(MetadataRow metadataRow)
		{
			base.ApplyChangesToRow(metadataRow);

			// Set after the base change so that the audit line below reports the stored value.
			metadataRow.Fields[MetadataRowFieldName.IsDeployable] = true;

			_logger.Audit($"[{Name}] Aggregating [{metadataRow.Fields[MetadataRowFieldName.Guid]}]: " +
						$"set IsDeployable={metadataRow.Fields[MetadataRowFieldName.IsDeployable]}, ");
		}
	}
}
