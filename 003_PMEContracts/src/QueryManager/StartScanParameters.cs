/*
 * Switches for a scan request. Every bool here defaults to true except IsPmDisabled and
 * OnlyUseWsus, which default to false, and PreferredUpdateServices defaults to null. A new
 * instance with nothing assigned therefore has every feature and filter flag on.
 */
namespace PME.Contracts.QueryManager
{
    public class StartScanParameters
    {
        public bool IncludePotentiallySupersededUpdates { get; set; } = true;
        public bool SearchForUpdatesOnline { get; set; } = true;
        public bool OomFailSafe { get; set; } = true;
        public bool FeatureUpdatesFeatureEnabled { get; set; } = true;
        public bool SecurityUpdatesFeatureEnabled { get; set; } = true;
        public bool FeatureUpdatesExtendedScanFeatureEnabled { get; set; } = true;
        public bool SupersededUpdatesFilterEnabled { get; set; } = true;
        public bool WmiUpdatesFilterEnabled { get; set; } = true;
        public bool RegistryUpdatesFilterEnabled { get; set; } = true;
        public bool IsThirdPartyPatchingEnabled { get; set; } = true;
        public bool IsPmDisabled { get; set; }
        public bool OnlyUseWsus { get; set; }
        public string PreferredUpdateServices { get; set; }
    }
}
