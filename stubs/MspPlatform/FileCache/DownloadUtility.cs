// Replacement of the maker's download utility (MspPlatform.Common.Utility.DownloadUtility): gets
// files through the file cache (see FileCacheStore.cs): by id from the cache, fetching an id not
// cached yet from its submitted URL or else from the repository source (sisServerUrl) as
// <source>/<id>, or by URL. Settings: the cache agent's settings file (PME_CACHE_AGENT_SETTINGS, see
// CacheAgentSettings.cs).
using System;
using System.IO;
using FileCacheServiceAgent.Administration.Client;
using FileCacheServiceAgent.Interface.Client;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.FileCacheServiceAgent;
using MspPlatform.Contracts.Logging;

namespace MspPlatform.Common.Utility
{
    /// <summary>
    /// Gets files through the file cache.
    /// </summary>
    public class DownloadUtility : IDownloadUtility
    {
        private readonly IMspLog _logger;
        private readonly IUpdateService _updateService;

        public DownloadUtility(IMspLog logger, IUpdateService updateService)
        {
            _logger = logger;
            _updateService = updateService;
        }

        /// <summary>
        /// Submits the URL to the cache under the id; recache fetches it again.
        /// </summary>
        public void SubmitToCache(string id, string url, bool recache)
        {
            _updateService.Submit(id, url, recache, false);
        }

        /// <summary>
        /// Whether the id is in the cache.
        /// </summary>
        public bool IsDownloadCompleted(string id)
        {
            return FileCacheStore.IsCached(CacheAgentSettings.Load(), id);
        }

        /// <summary>
        /// Copies the cached file of the id to localPath. An id not cached yet is fetched first:
        /// from the URL it was submitted with, else from the repository source as &lt;source&gt;/&lt;id&gt;.
        /// </summary>
        public DownloadStatus DownloadByUUID(string id, string localPath)
        {
            try
            {
                var settings = CacheAgentSettings.Load();
                if (!FileCacheStore.IsCached(settings, id))
                {
                    var url = FileCacheStore.RememberedUrl(settings, id);
                    if (url != null)
                    {
                        FileCacheStore.Fetch(settings, id, url);
                    }
                    else
                    {
                        FileCacheStore.FetchFromSource(settings, id, id);
                    }
                }
                CopyOut(settings, id, localPath);
                return DownloadStatus.Success;
            }
            catch (Exception e)
            {
                _logger.Error($"DownloadUtility.DownloadByUUID => couldn't get [{id}] to [{localPath}]", e);
                return DownloadStatus.Failed;
            }
        }

        /// <summary>
        /// Fetches the URL into the cache under the id (unless it is cached from that URL already)
        /// and copies it to localPath.
        /// </summary>
        public DownloadStatus DownloadByURL(string id, string url, string localPath)
        {
            try
            {
                var settings = CacheAgentSettings.Load();
                if (!FileCacheStore.IsCached(settings, id) || FileCacheStore.RememberedUrl(settings, id) != url)
                {
                    FileCacheStore.Fetch(settings, id, url);
                }
                CopyOut(settings, id, localPath);
                return DownloadStatus.Success;
            }
            catch (Exception e)
            {
                _logger.Error($"DownloadUtility.DownloadByURL => couldn't get [{id}] from [{url}] to [{localPath}]", e);
                return DownloadStatus.Failed;
            }
        }

        private void CopyOut(CacheAgentSettings settings, string id, string localPath)
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(localPath));
            Directory.CreateDirectory(folder);
            File.Copy(FileCacheStore.ContentPath(settings, id), localPath, true);
            _logger.Debug($"DownloadUtility => [{id}] copied to [{localPath}]");
        }
    }
}
