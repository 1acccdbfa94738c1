/*
 * Declares the source of the workflow elements: data providers, aggregators and filters, each
 * chosen from a string-keyed parameters dictionary.
 */
using System.Collections.Generic;
using PME.Contracts.QueryManager.Aggregators;
using PME.Contracts.QueryManager.DataProviders;
using PME.Contracts.QueryManager.Filters;

namespace PME.Contracts.QueryManager.WorkflowConfiguration
{
	public interface IWorkflowConfigurationProvider
	{
		IEnumerable<IDataProvider> GetDataProviders(Dictionary<string, object> parameters);
		/// <summary>
		/// Takes a data provider name instead of parameters and returns that provider's
		/// configuration fields.
		/// </summary>
		IEnumerable<DataProviderConfigurationField> GetDataProviderFields(string dataProviderName);
		IEnumerable<IAggregator> GetAggregators(Dictionary<string, object> parameters);
		IEnumerable<IFilter> GetFilters(Dictionary<string, object> parameters);
	}
}
