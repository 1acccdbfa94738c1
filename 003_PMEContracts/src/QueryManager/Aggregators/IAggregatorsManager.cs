/*
 * Declares the entry point that aggregates a metadata row list, given a cancellation token and a
 * string-keyed parameters dictionary.
 */
using System.Collections.Generic;
using System.Threading;

namespace PME.Contracts.QueryManager.Aggregators
{
	public interface IAggregatorsManager
	{
		void Aggregate(CancellationToken cancellationToken, IList<MetadataRow> metadata, Dictionary<string, object> parameters);
	}
}
