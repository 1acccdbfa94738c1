// Stand-in for Windows' Update Agent API (WUApiLib): the downloader, which marks its updates
// (and their bundled parts) downloaded in the catalogue.
using System.Collections.Generic;
using System.Linq;

namespace WUApiLib
{
    /// <summary>
    /// Downloads updates by marking them downloaded.
    /// </summary>
    internal class UpdateDownloader : IUpdateDownloader
    {
        public UpdateCollection Updates { get; set; }

        /// <summary>
        /// Marks every update downloaded; no update fails with WU_E_NO_UPDATE (0x80240024).
        /// </summary>
        public IDownloadResult Download()
        {
            if (Updates == null || Updates.Count == 0)
            {
                throw WuaErrors.Create(WuaErrors.NoUpdate);
            }
            foreach (Update update in Updates)
            {
                update.MarkDownloaded();
            }
            return new DownloadResult(Enumerable.Repeat(new UpdateDownloadResult(), Updates.Count));
        }
    }

    internal class DownloadResult : IDownloadResult
    {
        private readonly List<IUpdateDownloadResult> _results;

        public DownloadResult(IEnumerable<IUpdateDownloadResult> results)
        {
            _results = results.ToList();
        }

        public int HResult => 0;
        public OperationResultCode ResultCode => OperationResultCode.orcSucceeded;

        public IUpdateDownloadResult GetUpdateResult(int updateIndex) => _results[updateIndex];
    }

    internal class UpdateDownloadResult : IUpdateDownloadResult
    {
        public int HResult => 0;
        public OperationResultCode ResultCode => OperationResultCode.orcSucceeded;
    }
}
