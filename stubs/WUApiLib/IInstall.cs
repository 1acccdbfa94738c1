// Stand-in for Windows' Update Agent API (WUApiLib): the download and installation interfaces,
// as plain managed interfaces with the members the callers use.
namespace WUApiLib
{
    /// <summary>
    /// Downloads updates.
    /// </summary>
    public interface IUpdateDownloader
    {
        UpdateCollection Updates { get; set; }

        /// <summary>
        /// Downloads the updates and reports the outcome for each.
        /// </summary>
        IDownloadResult Download();
    }

    /// <summary>
    /// Outcome of a download.
    /// </summary>
    public interface IDownloadResult
    {
        int HResult { get; }
        OperationResultCode ResultCode { get; }

        /// <summary>
        /// Outcome for the update at that index of the downloaded collection.
        /// </summary>
        IUpdateDownloadResult GetUpdateResult(int updateIndex);
    }

    /// <summary>
    /// Outcome of one update's download.
    /// </summary>
    public interface IUpdateDownloadResult
    {
        int HResult { get; }
        OperationResultCode ResultCode { get; }
    }

    /// <summary>
    /// Installs updates.
    /// </summary>
    public interface IUpdateInstaller
    {
        UpdateCollection Updates { get; set; }
        bool AllowSourcePrompts { get; set; }

        /// <summary>
        /// True while an earlier installation waits for a restart.
        /// </summary>
        bool RebootRequiredBeforeInstallation { get; }

        /// <summary>
        /// Installs the updates and reports the outcome for each.
        /// </summary>
        IInstallationResult Install();
    }

    /// <summary>
    /// An installer that can be told never to show anything.
    /// </summary>
    public interface IUpdateInstaller2 : IUpdateInstaller
    {
        bool ForceQuiet { get; set; }
    }

    /// <summary>
    /// An installer that can commit staged installations.
    /// </summary>
    public interface IUpdateInstaller4 : IUpdateInstaller2
    {
        /// <summary>
        /// Commits what the last installation staged.
        /// </summary>
        void Commit(uint dwFlags);
    }

    /// <summary>
    /// Outcome of an installation.
    /// </summary>
    public interface IInstallationResult
    {
        int HResult { get; }
        OperationResultCode ResultCode { get; }
        bool RebootRequired { get; }

        /// <summary>
        /// Outcome for the update at that index of the installed collection.
        /// </summary>
        IUpdateInstallationResult GetUpdateResult(int updateIndex);
    }

    /// <summary>
    /// Outcome of one update's installation.
    /// </summary>
    public interface IUpdateInstallationResult
    {
        int HResult { get; }
        OperationResultCode ResultCode { get; }
        bool RebootRequired { get; }
    }
}
