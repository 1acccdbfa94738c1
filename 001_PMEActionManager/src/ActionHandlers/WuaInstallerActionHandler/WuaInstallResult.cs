/*
 * Pairs a list of actions and their metadata with a flag named OomExceptionOccured, and has no
 * logic of its own.
 */
using System.Collections.Generic;
using PME.Contracts.ActionManager;

namespace PME.ActionManager.ActionHandlers.WuaInstallerActionHandler
{
    internal class WuaInstallResult
    {
        public List<ActionWithMetadata> ActionsWithMetadata { get; set; }
        public bool OomExceptionOccured { get; set; }
    }
}
