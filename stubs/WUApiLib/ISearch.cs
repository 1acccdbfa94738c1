// Stand-in for Windows' Update Agent API (WUApiLib): the session, search and history interfaces,
// as plain managed interfaces with the members the callers use.
using System;
using System.Collections;

namespace WUApiLib
{
    /// <summary>
    /// A session with the update agent, which creates the objects that do the work.
    /// </summary>
    public interface IUpdateSession3
    {
        IUpdateSearcher CreateUpdateSearcher();

        IUpdateDownloader CreateUpdateDownloader();

        IUpdateInstaller CreateUpdateInstaller();

        IUpdateServiceManager2 CreateUpdateServiceManager();
    }

    /// <summary>
    /// Searches the catalogue and reads the update history.
    /// </summary>
    public interface IUpdateSearcher
    {
        ServerSelection ServerSelection { get; set; }
        string ServiceID { get; set; }
        bool Online { get; set; }
        bool IncludePotentiallySupersededUpdates { get; set; }

        /// <summary>
        /// The updates that meet the criteria.
        /// </summary>
        ISearchResult Search(string criteria);

        /// <summary>
        /// Number of history entries.
        /// </summary>
        int GetTotalHistoryCount();

        /// <summary>
        /// History entries, newest first, from startIndex on, at most count of them.
        /// </summary>
        IUpdateHistoryEntryCollection QueryHistory(int startIndex, int count);
    }

    /// <summary>
    /// Outcome of a search.
    /// </summary>
    public interface ISearchResult
    {
        OperationResultCode ResultCode { get; }
        UpdateCollection Updates { get; }
        IUpdateExceptionCollection Warnings { get; }
    }

    /// <summary>
    /// A warning of a search.
    /// </summary>
    public interface IUpdateException
    {
        string Message { get; }
        int HResult { get; }
        UpdateExceptionContext Context { get; }
    }

    /// <summary>
    /// The warnings of a search.
    /// </summary>
    public interface IUpdateExceptionCollection
    {
        IUpdateException this[int index] { get; }
        int Count { get; }
    }

    /// <summary>
    /// One past operation on an update.
    /// </summary>
    public interface IUpdateHistoryEntry
    {
        DateTime Date { get; }
        OperationResultCode ResultCode { get; }
        IUpdateIdentity UpdateIdentity { get; }
    }

    /// <summary>
    /// Entries of the update history.
    /// </summary>
    public interface IUpdateHistoryEntryCollection : IEnumerable
    {
        int Count { get; }
    }
}
