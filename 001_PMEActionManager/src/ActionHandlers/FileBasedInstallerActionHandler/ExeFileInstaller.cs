/*
 * Runs an .exe update file directly as its own process with "/q /norestart". The path is stored in
 * a field so GetProcessStartInfo can build the start info that RunExternalProcess launches.
 */
using System.Diagnostics;
using MspPlatform.Contracts.Logging;

namespace PME.ActionManager.ActionHandlers.FileBasedInstallerActionHandler
{
    public class ExeFileInstaller : ExternalProcessAction, IInstaller
    {
        private string _fileName;

        public ExeFileInstaller(IMspLog logger) : base(logger)
        {
        }

        public void Install(Contracts.ActionManager.Action action, string fileName, System.DateTime? killTime)
        {
            _fileName = fileName;
            RunExternalProcess(action, killTime, true);
        }

        /// <summary>
        /// The same switches are passed to every executable; no per-file arguments are supported
        /// here.
        /// </summary>
        protected override ProcessStartInfo GetProcessStartInfo(Contracts.ActionManager.Action action)
        {
            return new ProcessStartInfo
            {
                FileName = _fileName,
                Arguments = "/q /norestart"
            };
        }
    }
}
