/*
 * Contract for a handler that executes a batch of actions, given a cancellation token and an
 * optional kill time.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace PME.Contracts.ActionManager.ActionHandlers
{
    public interface IActionHandler
    {
        void Execute(
            CancellationToken token,
            DateTime? killTime,
            IEnumerable<ActionWithMetadata> actionsWithMetadata);
    }
}
