/*
 * Declares the entry point that filters a metadata row list, cancellably, using string-keyed
 * parameters.
 */
using System.Collections.Generic;
using System.Threading;

namespace PME.Contracts.QueryManager.Filters
{
	public interface IFiltersManager
	{
		void Filter(CancellationToken cancellationToken, IList<MetadataRow> metadata, Dictionary<string, object> parameters);
	}
}
