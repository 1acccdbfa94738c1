/*
 * Uninstalls third-party applications through IThirdPartyPatchWrapper, handling the whole batch in
 * Execute with no base class involved. Execute refreshes the installed list, then, for each
 * action, stores it in the Action and CachedMetadata properties and calls Uninstall. Uninstall
 * finds the application by the metadata GUID, runs the wrapper's uninstall by application name and
 * copies the result onto the action. An action type other than Uninstallation throws and ends the
 * batch at that action, before the result files are removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Castle.Windsor;
using MspPlatform.Contracts.Logging;
using PME.Contracts.ActionManager;
using PME.Contracts.ActionManager.ActionHandlers;
using PME.Contracts.QueryManager.DataProviders.ThirdPartyDataProvider;
using PME.Core.Logging;
using Action = PME.Contracts.ActionManager.Action;

namespace PME.ActionManager.ActionHandlers.ThirdPartyUninstallerActionHandler
{
    internal class ThirdPartyUninstallerActionHandler : IActionHandler
    {
        private readonly IThirdPartyPatchWrapper _thirdPartyPatchWrapper;
        private readonly IMspLog _logger;
        private readonly string _className;

        public Action Action { get; set; }
        public PME.Contracts.CachedMetadataProvider.CachedMetadata CachedMetadata { get; set; }

        public ThirdPartyUninstallerActionHandler(IWindsorContainer container)
        {
            _thirdPartyPatchWrapper = container.Resolve<IThirdPartyPatchWrapper>();
            _logger = container.Resolve<IMspLogT<MspLogTypePmeActionManager>>();
            _className = this.GetType().Name;
        }

        public void Execute(CancellationToken token, DateTime? killTime, IEnumerable<ActionWithMetadata> actionsWithMetadata)
        {
            // The installed list is read from this wrapper's own query, as the installer handler
            // does, and its report files are removed after the batch.
            _thirdPartyPatchWrapper.EnsureExeExists();
            _thirdPartyPatchWrapper.RunQueryInstalledUpdates();
            foreach (var actionWithMetadata in actionsWithMetadata)
            {
                Action = actionWithMetadata.Action;
                CachedMetadata = actionWithMetadata.CachedMetadata;

                _logger.Debug($"{this._className}.ExecuteImpl => handling actionType: '{Action.ActionType}', GUID: '{CachedMetadata.Guid}'");
                if (Action.ActionType != ActionType.Uninstallation)
                {
                    throw new NotSupportedException($"{_className}.ExecuteImpl => actionType: '{Action.ActionType}' is not supported");
                }

                // Uninstall reads the Action and CachedMetadata set just above, so these
                // assignments must come first.
                Uninstall(token);
            }
            _thirdPartyPatchWrapper.CleanResultFiles();
        }

        private void Uninstall(CancellationToken token)
        {
            // Cancellation only skips this action. The loop continues, and each later action also
            // returns here.
            if (token.IsCancellationRequested)
            {
                _logger.Error("Cancellation requested, aborting patch uninstall");
                return;
            }

            var app = _thirdPartyPatchWrapper.ReadInstalledUpdates().ToList()
                .FirstOrDefault(x => x.Guid == CachedMetadata.Guid);
            // An unknown GUID is recorded as an error on the action without throwing, and the
            // batch continues.
            if (app == null)
            {
                Action.Error = $"Third Party Application [{CachedMetadata.Guid}] could not be found in cached metadata. Please re-run the patch scan.";
                return;
            }

            _logger.Debug($"Extracted the following data from ThirdPartyPatch [{app.Name}] Installed: [{app.InstalledVersion}]");
            // An entry with an empty name throws, which stops the rest of the batch.
            if (string.IsNullOrEmpty(app.Name))
            {
                throw new ArgumentNullException("Could not find ThirdPartyApplication Metadata");
            }

            _thirdPartyPatchWrapper.EnsureExeExists();
            // Previous uninstall results are cleared, so that ReadUninstallResult returns only
            // this run's outcome.
            _thirdPartyPatchWrapper.CleanUninstallResult();
            _thirdPartyPatchWrapper.RunUninstall(app.Name);
            IEnumerable<ThirdPartyPatchUninstallResult> result = _thirdPartyPatchWrapper.ReadUninstallResult();

            ParseResult(result, Action);
        }

        private void ParseResult(IEnumerable<ThirdPartyPatchUninstallResult> result, Action action)
        {
            // RebootRequired takes each result's value in turn, so the last result decides it.
            // Error is set from each result not marked Uninstalled, and a later such result
            // replaces an earlier one.
            foreach (ThirdPartyPatchUninstallResult uninstallResult in result)
            {
                action.RebootRequired = uninstallResult.RebootRequired;
                if (!uninstallResult.Uninstalled)
                {
                    action.Error = uninstallResult.ExitMessage;
                    _logger.Error($"Third Party patch was not uninstalled [{uninstallResult.ExitMessage}]");
                }
            }
        }
    }
}
