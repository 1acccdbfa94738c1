// Replacement of the maker's file cache service submit client
// (FileCacheServiceAgent.Interface.Client.UpdateService): fetches the submitted URL into the local
// cache at once (see FileCacheStore.cs for where it looks). Settings: the cache agent's settings
// file (PME_CACHE_AGENT_SETTINGS, see CacheAgentSettings.cs).
using System;
using FileCacheServiceAgent.Administration.Client;
using MspPlatform.Contracts.FileCacheServiceAgent;
using MspPlatform.Contracts.Logging;

namespace FileCacheServiceAgent.Interface.Client
{
    /// <summary>
    /// Submits downloads to the file cache.
    /// </summary>
    public class UpdateService : IUpdateService
    {
        private readonly IMspLog _logger;

        public UpdateService(IMspLog logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Fetches the URL into the cache under the id, unless it is there already and force is
        /// false. A failure is logged, not thrown: the id then simply stays not downloaded.
        /// </summary>
        public void Submit(string id, string url, bool force, bool option)
        {
            var settings = CacheAgentSettings.Load();
            if (!force && FileCacheStore.IsCached(settings, id))
            {
                _logger.Debug($"UpdateService.Submit => [{id}] is already in the cache");
                return;
            }
            try
            {
                FileCacheStore.Fetch(settings, id, url);
                _logger.Debug($"UpdateService.Submit => [{id}] fetched from [{url}]");
            }
            catch (Exception e)
            {
                _logger.Error($"UpdateService.Submit => couldn't fetch [{id}] from [{url}]", e);
            }
        }
    }
}
