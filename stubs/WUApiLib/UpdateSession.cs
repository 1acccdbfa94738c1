// Stand-in for Windows' Update Agent API (WUApiLib): the update session, which hands out the
// searcher, downloader, installer and service manager working on the catalogue (see Catalogue.cs).
namespace WUApiLib
{
    /// <summary>
    /// A session with the update agent.
    /// </summary>
    public class UpdateSession : IUpdateSession3
    {
        /// <summary>
        /// Locale identifier of the session's texts; kept, the catalogue has one language.
        /// </summary>
        public uint UserLocale { get; set; }

        public IUpdateSearcher CreateUpdateSearcher() => new UpdateSearcher();

        public IUpdateDownloader CreateUpdateDownloader() => new UpdateDownloader();

        public IUpdateInstaller CreateUpdateInstaller() => new UpdateInstaller();

        public IUpdateServiceManager2 CreateUpdateServiceManager() => new UpdateServiceManager();
    }
}
