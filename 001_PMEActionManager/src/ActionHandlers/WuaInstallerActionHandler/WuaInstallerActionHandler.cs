/*
 * Installs a batch of Windows Update Agent patches in a separate process and merges each patch's
 * outcome back into the caller's actions. Execute first prepares the machine: the policy value,
 * the service start mode, the access settings and the WSUS entries. It then drops feature updates
 * and calls RunInstallationInExtProcess, which packs the settings into a dictionary. In the other
 * process, RunFromExtProcess searches the catalog once, downloads files, copies them into the WUA
 * cache, installs every ready update in one call and maps the results back by position. If that
 * run reports out of memory, RunOomFailSafeAction retries in two more runs with the guessed
 * culprit kept apart, and Execute's finally block puts back the machine settings changed at the
 * start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using MspPlatform.Contracts.Common;
using MspPlatform.Contracts.Common.RegistryTools;
using MspPlatform.Contracts.ExtProcess;
using MspPlatform.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PME.Contracts.ActionManager;
using PME.Contracts.ErrorHandler;
using PME.Contracts.Wmi;
using PME.Core;
using PME.Core.Common;
using PME.Core.Configuration;
using PME.Core.ErrorHandler;
using PME.Core.Logging;
using PME.Core.RepositoryProviders.OomTroubleMakerPatternProvider;
using PME.Core.Wmi;
using PME.Core.Wua;
using WUApiLib;
using Castle.Windsor;
using MspPlatform.Contracts.Logging;

namespace PME.ActionManager.ActionHandlers.WuaInstallerActionHandler
{
    internal partial class WuaInstallerActionHandler : BaseActionHandler, IExtProcessRunner
    {
        private readonly IExtProcess _extProcess;
        private readonly IOomTroubleMakerPatternProvider _oomTroublemakerPatternProvider;
        private readonly IManagementObjectSearcherProxy _managementObjectSearcherProxy;
        private readonly IRegistryEntryUtils _registryUtility;
        /// <summary>
        /// Installed-fix list that FoundByWmi reads through WMI on first use and then reuses
        /// without refreshing, so one query serves every cumulative update checked during this
        /// instance's lifetime.
        /// </summary>
        private List<QfeManagementObject> _qfeObjects;

        /// <summary>
        /// When true, WSUS entries are not removed, the direct pre-install download is skipped,
        /// direct download by WUA is allowed whatever CanBypassProxyCache says, and the flag is
        /// passed on to SetPreferredUpdateService.
        /// </summary>
        public bool OnlyUseWsus { get; set; }

        /// <summary>
        /// The batch this instance works on: filled in Execute in the main process, and in the
        /// other process the list that RunFromExtProcess searches, installs and returns; OomResult
        /// also writes errors onto it.
        /// </summary>
        internal List<ActionWithMetadata> ActionsWithMetadata { get; } = new List<ActionWithMetadata>();

        /// <summary>
        /// Creates the WUA sessions; each search, install and direct download opens a new session
        /// with UserLocale.
        /// </summary>
        public IWuaProxy WuaProxy { get; set; } = new WuaProxy();

        /// <summary>
        /// Locale passed to every session created through WuaProxy.
        /// </summary>
        public uint UserLocale { get; set; } = 0x0409u;

        /// <summary>
        /// Copied onto the searcher's Online setting in GetSearcher.
        /// </summary>
        public bool SearchForUpdatesOnline { get; set; } = true;

        /// <summary>
        /// Comma-separated service ids handed unchanged to WuaUtilities.SetPreferredUpdateService,
        /// together with OnlyUseWsus and whether WSUS is in use.
        /// </summary>
        public string PreferredUpdateServices { get; set; } =
            "7971f918-a847-4430-9279-4a52d1efe18d," +
            "9482f4b4-e343-43b6-b170-9a65bc822c77," +
            "3da21691-e39d-4da6-8a4b-b43877bcb1b7";

        /// <summary>
        /// Copied onto the searcher, so the pre-install search can also return updates flagged as
        /// possibly superseded.
        /// </summary>
        public bool IncludePotentiallySupersededUpdates { get; set; } = true;

        /// <summary>
        /// Gates DownloadDirectlyByWua together with OnlyUseWsus: direct download is refused only
        /// when both are false.
        /// </summary>
        public bool CanBypassProxyCache { get; set; } = true;

        /// <summary>
        /// Handle OOM and proceed with installation
        /// </summary>
        public bool OomFailSafe { get; set; } = true;

        /// <summary>
        /// Sets only the WMI searcher proxy and the config provider; _extProcess,
        /// _oomTroublemakerPatternProvider and _registryUtility stay null, so the paths in Execute
        /// that use them need the container constructor.
        /// </summary>
        public WuaInstallerActionHandler()
        {
            _managementObjectSearcherProxy = new ManagementObjectSearcherProxy();
            _pmeConfigProvider = new PmeConfigProvider(new MspLogT<MspLogTypePmeActionManager>());
        }

        /// <summary>
        /// Resolves every dependency from the container; each one must be registered, or Resolve
        /// throws.
        /// </summary>
        public WuaInstallerActionHandler(IWindsorContainer container)
            : base(container)
        {
            _extProcess = container.Resolve<IExtProcess>();
            _oomTroublemakerPatternProvider = container.Resolve<IOomTroubleMakerPatternProvider>();
            _managementObjectSearcherProxy = container.Resolve<IManagementObjectSearcherProxy>();
            _pmeConfigProvider = container.Resolve<IPmeConfigProvider>();
            _registryUtility = container.Resolve<IRegistryEntryUtils>();
        }

        public override void Execute(
            CancellationToken cancellationToken,
            DateTime? killTime,
            IEnumerable<ActionWithMetadata> actionsWithMetadata)
        {
            // Kept in a field because the ext-process timeout and the KillTime input parameter are
            // both derived from it later.
            _killTime = killTime;
            AdjustDownloadTimeout(_killTime);
            // Declared outside the try so the finally block learns whether BypassWsusGpo changed
            // the policy value, even when a later step throws.
            var doNotConnectFlag = 0;

            try
            {
                // Runs before the service checks and the install so the policy value stays cleared
                // for the whole run; RestoreWsusGpo in finally puts it back.
                BypassWsusGpo(ref doNotConnectFlag);
                CheckWuaServiceStatus();
                // The feature-update filter below works on this instance list, so the caller's
                // sequence still holds any entries removed from it.
                ActionsWithMetadata.AddRange(actionsWithMetadata);

                // Issue: FU installation via PME shouldn't be allowed
                // Causes: machines with Mspp present may sometimes fail to detect FU customization
                // Fix: remove potential FU patches from unattended PME installation
                var featureUpdate = FindFeatureUpdate(ActionsWithMetadata);
                // An ActionWithMetadata equal to default means FirstOrDefault found no feature
                // update. Each one found is removed, so no feature update in the batch is
                // installed.
                while (!featureUpdate.Equals(default(ActionWithMetadata)))
                {
                    // Used only to word the log and error text: with release id 1809 the record is
                    // " version 1809 ", otherwise a single space, so the sentences read correctly
                    // either way.
                    var featureUpdateRevisionId = GetFeatureUpdateRevisionId(featureUpdate);
                    var revisionIdRecord = (featureUpdateRevisionId != null) ? $" version {featureUpdateRevisionId} " : " ";
                    _logger.Trace($"{ClassName}.{nameof(Execute)} => Detected unsupported Feature Update{revisionIdRecord}" +
                        $"[{featureUpdate.CachedMetadata.Guid}]. Removing from WUA installation.");
                    _logger.Trace($"{ClassName}.{nameof(Execute)} =>     -> check SIS metadata for Feature Updates,{revisionIdRecord}might be not available.");

                    // Set before removal; the install run returns nothing for this patch, so no
                    // result copied back below overwrites this error.
                    featureUpdate.Action.Error = $"Skipping Feature Update Installation, required data is being prepared by MspPlatform for Feature Update{revisionIdRecord}to be successful through PME. " +
                        "Please try and install again after 1 week.";
                    ActionsWithMetadata.Remove(featureUpdate);
                    // Searches again from the start after each removal; the loop ends once
                    // FirstOrDefault returns default.
                    featureUpdate = FindFeatureUpdate(ActionsWithMetadata);
                }

                // run install in an ext-process
                _logger.Debug($"{ClassName}.{nameof(Execute)} => Running installation =====>>> Step 1 <<<=====");

                // Returns an empty result without starting a process when every action was removed
                // above.
                var actionsResult = RunInstallationInExtProcess(cancellationToken, ActionsWithMetadata);
                // The flag is set by OomResult, which the other process uses when preparing
                // installable updates ran out of memory.
                if (actionsResult.OomExceptionOccured)
                {
                    if (OomFailSafe)
                    {
                        // Replaces the first result entirely; the fail-safe steps run the batch
                        // again in two parts.
                        actionsResult = RunOomFailSafeAction(cancellationToken);
                    }
                    else
                    {
                        // Without the fail-safe the first run's result is kept, and OomResult has
                        // already given each action that had no error the out-of-memory message.
                        _logger.Error($"{ClassName}.{nameof(Execute)} => OutOfMemory during WUA installation, cancelling.");
                    }
                }

                // Results come back as data from another process, so their values are copied onto
                // the caller's entry with the same Guid rather than replacing it, and messages are
                // appended after any already present.
                foreach (var dataItem in actionsResult.ActionsWithMetadata)
                {
                    var actionWithMetadata = actionsWithMetadata.FirstOrDefault(a => a.Action.Guid == dataItem.Action.Guid);
                    actionWithMetadata.Action.RebootRequired = dataItem.Action.RebootRequired;
                    actionWithMetadata.Action.RecacheFiles = dataItem.Action.RecacheFiles;
                    actionWithMetadata.Action.Error = dataItem.Action.Error;
                    for (var i = 0; i < dataItem.Action.Messages.Count; i++)
                    {
                        actionWithMetadata.Action.Messages.Add(dataItem.Action.Messages[i]);
                    }

                    // ActionCleanUp runs once for each returned action, after its result fields
                    // have been copied.
                    ActionCleanUp(actionWithMetadata);
                }
            }
            finally
            {
                // Finally runs on every exit, so the policy value, the access settings and the
                // last-success registry value are handled even when installation throws; the
                // last-success update therefore also runs after a failed run.
                RestoreWsusGpo(doNotConnectFlag);
                _wuaServiceWrapper.RestoreWindowsUpdateAccessSettings();
                _wuaServiceWrapper.UpdateLastSuccessTimeInstallInRegistry();
            }
        }

        protected override void ApplyConfiguration(PmeConfig pmeConfig)
        {
            base.ApplyConfiguration(pmeConfig);
            // The config gives minutes; for example, a value of 45 gives a 45-minute window that
            // PreInstallDownload adds to the current time to get its deadline.
            DownloadTimeout = TimeSpan.FromMinutes(pmeConfig.WuaDownloadTimeoutInMinutes);
        }

        /// <see cref="PME.ActionManager.ActionHandlers.BaseActionHandler.ExecuteImpl"/>
        protected override void ExecuteImpl(CancellationToken token, ActionWithMetadata actionWithMetadata)
        {
            // This handler works only on the whole batch through Execute; the base class's
            // per-action entry point is not supported.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Prepares the Windows Update service before installing: enables automatic start when the
        /// service is disabled, applies the access settings, and may remove WSUS entries.
        /// </summary>
        private void CheckWuaServiceStatus()
        {
            if (_wuaServiceWrapper.IsServiceDisabled())
            {
                _wuaServiceWrapper.SetServiceAutoStart();
            }

            bool revertNeeded;
            _wuaServiceWrapper.ApplyWindowsUpdateAccessSettings(out revertNeeded);

            // WSUS entries are removed only when OnlyUseWsus is false and the config's
            // RemoveWsusEntries is true.
            if (!OnlyUseWsus)
            {
                var cfg = GetPmeConfiguration();
                var removedEntriesRequireRestart = false;
                if (cfg.RemoveWsusEntries)
                {
                    _wuaServiceWrapper.RemoveWsusEntries(out removedEntriesRequireRestart);
                }

                //Falgs are combained to restart once
                revertNeeded |= removedEntriesRequireRestart;
            }

            // One restart covers both the access settings and the removed WSUS entries;
            // revertNeeded is true if either step asked for a restart.
            if (revertNeeded)
            {
                _wuaServiceWrapper.RestartWuaService();
            }
        }

        /// <summary>
        /// Runs the install step of this same handler type in another process: the type goes to
        /// RunExtProc, and the other side enters through RunFromExtProcess with the dictionary
        /// built by GetExtProcessInputParams.
        /// </summary>
        private WuaInstallResult RunInstallationInExtProcess(
            CancellationToken cancellationToken,
            IEnumerable<ActionWithMetadata> patchesToInstall)
        {
            if (!patchesToInstall.Any())
            {
                _logger.Trace($"{ClassName}.{nameof(RunInstallationInExtProcess)} => Nothing to install.");
                return new WuaInstallResult { ActionsWithMetadata = new List<ActionWithMetadata>() };
            }

            var inputParams = GetExtProcessInputParams(patchesToInstall);

            // The timeout comes from the kill time via ComputeTimeoutInMinutes, so the child run
            // is bounded by the handler's own deadline.
            var timeout = TimeSpan.FromMinutes(ComputeTimeoutInMinutes(_killTime));
            var context = new ExtProcessContext(cancellationToken, timeout, Constants.TempFullPath);

            var extProcOutput = _extProcess.RunExtProc<WuaInstallResult>(typeof(WuaInstallerActionHandler), inputParams, context);
            // Any result other than Success throws: the child's own exception when one came back,
            // otherwise an InvalidOperationException naming the result; Execute's finally still
            // restores the settings.
            if (extProcOutput.Result != ExtProcessResult.Success)
            {
                if (extProcOutput.Exception != null)
                {
                    throw extProcOutput.Exception;
                }
                throw new InvalidOperationException("Error when running WUA installation as an external process: " + extProcOutput.Result);
            }
            // Data carries the child's ActionsWithMetadata and its OomExceptionOccured flag.
            return extProcOutput.Data;
        }

        #region Ext-process

        /// <summary>
        /// This method is invoked inside an extprocess.
        /// It returns installation result for converation back to patch-manager process.
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public object RunFromExtProcess(Dictionary<string, object> parameters)
        {
            // Handles the dictionary built by GetExtProcessInputParams before the search, download
            // and install below run.
            ProcessExtProcessInputParams(parameters);

            // Note: make one search request (avoiding multiple network request)
            var searchResult = PreInstallSearch(ActionsWithMetadata);
            // A failed search returns null, which becomes an empty dictionary here;
            // FilterExistingUpdates then marks every action as not found, and nothing is
            // installed.
            var updates = ConvertToDictionary(searchResult);
            // Only actions whose Guid is a key in the search results go on; the others keep their
            // not-found error and are still returned at the end.
            var filteredActions = FilterExistingUpdates(updates, ActionsWithMetadata);

            if (!OnlyUseWsus)
            {
                // Downloads the installer files before PrepareInstallableUpdates copies them into
                // the WUA cache.
                PreInstallDownload(filteredActions);
            }
            else
            {
                _logger.Info($"{ClassName}.{nameof(RunFromExtProcess)} => [{nameof(OnlyUseWsus)}] is set, skipping direct download");
            }

            UpdateCollectionClass updatesToInstall = null;
            try
            {
                // An OutOfMemoryException rethrown by CopyFilesToWuaCache lands here; the run then
                // stops before any install and reports the out-of-memory state to the main
                // process.
                updatesToInstall = PrepareInstallableUpdates(filteredActions, updates);
            }
            catch (OutOfMemoryException oomException)
            {
                _logger.Warn($"{ClassName}.{nameof(RunFromExtProcess)} => OOM - skipping installation. " + oomException.Message, oomException);
                return OomResult();
            }

            // Count is zero when every action was filtered out or had an incomplete download.
            if (updatesToInstall.Count > 0)
            {
                // Returns null when installation threw; ProcessInstallationResult then adds the
                // undetermined-result message to each action.
                var installResult = RunInstallation(updatesToInstall, filteredActions);
                if (installResult != null)
                {
                    if (installResult.RebootRequired)
                    {
                        _logger.Trace($"{ClassName}.{nameof(RunFromExtProcess)} => reboot required");

                        // The reboot flag of the whole install applies to every action that took
                        // part in it, even when that action's own result needs no reboot.
                        foreach (var actionWithMetadata in filteredActions)
                        {
                            // Set reboot flag to all patches in the installation group
                            actionWithMetadata.Action.RebootRequired = true;
                        }
                    }
                }
                else
                {
                    _logger.Warn($"{ClassName}.{nameof(RunFromExtProcess)} => {nameof(installResult)} is null");
                }

                // Index i matches both lists because PrepareInstallableUpdates kept them in step:
                // with filtered actions A, B, C and B not downloaded, both become A, C, so i = 1
                // reads C's update and C's result.
                for (var i = 0; i < filteredActions.Count; i++)
                {
                    var guid = updatesToInstall[i].Identity.UpdateID;
                    var actionWithMetadata = filteredActions.First(a => a.Action.Guid.Equals(guid));
                    // The ?. gives null when installResult is null, which
                    // ProcessInstallationResult reports as an undetermined result.
                    var updateResult = installResult?.GetUpdateResult(i);
                    ProcessInstallationResult(actionWithMetadata, updateResult);
                }
            }
            else
            {
                _logger.Warn($"{ClassName}.{nameof(RunFromExtProcess)} => The list of patches for installation is empty!");
            }

            // Returns the full batch, including actions filtered out earlier with an error, so the
            // main process gets back every action it sent.
            return new WuaInstallResult { ActionsWithMetadata = ActionsWithMetadata };
        }

        #endregion

        /// <summary>
        /// Builds the installer's collection in the order of filteredActions and removes from
        /// filteredActions each action whose update is still not downloaded after PrepareFiles;
        /// afterwards both hold the same updates in the same order, which RunFromExtProcess relies
        /// on when it reads results by index.
        /// </summary>
        private UpdateCollectionClass PrepareInstallableUpdates(
          List<ActionWithMetadata> filteredActions,
          Dictionary<string, IUpdate> updates)
        {
            var result = new UpdateCollectionClass();
            var removeList = new List<ActionWithMetadata>();

            foreach (var actionWithMetadata in filteredActions)
            {
                // The indexer cannot miss here, because FilterExistingUpdates kept only actions
                // whose Guid is a key of updates.
                var update = updates[actionWithMetadata.Action.Guid];
                PrepareFiles(actionWithMetadata, update);

                if (update.IsDownloaded)
                {
                    // The EULA is accepted before the update is added, so the quiet install below
                    // can include it.
                    if (!update.EulaAccepted)
                    {
                        update.AcceptEula();
                    }
                    result.Add(update);
                }
                else
                {
                    actionWithMetadata.Action.Error = "Incomplete download, skipping installation";
                    _logger.Error($"{ClassName}.{nameof(RunFromExtProcess)} => incomplete download, skipping installation of patch [{actionWithMetadata.Action.Guid}], [{actionWithMetadata.CachedMetadata.Kb}]");
                    removeList.Add(actionWithMetadata);
                }
            }

            // Removal waits until after the loop because a List cannot be changed while foreach
            // runs over it.
            removeList.ForEach(a => filteredActions.Remove(a));

            return result;
        }

        /// <summary>
        /// Wraps InstallByWua so an install failure becomes per-action errors instead of an
        /// exception; in that case it returns null.
        /// </summary>
        private IInstallationResult RunInstallation(UpdateCollectionClass updatesToInstall, List<ActionWithMetadata> filteredActions)
        {
            IInstallationResult installResult = null;
            try
            {
                installResult = InstallByWua(updatesToInstall);
            }
            catch (COMException installException)
            {
                _logger.Error(ClassName + $".Install => Installation error (COM) [{installException}].", installException);
                // A known COM error puts the catalogued code, name and description on every action
                // and ORs in its recache and reboot flags; an unknown COM error is only logged,
                // and the actions go down the null-result path.
                var errorInfo = ErrorHandler.LookupByMessage(installException.Message);
                if (errorInfo != null)
                {
                    foreach (var actionWithMetadata in filteredActions)
                    {
                        actionWithMetadata.Action.Error = $"Failed to install: {errorInfo.HResult} {errorInfo.Name} {errorInfo.Description}";
                        actionWithMetadata.Action.RecacheFiles |= errorInfo.Recache;
                        actionWithMetadata.Action.RebootRequired |= errorInfo.Reboot;
                    }
                }
            }
            catch (Exception installException)
            {
                _logger.Error(ClassName + $".Install => Installation error [{installException}].", installException);
                // Any other failure copies its message onto every action in the group.
                foreach (var actionWithMetadata in filteredActions)
                {
                    actionWithMetadata.Action.Error = $"Failed to install: {installException.Message}";
                }
            }

            return installResult;
        }

        private Dictionary<string, IUpdate> ConvertToDictionary(ISearchResult searchResult)
        {
            // Keys updates by UpdateID and skips entries with no update or no identity;
            // Dictionary.Add throws on a repeated UpdateID.
            var result = new Dictionary<string, IUpdate>();
            if (searchResult?.Updates != null && searchResult.Updates.Count > 0)
            {
                for (var i = 0; i < searchResult.Updates.Count; i++)
                {
                    var update = searchResult.Updates[i];
                    var id = update?.Identity?.UpdateID;
                    if (id != null)
                    {
                        result.Add(id, update);
                    }
                }
            }
            return result;
        }

        private List<ActionWithMetadata> FilterExistingUpdates(
          Dictionary<string, IUpdate> updates, IEnumerable<ActionWithMetadata> actionsWithMetadata)
        {
            // Splits the actions by whether the search found their Guid; kept actions stay in
            // input order.
            var filteredActionsWithMetadata = new List<ActionWithMetadata>();
            foreach (var actionWithMetadata in actionsWithMetadata)
            {
                if (updates.ContainsKey(actionWithMetadata.Action.Guid))
                {
                    filteredActionsWithMetadata.Add(actionWithMetadata);
                }
                else
                {
                    actionWithMetadata.Action.Error = "Patch not found in WUA catalog, skipping installation";
                    _logger.Error($"{ClassName}.{nameof(RunFromExtProcess)} => patch not found in WUA catalog, skipping installation of patch [{actionWithMetadata.Action.Guid}], [{actionWithMetadata.CachedMetadata.Kb}]");
                }
            }

            return filteredActionsWithMetadata;
        }

        private void PreInstallDownload(IEnumerable<ActionWithMetadata> filteredActions)
        {
            // Submits all files at once, then polls: each pass takes one finished action and runs
            // Download for it, or sleeps DownloadRetryPeriod when none has finished. With a
            // 30-minute DownloadTimeout starting at time T, any action still unfinished after T
            // plus 30 minutes gets the timeout error.
            var downloadLimit = DateTime.Now.Add(DownloadTimeout);

            // A newly created CancellationToken can never be cancelled, so only the deadline below
            // ends the wait.
            var remaining = SubmitFilesForDownload(new CancellationToken(), filteredActions);
            _logger.Debug($"{ClassName}.PreInstallDownload => Waiting for finishing patch installers download (time limit: {downloadLimit:yyyy-MM-dd HH:mm})");

            while (remaining.Count > 0)
            {
                if (DateTime.Now > downloadLimit)
                {
                    // Timeout, set error on all remaining patches
                    foreach (var remainingAction in remaining)
                    {
                        remainingAction.Action.Error = "Couldn't download patch installation files, status: Timeout. Canceling installation.";
                        _logger.Error($"{ClassName}.PreInstallDownload => Couldn't download installation files for patch {remainingAction.Action.Guid}, status: Timeout. Canceling installation.");
                    }

                    _logger.Warn($"{ClassName}.PreInstallDownload => operation timed out");
                    return;
                }

                if (GetFirstDownloadedActionWithMetadata(remaining, out ActionWithMetadata actionWithMetadata))
                {
                    _logger.Debug($"{ClassName}.PreInstallDownload => Download of installation files for [{actionWithMetadata.Action.Guid}] patch is finished...");
                    try
                    {
                        // A failing Download marks only that action; the loop goes on with the
                        // rest.
                        Download(actionWithMetadata);
                    }
                    catch (Exception ex)
                    {
                        var message = ClassName + ".PreInstallDownload => Error when downloading installation files: " + ex.Message;
                        actionWithMetadata.Action.Messages.Add(message);
                        actionWithMetadata.Action.Error = message;
                    }
                    // The action is removed either way, so the loop never takes it again and
                    // remaining can reach zero.
                    remaining.Remove(actionWithMetadata);
                }
                else
                {
                    _logger.Debug($"{ClassName}.PreInstallDownload => Download of installation files for remaining {remaining.Count} patches is still in progress, waiting {DownloadRetryPeriod.TotalSeconds} seconds...");
                    Thread.Sleep(DownloadRetryPeriod);
                }
            }
        }

        private Dictionary<string, object> GetExtProcessInputParams(IEnumerable<ActionWithMetadata> patchesToInstall)
        {
            // Packs everything the other process needs into plain values: the actions, the search
            // and download flags, DownloadTimeout as ticks, and the kill time as a Windows file
            // time, with 0 standing for no kill time.
            var inputParams = new Dictionary<string, object>
            {
                { "ActionsWithMetadata", patchesToInstall},
                { nameof(IncludePotentiallySupersededUpdates), IncludePotentiallySupersededUpdates },
                { nameof(PreferredUpdateServices), PreferredUpdateServices },
                { nameof(SearchForUpdatesOnline), SearchForUpdatesOnline },
                { nameof(UserLocale), UserLocale },
                { nameof(OnlyUseWsus), OnlyUseWsus },
                { nameof(CanBypassProxyCache), CanBypassProxyCache },
            };
            inputParams.Add($"{nameof(DownloadTimeout)}Ticks", DownloadTimeout.Ticks);
            inputParams.Add("KillTime", !_killTime.HasValue ? 0 : _killTime.GetValueOrDefault().ToFileTime());
            return inputParams;
        }

        #region WUA

        private IUpdateSearcher GetSearcher()
        {
            // Every call opens a fresh session with UserLocale and sets up a new searcher from the
            // current properties.
            var session = WuaProxy.CreateUpdateSessionClass(UserLocale);
            var searcher = session.CreateUpdateSearcher();
            searcher.Online = SearchForUpdatesOnline;
            searcher.IncludePotentiallySupersededUpdates = IncludePotentiallySupersededUpdates;
            WuaUtilities.SetPreferredUpdateService(
                _logger, session, searcher, false, PreferredUpdateServices, OnlyUseWsus, WuaProxy.IsUsingWsus(_logger));
            return searcher;
        }

        private ISearchResult PreInstallSearch(List<ActionWithMetadata> actionsWithMetadata)
        {
            // One query asks for every action at once; for ids a and b it becomes UpdateID='a' OR
            // UpdateID='b'.
            var idList = actionsWithMetadata.Select(a => a.Action.Guid);
            // Search for updates based on their ids
            var query = "UpdateID='" + string.Join("' OR UpdateID='", idList) + "'";
            ISearchResult result;

            try
            {
                var searcher = GetSearcher();
                _logger.Info($"{ClassName}.{nameof(PreInstallSearch)} => search WUA patch [{query}]...");
                result = searcher.Search(query);
            }
            catch (Exception ex)
            {
                var errorInfo = ErrorHandler.LookupByMessage(ex.Message);
                var errorInfoMessage = string.Empty;
                if (errorInfo != null)
                {
                    errorInfoMessage = $"{errorInfo.HResult} {errorInfo.Name}";
                }
                _logger.Error($"{ClassName}.{nameof(PreInstallSearch)} => pre-install search failed for search criteria [{query}]. {errorInfoMessage}", ex);
                // Null tells ConvertToDictionary there is nothing, so every action ends up not
                // found.
                return null;
            }
            // An unsuccessful code or an empty result is only logged; the result is still
            // returned, so whatever was found is still used.
            if ((result.ResultCode != OperationResultCode.orcSucceeded && result.ResultCode != OperationResultCode.orcSucceededWithErrors)
                || result.Updates.Count < 1)
            {
                _logger.Error($"{ClassName}.{nameof(PreInstallSearch)} => pre-install search failed for search criteria [{query}]." +
                    $" ResultCode: [{result.ResultCode}], count: [{result.Updates.Count}] ");
            }
            return result;
        }

        private IInstallationResult InstallByWua(UpdateCollection updates)
        {
            // Installs the whole collection in one WUA call, then runs Commit for cumulative
            // updates.
            var session = WuaProxy.CreateUpdateSessionClass(UserLocale);
            var installer = (IUpdateInstaller2)session.CreateUpdateInstaller();
            // With source prompts off and ForceQuiet on, the install does not wait on user
            // interaction.
            installer.AllowSourcePrompts = false;
            installer.ForceQuiet = true;
            installer.Updates = updates;

            // A pending reboot is only logged; installation goes ahead anyway.
            if (installer.RebootRequiredBeforeInstallation)
            {
                _logger.Warn($"{ClassName}.Install => System reboot is needed before install.");
            }

            _logger.Info($"{ClassName}.Install => installing [{updates.Count}] WUA patch(es)...");
            var installResult = installer.Install();
            _logger.Trace($"{ClassName}.Install => installation of [{updates.Count}] WUA patch(es) finished with result code" +
                $" [{installResult.HResult}/{installResult.ResultCode}], reboot: [{installResult.RebootRequired}]. ");
            // Runs after Install so WMI can show whether the cumulative update is already listed.
            Commit(installer, updates);
            return installResult;
        }

        private void ProcessInstallationResult(ActionWithMetadata actionWithMetadata, IUpdateInstallationResult updateResult)
        {
            // Null when installation threw or WUA gave no result; the action keeps any error set
            // earlier.
            if (updateResult == null)
            {
                _logger.Warn($"{ClassName}.{nameof(ProcessInstallationResult)} => empty update result [{actionWithMetadata.Action.Guid}]");
                actionWithMetadata.Action.Messages.Add("Couldn't determine installation result");
                return;
            }

            var statusCode = updateResult.ResultCode;
            var hResult = updateResult.HResult;
            // Only failed or aborted codes set an error here; other codes, including success with
            // errors, go to the trace branch.
            if (updateResult.ResultCode == OperationResultCode.orcFailed ||
                updateResult.ResultCode == OperationResultCode.orcAborted)
            {
                _logger.Error(
                    $"{ClassName}.{nameof(ProcessInstallationResult)} => Installation error [{actionWithMetadata.Action.Guid}]." +
                    $" Result code: {statusCode}, hResult: {hResult} ");
                actionWithMetadata.Action.Error = $"Installation error. Result code: {statusCode}, hResult: {hResult}";
            }
            else
            {
                _logger.Trace($"{ClassName}.{nameof(ProcessInstallationResult)} => Installed [{actionWithMetadata.Action.Guid}], result code: {statusCode}, " +
                    $"hResult: {hResult}, reboot required: {(actionWithMetadata.Action.RebootRequired ? "Required" : "NotRequired")}");
            }

            // The reboot flag is only ever set to true here, never cleared, so a flag already set
            // for the whole group stays set.
            if (updateResult.RebootRequired)
            {
                actionWithMetadata.Action.RebootRequired = true;
            }

            // Example: hResult 0 adds the success message and returns. A nonzero code in the
            // catalogue with Reboot set also adds the success message and sets the reboot flag,
            // while Recache sets an error and RecacheFiles.
            if (hResult == 0)
            {
                actionWithMetadata.Action.Messages.Add("Patch installation successful.");
                return;
            }

            // A code that is not in the catalogue leaves the action as it is, with no message
            // added.
            var errorInfo = ErrorHandler.LookupByCode(hResult);
            if (errorInfo != null && errorInfo.Recache)
            {
                actionWithMetadata.Action.RecacheFiles = true;
                actionWithMetadata.Action.Error = $"Failed to install. {errorInfo.HResult} {errorInfo.Name} {errorInfo.Description}";
            }

            if (errorInfo != null && errorInfo.Reboot)
            {
                actionWithMetadata.Action.Messages.Add("Patch installation successful.");
                actionWithMetadata.Action.RebootRequired = true;
                _logger.Info($"{ClassName}.{nameof(ProcessInstallationResult)} => RebootRequired set by [{actionWithMetadata.Action.Guid}]");
            }
        }

        private void PrepareFiles(ActionWithMetadata actionWithMetadata, IUpdate update)
        {
            // Local files are copied into the WUA cache first; WUA's own download is tried only if
            // the update still reports as not downloaded.
            CopyFilesToWuaCache(actionWithMetadata, update);

            if (!update.IsDownloaded)
            {
                DownloadDirectlyByWua(actionWithMetadata, update);
            }
        }

        private void DownloadDirectlyByWua(ActionWithMetadata actionWithMetadata, IUpdate update)
        {
            // Direct download is refused only when both flags are false.
            if (!CanBypassProxyCache && !OnlyUseWsus)
            {
                _logger.Warn($"{ClassName}.{nameof(DownloadDirectlyByWua)} => direct download by WUA is not allowed" +
                    $" ({nameof(CanBypassProxyCache)}: {CanBypassProxyCache}, {nameof(OnlyUseWsus)}: {OnlyUseWsus}, patch: {actionWithMetadata.Action.Guid})");
                return;
            }

            try
            {
                _logger.Debug($"{ClassName}.{nameof(DownloadDirectlyByWua)} => start download by WUA [{actionWithMetadata.Action.Guid}]");
                var session = WuaProxy.CreateUpdateSessionClass(UserLocale);
                var downloader = session.CreateUpdateDownloader();
                // A collection holding just this update, so the download covers only this patch.
                downloader.Updates = new UpdateCollectionClass { update };
                downloader.Download();
                _logger.Debug($"{ClassName}.{nameof(DownloadDirectlyByWua)} => successful download by WUA [{actionWithMetadata.Action.Guid}]");
            }
            catch (COMException comExc)
            {
                // Failures are only logged here; they surface as IsDownloaded staying false, which
                // PrepareInstallableUpdates turns into an incomplete-download error.
                var errorInfoMessage = string.Empty;
                var errorInfo = ErrorHandler.LookupByMessage(comExc.Message);
                if (errorInfo != null)
                {
                    errorInfoMessage = $"{errorInfo.HResult} {errorInfo.Name} {errorInfo.Description}";
                }
                _logger.Error($"{ClassName}.{nameof(DownloadDirectlyByWua)} => download by WUA failed [{actionWithMetadata.Action.Guid}]. {errorInfoMessage}", comExc);
            }
            catch (Exception exc)
            {
                _logger.Error($"{ClassName}.{nameof(DownloadDirectlyByWua)} => download by WUA failed [{actionWithMetadata.Action.Guid}]. {exc.Message}", exc);
            }
        }

        #endregion

        #region  Copy to WUA cache

        private void CopyFilesToWuaCache(ActionWithMetadata actionWithMetadata, IUpdate update)
        {
            // Dispatches on the update's COM interface; IUpdate2 is tested first, so an object
            // that implements both takes the software path.
            if (update == null)
            {
                throw new ArgumentNullException(nameof(update));
            }

            try
            {
                // Clears the action's error first, including one left by the download timeout in
                // PreInstallDownload, so the error reported afterwards comes from the copy and
                // install steps.
                actionWithMetadata.Action.Error = null;

                if (update is IUpdate2 update2)   // Software
                {
                    CopyToCache_Software(actionWithMetadata, update2);
                }
                else if (update is IWindowsDriverUpdate2 driverUpdate) // Driver
                {
                    CopyToCache_Driver(actionWithMetadata, driverUpdate);
                }
                else
                {
                    _logger.Warn($"{ClassName}.{nameof(CopyFilesToWuaCache)} => unsupported update type [{update.GetType()}]");
                }
            }
            catch (OutOfMemoryException)
            {
                // Out of memory is rethrown after marking the action, so RunFromExtProcess can end
                // the run with OomResult; every other failure is recorded on the action, and
                // preparation goes on.
                actionWithMetadata.Action.Error = "Preparing installation files failed";
                throw;
            }
            catch (Exception ex)
            {
                var errorInfo = ErrorHandler.LookupByMessage(ex.Message);
                // Catalogue entries with Recache set ask for the files to be fetched again.
                if (errorInfo != null && errorInfo.Recache)
                {
                    actionWithMetadata.Action.RecacheFiles = true;
                }
                actionWithMetadata.Action.Error = "Error when copying patch files into the cache, message: " + ex.Message;
                _logger.Error($"{ClassName}.{nameof(CopyFilesToWuaCache)} => CopyToCache failed for patch [{actionWithMetadata.Action.Guid}]. Recache files: [{actionWithMetadata.Action.RecacheFiles}]", ex);
            }
        }

        private void CopyToCache_Software(ActionWithMetadata actionWithMetadata, IUpdate2 update)
        {
            // Maps each remote URL to the local path of its file for this action; it is read by
            // download URL below.
            var localFilesMapping = ResolveLocalFilePaths(actionWithMetadata);
            var bundledUpdates = update.BundledUpdates;
            // The copy is done on each bundled child rather than on the top-level update, and a
            // child with no usable local file is skipped.
            for (var i = 0; i < bundledUpdates.Count; i++)
            {
                var updateFiles = GetUpdateFiles(actionWithMetadata, bundledUpdates[i], localFilesMapping);
                if (updateFiles.Count > 0)
                {
                    try
                    {
                        _logger.Debug($"{ClassName}.{nameof(CopyToCache_Software)} => copy files to cache for patch [{actionWithMetadata.Action.Guid}]");
                        ((IUpdate2)bundledUpdates[i]).CopyToCache(updateFiles);
                    }
                    catch (Exception copyToCacheException)
                    {
                        _logger.Error($"{ClassName}.{nameof(CopyToCache_Software)} => copy to cache failed. " +
                            $"Id=[{actionWithMetadata.Action.Guid}] file=[{string.Join(", ", updateFiles.StringCollectionToList())}]. " +
                            copyToCacheException.Message, copyToCacheException);
                        // Rethrown so CopyFilesToWuaCache records the error on the action.
                        throw;
                    }
                }
            }
        }

        private StringCollection GetUpdateFiles(
            ActionWithMetadata actionWithMetadata,
            IUpdate update,
            Dictionary<string, string> localFilesMapping)
        {
            // Returns at most one local path: the file for the first download content, when it is
            // mapped and exists on disk; otherwise the collection stays empty and the caller skips
            // the copy.
            var result = new StringCollection();
            var downloadContents = update.DownloadContents;

            if (downloadContents.Count == 0)
            {
                return result;
            }

            // Assume single download content
            var remoteFilePath = downloadContents[0].DownloadUrl;
            if (string.IsNullOrEmpty(remoteFilePath))
            {
                return result;
            }

            if (localFilesMapping.ContainsKey(remoteFilePath))
            {
                var localFilePath = localFilesMapping[remoteFilePath];
                _logger.Debug($"{ClassName}.{nameof(GetUpdateFiles)} => Mapping [{remoteFilePath}] to [{localFilePath}]");

                if (File.Exists(localFilePath))
                {
                    result.Add(localFilesMapping[remoteFilePath]);
                }
                else
                {
                    _logger.Warn($"{ClassName}.{nameof(GetUpdateFiles)} => local file doesn't exist, removed from update files collection [{localFilePath}]");
                }
            }
            else
            {
                _logger.Warn($"{ClassName}.{nameof(GetUpdateFiles)} => Patch [{actionWithMetadata.Action.Guid}] requires file [{remoteFilePath}] which was not detected during patch scan.");
            }

            return result;
        }

        private void CopyToCache_Driver(ActionWithMetadata actionWithMetadata, IWindowsDriverUpdate2 update)
        {
            // Unlike the software path, a driver needs every download content mapped; one unmapped
            // URL throws ArgumentException, which CopyFilesToWuaCache records as a copy error.
            var localFilesMapping = ResolveLocalFilePaths(actionWithMetadata);
            if (update.DownloadContents != null && update.DownloadContents.Count > 0)
            {
                var updateFiles = new StringCollection();
                for (var i = 0; i < update.DownloadContents.Count; i++)
                {
                    var remoteInstallerPath = update.DownloadContents[i].DownloadUrl;
                    if (!localFilesMapping.ContainsKey(remoteInstallerPath))
                    {
                        throw new ArgumentException("Mismatch in installer file");
                    }
                    updateFiles.Add(localFilesMapping[remoteInstallerPath]);
                }

                try
                {
                    update.CopyToCache(updateFiles);
                }
                catch (Exception copyToCacheException)
                {
                    _logger.Error($"{ClassName}.{nameof(CopyToCache_Driver)} => copy to cache failed. Id [{actionWithMetadata.Action.Guid}]. {copyToCacheException.Message}", copyToCacheException);
                    throw;
                }
            }
            else
            {
                _logger.Warn($"{ClassName}.{nameof(CopyToCache_Driver)} => empty collection 'DownloadContents'");
            }
        }

        #endregion

        private OomCandidate CreateOomCandidate(ActionWithMetadata actionWithMetadata)
        {
            // Input for the troublemaker guess: Size is always 0, a missing release date becomes
            // DateTime.MinValue and a missing superseded flag becomes false.
            return new OomCandidate
            {
                Guid = actionWithMetadata.Action.Guid,
                Title = actionWithMetadata.CachedMetadata.Title,
                ReleaseDate = actionWithMetadata.CachedMetadata.ReleaseDate ?? DateTime.MinValue,
                IsSuperseded = actionWithMetadata.CachedMetadata.IsSuperseded ?? false,
                Size = 0,
            };
        }

        private WuaInstallResult RunOomFailSafeAction(CancellationToken cancellationToken)
        {
            // Select is lazy, so the candidates are built when the provider enumerates them.
            var candidates = ActionsWithMetadata.Select(CreateOomCandidate);
            // A null id means no candidate was picked. In that case nothing is retried, and the
            // original actions come back failed, with the OOM flag.
            var troublemakerId = _oomTroublemakerPatternProvider.GuessOomTroublemaker(candidates);

            if (troublemakerId == null)
            {
                _logger.Warn(ClassName + ".RunOomFailSafe => troublemaker wasn't detected. Cancelling installation");
                return OomResult();
            }

            // Step 2 installs everything except the guessed troublemaker and Step 3 installs only
            // it, each in its own process; with A, B, C and B guessed, A and C run first, then B.
            // The result lists Step 2's actions, then Step 3's, with the out-of-memory flag set if
            // either run hit it.
            var actionsWithMetadata = new List<ActionWithMetadata>();
            _logger.Trace($"{ClassName}.RunOomFailSafe => Installation, fail-safe: =====>>> Running Step 2 <<<=====");
            var result = RunInstallationInExtProcess(
                cancellationToken,
                ActionsWithMetadata.Where(a => !a.Action.Guid.Equals(troublemakerId)));
            _logger.Debug($"{ClassName}.RunOomFailSafe => Step 2 result: {result.OomExceptionOccured}, " +
                $"{result.ActionsWithMetadata?.Count}");
            if (result.ActionsWithMetadata != null)
            {
                actionsWithMetadata.AddRange(result.ActionsWithMetadata);
            }

            _logger.Trace($"{ClassName}.RunOomFailSafe => Installation, fail-safe: =====>>> Running Step 3 <<<=====");
            // When the guessed id matches no action, this run has nothing to install and returns
            // an empty list without starting a process.
            var troublemakerResult = RunInstallationInExtProcess(
                cancellationToken,
                ActionsWithMetadata.Where(a => a.Action.Guid.Equals(troublemakerId)));
            _logger.Debug($"{ClassName}.RunOomFailSafe => Step 3 result: {troublemakerResult.OomExceptionOccured}, " +
                $"{troublemakerResult.ActionsWithMetadata?.Count}");
            if (troublemakerResult.ActionsWithMetadata != null)
            {
                actionsWithMetadata.AddRange(troublemakerResult.ActionsWithMetadata);
            }

            return new WuaInstallResult
            {
                ActionsWithMetadata = actionsWithMetadata,
                OomExceptionOccured = result.OomExceptionOccured || troublemakerResult.OomExceptionOccured,
            };
        }

        /// <summary>
        /// The result of a run that installed nothing for lack of memory: each of its actions that
        /// has no error yet gets one, so none of them is reported as installed.
        /// </summary>
        private WuaInstallResult OomResult()
        {
            // Actions that already have an error keep it; only the others get the out-of-memory
            // message.
            foreach (var actionWithMetadata in ActionsWithMetadata.Where(a => string.IsNullOrEmpty(a.Action.Error)))
            {
                actionWithMetadata.Action.Error = "OutOfMemory during WUA installation, installation cancelled.";
            }
            return new WuaInstallResult { OomExceptionOccured = true, ActionsWithMetadata = ActionsWithMetadata };
        }

        private void Commit(IUpdateInstaller installer, UpdateCollection updates)
        {
            // Commits only when the installer exposes IUpdateInstaller4 and the update is a
            // cumulative update whose KB is missing from the WMI fix list; every failure is logged
            // and swallowed, so the install result is still returned.
            const int COMMIT = 0x00000000;

            try
            {
                if (installer is IUpdateInstaller4)
                {
                    _logger.Debug($"{ClassName}.{nameof(Commit)} => (new interface)");
                }
                else
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"{ClassName}.{nameof(Commit)} => couldn't cast to expected type {ex}");
                return;
            }

            try
            {
                // Matches titles containing four digits, a dash and two digits followed by the
                // words Cumulative Update for Windows; the pattern is not anchored, so the text
                // may appear anywhere in the title.
                var regex = new Regex(@"\d{4}-\d{2} Cumulative Update for Windows");
                foreach (IUpdate update in updates)
                {
                    if (regex.IsMatch(update.Title))
                    {
                        _logger.Debug($"{ClassName}.{nameof(Commit)} => found CU: [{update.Title}], resolve commit");

                        // Only the first KB id is checked; an update with none is skipped.
                        var kb = update.KBArticleIDs.StringCollectionToList().FirstOrDefault();
                        if (kb == null)
                        {
                            _logger.Warn($"{ClassName}.{nameof(Commit)} => update [{update.Title}] doesn't have KB. Skipping commit");
                            continue;
                        }

                        // The first check fills the WMI cache, and later checks on the same
                        // instance reuse it.
                        if (!FoundByWmi(kb))
                        {
                            _logger.Info($"{ClassName}.{nameof(Commit)} => patch [{kb}] wasn't found by WMI, commit is needed.");
                            ((IUpdateInstaller4)installer).Commit(COMMIT);
                            _logger.Debug($"{ClassName}.{nameof(Commit)} => commit.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"{ClassName}.{nameof(Commit)} => resolving commit failed. {ex}");
            }
        }

        private bool FoundByWmi(string kb)
        {
            // Throws on null, though Commit already skips updates that have no KB.
            if (kb == null)
            {
                throw new ArgumentNullException(nameof(kb));
            }

            // Lazy load: the WMI query runs at most once per instance, on the first call.
            if (_qfeObjects == null)
            {
                _logger.Debug($"{ClassName}.{nameof(FoundByWmi)} => running QFE search");
                var qfeSearcher = new QfeSearcher(_logger, _managementObjectSearcherProxy);
                _qfeObjects = qfeSearcher.Search();
                _logger.Debug($"{ClassName}.{nameof(FoundByWmi)} => found {_qfeObjects.Count} QFE objects");
            }

            // An exact, case-sensitive string comparison with each entry's Kb.
            return _qfeObjects.Any(x => kb.Equals(x.Kb));
        }

        /// <summary>
        /// Read configuration file
        /// </summary>
        /// <returns></returns>
        private PmeConfig GetPmeConfiguration()
        {
            // A read failure is logged and the defaults of a new PmeConfig are used, so callers
            // such as CanBypassWsusGpo and CheckWuaServiceStatus never see the exception.
            try
            {
                return _pmeConfigProvider.ReadConfiguration();
            }
            catch (Exception ex)
            {
                _logger.Error($"{ClassName}.{nameof(GetPmeConfiguration)} => reading PME config failed. Returning default configuration. {ex}");
                return new PmeConfig();
            }
        }

        #region WSUS and WUA
        private void BypassWsusGpo(ref int doNotConnectFlag)
        {
            // When the DoNotConnectToWindowsUpdateInternetLocations policy value is 1, this clears
            // it and sets doNotConnectFlag to 1 so RestoreWsusGpo writes 1 back; a missing value
            // or any other value is left alone, and the flag stays 0.
            if (!CanBypassWsusGpo())
            {
                return; // Bypass is disabled via PME config
            }

            var policyKey = new RegistryEntry(
                RegistryEntryHive.Local,
                "SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate",
                "DoNotConnectToWindowsUpdateInternetLocations",
                RegistryEntryDataType.DWord);

            var doNotConnect = _registryUtility.GetData(policyKey);
            // The value comes back as an object; a missing value is null and is left unchanged.
            if (doNotConnect != null && (int)doNotConnect == 1)
            {
                _logger.Debug($"{ClassName}.{nameof(BypassWsusGpo)} => set 'DoNotConnectToWindowsUpdateInternetLocations' to 0");
                _registryUtility.SetData(policyKey, 0);
                doNotConnectFlag = 1;
            }
        }

        private void RestoreWsusGpo(int doNotConnectFlag)
        {
            // The flag alone decides, not the configuration read again now: a policy value this
            // run changed is always put back.
            if (doNotConnectFlag == 1)
            {
                var policyKey = new RegistryEntry(
                RegistryEntryHive.Local,
                "SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate",
                "DoNotConnectToWindowsUpdateInternetLocations",
                RegistryEntryDataType.DWord);

                _logger.Debug($"{ClassName}.{nameof(RestoreWsusGpo)} => restore 'DoNotConnectToWindowsUpdateInternetLocations' (set to 1)");
                _registryUtility.SetData(policyKey, 1);
            }
        }

        private bool CanBypassWsusGpo()
        {
            // Reads the configuration on every call; when the read fails, the default PmeConfig
            // decides.
            var canBypassWsusGpo = GetPmeConfiguration().CanBypassWsusGpo;
            if (!canBypassWsusGpo)
            {
                _logger.Debug($"{ClassName}.{nameof(CanBypassWsusGpo)} => disabled");
                return false;
            }
            return true;
        }
        #endregion

        #region WMM2231

        /// <summary>
        /// Issue: Causes: machines with Mspp present may sometimes fail to detect FU update as a customization
        /// </summary>
        private ActionWithMetadata FindFeatureUpdate(IEnumerable<ActionWithMetadata> actionsWithMetadata)
        {
            // Compares against the feature-update classification's Guid as text; Guid.ToString
            // gives the lowercase hyphenated form, so the metadata must use that same form to
            // match.
            var classification = WindowsUpdateCategory.GetByCode(WindowsUpdateCategoryCode.FeatureUpdates);
            var upgradeGuid = classification.Guid.ToString();
            return actionsWithMetadata.FirstOrDefault(x =>
                !string.IsNullOrEmpty(x.CachedMetadata.ClassificationGuid) &&
                x.CachedMetadata.ClassificationGuid == upgradeGuid);
        }

        /// <summary>
        /// Returns Feature Update's RevisionId obtained from patch's title string.
        /// May be used for detailed logging. Failure safe (returns null on a regex failure with logging).
        /// Examples:
        /// patch: [9fbf43f6-78a4-4a3e-9b58-47ecb2c62cee] title: [Feature update to Windows 10 Enterprise LTSC 2019, version 1809, x64-based Systems based on 8ad5d108]
        ///                                                                                                                                               "1809"
        /// patch: [9e8d7543-0b05-4f59-9637-37b7fb86f24d] title: [Feature update to Windows 10 Business, version 1607 for x64-based Systems (KB4022709)]
        ///                                                                                                                                               "1607"
        /// </summary>
        private string GetFeatureUpdateRevisionId(ActionWithMetadata actionWithMetadata)
        {
            try
            {
                // The placeholder in the pattern is replaced with the release-id pattern from
                // WindowsReleaseId; the lookbehind keeps the prefix out of the match, so Value
                // holds only the release id.
                var pattern = WindowsReleaseId.BuildRegexPattern(
                    @"(?<=Feature update to Windows 10.+ version )RELEASE_ID_PATTERN", //pattern
                    "RELEASE_ID_PATTERN"); //replacementTag
                var regex = new Regex(pattern);
                var sourceText = actionWithMetadata.CachedMetadata.Title;
                // A null title makes Match throw; the catch logs it and null is returned.
                var match = regex.Match(sourceText);
                if (match.Success)
                {
                    return match.Value;
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"{ClassName}.{nameof(GetFeatureUpdateRevisionId)} => Gathering FU RevisionId failed. " + ex);
            }
            // Also null when the title does not contain the required prefix text.
            return null;
        }
        #endregion
    }
}
