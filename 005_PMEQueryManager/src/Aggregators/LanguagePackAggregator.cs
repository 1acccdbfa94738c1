/*
 * Relabels every row whose categories include CategoryId, whatever its current data provider, to
 * OutputDataProviderType, then sets IsDeployable to true and audits the change.
 */
using Castle.Windsor;
using PME.Contracts.QueryManager;
using PME.QueryManager.WorkflowConfiguration;

namespace PME.QueryManager.Aggregators
{
	[WorkflowElement("LanguagePackAggregator")]
	public class LanguagePackAggregator : BaseChangeDataProviderTypeByCategory
	{
		public LanguagePackAggregator(IWindsorContainer container) : base(container)
		{
		}

		protected override void ApplyChangesToRow(MetadataRow metadataRow)
		{
			base.ApplyChangesToRow(metadataRow);

			metadataRow.Fields[MetadataRowFieldName.IsDeployable] = true;

			_logger.Audit($"[{Name}] Aggregating [{metadataRow.Fields[MetadataRowFieldName.Guid]}]: " +
						$"set IsDeployable={metadataRow.Fields[MetadataRowFieldName.IsDeployable]}, ");
		}
	}
}
