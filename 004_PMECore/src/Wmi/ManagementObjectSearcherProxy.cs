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
            using (var managementObjectCollection = managementObjectSearcher.Get())
            {
                // The objects are read here, so the collection is released before the caller
                // enumerates the result.
                return managementObjectCollection.Cast<ManagementObject>().ToList();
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
            using (var managementObjectCollection = managementObjectSearcher.Get())
            {
                return managementObjectCollection.Cast<ManagementObject>().ToList();
            }
        }
    }
}
