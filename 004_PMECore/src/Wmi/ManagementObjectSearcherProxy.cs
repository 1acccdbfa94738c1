using PME.Contracts.Wmi;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace PME.Core.Wmi
{
    /// <summary>
    /// Thin wrapper over ManagementObjectSearcher so that queries can be substituted behind
    /// IManagementObjectSearcherProxy.
    /// </summary>
    public class ManagementObjectSearcherProxy : IManagementObjectSearcherProxy
    {
        /// <summary>
        /// Runs query and returns collection of management object
        /// </summary>
        /// <param name="query">Query</param>
        /// <returns>Collection of management object</returns>
        public IEnumerable<ManagementObject> Get(string query)
        {
            using (var managementObjectSearcher = new ManagementObjectSearcher(query))
            {
                // Cast is lazy, so the objects are read only when the caller enumerates the
                // result.
                return managementObjectSearcher.Get().Cast<ManagementObject>();
            }
        }

        /// <summary>
        /// Runs query in specific scope and returns collection of management object
        /// </summary>
        /// <param name="scope">Scope</param>
        /// <param name="query">Query</param>
        /// <returns>Collection of management object</returns>
        public IEnumerable<ManagementObject> Get(string scope, string query)
        {
            using (var managementObjectSearcher = new ManagementObjectSearcher(scope, query))
            {
                return managementObjectSearcher.Get().Cast<ManagementObject>();
            }
        }
    }
}
