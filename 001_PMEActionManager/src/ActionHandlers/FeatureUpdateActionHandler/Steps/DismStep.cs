/*
 * Base for the feature update steps that run dism.exe from the system tools folder. A subclass
 * supplies only the DISM arguments and its own cleanup. Execute passes the step's Action to
 * RunExternalProcess, which gets the process start info from GetProcessStartInfo.
 */
using System;
using System.Diagnostics;
using System.IO;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;
using Action = PME.Contracts.ActionManager.Action;

namespace PME.ActionManager.ActionHandlers.FeatureUpdateActionHandler.Steps
{
    /// <summary>
    /// A step that runs DISM from the system tools folder with the step's arguments.
    /// </summary>
    public abstract class DismStep : ExternalProcessAction, IFeatureUpdateStep
    {
        /// <summary>
        /// Protected so that subclasses can build further DISM steps. For example, MountImage
        /// builds an UnmountWim during its cleanup.
        /// </summary>
        protected readonly IOsUtility _osUtility;
        private readonly string _dismExecutable = "dism.exe";

        public Action Action { get; set; }

        public FeatureUpdateWorkflowContext Context { get; set; }

        protected DismStep(IMspLog logger, IOsUtility osUtility) : base(logger)
        {
            _osUtility = osUtility;
        }

        /// <summary>
        /// This is read only when the process starts, so subclasses can build the arguments from a
        /// Context that is set after construction.
        /// </summary>
        protected abstract string DismArguments { get; }

        public virtual void Execute(DateTime? killTime)
        {
            RunExternalProcess(Action, killTime, true);
        }

        public abstract void CleanUp();

        protected override ProcessStartInfo GetProcessStartInfo(Action action)
        {
            return new ProcessStartInfo
            {
                FileName = Path.Combine(_osUtility.GetSystemToolsDirectory(), _dismExecutable),
                Arguments = DismArguments
            };
        }
    }
}
