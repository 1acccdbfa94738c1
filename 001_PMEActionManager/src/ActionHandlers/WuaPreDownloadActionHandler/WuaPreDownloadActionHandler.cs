/*
 * Pre-downloads Windows Update Agent patches for a set of actions, either by handing the whole job
 * to the inherited pre-download handler or, when OnlyUseWsus is set, by driving WUA directly. In
 * the WUA path, Execute builds an UpdateID search from the action GUIDs and runs it through a
 * searcher configured from this handler's properties. It then keeps only updates not yet
 * downloaded and passes them to DownloadByWua. Each search and each download opens its own update
 * session through WuaProxy with UserLocale. Errors in Execute's WUA path are logged rather than
 * thrown, so the caller gets no failure signal back.
 */
using Castle.Windsor;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;
using PME.Contracts.ActionManager;
using PME.Contracts.ErrorHandler;
using PME.Core;
using PME.Core.ErrorHandler;
using PME.Core.Wua;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using WUApiLib;

namespace PME.ActionManager.ActionHandlers.WuaPreDownloadActionHandler
{
    public class WuaPreDownloadActionHandler : PreDownloadActionHandler.PreDownloadActionHandler
    {
        /// <summary>
        /// Set from the runtime type name, so log prefixes name the derived class if this handler
        /// is subclassed.
        /// </summary>
        private readonly string ClassName;

        /// <summary>
        /// When false, Execute defers entirely to the base handler; when true, it runs the WUA
        /// search and download below, and the same value also reaches
        /// WuaUtilities.SetPreferredUpdateService.
        /// </summary>
        public bool OnlyUseWsus { get; set; }

        /// <summary>
        /// Every session creation and the WSUS check in GetSearcher go through this proxy, so
        /// replacing it swaps how sessions are made.
        /// </summary>
        public IWuaProxy WuaProxy { get; set; } = new WuaProxy();
        /// <summary>
        /// Locale handed to each update session this handler creates.
        /// </summary>
        public uint UserLocale { get; set; } = 1033;

        /// <summary>
        /// Flags if WUA with online access or only with path to local store should be used.
        /// </summary>
        public bool SearchForUpdatesOnline { get; set; } = true;

        /// <summary>
        /// GUID to specify which service should be used by the WUA searcher, see https://learn.microsoft.com/en-us/azure/virtual-desktop/windows-update-virtual-desktop-infrastructure
        /// Windows Update Service: 9482f4b4-e343-43b6-b170-9a65bc822c77
        /// Microsoft Update Service: 7971f918-a847-4430-9279-4a52d1efe18d
        /// Windows Store Service: 117cab2d-82b1-4b5a-a08c-4d62dbee7782
        /// Office 365 Updates: 0d596bda-8069-4df2-85bf-4fac7e33e61d
        /// Drivers: 3da21691-e39d-4da6-8a4b-b43877bcb1b7
        /// </summary>
        public string PreferredUpdateServices { get; set; } = "7971f918-a847-4430-9279-4a52d1efe18d,9482f4b4-e343-43b6-b170-9a65bc822c77,3da21691-e39d-4da6-8a4b-b43877bcb1b7";

        /// <summary>
        /// Adds updates to results, that already have been replaced by other updates, which could also be found by the WUA searcher, see https://learn.microsoft.com/en-us/azure/virtual-desktop/windows-update-virtual-desktop-infrastructure
        /// </summary>
        public bool IncludePotentiallySupersededUpdates { get; set; } = true;

        /// <summary>
        /// CTOR to be used by WmeService under the hood.
        /// </summary>
        /// <param name="container">Windsor Container containing all needed dependencies.</param>
        public WuaPreDownloadActionHandler(IWindsorContainer container) : base(container)
        {
            // Both constructors set ClassName the same way; they differ only in which base
            // constructor receives the dependencies.
            ClassName = this.GetType().Name;
        }

        /// <summary>
        /// CTOR for ease of using.
        /// </summary>
        /// <param name="logger">Logging interface.</param>
        /// <param name="downloadUtility">Download Utility.</param>
        public WuaPreDownloadActionHandler(IMspLog logger, IDownloadUtility downloadUtility) : base(logger, downloadUtility)
        {
            ClassName = this.GetType().Name;
        }

        public override void Execute(CancellationToken token, DateTime? killTime, IEnumerable<ActionWithMetadata> actionsWithMetadata)
        {
            // Returning right after base.Execute keeps the WUA path below from running a second
            // download.
            if (!OnlyUseWsus)
            {
                base.Execute(token, killTime, actionsWithMetadata);
                return;
            }

            try
            {
                // The token is checked only before and after the search; once DownloadByWua
                // starts, cancellation is not observed.
                if (token.IsCancellationRequested)
                {
                    return;
                }
                // Null means the search threw or returned nothing; an unsuccessful or empty result
                // is still returned and flows into the loop below.
                var searchResult = SearchForUpdates(actionsWithMetadata);
                if (searchResult == null)
                {
                    _logger.Debug(ClassName + ".Execute => search result is null, cancelling download");
                    return;
                }

                if (token.IsCancellationRequested)
                {
                    return;
                }

                var updateCollection = new UpdateCollection();
                // Already-downloaded updates are skipped; for example, three matches with one
                // already downloaded give a collection of two.
                foreach (IUpdate wuaUpdate in searchResult.Updates)
                {
                    if (!wuaUpdate.IsDownloaded)
                    {
                        updateCollection.Add(wuaUpdate);
                    }
                    else
                    {
                        _logger.Debug(ClassName + ".Execute => update [" + wuaUpdate.Identity?.UpdateID + "] has already been downloaded");
                    }
                }

                // If every match was already downloaded, the collection is empty and DownloadByWua
                // only logs a warning.
                DownloadByWua(updateCollection);

            }
            catch (Exception ex)
            {
                // Any search, COM or download failure in this path ends here and is only logged.
                _logger.Error(ClassName + ".Execute => error in downloading files by WUA. " + ex.ToString());
            }
        }

