/*
 * Installs the patch prerequisite that the wrapper returns at construction, then records the
 * outcome through the same wrapper. ExecuteImpl stores the current action and metadata in
 * properties and rejects any type other than Installation. Install then runs a
 * PatchPrerequisiteInstaller and writes a persistence record marked as success or failure.
 */
using System;
using System.Threading;
using PME.Contracts.ActionManager;
using PME.Contracts.CachedMetadataProvider;
using PME.Core.PatchPrerequisites;
using PME.Core.PatchPrerequisites.Objects;
using Action = PME.Contracts.ActionManager.Action;

namespace PME.ActionManager.ActionHandlers.PatchPrerequisiteInstallerActionHandler
{
    internal class PatchPrerequisiteInstallerHandler : BaseActionHandler
    {
        private readonly IPatchPrerequisiteWrapper _patchPrerequisiteWrapper;
        private readonly PatchPrerequisite _patchPrerequisite;
        public Action Action { get; set; }
        public CachedMetadata CachedMetadata { get; set; }

        public PatchPrerequisiteInstallerHandler(IPatchPrerequisiteWrapper patchPrerequisiteWrapper)
        {
            _patchPrerequisiteWrapper = patchPrerequisiteWrapper;
            // The prerequisite is fetched once here, so every action this handler runs installs
            // the same prerequisite.
            _patchPrerequisite = _patchPrerequisiteWrapper.GetPatchPrerequisite();
        }

        protected override void ExecuteImpl(CancellationToken token, ActionWithMetadata actionWithMetadata)
        {
            Action = actionWithMetadata.Action;
            CachedMetadata = actionWithMetadata.CachedMetadata;

            _logger.Debug($"{this.ClassName}.ExecuteImpl => handling actionType: '{Action.ActionType}', GUID: '{CachedMetadata.Guid}'");
            if (Action.ActionType != ActionType.Installation)
            {
                throw new NotSupportedException($"{this.ClassName}.ExecuteImpl => actionType: '{Action.ActionType}' is not supported");
            }

            Install(token);
        }

        private void Install(CancellationToken token)
        {
            // On cancellation nothing runs and no persistence record is written.
            if (token.IsCancellationRequested)
            {
                _logger.Debug("Aborting installation of Patch Prerequisites, cancellation requested");
                return;
            }

            try
            {
                var installer = new PatchPrerequisiteInstaller(_logger, _patchPrerequisite);
                installer.Install(Action, _killTime);

                // Success means the external run left no error text on the action, so a null or
                // empty Error counts as success.
                bool success = string.IsNullOrEmpty(Action.Error);
                _patchPrerequisiteWrapper.WritePersistenceObject(_patchPrerequisite, success);
            }
            catch (Exception)
            {
                // The failure is recorded before the exception is rethrown, so the caller still
                // receives the exception.
                _patchPrerequisiteWrapper.WritePersistenceObject(_patchPrerequisite, false);
                throw;
            }
        }        
    }
}
