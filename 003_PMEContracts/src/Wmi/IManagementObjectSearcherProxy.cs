/*
 * Declares a WMI searcher abstraction that returns ManagementObject results for a query,
 * optionally within a given scope.
 */
using System.Management;
using System.Collections.Generic;

namespace PME.Contracts.Wmi
{
	public interface IManagementObjectSearcherProxy
	{
		IEnumerable<ManagementObject> Get(string query);
		IEnumerable<ManagementObject> Get(string scope, string query);
	}
}
