/*
 * Pairs the results of stopping all scans and stopping all actions.
 */
using PME.Contracts.ActionManager;

namespace PME.Contracts.QueryManager
{
    public class StopAllScansAndActionsResult
    {
        public StopAllScansResult StopAllScansResult { get; set; }
        public StopAllActionsResult StopAllActionsResult { get; set; }
    }
}
