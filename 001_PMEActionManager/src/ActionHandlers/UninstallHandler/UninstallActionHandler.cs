/*
 * Uninstalls Windows updates by trying DISM first and falling back to WUSA. The constructor builds
 * both uninstallers from container services and keeps them in internal fields that can be
 * replaced. Execute walks the batch and calls the DISM uninstaller for each action, switching to
 * the WUSA uninstaller only when DISM throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Castle.Windsor;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;
using PME.Contracts.ActionManager;
using PME.Contracts.ActionManager.ActionHandlers;
using PME.Core.Logging;

namespace PME.ActionManager.ActionHandlers.UninstallHandler
{
    internal class UninstallActionHandler : IActionHandler
    {
        private readonly IMspLog _logger;
        private readonly string _className;
        internal IUninstaller DismUninstaller;
        internal IUninstaller WusaUninstaller;

        public UninstallActionHandler(IWindsorContainer container) 
        {
            var osUtility = container.Resolve<IOsUtility>();
            var dismUtility = container.Resolve<IDismUtility>();
            _logger = container.Resolve<IMspLogT<MspLogTypePmeActionManager>>();
            _className = this.GetType().Name;

            DismUninstaller = new DismUninstaller(this._logger, osUtility, dismUtility);
            WusaUninstaller = new WusaUninstaller(this._logger, osUtility);
        }

        public void Execute(CancellationToken token, DateTime? killTime, IEnumerable<ActionWithMetadata> actionsWithMetadata)
        {
            foreach (var actionWithMetadata in actionsWithMetadata)
            {
                _logger.Debug($"{this._className}.ExecuteImpl => handling actionType: {actionWithMetadata.Action.ActionType}");
                // Any other action type throws and ends the batch at that action.
                if (actionWithMetadata.Action.ActionType != ActionType.Uninstallation)
                {
                    throw new NotSupportedException($"{_className}.ExecuteImpl => actionType: '{actionWithMetadata.Action.ActionType}' is not supported");
                }

                // Cancellation returns from Execute, so the remaining actions are not processed.
                if (token.IsCancellationRequested)
                {
                    return;
                }

                // A null Title becomes an empty string, which never matches.
                if ((actionWithMetadata.Action?.Title ?? string.Empty).Contains("Microsoft Silverlight"))
                {
                    _logger.Trace("Uninstallation of Microsoft Silverlight isn't supported by PME. Cancelling installation.");
                    return;
                }

                // Only NotSupportedException triggers the WUSA attempt, since that is what
                // DismUninstaller throws when no package matches; other exceptions propagate.
                try
                {
                    DismUninstaller.Uninstall(actionWithMetadata.Action, actionWithMetadata.CachedMetadata, killTime);
                }
                catch (NotSupportedException)
                {
                    _logger.Warn("Uninstallation by DISM failed, trying WUSA uninstall");
                    WusaUninstaller.Uninstall(actionWithMetadata.Action, actionWithMetadata.CachedMetadata, killTime);
                }
            }
        }
    }
}
