/*
 * Installs third-party application updates through IThirdPartyPatchWrapper. Execute first runs the
 * installed-updates and available-updates queries, then passes the batch to the base class, and
 * finally removes the query result files. The queries and the cleanup share a static lock, so they
 * never overlap between handler instances in the same process. ActionPreCheck skips actions whose
 * GUID is already in the installed list, and ResolveDownloadDirectory maps a GUID to its product's
 * download folder. ExecuteImpl stores the current action in properties that Install and
 * ParseResult then use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Castle.Windsor;
using PME.Contracts.ActionManager;
using PME.Contracts.QueryManager.DataProviders.ThirdPartyDataProvider;
using PME.Core;
using Action = PME.Contracts.ActionManager.Action;

namespace PME.ActionManager.ActionHandlers.ThirdPartyInstallerActionHandler
{
    internal class ThirdPartyInstallerActionHandler : BaseActionHandler
    {
        /// <summary>
        /// The lock is static, so one lock serves every instance of this handler.
        /// </summary>
        private static readonly object _thirdPartyLock = new object();
        private readonly IThirdPartyPatchWrapper _thirdPartyPatchWrapper;
        /// <summary>
        /// Set per action in ExecuteImpl and read by Install, so they hold only the action
        /// currently being run.
        /// </summary>
        public Action Action { get; set; }
        public PME.Contracts.CachedMetadataProvider.CachedMetadata CachedMetadata { get; set; }
        /// <summary>
        /// ParseResult compares the wrapper's exit messages against this text case-insensitively,
        /// and a match counts as success.
        /// </summary>
        private readonly string COMPLETED_SUCCESSFULLY_ERROR_MSG = "Action completed successfully.";
        private readonly string INCORRECT_CHECKSUM_ERROR_MSG = "Detected a bad installer - The installer's checksum didn't match the expected checksum. Skipping installation.";
        private readonly string MISSING_INSTALLER_ERROR_MSG = "Missing installer. Skipping installation.";

        public ThirdPartyInstallerActionHandler() { }

        public ThirdPartyInstallerActionHandler(IWindsorContainer container) : base(container)
        {
            _thirdPartyPatchWrapper = container.Resolve<IThirdPartyPatchWrapper>();
        }

        public override void Execute(CancellationToken token, DateTime? killTime, IEnumerable<ActionWithMetadata> actionsWithMetadata)
        {
            // The queries run before any action, so that ActionPreCheck, ResolveDownloadDirectory
            // and Install read lists produced in this batch.
            RunThirdPartyPatchScan();
            base.Execute(token, killTime, actionsWithMetadata);
            CleanTppResultFiles();
        }

        private void RunThirdPartyPatchScan()
        {
            // This call is made outside the lock; only the two queries are serialized.
            _thirdPartyPatchWrapper.EnsureExeExists();

            lock (_thirdPartyLock)
            {
                _thirdPartyPatchWrapper.RunQueryInstalledUpdates();
                _thirdPartyPatchWrapper.RunQueryAvailableUpdates();
            }
        }

        private void CleanTppResultFiles()
        {
            lock (_thirdPartyLock)
            {
                _thirdPartyPatchWrapper.CleanResultFiles();
            }
        }

        protected override bool ActionPreCheck(ActionWithMetadata actionWithMetadata)
        {
            // Only Installation and Update actions are checked against the installed list; other
            // types go to the base check.
            if (actionWithMetadata.Action.ActionType == ActionType.Installation || actionWithMetadata.Action.ActionType == ActionType.Update)
            {
                // Example: if the installed list holds GUID 'X', an action for 'X' is flagged
                // IsSkippedInstallation and the method returns false.
                bool patchAlreadyInstalled = _thirdPartyPatchWrapper.ReadInstalledUpdates()
                    .ToList()
                    .Any(x => x.Guid == actionWithMetadata.Action.Guid);
                if (patchAlreadyInstalled)
                {
                    _logger.Info($"Third Party Application [{actionWithMetadata.Action.Guid}] is already installed, skipping action.");
                    actionWithMetadata.Action.IsSkippedInstallation = true;
                }

                return !patchAlreadyInstalled;
            }

            return base.ActionPreCheck(actionWithMetadata);
        }

        protected override void ExecuteImpl(CancellationToken token, ActionWithMetadata actionWithMetadata)
        {
            Action = actionWithMetadata.Action;
            CachedMetadata = actionWithMetadata.CachedMetadata;

            _logger.Debug($"{this.ClassName}.ExecuteImpl => handling actionType: '{Action.ActionType}', GUID: '{CachedMetadata.Guid}'");
            if (Action.ActionType != ActionType.Installation)
            {
                _logger.Warn($"{this.ClassName}.ExecuteImpl => actionType: '{Action.ActionType}' is not supported. " + "Guid: " + actionWithMetadata.Action.Guid);
                throw new NotSupportedException($"Action type '{Action.ActionType}' is not supported");
            }

            Install(token);
        }

        protected override string ResolveDownloadDirectory(string guid)
        {
            // The GUID is looked up in the available-updates list. The folder is keyed by the
            // product GUID rather than the patch GUID, giving
            // PmeDataLocation\ThirdPartyPatchDir\Downloads\<ProductGuid>. An unknown GUID throws
            // InvalidOperationException.
            ThirdPartyApplicationMetadata app =
                _thirdPartyPatchWrapper.ReadAvailableUpdates().FirstOrDefault(u => u.Guid == guid);
            if (app == null)
            {
                throw new InvalidOperationException("Cannot install 3rd party patch with GUID=" + guid + " - unknown application.");
            }

            return Path.Combine(Constants.PmeDataLocation, Constants.ThirdPartyPatchDir, "Downloads", app.ProductGuid);
        }

        private void Install(CancellationToken token)
        {
            if (token.IsCancellationRequested)
            {
                _logger.Error("Cancellation requested, aborting patch install");
                return;
            }

            // The match is on the cached metadata GUID, not on the action GUID.
            var app = _thirdPartyPatchWrapper.ReadAvailableUpdates().ToList()
                .FirstOrDefault(x => x.Guid == CachedMetadata.Guid);
            if (app == null)
            {
                _logger.Warn($"Third Party Application [{CachedMetadata.Guid}] could not be found in cached metadata. Please re-run the patch scan.");
                Action.Error = $"Third Party Application [{CachedMetadata.Guid}] could not be found in cached metadata. Please re-run the patch scan.";
            }


            _logger.Debug($"Extracted the following data from ThirdPartyPatch [{app?.Name}] Installed: [{app?.InstalledVersion}] > Latest: [{app?.LatestVersion}]");
            if (string.IsNullOrEmpty(app?.Name))
            {
                throw new ArgumentNullException("Could not find ThirdPartyApplication Metadata");
            }

            _thirdPartyPatchWrapper.EnsureExeExists();
            // Old update results are cleared before RunUpdate, so that ReadUpdateResult reflects
            // this run.
            _thirdPartyPatchWrapper.CleanUpdateResult();
            _thirdPartyPatchWrapper.RunUpdate(app.Name);
            IEnumerable<ThirdPartyPatchUpdateResult> result = _thirdPartyPatchWrapper.ReadUpdateResult();

            ParseResult(result, Action);
        }

        private void ParseResult(IEnumerable<ThirdPartyPatchUpdateResult> result, Action action)
        {
            // Each result overwrites RebootRequired, so the last result decides it. Error and
            // RecacheFiles are only ever set here, never cleared.
            foreach (ThirdPartyPatchUpdateResult updateResult in result)
            {
                action.RebootRequired = updateResult.RebootRequired;
                // A blank message, or 'Action completed successfully.' in any letter case, leaves
                // the action without an error.
                if (!string.IsNullOrWhiteSpace(updateResult.ExitMessage) && !updateResult.ExitMessage.Equals(COMPLETED_SUCCESSFULLY_ERROR_MSG, StringComparison.InvariantCultureIgnoreCase))
                {
                    action.Error = updateResult.ExitMessage;
                    _logger.Error($"Third Party patch installation returned an error: {updateResult.ExitMessage}");
                    // A checksum mismatch or a missing installer also sets RecacheFiles, which
                    // requests the files again; other errors do not set it.
                    if (updateResult.ExitMessage.Equals(INCORRECT_CHECKSUM_ERROR_MSG,StringComparison.InvariantCultureIgnoreCase) || updateResult.ExitMessage.Equals(MISSING_INSTALLER_ERROR_MSG, StringComparison.InvariantCultureIgnoreCase))
                    {
                        action.RecacheFiles = true;
                        _logger.Info("Requesting file recache.");
                    }
                }
            }
        }
    }
}
