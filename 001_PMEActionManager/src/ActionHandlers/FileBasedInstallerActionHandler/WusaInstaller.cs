/*
 * Installs a .msu update package by running wusa.exe from the system tools directory with the
 * quoted package path and quiet, no-restart switches.
 */
using System.Diagnostics;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;

namespace PME.ActionManager.ActionHandlers.FileBasedInstallerActionHandler
{
    public class WusaInstaller : ExternalProcessAction, IInstaller
    {
        private readonly IOsUtility _osUtility;
        private string _fileName;
        private readonly string _wusaExecutable = "wusa.exe";

        public WusaInstaller(IMspLog logger, IOsUtility osUtility) : base(logger)
        {
            _osUtility = osUtility;
        }

        /// <summary>
        /// Unlike the other installers, killTime defaults to null here, so callers can omit it. The
        /// path is stored before RunExternalProcess because GetProcessStartInfo receives only the
        /// action.
        /// </summary>
        public void Install(Contracts.ActionManager.Action action, string fileName, System.DateTime? killTime = null)
        {
            _fileName = fileName;
            RunExternalProcess(action, killTime, true);
        }

        protected override ProcessStartInfo GetProcessStartInfo(Contracts.ActionManager.Action action)
        {
            return new ProcessStartInfo
            {
                FileName = System.IO.Path.Combine(_osUtility.GetSystemToolsDirectory(), _wusaExecutable),
                Arguments = $"\"{_fileName}\" /quiet /norestart"
            };
        }
    }
}
