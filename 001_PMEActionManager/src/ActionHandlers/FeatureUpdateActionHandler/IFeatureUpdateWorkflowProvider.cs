/*
 * Declares a provider that returns the feature update steps as an ordered list.
 */
using System.Collections.Generic;
using PME.ActionManager.ActionHandlers.FeatureUpdateActionHandler.Steps;

namespace PME.ActionManager.ActionHandlers.FeatureUpdateActionHandler
{
    public interface IFeatureUpdateWorkflowProvider
    {
        IList<IFeatureUpdateStep> GetOrderedSteps();
    }
}
