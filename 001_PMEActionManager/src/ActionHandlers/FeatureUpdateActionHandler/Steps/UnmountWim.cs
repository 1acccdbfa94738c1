using System;
using System.Diagnostics;
using System.IO;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;
using Action = PME.Contracts.ActionManager.Action;

namespace PME.ActionManager.ActionHandlers.FeatureUpdateActionHandler.Steps
{
    /// <summary>
    /// Unmounts the WIM file with DISM, discarding any change.
    /// </summary>
    public class UnmountWim : ExternalProcessAction, IFeatureUpdateStep
    {
        private readonly IOsUtility _osUtility;
        private readonly string _dismExecutable = "dism.exe";

        public Action Action { get; set; }

        public FeatureUpdateWorkflowContext Context { get; set; }

        public UnmountWim(IMspLog logger, IOsUtility osUtility) : base(logger)
        {
            _osUtility = osUtility;
        }

        public void Execute(DateTime? killTime)
        {
            RunExternalProcess(Action, killTime, true);
        }

        /// <summary>
        /// Nothing to undo.
        /// </summary>
        public void CleanUp()
        {
        }

        protected override ProcessStartInfo GetProcessStartInfo(Action action)
        {
            return new ProcessStartInfo
            {
                FileName = Path.Combine(_osUtility.GetSystemToolsDirectory(), _dismExecutable),
                Arguments = $"/Unmount-Wim /MountDir:\"{Context.MountDir}\" /Discard"
            };
        }
    }
}
