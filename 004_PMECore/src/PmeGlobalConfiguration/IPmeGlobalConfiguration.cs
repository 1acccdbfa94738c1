/*
 * Contract for global configuration that holds auto-update and third-party patch setup entries
 * plus feature flags. Its lookups also take the local PmeConfig.
 */
using System.Collections.Generic;
using PME.Contracts.Common;
using PME.Core.Configuration;

namespace PME.Core.PmeGlobalConfiguration
{
    public interface IPmeGlobalConfiguration
    {
        List<PmeGlobalConfigurationSetupEntry> AutoUpdate { get; set; }

        List<PmeGlobalConfigurationSetupEntry> ThirdPartyPatch { get; set; }

        List<PmeGlobalConfigurationFeatureFlagEntry> FeatureFlags { get; set; }

        PmeGlobalConfigurationSetupEntry GetLatestSetupEntry(List<PmeGlobalConfigurationSetupEntry> setupEntry, PmeConfig pmeConfig);

        bool IsFeatureEnabled(string feature, PmeConfig pmeConfig);
    }
}