        /// <summary>
        /// Downloads through a fresh session; Download blocks until WUA finishes the whole
        /// collection.
        /// </summary>
        public void DownloadByWua(UpdateCollection updates)
        {
            if (updates == null || updates.Count == 0)
            {
                _logger.Warn(ClassName + ".Download => empty result, cancelling download");
                return;
            }
            _logger.Debug($"{ClassName}.DownloadByWua => start, downloading {updates.Count}...");

            var updateSession = WuaProxy.CreateUpdateSessionClass(UserLocale);
            var updateDownloader = updateSession.CreateUpdateDownloader();
            updateDownloader.Updates = updates;

            IDownloadResult updateResult = updateDownloader.Download();

            if (updateResult != null)
            {
                _logger.Debug($"{ClassName}.DownloadByWua => successful download by WUA. Result: {updateResult.HResult}/{updateResult.ResultCode}");
                try
                {
                    StringBuilder sb = new StringBuilder();
                    // GetUpdateResult is indexed by position in the downloaded collection, so
                    // index i pairs with updates[i]; the second update's result is
                    // GetUpdateResult(1).
                    for (int i = 0; i < updates.Count; i++)
                    {
                        IUpdateDownloadResult updateDownloadResult = updateResult.GetUpdateResult(i);

                        sb.Append($"{updates[i].Identity?.UpdateID}:{updateDownloadResult.HResult}/{updateDownloadResult.ResultCode}, ");
                    }

                    _logger.Debug(ClassName + ".DownloadByWua => detailed result: " + sb.ToString());
                }
                catch
                {

                }
            }
            else
            {
                _logger.Debug(ClassName + ".DownloadByWua => download by WUA finished");
            }
        }

        /// <summary>
        /// Builds a new session per call, so each search uses the current values of the
        /// configuration properties.
        /// </summary>
        private IUpdateSearcher GetSearcher()
        {
            var updateSession = WuaProxy.CreateUpdateSessionClass(UserLocale);
            var searcher = updateSession.CreateUpdateSearcher();
            // With Online false, WUA searches without contacting an update service, matching the
            // SearchForUpdatesOnline description.
            searcher.Online = SearchForUpdatesOnline;
            searcher.IncludePotentiallySupersededUpdates = IncludePotentiallySupersededUpdates;

            // Runs after the searcher flags are set, and gets the session, the preference list,
            // OnlyUseWsus and a fresh WSUS check, so service choice follows both configuration and
            // machine state.
            WuaUtilities.SetPreferredUpdateService(_logger, updateSession, searcher, false, PreferredUpdateServices, OnlyUseWsus, WuaProxy.IsUsingWsus(_logger));

            return searcher;
        }

        private ISearchResult SearchForUpdates(IEnumerable<ActionWithMetadata> actionsWithMetadata)
        {
            IEnumerable<string> updateIds = actionsWithMetadata.Select(a => a.Action.Guid);
            // For GUIDs a and b the criteria becomes UpdateID='a' OR UpdateID='b', one clause per
            // action.
            string searchCriteria = "UpdateID='" + string.Join("' OR UpdateID='", updateIds) + "'";
            try
            {
                var searcher = GetSearcher();
                _logger.Info(ClassName + ".SearchForUpdates => search WUA patches [" + searchCriteria + "]...");

                var searchResult = searcher.Search(searchCriteria);
                if (searchResult == null)
                {
                    _logger.Info(ClassName + ".SearchForUpdates => search result is null");
                    return null;
                }

                var updateCount = searchResult.Updates?.Count ?? 0;
                _logger.Debug($"{ClassName}.SearchForUpdates => search finished, result code: {searchResult.ResultCode}. " +
                                $"Found updates: {updateCount}");

                // Succeeded are ResultCodes: 2 and 3. So not successful are all other result codes
                if ((!(searchResult.ResultCode == OperationResultCode.orcSucceeded) &&
                    !(searchResult.ResultCode == OperationResultCode.orcSucceededWithErrors)) ||
                    updateCount < 1)
                {
                    // Failure is only logged; the result is still returned, so Execute continues
                    // with whatever updates it holds.
                    _logger.Error(ClassName + ".SearchForUpdates => pre-install search failed for search criteria [" + searchCriteria + "]." +
                        $" ResultCode: [{searchResult.ResultCode}], count: [{updateCount}] ");
                }
                return searchResult;
            }
            catch (Exception ex)
            {
                // The exception message is matched against known errors to add an HResult and
                // name; with no match, only the exception is logged.
                ErrorInfo error = ErrorHandler.LookupByMessage(ex.Message);
                string errorMessage = string.Empty;
                if (error != null)
                {
                    errorMessage = error.HResult + " " + error.Name;
                }
                _logger.Error(ClassName + ".SearchForUpdates => pre-install search failed for search criteria [" + searchCriteria + "]. " + errorMessage, ex);
                return null;
            }
        }
    }
}
