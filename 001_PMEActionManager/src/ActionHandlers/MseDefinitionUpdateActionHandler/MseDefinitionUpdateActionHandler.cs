/*
 * Runs antivirus definition updates for a batch of actions. Execute is overridden so the whole
 * batch is handled here. Installation actions call the resolved IMseDefinitionUpdateInstaller,
 * Update actions pass without a run or an error, and any other type gets an error text on its
 * Action rather than an exception. ExecuteImpl throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Castle.Windsor;
using PME.Contracts.ActionManager;

namespace PME.ActionManager.ActionHandlers.MseDefinitionUpdateActionHandler
{
    internal class MseDefinitionUpdateActionHandler : BaseActionHandler
    {
        private readonly IMseDefinitionUpdateInstaller _definitionUpdateInstaller;
        public MseDefinitionUpdateActionHandler(IWindsorContainer container) : base(container)
        {
            // The installer is resolved once per handler, so every action in the batch uses the
            // same installer instance.
            _definitionUpdateInstaller = container.Resolve<IMseDefinitionUpdateInstaller>();
        }

        public override void Execute(CancellationToken token, DateTime? killTime, IEnumerable<ActionWithMetadata> actionsWithMetadata)
        {
            foreach (var actionWithMetadata in actionsWithMetadata)
            {
                if (actionWithMetadata.Action.ActionType == ActionType.Installation)
                {
                    _logger.Debug($"{ClassName}.ExecuteImpl => Installing MS Essentials Definition Updates...");
                    foreach (var installActionWithMetadata in actionsWithMetadata)
                    {
                        _definitionUpdateInstaller.Run(installActionWithMetadata.Action, killTime);
                    }
                }
                else if(actionWithMetadata.Action.ActionType != ActionType.Update)
                {
                    // The error is recorded and the loop continues, so one unsupported action does
                    // not stop the rest of the batch.
                    actionWithMetadata.Action.Error = $"Action {actionWithMetadata.Action.ActionType} for MS Essentials Definition Updates is not supported";
                }
            }
        }

        protected override void ExecuteImpl(CancellationToken token, ActionWithMetadata actionWithMetadata)
        {
            throw new NotSupportedException();
        }
    }
}
