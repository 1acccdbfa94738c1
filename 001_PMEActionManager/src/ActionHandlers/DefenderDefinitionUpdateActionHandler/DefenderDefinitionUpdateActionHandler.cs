using System;
using System.Collections.Generic;
using System.Threading;
using Castle.Windsor;
using PME.Contracts.ActionManager;

namespace PME.ActionManager.ActionHandlers.DefenderDefinitionUpdateActionHandler
{
    /// <summary>
    /// Handles definition updates for Windows Defender. Execute replaces the base per-action flow,
    /// so ExecuteImpl is never reached.
    /// </summary>
    internal class DefenderDefinitionUpdateActionHandler : BaseActionHandler
    {
        private readonly IDefenderDefinitionUpdateInstaller _definitionUpdateInstaller;
        public DefenderDefinitionUpdateActionHandler(IWindsorContainer container) : base(container)
        {
            _definitionUpdateInstaller = container.Resolve<IDefenderDefinitionUpdateInstaller>();
        }

        /// <summary>
        /// Runs the signature update for each installation action; other action types get an
        /// error.
        /// </summary>
        public override void Execute(CancellationToken token, DateTime? killTime, IEnumerable<ActionWithMetadata> actionsWithMetadata)
        {
            foreach (var actionWithMetadata in actionsWithMetadata)
            {
                if (actionWithMetadata.Action.ActionType == ActionType.Installation)
                {
                    _logger.Debug($"{ClassName}.Execute => Installing Windows Defender Definition Updates...");
                    _definitionUpdateInstaller.Run(actionWithMetadata.Action, killTime);
                }
                else
                {
                    actionWithMetadata.Action.Error = $"Action {actionWithMetadata.Action.ActionType} for Windows Defender Definition Updates is not supported";
                }
            }
        }

        protected override void ExecuteImpl(CancellationToken token, ActionWithMetadata actionWithMetadata)
        {
            throw new NotSupportedException();
        }
    }
}
