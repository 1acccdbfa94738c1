// Replacement of the maker's download contract (MspPlatform.Contracts.Common.Utility): the members
// the project calls to get files through the file cache service.
namespace MspPlatform.Contracts.Common.Utility
{
    /// <summary>
    /// Gets files through the file cache service: by id from the cache, or by URL.
    /// </summary>
    public interface IDownloadUtility
    {
        void SubmitToCache(string id, string url, bool recache);
        bool IsDownloadCompleted(string id);
        DownloadStatus DownloadByUUID(string id, string localPath);
        DownloadStatus DownloadByURL(string id, string url, string localPath);
    }

    /// <summary>
    /// How a download ended. Success and DOWNLOAD_COMPLETE are one value: callers compare the same
    /// result against either name.
    /// </summary>
    public enum DownloadStatus
    {
        Success = 0,
        DOWNLOAD_COMPLETE = Success,
        Failed = 1
    }
}
