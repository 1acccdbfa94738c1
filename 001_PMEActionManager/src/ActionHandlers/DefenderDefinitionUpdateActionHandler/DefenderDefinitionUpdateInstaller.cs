using System;
using System.Diagnostics;
using System.IO;
using MspPlatform.Contracts.Logging;
using PME.Contracts.ActionManager;
using PME.Core.Logging;
using Action = PME.Contracts.ActionManager.Action;

namespace PME.ActionManager.ActionHandlers.DefenderDefinitionUpdateActionHandler
{
    /// <summary>
    /// Refreshes Windows Defender definitions by running its MpCmdRun twice: it first removes
    /// dynamic signatures, then updates signatures.
    /// </summary>
    public class DefenderDefinitionUpdateInstaller : ExternalProcessAction, IDefenderDefinitionUpdateInstaller
    {
        private ProcessStartInfo _processStartInfo;

        public DefenderDefinitionUpdateInstaller(IMspLogT<MspLogTypePmeActionManager> logger) : base(logger) { }

        public void Run(Action action, DateTime? killTime)
        {
            string folderName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Windows Defender");
            // The " (x86)" folder name is removed so a 32-bit process still targets the 64-bit
            // install folder.
            folderName = folderName.Replace(" (x86)\\", "\\");

            string exeFile = Path.Combine(folderName, "MpCmdRun.exe");
            _processStartInfo = new ProcessStartInfo(exeFile, "-RemoveDefinitions -DynamicSignatures") { WorkingDirectory = folderName };
            RunExternalProcess(action, killTime, true);

            _processStartInfo = new ProcessStartInfo(exeFile, "-SignatureUpdate") { WorkingDirectory = folderName };
            RunExternalProcess(action, killTime, true);
        }

        protected override ProcessStartInfo GetProcessStartInfo(Action action)
        {
            return _processStartInfo;
        }
    }
}
