namespace PME.Core.Maintenance
{
    using System;
    using System.Collections.Generic;
    using System.Xml.Serialization;

    /// <summary>
    /// Configuration of Maintenance.
    /// </summary>
    public class MaintenanceConfiguration
    {
        public MaintenanceConfiguration()
        {
            // Defaults for a missing or new configuration are a 24 hour period and no delete
            // tasks.
            MaintenancePeriodInHours = 24;
            DeleteOldFilesConfigurations = new List<DeleteOldFilesConfiguration>();
            // MinValue makes the first check always find the period has passed, so maintenance
            // runs at once.
            LastMaintenanceTime = DateTime.MinValue;
        }

        /// <summary>
        /// Time when the last maintenance was run.
        /// 
        /// Serialized in ISO 8601 format.
        /// See also https://msdn.microsoft.com/en-us/library/bb546158(v=vs.110).aspx
        /// </summary>
        public DateTime LastMaintenanceTime { get; set; }

        /// <summary>
        /// Maintenance is run regularly in this period (in hours).
        /// </summary>
        public int MaintenancePeriodInHours { get; set; }

        /// <summary>
        /// Collection of <see cref="DeleteOldFiles"/> configurations.
        /// </summary>
        public List<DeleteOldFilesConfiguration> DeleteOldFilesConfigurations { get; }
    }
}
