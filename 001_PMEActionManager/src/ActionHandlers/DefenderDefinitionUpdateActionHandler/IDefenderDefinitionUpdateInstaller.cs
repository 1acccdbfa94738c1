/*
 * Declares how a definition update is run for an action, with an optional kill time.
 */
using System;
using PME.Contracts.ActionManager;
using Action = PME.Contracts.ActionManager.Action;

namespace PME.ActionManager.ActionHandlers.DefenderDefinitionUpdateActionHandler
{
    public interface IDefenderDefinitionUpdateInstaller
    {
        void Run(Action action, DateTime? killTime);
    }
}
