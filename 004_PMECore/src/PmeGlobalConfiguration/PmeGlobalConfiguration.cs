using System;
using System.Collections.Generic;
using System.Linq;

using MspPlatform.Contracts.Common;
using PME.Contracts.Common;
using PME.Core.Configuration;
using Newtonsoft.Json;

namespace PME.Core.PmeGlobalConfiguration
{
	/// <summary>
	/// A class encapsulating PME global configuration metadata
	/// </summary>
	public class PmeGlobalConfiguration : IPmeGlobalConfiguration
	{
		/// <summary>
		/// Flag names are matched case-insensitively against feature entries.
		/// </summary>
		public static readonly string SendPatchMetadatToPerunFeature = "send-patch-metadata-to-perun";
		public static readonly string OfflineScanFeature = "offline-scan";
		public static readonly string ForcedHybridScan = "forced-hybrid-scan";

		/// <summary>
		/// List of supported auto-update configurations
		/// </summary>
		public List<PmeGlobalConfigurationSetupEntry> AutoUpdate { get; set; }

		/// <summary>
		/// List of supported 3d party patches configurations
		/// </summary>
		public List<PmeGlobalConfigurationSetupEntry> ThirdPartyPatch { get; set; }

		/// <summary>
		/// List of optional features to be enabled based on the command-line optional feature flag (--of)
		/// or optional feature threshold setting (OFT) in pme config
		/// </summary>
		public List<PmeGlobalConfigurationFeatureFlagEntry> FeatureFlags { get; set; }

		public PmeGlobalConfigurationSetupEntry GetLatestSetupEntry(List<PmeGlobalConfigurationSetupEntry> setupEntry, PmeConfig pmeConfig)
		{
			// Throws if pmeConfig is null; a null setupEntry list yields null.
			return GetPmeGlobalConfigurationEntry(setupEntry, pmeConfig.Version, pmeConfig.Profile, pmeConfig.Region);
		}

