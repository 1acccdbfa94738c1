// Replacement of the maker's cache agent settings store: the file cache service keeps its
// administration settings in one XML file, read and written here on every call.
// Settings: PME_CACHE_AGENT_SETTINGS is the settings file (default
// <temp>/PME/FileCacheServiceAgent/Settings.xml). A missing file or element gives the default value:
// cacheBasePath <temp>/PME/FileCacheServiceAgent/Cache, sisServerUrl
// <temp>/PME/FileCacheServiceAgent/Repository, cacheMaxSize 10737418240, cacheExpiryPeriod 30,
// sisCredentialsPassthroughEnabled "false", patchManagementEnabled false, the others empty or 0.
using System;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace FileCacheServiceAgent.Administration.Client
{
    /// <summary>
    /// The cache agent's ten settings, as held in its settings file.
    /// </summary>
    internal class CacheAgentSettings
    {
        private const string RootName = "FileCacheServiceAgentSettings";

        public string CacheBasePath { get; set; }
        public ulong CacheMaxSize { get; set; }
        public int CacheExpiryPeriod { get; set; }
        public string UpdateServerUrl { get; set; }
        public string SisServerUrl { get; set; }
        public string ProxyUsernameAndPassword { get; set; }
        public string SisCredentialsPassthroughEnabled { get; set; }
        public string ProxyCacheServiceAgent { get; set; }
        public bool PatchManagementEnabled { get; set; }
        public int PatchManagementTimeout { get; set; }

        /// <summary>
        /// The settings file named by PME_CACHE_AGENT_SETTINGS, else the default one.
        /// </summary>
        public static string FilePath
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("PME_CACHE_AGENT_SETTINGS");
                return string.IsNullOrEmpty(path) ? Path.Combine(AgentFolder, "Settings.xml") : path;
            }
        }

        private static string AgentFolder => Path.Combine(Path.GetTempPath(), "PME", "FileCacheServiceAgent");

        /// <summary>
        /// Reads the settings file; what it lacks keeps its default.
        /// </summary>
        public static CacheAgentSettings Load()
        {
            var settings = new CacheAgentSettings
            {
                CacheBasePath = Path.Combine(AgentFolder, "Cache"),
                CacheMaxSize = 10UL * 1024 * 1024 * 1024,
                CacheExpiryPeriod = 30,
                UpdateServerUrl = string.Empty,
                SisServerUrl = Path.Combine(AgentFolder, "Repository"),
                ProxyUsernameAndPassword = string.Empty,
                SisCredentialsPassthroughEnabled = "false",
                ProxyCacheServiceAgent = string.Empty,
                PatchManagementEnabled = false,
                PatchManagementTimeout = 0
            };
            var path = FilePath;
            if (!File.Exists(path))
            {
                return settings;
            }
            var root = XDocument.Load(path).Root;
            string Value(string name) => root?.Element(name)?.Value;
            settings.CacheBasePath = Value("cacheBasePath") ?? settings.CacheBasePath;
            if (ulong.TryParse(Value("cacheMaxSize"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var maxSize))
            {
                settings.CacheMaxSize = maxSize;
            }
            if (int.TryParse(Value("cacheExpiryPeriod"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var expiry))
            {
                settings.CacheExpiryPeriod = expiry;
            }
            settings.UpdateServerUrl = Value("updateServerUrl") ?? settings.UpdateServerUrl;
            settings.SisServerUrl = Value("sisServerUrl") ?? settings.SisServerUrl;
            settings.ProxyUsernameAndPassword = Value("proxyUsernameAndPassword") ?? settings.ProxyUsernameAndPassword;
            settings.SisCredentialsPassthroughEnabled = Value("sisCredentialsPassthroughEnabled") ?? settings.SisCredentialsPassthroughEnabled;
            settings.ProxyCacheServiceAgent = Value("proxyCacheServiceAgent") ?? settings.ProxyCacheServiceAgent;
            if (bool.TryParse(Value("patchManagementEnabled"), out var enabled))
            {
                settings.PatchManagementEnabled = enabled;
            }
            if (int.TryParse(Value("patchManagementTimeout"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var timeout))
            {
                settings.PatchManagementTimeout = timeout;
            }
            return settings;
        }

        /// <summary>
        /// Writes all ten settings to the settings file, creating its folder.
        /// </summary>
        public void Save()
        {
            var document = new XDocument(new XElement(RootName,
                new XElement("cacheBasePath", CacheBasePath ?? string.Empty),
                new XElement("cacheMaxSize", CacheMaxSize.ToString(CultureInfo.InvariantCulture)),
                new XElement("cacheExpiryPeriod", CacheExpiryPeriod.ToString(CultureInfo.InvariantCulture)),
                new XElement("updateServerUrl", UpdateServerUrl ?? string.Empty),
                new XElement("sisServerUrl", SisServerUrl ?? string.Empty),
                new XElement("proxyUsernameAndPassword", ProxyUsernameAndPassword ?? string.Empty),
                new XElement("sisCredentialsPassthroughEnabled", SisCredentialsPassthroughEnabled ?? string.Empty),
                new XElement("proxyCacheServiceAgent", ProxyCacheServiceAgent ?? string.Empty),
                new XElement("patchManagementEnabled", PatchManagementEnabled ? "true" : "false"),
                new XElement("patchManagementTimeout", PatchManagementTimeout.ToString(CultureInfo.InvariantCulture))));
            var path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            document.Save(path);
        }

        /// <summary>
        /// Splits the proxy setting "user:password@host:port" at its first "@" and last colons;
        /// missing parts are empty.
        /// </summary>
        public static void ParseProxy(string proxy, out string host, out string port, out string user, out string password)
        {
            host = port = user = password = string.Empty;
            if (string.IsNullOrEmpty(proxy))
            {
                return;
            }
            var at = proxy.IndexOf('@');
            var credentials = at >= 0 ? proxy.Substring(0, at) : string.Empty;
            var address = at >= 0 ? proxy.Substring(at + 1) : proxy;
            var colon = address.LastIndexOf(':');
            host = colon >= 0 ? address.Substring(0, colon) : address;
            port = colon >= 0 ? address.Substring(colon + 1) : string.Empty;
            colon = credentials.LastIndexOf(':');
            user = colon >= 0 ? credentials.Substring(0, colon) : credentials;
            password = colon >= 0 ? credentials.Substring(colon + 1) : string.Empty;
        }
    }
}
