using System;
using System.Diagnostics;
using System.IO;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;
using Action = PME.Contracts.ActionManager.Action;

namespace PME.ActionManager.ActionHandlers.FeatureUpdateActionHandler.Steps
{
    /// <summary>
    /// Exports the setup media image (index 1) of the ESD into a WIM file with DISM, since an ESD
    /// can't be mounted.
    /// </summary>
    public class ExportImage : ExternalProcessAction, IFeatureUpdateStep
    {
        private readonly IOsUtility _osUtility;
        private readonly string _dismExecutable = "dism.exe";

        public Action Action { get; set; }

        public FeatureUpdateWorkflowContext Context { get; set; }

        public ExportImage(IMspLog logger, IOsUtility osUtility) : base(logger)
        {
            _osUtility = osUtility;
        }

        public void Execute(DateTime? killTime)
        {
            RunExternalProcess(Action, killTime, true);
        }

        /// <summary>
        /// Deletes the exported WIM file.
        /// </summary>
        public void CleanUp()
        {
            if (File.Exists(Context.WimFile))
            {
                File.Delete(Context.WimFile);
            }
        }

        protected override ProcessStartInfo GetProcessStartInfo(Action action)
        {
            return new ProcessStartInfo
            {
                FileName = Path.Combine(_osUtility.GetSystemToolsDirectory(), _dismExecutable),
                Arguments = $"/Export-Image /SourceImageFile:\"{Context.EsdFile}\" /SourceIndex:1 /DestinationImageFile:\"{Context.WimFile}\" /Compress:max /CheckIntegrity"
            };
        }
    }
}
