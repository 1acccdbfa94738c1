/*
 * Installs a .cab package into the running Windows image by launching dism.exe from the system
 * tools directory with quiet, no-restart options.
 */
using System.Diagnostics;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;

namespace PME.ActionManager.ActionHandlers.FileBasedInstallerActionHandler
{
    public class DismInstaller : ExternalProcessAction, IInstaller
    {
        private readonly IOsUtility _osUtility;
        private string _fileName;
        private readonly string _dismExecutable = "dism.exe";

        public DismInstaller(IMspLog logger, IOsUtility osUtility) : base(logger)
        {
            _osUtility = osUtility;
        }

        public void Install(Contracts.ActionManager.Action action, string fileName, System.DateTime? killTime)
        {
            // GetProcessStartInfo receives only the action, so the package path is passed through
            // this field and must be set before RunExternalProcess.
            _fileName = fileName;
            RunExternalProcess(action, killTime, true);
        }

        /// <summary>
        /// The quotes around the package path keep a path containing spaces as one argument.
        /// </summary>
        protected override ProcessStartInfo GetProcessStartInfo(Contracts.ActionManager.Action action)
        {
            return new ProcessStartInfo
            {
                FileName = System.IO.Path.Combine(_osUtility.GetSystemToolsDirectory(), _dismExecutable),
                Arguments = $"/Online /Add-Package /PackagePath:\"{_fileName}\" /quiet /norestart"
            };
        }
    }
}
