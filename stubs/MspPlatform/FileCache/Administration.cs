// Replacement of the maker's cache agent administration client
// (FileCacheServiceAgent.Administration.Client.Administration): reads and writes the cache agent's
// settings file (PME_CACHE_AGENT_SETTINGS, see CacheAgentSettings.cs) and refuses malformed values.
using System;
using System.Net;
using MspPlatform.Contracts.FileCacheServiceAgent;

namespace FileCacheServiceAgent.Administration.Client
{
    /// <summary>
    /// The cache agent's settings, kept in its settings file.
    /// </summary>
    public class Administration : IAdministration
    {
        /// <summary>
        /// Reads the first seven settings; defaults when the settings file is missing.
        /// </summary>
        public void GetConfiguration(out string cacheBasePath, out ulong cacheMaxSize, out int cacheExpiryPeriod,
            out string updateServerUrl, out string sisServerUrl, out string proxyUsernameAndPassword,
            out string sisCredentialsPassthroughEnabled)
        {
            GetConfiguration(out cacheBasePath, out cacheMaxSize, out cacheExpiryPeriod, out updateServerUrl,
                out sisServerUrl, out proxyUsernameAndPassword, out sisCredentialsPassthroughEnabled,
                out _, out _, out _);
        }

        /// <summary>
        /// Reads all ten settings; defaults when the settings file is missing.
        /// </summary>
        public void GetConfiguration(out string cacheBasePath, out ulong cacheMaxSize, out int cacheExpiryPeriod,
            out string updateServerUrl, out string sisServerUrl, out string proxyUsernameAndPassword,
            out string sisCredentialsPassthroughEnabled, out string proxyCacheServiceAgent,
            out bool patchManagementEnabled, out int patchManagementTimeout)
        {
            var settings = CacheAgentSettings.Load();
            cacheBasePath = settings.CacheBasePath;
            cacheMaxSize = settings.CacheMaxSize;
            cacheExpiryPeriod = settings.CacheExpiryPeriod;
            updateServerUrl = settings.UpdateServerUrl;
            sisServerUrl = settings.SisServerUrl;
            proxyUsernameAndPassword = settings.ProxyUsernameAndPassword;
            sisCredentialsPassthroughEnabled = settings.SisCredentialsPassthroughEnabled;
            proxyCacheServiceAgent = settings.ProxyCacheServiceAgent;
            patchManagementEnabled = settings.PatchManagementEnabled;
            patchManagementTimeout = settings.PatchManagementTimeout;
        }

        /// <summary>
        /// Writes all ten settings. errorMessage is empty on success; when a value is malformed it
        /// gives the reason and nothing is written.
        /// </summary>
        public void SetConfiguration(string cacheBasePath, ulong cacheMaxSize, int cacheExpiryPeriod,
            string updateServerUrl, string sisServerUrl, string proxyUsernameAndPassword,
            string sisCredentialsPassthroughEnabled, string proxyCacheServiceAgent,
            bool patchManagementEnabled, int patchManagementTimeout, out string errorMessage)
        {
            errorMessage = Validate(cacheBasePath, cacheExpiryPeriod, updateServerUrl,
                sisCredentialsPassthroughEnabled, proxyCacheServiceAgent, patchManagementTimeout);
            if (errorMessage.Length > 0)
            {
                return;
            }
            try
            {
                new CacheAgentSettings
                {
                    CacheBasePath = cacheBasePath,
                    CacheMaxSize = cacheMaxSize,
                    CacheExpiryPeriod = cacheExpiryPeriod,
                    UpdateServerUrl = updateServerUrl,
                    SisServerUrl = sisServerUrl,
                    ProxyUsernameAndPassword = proxyUsernameAndPassword,
                    SisCredentialsPassthroughEnabled = sisCredentialsPassthroughEnabled,
                    ProxyCacheServiceAgent = proxyCacheServiceAgent,
                    PatchManagementEnabled = patchManagementEnabled,
                    PatchManagementTimeout = patchManagementTimeout
                }.Save();
            }
            catch (Exception e)
            {
                errorMessage = $"Couldn't write the settings file {CacheAgentSettings.FilePath}: {e.Message}";
            }
        }

        /// <summary>
        /// The reason the first malformed value is refused, or empty when all are fine.
        /// </summary>
        private static string Validate(string cacheBasePath, int cacheExpiryPeriod, string updateServerUrl,
            string sisCredentialsPassthroughEnabled, string proxyCacheServiceAgent, int patchManagementTimeout)
        {
            if (string.IsNullOrWhiteSpace(cacheBasePath) || !System.IO.Path.IsPathRooted(cacheBasePath))
            {
                return $"cacheBasePath [{cacheBasePath}] is not a full folder path";
            }
            if (cacheExpiryPeriod < 0)
            {
                return $"cacheExpiryPeriod [{cacheExpiryPeriod}] is negative";
            }
            CacheAgentSettings.ParseProxy(updateServerUrl, out _, out var proxyPort, out _, out _);
            if (proxyPort.Length > 0 && !IsPort(proxyPort))
            {
                return $"the proxy port [{proxyPort}] is not a number from 1 to 65535";
            }
            if (!string.IsNullOrEmpty(sisCredentialsPassthroughEnabled) && !bool.TryParse(sisCredentialsPassthroughEnabled, out _))
            {
                return $"sisCredentialsPassthroughEnabled [{sisCredentialsPassthroughEnabled}] is not true or false";
            }
            if (!string.IsNullOrEmpty(proxyCacheServiceAgent))
            {
                // "ip:port@applianceId"
                var at = proxyCacheServiceAgent.IndexOf('@');
                var address = at >= 0 ? proxyCacheServiceAgent.Substring(0, at) : proxyCacheServiceAgent;
                var colon = address.LastIndexOf(':');
                var ip = colon >= 0 ? address.Substring(0, colon) : address;
                var port = colon >= 0 ? address.Substring(colon + 1) : string.Empty;
                if (!IPAddress.TryParse(ip, out _))
                {
                    return $"the proxy cache service agent address [{ip}] is not an IP address";
                }
                if (!IsPort(port))
                {
                    return $"the proxy cache service agent port [{port}] is not a number from 1 to 65535";
                }
            }
            if (patchManagementTimeout < 0)
            {
                return $"patchManagementTimeout [{patchManagementTimeout}] is negative";
            }
            return string.Empty;
        }

        private static bool IsPort(string port) => int.TryParse(port, out var number) && number >= 1 && number <= 65535;
    }
}
