/*
 * Refreshes definitions by running the client's MpCmdRun.exe twice in a row: first to remove
 * dynamic signatures, then to update signatures. For each run, Run first writes a ProcessStartInfo
 * into a field and then calls RunExternalProcess, which reads it back through GetProcessStartInfo.
 * The field must therefore be set before each call.
 */
using System;
using System.Diagnostics;
using System.IO;
using MspPlatform.Contracts.Logging;
using PME.Contracts.ActionManager;
using PME.Core.Logging;
using Action = PME.Contracts.ActionManager.Action;

namespace PME.ActionManager.ActionHandlers.MseDefinitionUpdateActionHandler
{
    public class MseDefinitionUpdateInstaller : ExternalProcessAction, IMseDefinitionUpdateInstaller
    {
        /// <summary>
        /// Holds the start info for the next RunExternalProcess call, and GetProcessStartInfo
        /// returns it unchanged.
        /// </summary>
        private ProcessStartInfo _processStartInfo;

        public MseDefinitionUpdateInstaller(IMspLogT<MspLogTypePmeActionManager> logger) : base(logger) { }

        public void Run(Action action, DateTime? killTime)
        {            
            string folderName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), ClientFolderName);
            // When Program Files resolves to 'C:\Program Files (x86)', the combined path
            // 'C:\Program Files (x86)\Microsoft Security Client' becomes 'C:\Program
            // Files\Microsoft Security Client'. A path without ' (x86)\' is left unchanged.
            folderName = folderName.Replace(" (x86)\\", "\\");

            string exeFile = Path.Combine(folderName, "MpCmdRun.exe");
            _processStartInfo = new ProcessStartInfo(exeFile, "-removedefinitions -dynamicsignatures") { WorkingDirectory = folderName };
            RunExternalProcess(action, killTime, true);

            _processStartInfo = new ProcessStartInfo(exeFile, "-SignatureUpdate") { WorkingDirectory = folderName };
            RunExternalProcess(action, killTime, true);
        }

        /// <summary>
        /// The folder of the antivirus client under Program Files, where its MpCmdRun.exe is.
        /// </summary>
        protected virtual string ClientFolderName => "Microsoft Security Client";

        protected override ProcessStartInfo GetProcessStartInfo(Action action)
        {            
            return _processStartInfo;
        }
    }
}
