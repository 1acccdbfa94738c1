using System;
using PME.Contracts.ActionManager;
using Action = PME.Contracts.ActionManager.Action;

namespace PME.ActionManager.ActionHandlers.FileBasedInstallerActionHandler
{
    /// <summary>
    /// Runs a file-based installer; the file must already be in the shared action manager folder.
    /// </summary>
    public interface IInstaller
    {
        /// <param name="fileName">File name without path. Folder <see cref="PME.Core.SharedFolderConstants.ActionManagerPath"/> expected</param>
        void Install(Action action, string fileName, DateTime? killTime);
    }
}
