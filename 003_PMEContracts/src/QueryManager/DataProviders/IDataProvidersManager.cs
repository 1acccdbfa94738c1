/*
 * Declares the entry point that gathers data from string-keyed parameters, cancellably, and
 * returns a StartScanResult.
 */
using System.Collections.Generic;
using System.Threading;

namespace PME.Contracts.QueryManager.DataProviders
{
	public interface IDataProvidersManager
	{
		StartScanResult GetData(CancellationToken cancellationToken, Dictionary<string, object> parameters);
	}
}
