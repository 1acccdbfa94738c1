/*
 * Plain holder for how an update installs: its impact, its reboot behaviour, and whether it may
 * request user input or needs network access.
 */
namespace PME.QueryManager.DataProviders.WuaDataProvider
{
    public class WuaMetadataRowInstallationBehavior
    {
        public bool CanRequestUserInput { get; set; }

        public string Impact { get; set; }

        public string RebootBehavior { get; set; }

        public bool RequiresNetworkConnectivity { get; set; }

        public WuaMetadataRowInstallationBehavior() {}
    }
}
