// Stand-in for Windows' Update Agent API (WUApiLib): the enumerations the callers use, with the
// numbers of wuapi.h.
namespace WUApiLib
{
    /// <summary>
    /// Outcome of a search, download, installation or history entry.
    /// </summary>
    public enum OperationResultCode
    {
        orcNotStarted = 0,
        orcInProgress = 1,
        orcSucceeded = 2,
        orcSucceededWithErrors = 3,
        orcFailed = 4,
        orcAborted = 5
    }

    /// <summary>
    /// Kind of an update.
    /// </summary>
    public enum UpdateType
    {
        utSoftware = 1,
        utDriver = 2
    }

    /// <summary>
    /// Which server a searcher asks.
    /// </summary>
    public enum ServerSelection
    {
        ssDefault = 0,
        ssManagedServer = 1,
        ssWindowsUpdate = 2,
        ssOthers = 3
    }

    /// <summary>
    /// Where a search warning comes from.
    /// </summary>
    public enum UpdateExceptionContext
    {
        uecSearchIncomplete = 4
    }

    /// <summary>
    /// How much an installation disturbs the machine.
    /// </summary>
    public enum InstallationImpact
    {
        iiNormal = 0,
        iiMinor = 1,
        iiRequiresExclusiveHandling = 2
    }

    /// <summary>
    /// Whether an installation needs a restart.
    /// </summary>
    public enum InstallationRebootBehavior
    {
        irbNeverReboots = 0,
        irbAlwaysRequiresReboot = 1,
        irbCanRequestReboot = 2
    }

    /// <summary>
    /// What the update service wants done with an update.
    /// </summary>
    public enum DeploymentAction
    {
        daNone = 0,
        daInstallation = 1,
        daUninstallation = 2,
        daDetection = 3,
        daOptionalInstallation = 4
    }

    /// <summary>
    /// Priority of an update's download.
    /// </summary>
    public enum DownloadPriority
    {
        dpLow = 1,
        dpNormal = 2,
        dpHigh = 3,
        dpExtraHigh = 4
    }
}
