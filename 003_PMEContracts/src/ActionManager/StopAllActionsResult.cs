/*
 * Empty result returned when all running actions are stopped.
 */
namespace PME.Contracts.ActionManager
{
    public class StopAllActionsResult
    {
    }
}
