// Stand-in for Windows' Update Agent API (WUApiLib): the update service interfaces, as plain
// managed interfaces with the members the callers use.
namespace WUApiLib
{
    /// <summary>
    /// Lists the update services the agent knows.
    /// </summary>
    public interface IUpdateServiceManager2
    {
        IUpdateServiceCollection Services { get; }

        /// <summary>
        /// Registers the service with the agent; a known service stays as it is.
        /// </summary>
        void AddService2(string serviceID, int flags, string authorizationCabPath);
    }

    /// <summary>
    /// The update services the agent knows.
    /// </summary>
    public interface IUpdateServiceCollection
    {
        IUpdateService this[int index] { get; }
        int Count { get; }
    }

    /// <summary>
    /// One update service (Windows Update, Microsoft Update, WSUS...).
    /// </summary>
    public interface IUpdateService
    {
        string ServiceID { get; }

        /// <summary>
        /// Null when the service has no URL of its own.
        /// </summary>
        string ServiceUrl { get; }
    }
}
