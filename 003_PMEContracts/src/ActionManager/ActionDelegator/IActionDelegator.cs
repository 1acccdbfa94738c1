/*
 * Contract for running a batch of actions, given a cancellation token and the start parameters.
 */
using System.Threading;

namespace PME.Contracts.ActionManager.ActionDelegator
{
    public interface IActionDelegator
    {
        void Execute(CancellationToken token, StartActionsParameters parameters);
    }
}