		/// <summary>
		/// Checks if a feature is enabled for the current profile and reported version
		/// </summary>
		/// <param name="feature">Name of the feature to be checked</param>
		/// <param name="pmeConfig">Configuration object</param>
		/// <returns>True if the feature is enabled, false otherwise</returns>
		public bool IsFeatureEnabled(string feature, PmeConfig pmeConfig)
		{
			// A threshold of zero or less turns every feature off, even one listed for this
			// profile.
			if (pmeConfig.FeatureFlagThreshold > 0)
			{
				PmeGlobalConfigurationFeatureFlagEntry featureEntry = GetPmeGlobalConfigurationEntry(FeatureFlags, pmeConfig.Version, pmeConfig.Profile, pmeConfig.Region);

				if (featureEntry != null)
				{
					// A feature entry with a null Feature name would throw here, because Equals is
					// called on it.
					var featureEntryFeature = featureEntry.Features?.FirstOrDefault(f => f.Feature.Equals(feature, StringComparison.InvariantCultureIgnoreCase));

					// Lower thresholds enable more: with the default entry threshold of 1000, a
					// config threshold of 1 through 1000 enables the feature and 1001 does not.
					if (featureEntryFeature != null && pmeConfig.FeatureFlagThreshold <= featureEntryFeature.Threshold)
					{
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Gets a PME global configuration entry for a specified product version and profile, with fallback.
		/// </summary>
		/// <remarks>
		/// If a profile-specific entry can't be found, fall back to matching only the major.minor.build part of a version.
		/// If this does not work, and if the profile is anything other than "default", try to find the default entry next.
		/// </remarks>
		/// <typeparam name="T">Type of the configuration entry</typeparam>
		/// <param name="collection">Collection of configuration entries to search in</param>
		/// <param name="version">Version for which an entry is needed</param>
		/// <param name="requestedProfileKey">Profile Key for which an entry is needed</param>
		/// <param name="region">Region for which an entry is needed</param>
		/// <returns>A PME global configuration entry matching given criteria</returns>
		private T GetPmeGlobalConfigurationEntry<T>(List<T> collection, NormalizedVersion version, string requestedProfileKey, string region) where T : IPmeGlobalConfigurationEntry
		{
			// A null collection means no entry, never an exception.
			if (collection == null) return default(T);

			// An empty or null profile is looked up as "default".
			string profile = string.IsNullOrEmpty(requestedProfileKey) ? "default" : requestedProfileKey;

			// Find the entry for the current version
			T pmeConfiguration = collection.FirstOrDefault(a => a.ProfileKey.Equals(String.Format("{0}_{1}_{2}", version, profile, region), StringComparison.InvariantCultureIgnoreCase));

			// Each step runs only while nothing has matched, so the first, most specific key wins
			// and the order of these steps is the precedence.
			if (EqualityComparer<T>.Default.Equals(pmeConfiguration, default(T)))
			{
				// Found entry for version, profile but not region
				pmeConfiguration = collection.FirstOrDefault(a => a.ProfileKey.Equals(String.Format("{0}_{1}", version, profile), StringComparison.InvariantCultureIgnoreCase));
			}

			// With version 2.2.0.5090, profile "default" and region US, this looks for
			// "2.2.0_default_US".
			if (EqualityComparer<T>.Default.Equals(pmeConfiguration, default(T)))
			{
				// Doesn't contain entry for version PME 2.2.0.5090_default_US, fall back to the major.minor.build version for the given profile e.g. 2.2.0_default_US
				pmeConfiguration = collection.FirstOrDefault(a => a.ProfileKey.Equals(String.Format("{0}.{1}.{2}_{3}_{4}", version.Major, version.Minor, version.Build, profile, region), StringComparison.InvariantCultureIgnoreCase));
			}

			if (EqualityComparer<T>.Default.Equals(pmeConfiguration, default(T)))
			{
				// Found entry for the major.minor.build version, but not region
				pmeConfiguration = collection.FirstOrDefault(a => a.ProfileKey.Equals(String.Format("{0}.{1}.{2}_{3}", version.Major, version.Minor, version.Build, profile), StringComparison.InvariantCultureIgnoreCase));
			}

			if (EqualityComparer<T>.Default.Equals(pmeConfiguration, default(T)))
			{
				// Doesn't contain an entry for PME 2.0.0_default_US, fall back to entry for PME 2.0_default_US
				pmeConfiguration = collection.FirstOrDefault(a => a.ProfileKey.Equals(String.Format("{0}.{1}_{2}_{3}", version.Major, version.Minor, profile, region), StringComparison.InvariantCultureIgnoreCase));
			}

			if (EqualityComparer<T>.Default.Equals(pmeConfiguration, default(T)))
			{
				// Haven't found anything for PME 2.0_default_US, fall back to 2.0_default
				pmeConfiguration = collection.FirstOrDefault(a => a.ProfileKey.Equals(String.Format("{0}.{1}_{2}", version.Major, version.Minor, profile), StringComparison.InvariantCultureIgnoreCase));
			}

			// Only the major part is used here, e.g. "2_default_US" for version 2.2.0.5090.
			if (EqualityComparer<T>.Default.Equals(pmeConfiguration, default(T)))
			{
				// Haven't found anything for PME 2.0_default, fall back to 2_default_US
				pmeConfiguration = collection.FirstOrDefault(a => a.ProfileKey.Equals(String.Format("{0}_{1}_{2}", version.Major, profile, region), StringComparison.InvariantCultureIgnoreCase));
			}

			if (EqualityComparer<T>.Default.Equals(pmeConfiguration, default(T)))
			{
				// Haven't found anything for PME 2_default_US, fall back to 2_default
				pmeConfiguration = collection.FirstOrDefault(a => a.ProfileKey.Equals(String.Format("{0}_{1}", version.Major, profile), StringComparison.InvariantCultureIgnoreCase));
			}

			if (EqualityComparer<T>.Default.Equals(pmeConfiguration, default(T)))
			{
				// Haven't found anything for PME 2_default, fall back to default_US
				pmeConfiguration = collection.FirstOrDefault(a => a.ProfileKey.Equals(profile + "_" + region, StringComparison.InvariantCultureIgnoreCase));
			}

			// Profile is never null at this point, so this compares against the profile name
			// alone, e.g. "default".
			if (EqualityComparer<T>.Default.Equals(pmeConfiguration, default(T)))
			{
				// Haven't found anything for default_US, search for the profile alone.
				pmeConfiguration = collection.FirstOrDefault(a => a.ProfileKey.Equals((profile ?? ""), StringComparison.InvariantCultureIgnoreCase));
			}

			// When the profile is "default" this repeats the previous step; the result may still
			// be null.
			if (EqualityComparer<T>.Default.Equals(pmeConfiguration, default(T)))
			{
				// Haven't found anything for the profile alone, try "default" as "last resort".
				pmeConfiguration = collection.FirstOrDefault(a => a.ProfileKey.Equals("default", StringComparison.InvariantCultureIgnoreCase));
			}

			// Entries whose ProfileKey is null throw inside the lookups above, so every entry must
			// carry a key.
			return pmeConfiguration;
		}
	}
}
