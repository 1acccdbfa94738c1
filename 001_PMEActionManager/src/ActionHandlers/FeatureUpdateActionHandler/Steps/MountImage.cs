using System;
using System.Diagnostics;
using System.IO.Abstractions;
using System.Linq;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;
using Action = PME.Contracts.ActionManager.Action;

namespace PME.ActionManager.ActionHandlers.FeatureUpdateActionHandler.Steps
{
    /// <summary>
    /// Mounts the exported WIM file read-only with DISM.
    /// </summary>
    public class MountImage : ExternalProcessAction, IFeatureUpdateStep
    {
        private readonly IOsUtility _osUtility;
        private readonly IFileSystem _fileSystem;
        private readonly string _dismExecutable = "dism.exe";

        public Action Action { get; set; }

        public FeatureUpdateWorkflowContext Context { get; set; }

        public MountImage(IMspLog logger, IOsUtility osUtility, IFileSystem fileSystem) : base(logger)
        {
            _osUtility = osUtility;
            _fileSystem = fileSystem;
        }

        public void Execute(DateTime? killTime)
        {
            _fileSystem.Directory.CreateDirectory(Context.MountDir);
            RunExternalProcess(Action, killTime, true);
        }

        /// <summary>
        /// Unmounts the image if the mount folder still has content, then removes the empty mount
        /// folder.
        /// </summary>
        public void CleanUp()
        {
            if (!_fileSystem.Directory.Exists(Context.MountDir))
            {
                return;
            }

            if (_fileSystem.Directory.EnumerateFileSystemEntries(Context.MountDir).Any())
            {
                // A separate action, so an unmount failure doesn't replace the error that started
                // the cleanup.
                var unmountWim = new UnmountWim(Logger, _osUtility) { Context = Context, Action = new Action() };
                unmountWim.Execute(null);
                if (!string.IsNullOrEmpty(unmountWim.Action.Error))
                {
                    Logger.Error($"{ClassName}.CleanUp => unmounting [{Context.MountDir}] failed: {unmountWim.Action.Error}");
                    return;
                }
            }

            _fileSystem.Directory.Delete(Context.MountDir);
        }

        protected override ProcessStartInfo GetProcessStartInfo(Action action)
        {
            return new ProcessStartInfo
            {
                FileName = System.IO.Path.Combine(_osUtility.GetSystemToolsDirectory(), _dismExecutable),
                Arguments = $"/Mount-Wim /WimFile:\"{Context.WimFile}\" /Index:1 /MountDir:\"{Context.MountDir}\" /ReadOnly"
            };
        }
    }
}
