namespace PME.Contracts.ActionManager
{
    /// <summary>
    /// Action side of the program: starts installs or uninstalls and stops them.
    /// </summary>
    public interface IProgram
    {
        /// <summary>
        /// Starts installing or uninstalling patches.
        /// </summary>
        StartActionsResult StartActions(StartActionsParameters parameters);

        /// <summary>
        /// Stops all currently running actions
        /// </summary>
        StopAllActionsResult StopAllActions();
    }
}
