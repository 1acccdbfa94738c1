/*
 * Declares how a definition update installer runs for an action, with an optional kill time.
 */
using System;
using PME.Contracts.ActionManager;
using Action = PME.Contracts.ActionManager.Action;

namespace PME.ActionManager.ActionHandlers.MseDefinitionUpdateActionHandler
{
    public interface IMseDefinitionUpdateInstaller
    {
        void Run(Action action, DateTime? killTime);
    }
}
