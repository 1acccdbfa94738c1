// Replacement of the maker's file cache service contracts (MspPlatform.Contracts.FileCacheServiceAgent):
// the members the project calls on the cache agent's submit and administration interfaces.
namespace MspPlatform.Contracts.FileCacheServiceAgent
{
    /// <summary>
    /// Takes download requests: the cache fetches a URL and keeps it under an id.
    /// </summary>
    public interface IUpdateService
    {
        /// <summary>
        /// Fetches the URL into the cache under the id; force fetches it again when it is already
        /// there. The last flag is always false at the call sites.
        /// </summary>
        void Submit(string id, string url, bool force, bool option);
    }

    /// <summary>
    /// The cache agent's sending side; the project only registers it.
    /// </summary>
    public interface ISendService
    {
    }

    /// <summary>
    /// Reads and writes the cache agent's settings.
    /// </summary>
    public interface IAdministration
    {
        /// <summary>
        /// Reads the first seven settings.
        /// </summary>
        void GetConfiguration(out string cacheBasePath, out ulong cacheMaxSize, out int cacheExpiryPeriod,
            out string updateServerUrl, out string sisServerUrl, out string proxyUsernameAndPassword,
            out string sisCredentialsPassthroughEnabled);

        /// <summary>
        /// Reads all ten settings.
        /// </summary>
        void GetConfiguration(out string cacheBasePath, out ulong cacheMaxSize, out int cacheExpiryPeriod,
            out string updateServerUrl, out string sisServerUrl, out string proxyUsernameAndPassword,
            out string sisCredentialsPassthroughEnabled, out string proxyCacheServiceAgent,
            out bool patchManagementEnabled, out int patchManagementTimeout);

        /// <summary>
        /// Writes all ten settings; errorMessage is empty on success, else it says which value was
        /// refused (nothing is written then).
        /// </summary>
        void SetConfiguration(string cacheBasePath, ulong cacheMaxSize, int cacheExpiryPeriod,
            string updateServerUrl, string sisServerUrl, string proxyUsernameAndPassword,
            string sisCredentialsPassthroughEnabled, string proxyCacheServiceAgent,
            bool patchManagementEnabled, int patchManagementTimeout, out string errorMessage);
    }
}
