using System;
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
    public class MountImage : DismStep
    {
        private readonly IFileSystem _fileSystem;

        public MountImage(IMspLog logger, IOsUtility osUtility, IFileSystem fileSystem) : base(logger, osUtility)
        {
            _fileSystem = fileSystem;
        }

        protected override string DismArguments =>
            $"/Mount-Wim /WimFile:\"{Context.WimFile}\" /Index:1 /MountDir:\"{Context.MountDir}\" /ReadOnly";

        public override void Execute(DateTime? killTime)
        {
            _fileSystem.Directory.CreateDirectory(Context.MountDir);
            base.Execute(killTime);
        }

        /// <summary>
        /// Unmounts the image if the mount folder still has content, then removes the empty mount
        /// folder.
        /// </summary>
        public override void CleanUp()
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
    }
}
