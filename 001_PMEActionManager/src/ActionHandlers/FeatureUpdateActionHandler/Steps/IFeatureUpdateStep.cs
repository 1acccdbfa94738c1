/*
 * Declares a feature update step that holds an action and a workflow context, with Execute taking
 * an optional kill time, and CleanUp.
 */
using System;
using PME.Contracts.ActionManager;
using Action = PME.Contracts.ActionManager.Action;

namespace PME.ActionManager.ActionHandlers.FeatureUpdateActionHandler.Steps
{
    public interface IFeatureUpdateStep
    {
        Action Action { get; set; }

        FeatureUpdateWorkflowContext Context { get; set; }

        void Execute(DateTime? killTime);

        void CleanUp();
    }
}
