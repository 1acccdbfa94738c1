// Stand-in for Windows' Update Agent API (WUApiLib): the update interfaces, as plain managed
// interfaces with the members the callers read.
using System;

namespace WUApiLib
{
    /// <summary>
    /// One update of the catalogue and what is known of it.
    /// </summary>
    public interface IUpdate
    {
        string Title { get; }
        bool AutoSelectOnWebSites { get; }
        UpdateCollection BundledUpdates { get; }
        bool CanRequireSource { get; }
        ICategoryCollection Categories { get; }
        object Deadline { get; }
        bool DeltaCompressedContentAvailable { get; }
        bool DeltaCompressedContentPreferred { get; }
        string Description { get; }
        bool EulaAccepted { get; }
        string EulaText { get; }
        string HandlerID { get; }
        IUpdateIdentity Identity { get; }
        IImageInformation Image { get; }
        IInstallationBehavior InstallationBehavior { get; }
        bool IsBeta { get; }
        bool IsDownloaded { get; }
        bool IsHidden { get; }
        bool IsInstalled { get; }
        bool IsMandatory { get; }
        bool IsUninstallable { get; }
        StringCollection Languages { get; }
        DateTime LastDeploymentChangeTime { get; }
        decimal MaxDownloadSize { get; }
        decimal MinDownloadSize { get; }
        StringCollection MoreInfoUrls { get; }
        string MsrcSeverity { get; }
        int RecommendedCpuSpeed { get; }
        int RecommendedHardDiskSpace { get; }
        int RecommendedMemory { get; }
        string ReleaseNotes { get; }
        StringCollection SecurityBulletinIDs { get; }
        StringCollection SupersededUpdateIDs { get; }
        string SupportUrl { get; }
        UpdateType Type { get; }
        string UninstallationNotes { get; }
        IInstallationBehavior UninstallationBehavior { get; }
        StringCollection UninstallationSteps { get; }
        StringCollection KBArticleIDs { get; }
        DeploymentAction DeploymentAction { get; }
        DownloadPriority DownloadPriority { get; }
        IUpdateDownloadContentCollection DownloadContents { get; }

        /// <summary>
        /// Accepts the update's licence terms.
        /// </summary>
        void AcceptEula();
    }

    /// <summary>
    /// A software update, whose files can be put into the update cache by the caller.
    /// </summary>
    public interface IUpdate2 : IUpdate
    {
        /// <summary>
        /// Copies the given files into the update's cache and marks it downloaded.
        /// </summary>
        void CopyToCache(StringCollection pFiles);
    }

    /// <summary>
    /// A driver update, whose files can be put into the update cache by the caller.
    /// </summary>
    public interface IWindowsDriverUpdate2 : IUpdate
    {
        /// <summary>
        /// Copies the given files into the update's cache and marks it downloaded.
        /// </summary>
        void CopyToCache(StringCollection pFiles);
    }

    /// <summary>
    /// Id and revision of an update.
    /// </summary>
    public interface IUpdateIdentity
    {
        int RevisionNumber { get; }
        string UpdateID { get; }
    }

    /// <summary>
    /// Picture shown with an update.
    /// </summary>
    public interface IImageInformation
    {
        string AltText { get; }
        int Height { get; }
        string Source { get; }
        int Width { get; }
    }

    /// <summary>
    /// How an installation or uninstallation behaves.
    /// </summary>
    public interface IInstallationBehavior
    {
        bool CanRequestUserInput { get; }
        InstallationImpact Impact { get; }
        InstallationRebootBehavior RebootBehavior { get; }
        bool RequiresNetworkConnectivity { get; }
    }

    /// <summary>
    /// One file of an update.
    /// </summary>
    public interface IUpdateDownloadContent
    {
        string DownloadUrl { get; }
    }

    /// <summary>
    /// The categories of an update.
    /// </summary>
    public interface ICategoryCollection
    {
        ICategory this[int index] { get; }
        int Count { get; }
    }

    /// <summary>
    /// The files of an update.
    /// </summary>
    public interface IUpdateDownloadContentCollection
    {
        IUpdateDownloadContent this[int index] { get; }
        int Count { get; }
    }
}
