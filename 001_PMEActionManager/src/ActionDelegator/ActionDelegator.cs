/*
 * Runs a batch of patch actions (install, uninstall, or both) from StartActionsParameters and
 * records each outcome on the Action objects themselves. Execute first checks for a feature update
 * in progress, which fails the whole batch. Otherwise it installs patch prerequisites, loads
 * cached metadata per action, and closes each patch's supersedence list transitively. It then
 * drops actions already in the desired state or superseded within the batch, groups the rest by
 * resolved action handler, binds parameters to each handler by reflection, and runs the handlers
 * one after another under a shared kill time. Errors of superseding installs are copied to the
 * patches they replace, and results are saved through the persistence provider.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using MspPlatform.Contracts.Common.RegistryTools;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;
using PME.Contracts.ActionManager;
using PME.Contracts.ActionManager.ActionDelegator;
using PME.Contracts.ActionManager.ActionHandlers;
using PME.Contracts.CachedMetadataProvider;
using PME.Core.ActionPersistanceProvider;
using PME.Core.CachedMetadataProvider;
using PME.Core.Configuration;
using PME.Core.Logging;
using PME.Core.PatchPrerequisites;
using PME.Core.PatchPrerequisites.Objects;
using PME.QueryManager.Utilities;
using Action = PME.Contracts.ActionManager.Action;

namespace PME.ActionManager.ActionDelegator
{
    /// <summary>
    /// Coordinates the batch; every outcome is written onto Action.Error, Action.RebootRequired or
    /// Action.IsSkippedInstallation instead of being returned.
    /// </summary>
    public class ActionDelegator : IActionDelegator
    {
        private readonly IMspLog _logger;
        private readonly ICachedMetadataProvider _cachedMetadataProvider;
        private const string ClassName = nameof(ActionDelegator);
        private readonly IActionHandlerResolver _actionHandlerResolver;
        private readonly IPatchPrerequisiteWrapper _patchPrerequisiteWrapper;
        private readonly IDownloadUtility _downloadUtility;
        private readonly IRegistryEntryUtils _registryEntryUtils;
        /// <summary>
        /// File system abstraction used only for the feature-update folder check, so the check can
        /// be run without touching the real disk.
        /// </summary>
        private readonly System.IO.Abstractions.IFileSystem _fileSystem;
        private readonly IPmeConfigProvider _pmeConfigProvider;
        /// <summary>
        /// Used once, at the end of Execute, to save the whole parameters.Actions list.
        /// </summary>
        private readonly IActionPersistenceProvider _actionPersistanceProvider;

        /// <summary>
        /// Stores the injected services; the typed logger is assignable to IMspLog, so it is kept
        /// through that interface.
        /// </summary>
        public ActionDelegator(
            IMspLogT<MspLogTypePmeActionManager> logger,
            ICachedMetadataProvider cachedMetadataProvider,
            IActionHandlerResolver actionHandlerResolver, 
            IPatchPrerequisiteWrapper patchPrerequisiteWrapper,
            IDownloadUtility downloadUtility,
            IRegistryEntryUtils registryEntryUtils,
            System.IO.Abstractions.IFileSystem fileSystem,
            IPmeConfigProvider pmeConfigProvider,
            IActionPersistenceProvider actionPersistanceProvider)
        {
            _logger = logger;
            _cachedMetadataProvider = cachedMetadataProvider;
            _actionHandlerResolver = actionHandlerResolver;
            _patchPrerequisiteWrapper = patchPrerequisiteWrapper;
            _downloadUtility = downloadUtility;
            _registryEntryUtils = registryEntryUtils;
            _fileSystem = fileSystem;
            _pmeConfigProvider = pmeConfigProvider;
            _actionPersistanceProvider = actionPersistanceProvider;
        }

        #region [IActionDelegator]

        /// <summary>
        /// Mutates the actions in parameters.Actions in place; the cancellation token is checked
        /// between phases and between handlers, and each handler also receives it.
        /// </summary>
        public void Execute(CancellationToken token, StartActionsParameters parameters)
        {
            // Clamps the timeout to 0..1440 minutes (one day): -5 becomes 0, 2000 becomes 1440, 90
            // stays 90.
            int installationTimeout = Math.Min(Math.Max(parameters.InstallationTimeoutInMinutes, 0), 1440);
            // One kill time, in local time, is shared by all handlers, so later handlers get
            // whatever time the earlier ones leave.
            DateTime installationKillTime = DateTime.Now.AddMinutes(installationTimeout);

            _logger.Trace($"=============================================================================================");
            _logger.Trace($"==================================>>>>> Start Actions <<<<<==================================");
            _logger.Trace($"{ClassName}.Execute => processing {parameters.Actions.Count} actions. Timeout: {installationTimeout} minutes.");

            // Checked only when not canceled; a detected feature update fails every action with
            // the same message.
            if (!token.IsCancellationRequested && IsFeatureUpdateInProgress())
            {
                _logger.Trace($"ActionDelegator.Execute => Detected Feature Update installation in progress.");
                _logger.Trace($"\t===>>> Skipping installation of other patches <<<===");
                _logger.Debug($"\tReboot may be needed, check Panther logs for more details:");
                _logger.Debug($"\t\tC:\\$Windows.~BT\\Sources\\Panther\\setupact.log");
                _logger.Debug($"\t\tC:\\$Windows.~BT\\Sources\\Panther\\setuperr.log");

                parameters.Actions.ForEach(x => x.Error = "Feature Update installation in progress, skipping install of other patches to make sure Feature Update install is not impeded. Feature Update installation will be completed after reboot.");
                // Returns before SaveActions, so on this path the errors are set on the actions
                // but are not persisted here.
                return;
            }

            // Prerequisites run before metadata is loaded and may set rebootRequired, which is
            // applied later to every action whose handler completes without throwing.
            VerifyPatchPrerequisites(token, ComputeKillTimeForPP(installationKillTime), parameters, out bool rebootRequired);

            // Actions with no Guid or no cached metadata get an Error here and are left out of all
            // later steps.
            List<ActionWithMetadata> actionsWithMetadata = GetActionsWithMetadata(token, parameters.Actions);
            // Must run before grouping, because the supersedence filter relies on each patch's
            // closed list of superseded IDs.
            AddCompleteSupersedenceInfo(token, actionsWithMetadata);
            Dictionary<IActionHandler, List<ActionWithMetadata>> actionsGroupedByActionHandler = 
                GetFilteredActionsGroupedByActionHandler(token, actionsWithMetadata);

            if (!token.IsCancellationRequested)
            {
                // Keys are compared by dictionary key equality, so actions share a group only when
                // the resolver returns equal handler objects.
                List<IActionHandler> actionHandlers = actionsGroupedByActionHandler.Keys.ToList();
                // Every handler is bound before any handler runs.
                actionHandlers.ForEach(x => BindParameters(x, parameters));

                for (int actionHandlerIndex = 0; actionHandlerIndex < actionHandlers.Count; actionHandlerIndex++)
                {
                    if (token.IsCancellationRequested)
                    {
                        // Marks the actions of the current handler and of every later handler as
                        // canceled; earlier handlers keep their results.
                        actionHandlers.Where((h, i) => i >= actionHandlerIndex).ToList().ForEach(h => 
                            actionsGroupedByActionHandler[h].ForEach(a => a.Action.Error = "Operation was canceled."));
                        _logger.Warn($"ActionDelegator.Execute => cancellation requested.");
                        break;
                    }

                    IActionHandler actionHandler = actionHandlers[actionHandlerIndex];
                    List<ActionWithMetadata> actionHandlerActions = actionsGroupedByActionHandler[actionHandler];

                    _logger.Trace($"{ClassName}.Execute => " +
                        $"------ processing {actionHandlerActions.Count} action(s) " +
                        $"for action handler: [{actionHandler.GetType().Name}]. " +
                        $"Time limit: {installationKillTime:yyyy-MM-dd HH:mm} ------");
                    DumpActions(actionHandlerActions);

                    try
                    {
                        // Stamps the start time before the handler runs, so actions that fail
                        // still carry a date.
                        actionHandlerActions.ForEach(a => a.Action.Date = DateTime.Now);
                        actionHandler.Execute(token, installationKillTime, actionHandlerActions);
                        // The prerequisite reboot flag is added after the handler runs; when the
                        // handler throws, this line is not reached and the flag is not set.
                        if (rebootRequired)
                        {
                            _logger.Trace("ActionDelegator.Execute => reboot flag set by patch prerequisite");
                            actionHandlerActions.ForEach(a => a.Action.RebootRequired = true);
                        }
                    }
                    catch (OperationCanceledException e)
                    {
                        // A canceled handler sets the same error text on all of its actions,
                        // replacing any per-action errors it had already set.
                        actionHandlerActions.ForEach(a => a.Action.Error = "Error in action handler: " + e.Message);
                        _logger.Warn($"Execution of actions for action handler: {actionHandler.GetType().Name} was cancelled.");
                    }
                    catch (Exception e)
                    {
                        actionHandlerActions.ForEach(a => a.Action.Error = "Error in action handler: " + e.Message);
                        _logger.Error($"Error when executing actions for action handler: {actionHandler.GetType().Name}: {e.Message}", e);
                    }

                    actionHandlerActions.ForEach(a =>
                        _logger.Debug("ActionDelegator.Execute => ------ processing action finished. " +
                                      $"Id: {a.Action.Guid}, Error: {a.Action.Error}, RebootRequired: {a.Action.RebootRequired}"));
                }

                // Propagation runs only when at least one action failed; it only adds errors to
                // superseded patches that have none.
                if (parameters.Actions.Any(a => !string.IsNullOrEmpty(a.Error)))
                {
                    PropagateErrorsToSupersededPatches(actionsWithMetadata);
                }
            }
            else
            {
                _logger.Warn("ActionDelegator.Execute => cancellation requested.");
                // Cancellation before the handler phase fails every action, overwriting errors set
                // earlier by metadata loading.
                parameters.Actions.ForEach(a => a.Error = "Operation was canceled.");
            }

            _logger.Trace($"=============================>>> Processing Actions finished <<<=============================");

            try
            {
                // Saves all actions, including skipped and failed ones; a save failure is logged
                // and not rethrown.
                _actionPersistanceProvider.SaveActions(parameters.Actions);
            }
            catch (Exception e)
            {
                _logger.Error($"Error when saving action results: {e.Message}", e);
            }
        }

        /// <summary>
        /// Superseded installs were marked skipped during grouping and would otherwise look
        /// successful, so each one inherits the error of its failed superseding install. Only
        /// actions with no error yet are changed, so when several superseding installs fail, the
        /// first in list order supplies the message.
        /// </summary>
        private void PropagateErrorsToSupersededPatches(List<ActionWithMetadata> actionsWithMetadata)
        {
            foreach (ActionWithMetadata actionWithMetadata in 
                actionsWithMetadata.Where(a => 
                    !string.IsNullOrEmpty(a.Action.Error)
                    && (a.Action.ActionType == ActionType.Installation || a.Action.ActionType == ActionType.InstallAndUninstall)))
            {
                actionsWithMetadata
                    .Where(a => actionWithMetadata.CachedMetadata.SupersededUpdateIDs.Contains(a.Action.Guid)
                                && string.IsNullOrEmpty(a.Action.Error)
                                && (a.Action.ActionType == ActionType.Installation || a.Action.ActionType == ActionType.InstallAndUninstall))
                    .ToList()
                    .ForEach(a => a.Action.Error = "Action for superseding patch finished with error: " + actionWithMetadata.Action.Error);
            }
        }

        /// <summary>
        /// Extends each action's SupersededUpdateIDs to the full transitive closure. Example: A
        /// lists B and B lists C, so C is appended to A's list. Because the loop bound reads Count
        /// on every pass, C is then visited too, and anything C lists is appended as well. Metadata
        /// loaded for patches outside the batch is kept in cachedMetadatas, so later lookups of the
        /// same ID reuse it. The Contains check stops duplicates and cycles from growing the list
        /// forever.
        /// </summary>
        private void AddCompleteSupersedenceInfo(CancellationToken token, List<ActionWithMetadata> actionsWithMetadata)
        {
            //there is no easy or efficient way to fill in SupersededUpdateIds after we retrieve the metadata, but we can do it transitively

            List<CachedMetadata> cachedMetadatas = actionsWithMetadata.Select(a => a.CachedMetadata).ToList();
            foreach (ActionWithMetadata actionWithMetadata in actionsWithMetadata)
            {
                for (int i = 0; i < actionWithMetadata.CachedMetadata.SupersededUpdateIDs.Count; i++)
                {
                    // This break leaves only the inner loop; the outer loop still runs, but every
                    // inner loop breaks at once.
                    if (token.IsCancellationRequested)
                    {
                        break;
                    }

                    string supersededUpdateId = actionWithMetadata.CachedMetadata.SupersededUpdateIDs[i];
                    CachedMetadata supersededUpdateMetadata = cachedMetadatas.FirstOrDefault(c => c.Guid == supersededUpdateId);
                    if (supersededUpdateMetadata == null)
                    {
                        supersededUpdateMetadata = _cachedMetadataProvider.LoadCachedMetadata(supersededUpdateId);
                        if (supersededUpdateMetadata != null)
                        {
                            cachedMetadatas.Add(supersededUpdateMetadata);
                        }
                    }

                    if (supersededUpdateMetadata != null)
                    {
                        foreach (string newSupersededUpdateId in supersededUpdateMetadata.SupersededUpdateIDs)
                        {
                            if (!actionWithMetadata.CachedMetadata.SupersededUpdateIDs.Contains(newSupersededUpdateId))
                            {
                                actionWithMetadata.CachedMetadata.SupersededUpdateIDs.Add(newSupersededUpdateId);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the working list in input order and copies the metadata title onto each action;
        /// failing actions are left out but keep their error message.
        /// </summary>
        private List<ActionWithMetadata> GetActionsWithMetadata(CancellationToken token, IEnumerable<Action> actions)
        {
            List<ActionWithMetadata> actionsWithMetadata = new List<ActionWithMetadata>();

            foreach (Action action in actions)
            {
                if (token.IsCancellationRequested)
                {
                    break;
                }

                if (string.IsNullOrEmpty(action.Guid))
                {
                    action.Error = "Internal error: action guid is null";
                    _logger.Error($"ActionDelegator.Execute => {action.Error}. Skipping action.");
                    continue;
                }

                CachedMetadata metadata = _cachedMetadataProvider.LoadCachedMetadata(action.Guid);
                if (metadata == null)
                {
                    action.Error = $"Internal error: patch id [{action.Guid}] is not located in metadata. Please re-run the patch scan.";
                    _logger.Error($"ActionDelegator.Execute => {action.Error}. Skipping action.");
                    continue;
                }

                action.Title = metadata.Title;
                actionsWithMetadata.Add(new ActionWithMetadata { Action = action, CachedMetadata = metadata });
            }

            return actionsWithMetadata;
        }

        /// <summary>
        /// Applies the filters in order: desired state, then supersedence within the batch, then
        /// handler resolution. The first two mark the action skipped without an error. A failed
        /// resolution sets an error instead. Handler lists keep the input order of their actions.
        /// </summary>
        private Dictionary<IActionHandler, List<ActionWithMetadata>> GetFilteredActionsGroupedByActionHandler(
            CancellationToken token, IEnumerable<ActionWithMetadata> actionsWithMetadata)
        {
            Dictionary<IActionHandler, List<ActionWithMetadata>> result =
                new Dictionary<IActionHandler, List<ActionWithMetadata>>();

            foreach (ActionWithMetadata actionWithMetadata in actionsWithMetadata)
            {
                if (token.IsCancellationRequested)
                {
                    break;
                }

                if (PatchIsAlreadyInDesiredState(actionWithMetadata))
                {
                    _logger.Info($"{ClassName}.Execute => Not executing action {actionWithMetadata.Action.ActionType} on patch [{actionWithMetadata.Action.Guid}] - the patch is already in desired state.");
                    actionWithMetadata.Action.IsSkippedInstallation = true;
                    continue;
                }

                string supersedingPatchGuid = GetSupersedingPatchGuid(actionWithMetadata, actionsWithMetadata);
                if (supersedingPatchGuid != null)
                {
                    _logger.Info($"{ClassName}.Execute => Not executing action {actionWithMetadata.Action.ActionType} on patch [{actionWithMetadata.Action.Guid}] - the patch is superseded by patch [{supersedingPatchGuid}].");
                    actionWithMetadata.Action.IsSkippedInstallation = true;
                    continue;
                }

                IActionHandler actionHandler = _actionHandlerResolver.Resolve(actionWithMetadata);
                if (actionHandler == null)
                {
                    actionWithMetadata.Action.Error = $"Internal error: couldn't resolve action handler";
                    _logger.Error($"ActionDelegator.Execute => {actionWithMetadata.Action.Error} [{actionWithMetadata.Action.Guid}]. Skipping action.");
                    continue;
                }

                if (!result.ContainsKey(actionHandler))
                {
                    result[actionHandler] = new List<ActionWithMetadata>();
                }

                result[actionHandler].Add(actionWithMetadata);
            }

            return result;
        }

        /// <summary>
        /// Uninstalls are never treated as superseded. For other types, this returns the Guid of
        /// the first install or install-and-uninstall action whose closed superseded list contains
        /// this action's Guid, or null.
        /// </summary>
        private string GetSupersedingPatchGuid(ActionWithMetadata actionWithMetadata, IEnumerable<ActionWithMetadata> actionsWithMetadata)
        {
            if (actionWithMetadata.Action.ActionType == ActionType.Uninstallation)
            {
                return null;
            }

            return actionsWithMetadata.FirstOrDefault(a =>
                a.CachedMetadata.SupersededUpdateIDs.Contains(actionWithMetadata.Action.Guid) &&
                (a.Action.ActionType == ActionType.Installation || a.Action.ActionType == ActionType.InstallAndUninstall)).Action?.Guid;
        }

        #endregion

        /// <summary>
        /// True for an install-type action on a patch already installed, or an uninstall on a patch
        /// not installed; any other action type always yields false.
        /// </summary>
        private bool PatchIsAlreadyInDesiredState(ActionWithMetadata actionWithMetadata)
        {
            return
                ((actionWithMetadata.Action.ActionType == ActionType.Installation || actionWithMetadata.Action.ActionType == ActionType.InstallAndUninstall) && actionWithMetadata.CachedMetadata.IsInstalled)
                || ((actionWithMetadata.Action.ActionType == ActionType.Uninstallation) && !actionWithMetadata.CachedMetadata.IsInstalled);
        }

        /// <summary>
        /// Install Patch Prerequisites if there are any that we need
        /// </summary>
        /// <param name="token"></param>
        /// <param name="ppKillTime"></param>
        /// <param name="rebootRequired"></param>
        private void VerifyPatchPrerequisites(CancellationToken token, DateTime ppKillTime, StartActionsParameters parameters, out bool rebootRequired)
        {
            // Defaults to false, so a skipped, failed or canceled prerequisite run never asks for
            // a reboot.
            rebootRequired = false;

            // Prerequisites are handled only when the feature flag is on and the wrapper reports
            // some are missing.
            if (parameters.PatchPrerequisitesFeatureEnabled && !_patchPrerequisiteWrapper.ArePatchPrerequisitesInstalled())
            {
                _logger.Debug("Missing some Patch Prerequisites, gathering patch data.");

                PatchPrerequisite patchPrerequisite = _patchPrerequisiteWrapper.GetPatchPrerequisite();
                if (patchPrerequisite == new PatchPrerequisite())
                {
                    _logger.Debug("Could not find the correct Patch Prerequisite data, returning");
                    return;
                }

                if (_patchPrerequisiteWrapper.CanInstallPatchPrerequisite(patchPrerequisite))
                {
                    // Example: a batch with only InstallAndUninstall actions (or an empty batch,
                    // since Any is false) yields InstallAndUninstall; one other action type makes
                    // it Installation.
                    ActionType actionType = parameters.Actions.Any(a => a.ActionType != ActionType.InstallAndUninstall) ? ActionType.Installation : ActionType.InstallAndUninstall;

                    Action ppAction = new Action
                    {
                        ActionType = actionType,
                        Guid = patchPrerequisite.GUID
                    };
                    
                    // Metadata is built in memory rather than loaded, and the first installer file
                    // supplies the download URL, so InstallerFile needs at least one entry.
                    CachedMetadata ppMetadata = new CachedMetadata
                    {
                        DataProviderType = _patchPrerequisiteWrapper.GetIdentifier(),
                        Guid = patchPrerequisite.GUID,
                        Kb = patchPrerequisite.KBNumber,
                        FileUrl = patchPrerequisite.InstallerFile[0].URL
                    };

                    Uri ppUri = new Uri(ppMetadata.FileUrl);
                    // The installer file name is filled in only for file URIs; for other schemes
                    // InstallerFileNameList keeps its default.
                    if (ppUri.IsFile)
                    {
                        ppMetadata.InstallerFileNameList = Path.GetFileName(ppUri.LocalPath);
                    }

                    // Gonna have to do a Reboot after this, therefore just download only this time
                    IActionHandler actionHandler = actionType != ActionType.InstallAndUninstall
                        ? (IActionHandler)new PME.ActionManager.ActionHandlers.PatchPrerequisiteInstallerActionHandler.PatchPrerequisiteInstallerHandler(_patchPrerequisiteWrapper)
                        : new PME.ActionManager.ActionHandlers.PreDownloadActionHandler.PreDownloadActionHandler(_logger, _downloadUtility);

                    try
                    {
                        // The prerequisite runs as a one-item batch through the same
                        // IActionHandler contract as ordinary patches, using its shorter kill
                        // time.
                        List<ActionWithMetadata> actionsWithMetadata = new List<ActionWithMetadata>
                        {
                            new ActionWithMetadata { Action = ppAction, CachedMetadata = ppMetadata }
                        };
                        
                        actionHandler.Execute(token, ppKillTime, actionsWithMetadata);
                        // The reboot flag is read from the temporary action after the handler has
                        // filled it in.
                        rebootRequired = ppAction.RebootRequired;
                    }
                    catch (OperationCanceledException)
                    {
                        _logger.Warn("ActionDelegator.Execute => Action was cancelled.");
                    }
                    catch (Exception e)
                    {
                        _logger.Error("ActionDelegator.Execute => Error in executing action. " + e.Message, e);
                    }
                }
            }
            else
            {
                _logger.Debug("All Patch Prerequisites are installed.");
            }
        }

        /// <summary>
        /// uses reflection to bind parameters from the StartActionsParameters to the actionHandler parameters.
        /// a property from the actionHandler's configuration that has the same name as a startActionsParameter will be automatically
        /// bound. The two objects (actionHandler and parameters) need not implement a certain interface. 
        /// </summary>
        /// <param name="actionHandler"></param>
        /// <param name="parameters"></param>
        private void BindParameters(IActionHandler actionHandler, StartActionsParameters parameters)
        {
            //convert parameters to a dictionary
            IDictionary<string, object> parametersDictionary = PME.QueryManager.Utilities.DictionaryExtensions.ConvertToDictionary(parameters);

            //lookup the actionhandler's type, through reflection, to detec the properties that it has. 
            Type actionHandlerType = actionHandler.GetType();
            BindingFlags bindingFlags = BindingFlags.Public | BindingFlags.Instance;
            // Properties named Mock are excluded so they are never overwritten from parameters.
            Dictionary<string, PropertyInfo> handlerProperties = actionHandlerType.GetProperties(bindingFlags).Where(p => p.Name != "Mock").ToDictionary(x => x.Name);

            //iterate through all the parameters and
            foreach (KeyValuePair<string, object> actionParameter in parametersDictionary)
            {
                // The try is per parameter, so one failing conversion or setter is logged and the
                // remaining parameters are still bound.
                try
                {
                    //exists a property from the actionHandler that has the same name as a parameter
                    if (handlerProperties.ContainsKey(actionParameter.Key))
                    {
                        PropertyInfo handlerProperty = handlerProperties[actionParameter.Key];

                        object actionParameterValue = parametersDictionary[actionParameter.Key];
                        //bind the two: use reflection to set the parameter value to the property value.

                        Type handlerPropertyType = Nullable.GetUnderlyingType(handlerProperty.PropertyType) ?? handlerProperty.PropertyType;
                        object convertedValue = actionParameterValue == null ? null : System.Convert.ChangeType(actionParameterValue, handlerPropertyType);

                        handlerProperty.SetValue(actionHandler, convertedValue);
                    }
                }
                catch (Exception e)
                {
                    _logger.Error("ActionDelegator.BindParameters => error: " + e.ToString());
                }
            }
        }

        private bool IsFeatureUpdateInProgress()
        {
            // All three indicators must be present; && short-circuits, so the later registry and
            // folder checks run only when the earlier ones pass.
            return !GetPmeConfiguration().SkipCheckFeatureUpdateInProgress
                   && ExistsRegKey_SetupPhase() && ExistsRegKey_DownLevelActive() && ExistsFolder_WindowsBt();
        }

        private bool ExistsFolder_WindowsBt()
        {
            // Each indicator check returns false when it throws, so a failed check counts as no
            // feature update.
            string FolderWindowsBt = "C:\\$WINDOWS.~BT";
            try
            {
                bool exists = _fileSystem.Directory.Exists(FolderWindowsBt);
                string state = exists ? "found" : "not found";

                _logger.Debug($"ActionDelegator.ExistsFolder_WindowsBt => Check FU in progress. Checking folder [{FolderWindowsBt}]: {state}");

                return exists;
            }
            catch (Exception e)
            {
                _logger.Error($"ActionDelegator.ExistsFolder_WindowsBt => Couldn't determine folder {FolderWindowsBt}. {e.ToString()}");
                return false;
            }
        }

        private bool ExistsRegKey_SetupPhase()
        {
            RegistryEntry RegEntry_SetupPhase = new RegistryEntry(
                RegistryEntryHive.HKeyLocalMachine,
                @"SYSTEM\Setup\MoSetup\Volatile",
                "SetupPhase",
                RegistryEntryDataType.RegDword);

            try
            {
                object data = _registryEntryUtils.GetData(RegEntry_SetupPhase);

                // A missing or zero value means not in setup; a value of another type fails the
                // int cast, and the catch returns false.
                bool exists = data != null && (int)data != 0;

                _logger.Debug($"{ClassName}.ExistsRegKey_SetupPhase => Check FU in progress. " +
                              $"Checking registry key [{RegEntry_SetupPhase.ToFullString()}]: {data}");
                return exists;
            }
            catch (Exception e)
            {
                _logger.Error($"{ClassName}.ExistsRegKey_SetupPhase => Couldn't find registry key {RegEntry_SetupPhase}. {e.ToString()}");
                return false;
            }
        }

        private bool ExistsRegKey_DownLevelActive()
        {
            RegistryEntry RegEntry_DownlevelActive = new RegistryEntry(
                RegistryEntryHive.HKeyLocalMachine,
                @"SYSTEM\Setup\SetupPlatform\DownlevelActive");

            try
            {
                // Only the presence of the subkey is tested, not its values.
                bool exists = _registryEntryUtils.SubKeyExists(RegEntry_DownlevelActive);
                string state = exists ? "found" : "not found";
                _logger.Debug($"{ClassName}.ExistsRegKey_DownLevelActive => Check FU in progress. " +
                              $"Checking registry key [{RegEntry_DownlevelActive}]: {state}");
                return exists;
            }
            catch (Exception e)
            {
                _logger.Error($"{ClassName}.ExistsRegKey_DownLevelActive => Couldn't find registry key {RegEntry_DownlevelActive}. {e.ToString()}");
                return false;
            }
        }

        private PmeConfig GetPmeConfiguration()
        {
            try
            {
                return _pmeConfigProvider.ReadConfiguration();
            }
            catch (Exception e)
            {
                _logger.Error($"ActionDelegator.GetPmeConfiguration => reading PME config failed. Returning default configuration. {e.ToString()}");
                // A failed read falls back to a default PmeConfig, so the feature-update check
                // still runs with default settings.
                return new PmeConfig();
            }
        }


        /// <summary>
        /// Logging only; any exception is swallowed so logging can never stop execution.
        /// </summary>
        private void DumpActions(List<ActionWithMetadata> actions)
        {
            try
            {
                foreach (ActionWithMetadata actionWithMetadata in actions)
                {
                    _logger.Debug($"\t\t{actionWithMetadata.Action.ActionType}: " +
                              $"[{actionWithMetadata.Action.Guid}] {actionWithMetadata.Action.Title}, {actionWithMetadata.CachedMetadata.Kb}");
                }
            }
            catch (Exception) { }  // just used for logging
        }

        /// <summary>
        /// Computes kill time for PP install (dividing up the patching time to PPs and patches)
        /// </summary>
        /// <param name="installationKillTime"></param>
        /// <returns></returns>
        private DateTime ComputeKillTimeForPP(DateTime installationKillTime)
        {
            // Reads the config directly, without the fallback in GetPmeConfiguration, so a read
            // failure here propagates out of Execute.
            int PPTimeout = Math.Min(Math.Max(_pmeConfigProvider.ReadConfiguration().PatchPrerequisitesInstallationTimeoutInMinutes, 0), 1440);
            DateTime PPKillTime = DateTime.Now.AddMinutes(PPTimeout);
            // Returns the earlier of the two times. Example: with a 60-minute batch timeout and a
            // 120-minute prerequisite timeout, the batch kill time is returned; with 30 minutes
            // for prerequisites, now plus 30 is returned.
            return PPKillTime > installationKillTime ? installationKillTime : PPKillTime;
        }

    }
}
