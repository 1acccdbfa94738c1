/*
 * Holds the PME configuration settings with their defaults, plus a provider that reads them from
 * the configuration directory. Property initializers set the values a newly constructed PmeConfig
 * carries. PmeConfigProvider returns a default PmeConfig whenever the base read gives null or
 * throws, so callers always get an object.
 */
using System;
using System.Xml.Serialization;
using MspPlatform.Contracts.Common;
using MspPlatform.Common.Configuration;
using PME.Contracts.Common;

namespace PME.Core.Configuration
{
    /// <summary>
    /// The XML type name Configuration matches the root name the provider uses below.
    /// </summary>
    [XmlType("Configuration")]
    public class PmeConfig
    {
        public bool CanBypassWsusGpo { get; set; } = true;
        public bool ServicingStackUpdatesFeatureEnabled { get; set; } = true;
        public bool HideFeatureUpdatesWithoutMetadata { get; set; } = true;
        public double BaseActionHandlerDownloadRetryPeriodInSeconds { get; set; } = 10; // 10 seconds
        public double FeatureUpdateActionHandlerDownloadRetryPeriodInSeconds { get; set; } = 30; // 30 seconds
        public bool EnableWuaTamperProofing { get; set; } = false;
        public int DefaultInstallationTimeoutInMinutes { get; set; } = 180;
        public int WuaDownloadTimeoutInMinutes { get; set; } = 60;
        public int PatchPrerequisitesInstallationTimeoutInMinutes { get; set; } = 30;
        public bool FeatureUpdateDelayedReboot { get; set; } = true;
        public bool CumulativeUpdatesEnabled { get; set; } = true;
        public string Profile { get; set; } = "default";
        /// <summary>
        /// Taken once from the executing assembly's version when the type is initialized. XmlIgnore
        /// keeps it out of the stored XML.
        /// </summary>
        private static NormalizedVersion _version = new NormalizedVersion(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);
        [XmlIgnore]
        public NormalizedVersion Version { get; set; } = _version;
        /// <summary>
        /// Computed once per process from the current region's name, lowercased; for example "US"
        /// becomes "us".
        /// </summary>
        private static string _region = System.Globalization.RegionInfo.CurrentRegion.Name.ToLowerInvariant();
        public string Region { get; set; } = _region;
        public bool EsuCheckEnabled { get; set; } = true;
        public PerunMode Perun { get; set; } = PerunMode.On;
        /// <summary>
        /// This property and the next two have no initializer, so they start at 0 and false.
        /// </summary>
        public int FeatureFlagThreshold { get; set; }
        public bool RemoveWsusEntries { get; set; }
        public bool SkipCheckFeatureUpdateInProgress { get; set; }
        public int ScanWaitTimeoutInSeconds { get; set; } = 900;
        public int ScanWaitIntervalInSeconds { get; set; } = 15;

        public string Id { get; set; }

        /// <summary>
        /// Serialized under the element name OfflineScan, not DetectionMode.
        /// </summary>
        [XmlElement("OfflineScan")]
        public DetectionMode DetectionMode { get; set; }
    }
    public class PmeConfigProvider : ConfigurationProvider<PmeConfig>, IPmeConfigProvider
    {
        protected override string XmlRootName { get; } = "Configuration";

        public PmeConfigProvider(MspPlatform.Contracts.Logging.IMspLog logger) : base(logger)
        {
        }

        public override PmeConfig ReadConfiguration()
        {
            try
            {
                var config = base.ReadConfiguration();
                // A null read result is replaced with defaults.
                return config ?? new PmeConfig();
            }
            catch (Exception e)
            {
                // Errors are logged and defaults returned, so an unreadable file does not stop the
                // caller.
                _logger.Error($"Error when reading PmeConfig.xml file: {e.Message}",e);
                return new PmeConfig();
            }
        }
    }
}
