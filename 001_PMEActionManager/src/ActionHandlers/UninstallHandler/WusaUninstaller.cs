/*
 * Removes an installed Windows update by KB number, using wusa.exe from the system tools
 * directory. Uninstall stores the metadata and calls RunExternalProcess, which takes its command
 * line from GetProcessStartInfo.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;
using PME.Contracts.ActionManager;
using PME.Contracts.CachedMetadataProvider;
using Action = PME.Contracts.ActionManager.Action;

namespace PME.ActionManager.ActionHandlers.UninstallHandler
{
    public class WusaUninstaller : ExternalProcessAction, IUninstaller
    {
        private readonly string _wusaBinary = "wusa.exe";
        private readonly IOsUtility _osUtility;
        private CachedMetadata _metadata;

        public WusaUninstaller(IMspLog logger, IOsUtility osUtility)
            : base(logger)
        {
            _osUtility = osUtility;
        }

        public void Uninstall(Action action, CachedMetadata metadata, DateTime? killTime)
        {
            _metadata = metadata;
            RunExternalProcess(action, killTime, true);
        }

        protected override ProcessStartInfo GetProcessStartInfo(Action action)
        {
            // Only letters and digits are kept: Kb 'KB-123' gives /uninstall /kb:KB123 /quiet
            // /norestart, and a null Kb gives an empty /kb: value.
            string kb = new string((_metadata.Kb ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());
            return new ProcessStartInfo
            {
                FileName = Path.Combine(_osUtility.GetSystemToolsDirectory(), _wusaBinary),
                Arguments = "/uninstall /kb:" + kb + " /quiet" + " /norestart",
                WorkingDirectory = _osUtility.GetSystemToolsDirectory()
            };
        }
    }
}
