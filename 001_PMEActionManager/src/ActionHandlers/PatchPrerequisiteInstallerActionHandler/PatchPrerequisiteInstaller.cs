/*
 * Runs the first command of a patch prerequisite as an external process, with that command's
 * executable and arguments. The working directory is a folder named after the action's GUID, under
 * the archives folder of the PME data location.
 */
using System;
using System.Diagnostics;
using System.IO;
using MspPlatform.Contracts.Logging;
using PME.Contracts.ActionManager;
using PME.Core;
using PME.Core.PatchPrerequisites.Objects;

namespace PME.ActionManager.ActionHandlers.PatchPrerequisiteInstallerActionHandler
{
    public class PatchPrerequisiteInstaller : ExternalProcessAction
    {
        private readonly PatchPrerequisite _patchPrerequisite;

        public PatchPrerequisiteInstaller(IMspLog logger, PatchPrerequisite patchPrerequisite) : base(logger)
        {
            _patchPrerequisite = patchPrerequisite;
        }

        public void Install(Contracts.ActionManager.Action action, DateTime? killTime)
        {
            RunExternalProcess(action, killTime, true);
        }

        protected override ProcessStartInfo GetProcessStartInfo(Contracts.ActionManager.Action action)
        {
            // Only Command[0] is used. For an action with GUID 'abc', the process starts in
            // PmeDataLocation\ArchivesDir\abc.
            return new ProcessStartInfo
            {
                FileName = _patchPrerequisite.Command[0].Cmd,
                Arguments = _patchPrerequisite.Command[0].Args,
                WorkingDirectory = Path.Combine(Constants.PmeDataLocation, Constants.ArchivesDir, action.Guid)
            };
        }        
    }
}
