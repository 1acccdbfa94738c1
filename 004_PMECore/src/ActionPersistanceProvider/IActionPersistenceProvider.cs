/*
 * Contract for saving a batch of actions and loading one back by its Guid and ActionType.
 */
using System.Collections.Generic;
using PME.Contracts.ActionManager;

namespace PME.Core.ActionPersistanceProvider
{
    public interface IActionPersistenceProvider
    {
        void SaveActions(IEnumerable<Action> actions);

        Action LoadAction(string guid, ActionType actionType);
    }
}
