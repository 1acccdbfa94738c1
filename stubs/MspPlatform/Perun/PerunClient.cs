// Replacement of the maker's telemetry client (MspPlatform.Perun.PerunClient.PerunClient): instead
// of sending, writes what it would send to a new JSON file
// PatchMetadata_<UTC time yyyyMMddHHmmssfff>_<guid>.json in the folder PME_TELEMETRY_FOLDER (default
// <temp>/PME/Telemetry): {"Id", "Profile", "Region", "Version", "HostApp", "Patches": [...]}.
using System;
using System.Collections.Generic;
using System.IO;
using MspPlatform.Contracts.Logging;
using MspPlatform.Perun.PerunClient.Model;
using Newtonsoft.Json;

namespace MspPlatform.Perun.PerunClient
{
    /// <summary>
    /// The telemetry client; it keeps what it sends in files.
    /// </summary>
    public class PerunClient : IPerunClient
    {
        private readonly IMspLog _logger;

        public PerunClient(IMspLogT<MspLogTypePerun> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Writes the ids and the patches as one JSON document to a new file in the telemetry
        /// folder.
        /// </summary>
        public void SendPatchMetadata(IList<PerunPatchMetadata> patches, string id, string profile, string region, string version, string hostApp)
        {
            var folder = Environment.GetEnvironmentVariable("PME_TELEMETRY_FOLDER");
            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.Combine(Path.GetTempPath(), "PME", "Telemetry");
            }
            Directory.CreateDirectory(folder);
            var document = JsonConvert.SerializeObject(new
            {
                Id = id,
                Profile = profile,
                Region = region,
                Version = version,
                HostApp = hostApp,
                Patches = patches ?? new List<PerunPatchMetadata>()
            }, Formatting.Indented);
            var path = Path.Combine(folder, $"PatchMetadata_{DateTime.UtcNow:yyyyMMddHHmmssfff}_{Guid.NewGuid():N}.json");
            File.WriteAllText(path, document);
            _logger.Info($"PerunClient.SendPatchMetadata => {patches?.Count ?? 0} patches written to {path}");
        }
    }
}
