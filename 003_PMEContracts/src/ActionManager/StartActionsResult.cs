/*
 * Result of starting actions, carrying the resulting actions as a sequence.
 */
using System.Collections.Generic;

namespace PME.Contracts.ActionManager
{
    public class StartActionsResult
    {
        public IEnumerable<Action> Actions { get; set; }
    }
}
