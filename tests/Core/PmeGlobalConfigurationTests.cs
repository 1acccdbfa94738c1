/*
 * Tests PmeGlobalConfiguration's profile-key matching and feature flags on in-memory entries. Keys
 * combine the config version cut to 4, 3, 2 or 1 parts with the profile and the region.
 * GetLatestSetupEntry picks the most specific key present, and IsFeatureEnabled is expected to use
 * the entry matched the same way, falling back to default.
 */
using System.Collections.Generic;
using System.Linq;
using MspPlatform.Contracts.Common;
using PME.Core.Configuration;
using PME.Core.PmeGlobalConfiguration;
using Xunit;

namespace PME.Tests.Core
{
    public class PmeGlobalConfigurationTests
    {
        private static PmeConfig Config(string profile, int threshold = 0) => new PmeConfig
        {
            Version = new NormalizedVersion("2.3.0.5120"),
            Profile = profile,
            Region = "us",
            FeatureFlagThreshold = threshold
        };

        [Fact]
        public void GetLatestSetupEntry_FallsBackFromTheFullKeyToTheDefaultProfile_InOrder()
        {
            // Most specific first: the version trimmed from 4 parts down to 1, each with profile
            // and region and then with profile alone, followed by profile_region, the bare profile
            // and default. BETA in upper case shows that matching ignores case.
            var keysInPrecedence = new[]
            {
                "2.3.0.5120_beta_us", "2.3.0.5120_beta", "2.3.0_beta_us", "2.3.0_beta", "2.3_beta_us", "2.3_beta",
                "2_beta_us", "2_beta", "beta_us", "BETA", "default"
            };
            var configuration = new PmeGlobalConfiguration();

            // Step i offers only the keys from i onward, so the expected winner is the most
            // specific key offered. For example, i=2 offers 2.3.0_beta_us through default and must
            // return 2.3.0_beta_us.
            for (var i = 0; i < keysInPrecedence.Length; i++)
            {
                // Listed from the least to the most specific, so list order can't decide.
                var entries = keysInPrecedence.Skip(i).Reverse()
                    .Select(k => new PmeGlobalConfigurationSetupEntry { ProfileKey = k }).ToList();
                Assert.Equal(keysInPrecedence[i], configuration.GetLatestSetupEntry(entries, Config("beta")).ProfileKey);
            }

            var others = new List<PmeGlobalConfigurationSetupEntry> { new PmeGlobalConfigurationSetupEntry { ProfileKey = "2.3_alpha" } };
            // No key matches and there is no default entry, so the result is null. A null list
            // also gives null.
            Assert.Null(configuration.GetLatestSetupEntry(others, Config("beta")));
            Assert.Null(configuration.GetLatestSetupEntry(null, Config("beta")));

            var forDefault = new List<PmeGlobalConfigurationSetupEntry>
            {
                new PmeGlobalConfigurationSetupEntry { ProfileKey = "2.3_beta" },
                new PmeGlobalConfigurationSetupEntry { ProfileKey = "2.3_default" }
            };
            // An empty profile behaves as default, so 2.3_default wins over 2.3_beta.
            Assert.Equal("2.3_default", configuration.GetLatestSetupEntry(forDefault, Config("")).ProfileKey);
        }

        [Fact]
        public void IsFeatureEnabled_NeedsAPositiveConfigThresholdNotAboveTheFeaturesOne()
        {
            var configuration = new PmeGlobalConfiguration
            {
                FeatureFlags = new List<PmeGlobalConfigurationFeatureFlagEntry>
                {
                    new PmeGlobalConfigurationFeatureFlagEntry
                    {
                        ProfileKey = "2.3_beta",
                        Features = new List<PmeGlobalConfigurationFeatureEntry>
                        {
                            new PmeGlobalConfigurationFeatureEntry { Feature = PmeGlobalConfiguration.OfflineScanFeature },
                            new PmeGlobalConfigurationFeatureEntry { Feature = PmeGlobalConfiguration.ForcedHybridScan, Threshold = 50 }
                        }
                    },
                    new PmeGlobalConfigurationFeatureFlagEntry { ProfileKey = "default" }
                }
            };

            // The offline-scan entry sets no threshold, and the test expects it to behave as 1000:
            // a config threshold of 1000 passes, 1001 fails and 0 never enables. Feature names
            // match ignoring case.
            Assert.True(configuration.IsFeatureEnabled("OFFLINE-SCAN", Config("beta", 1000)));
            Assert.False(configuration.IsFeatureEnabled("offline-scan", Config("beta", 1001)));
            Assert.False(configuration.IsFeatureEnabled("offline-scan", Config("beta", 0)));
            // With a feature threshold of 50, a config value of 50 is enabled and 51 is not,
            // because the config value must not exceed the feature's.
            Assert.True(configuration.IsFeatureEnabled("forced-hybrid-scan", Config("beta", 50)));
            Assert.False(configuration.IsFeatureEnabled("forced-hybrid-scan", Config("beta", 51)));
            // A feature that the matched entry does not list is off.
            Assert.False(configuration.IsFeatureEnabled(PmeGlobalConfiguration.SendPatchMetadatToPerunFeature, Config("beta", 1)));
            // Another profile falls back to the default entry, which lists no features.
            Assert.False(configuration.IsFeatureEnabled("offline-scan", Config("gamma", 1)));
            // With no feature flags at all, every feature is off.
            Assert.False(new PmeGlobalConfiguration().IsFeatureEnabled("offline-scan", Config("beta", 1)));
        }
    }
}
