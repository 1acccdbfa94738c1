using System;
using System.Diagnostics;
using System.IO;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;
using PME.ActionManager.ActionHandlers.FeatureUpdateActionHandler.Steps;
using PME.Core.Logging;
using Action = PME.Contracts.ActionManager.Action;

namespace PME.ActionManager.ActionHandlers.FeatureUpdateActionHandler.Util
{
    /// <summary>
    /// Registers and removes, with schtasks.exe, a task that runs as SYSTEM at the next start-up,
    /// deletes the feature update's working folder and then deletes itself.
    /// </summary>
    public class CleanupTaskRegistrator : ExternalProcessAction, ICleanupTaskRegistrator
    {
        private const string TaskNamePrefix = "PME Feature Update Cleanup ";
        private readonly IOsUtility _osUtility;
        private readonly string _schtasksExecutable = "schtasks.exe";
        private string _arguments;

        public CleanupTaskRegistrator(IMspLogT<MspLogTypePmeActionManager> logger, IOsUtility osUtility) : base(logger)
        {
            _osUtility = osUtility;
        }

        public void RegisterCleanupTask(FeatureUpdateWorkflowContext context)
        {
            var taskName = GetTaskName(context);
            var command = $"cmd.exe /c rmdir /s /q \\\"{context.WorkingDir}\\\" & {_schtasksExecutable} /Delete /TN \\\"{taskName}\\\" /F";
            RunSchtasks($"/Create /TN \"{taskName}\" /TR \"{command}\" /SC ONSTART /RU SYSTEM /RL HIGHEST /F");
        }

        public void RemoveCleanupTask(FeatureUpdateWorkflowContext context)
        {
            RunSchtasks($"/Delete /TN \"{GetTaskName(context)}\" /F");
        }

        /// <summary>
        /// One task per working folder, named after the folder (the patch guid).
        /// </summary>
        private string GetTaskName(FeatureUpdateWorkflowContext context)
        {
            return TaskNamePrefix + Path.GetFileName(context.WorkingDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        }

        /// <summary>
        /// Throws when schtasks.exe fails; its result goes to a separate action, not to the patch's.
        /// </summary>
        private void RunSchtasks(string arguments)
        {
            _arguments = arguments;
            var action = new Action();
            RunExternalProcess(action);
            if (!string.IsNullOrEmpty(action.Error))
            {
                throw new InvalidOperationException($"{_schtasksExecutable} {arguments} failed: {action.Error}");
            }
        }

        protected override ProcessStartInfo GetProcessStartInfo(Action action)
        {
            return new ProcessStartInfo
            {
                FileName = Path.Combine(_osUtility.GetSystemToolsDirectory(), _schtasksExecutable),
                Arguments = _arguments
            };
        }
    }
}
