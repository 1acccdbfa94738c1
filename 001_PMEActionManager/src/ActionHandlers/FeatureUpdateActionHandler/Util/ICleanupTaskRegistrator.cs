using PME.ActionManager.ActionHandlers.FeatureUpdateActionHandler.Steps;

namespace PME.ActionManager.ActionHandlers.FeatureUpdateActionHandler.Util
{
    /// <summary>
    /// Registers or removes a task <see cref="PME.CleanupTask.CleanupTaskFeatureUpdate" />
    /// which will clean the abandoned feature update related data.
    /// </summary>
    public interface ICleanupTaskRegistrator
    {
        /// <summary>
        /// Registers a task <see cref="PME.CleanupTask.CleanupTaskFeatureUpdate" />
        /// which will clean the abandoned feature update related data.
        /// </summary>
        void RegisterCleanupTask(FeatureUpdateWorkflowContext context);

        /// <summary>
        /// Removes a task <see cref="PME.CleanupTask.CleanupTaskFeatureUpdate" />
        /// </summary>
        void RemoveCleanupTask(FeatureUpdateWorkflowContext context);
    }
}
