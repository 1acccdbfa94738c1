/*
 * Binds the generic configuration provider to MaintenanceConfiguration under the file name
 * "Maintenance.xml", which MaintenanceRunner uses to read and save maintenance settings.
 */
using MspPlatform.Contracts.Logging;

namespace PME.Core.Maintenance
{
    using Configuration;

    /// <summary>
    /// Configuration Provider for the maintenance configuration.
    /// </summary>
    public class PmeMaintenanceConfigurationProvider : ConfigurationProvider<MaintenanceConfiguration>
    {
        public PmeMaintenanceConfigurationProvider(IMspLog logger)
            :
                base(logger)
        {
        }

        protected override string GetFileName()
        {
            return "Maintenance.xml";
        }
    }
}
