/*
 * Declares how an uninstall is performed for an action, using its cached metadata and an optional
 * kill time.
 */
using System;
using PME.Contracts.ActionManager;
using PME.Contracts.CachedMetadataProvider;
using Action = PME.Contracts.ActionManager.Action;

namespace PME.ActionManager.ActionHandlers.UninstallHandler
{
    public interface IUninstaller
    {
        void Uninstall(Action action, CachedMetadata metadata, DateTime? killTime);
    }
}
