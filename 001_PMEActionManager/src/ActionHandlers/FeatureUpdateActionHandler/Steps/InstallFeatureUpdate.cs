using System;
using System.Diagnostics;
using System.IO.Abstractions;
using MspPlatform.Contracts.Logging;
using PME.ActionManager.ActionHandlers.FeatureUpdateActionHandler.Util;
using PME.Core.Configuration;
using Action = PME.Contracts.ActionManager.Action;

namespace PME.ActionManager.ActionHandlers.FeatureUpdateActionHandler.Steps
{
    /// <summary>
    /// Registers the cleanup task, then runs the media's setup.exe as an unattended upgrade. With
    /// the delayed reboot setting setup doesn't restart the machine, and the upgrade completes at
    /// the next reboot.
    /// </summary>
    public class InstallFeatureUpdate : ExternalProcessAction, IFeatureUpdateStep
    {
        private readonly IFileSystem _fileSystem;
        private readonly ICleanupTaskRegistrator _cleanupTaskRegistrator;
        private readonly IPmeConfigProvider _pmeConfigProvider;
        private bool _delayedReboot;

        public Action Action { get; set; }

        public FeatureUpdateWorkflowContext Context { get; set; }

        public InstallFeatureUpdate(IMspLog logger, IFileSystem fileSystem, ICleanupTaskRegistrator cleanupTaskRegistrator, IPmeConfigProvider pmeConfigProvider) : base(logger)
        {
            _fileSystem = fileSystem;
            _cleanupTaskRegistrator = cleanupTaskRegistrator;
            _pmeConfigProvider = pmeConfigProvider;
        }

        public void Execute(DateTime? killTime)
        {
            _delayedReboot = _pmeConfigProvider.ReadConfiguration().FeatureUpdateDelayedReboot;
            _cleanupTaskRegistrator.RegisterCleanupTask(Context);
            RunExternalProcess(Action, killTime, true);
            // The upgrade finishes only after a restart.
            if (string.IsNullOrEmpty(Action.Error))
            {
                Action.RebootRequired = true;
            }
        }

        /// <summary>
        /// Removes the cleanup task; the earlier steps' cleanups remove the data it would clean.
        /// </summary>
        public void CleanUp()
        {
            _cleanupTaskRegistrator.RemoveCleanupTask(Context);
        }

        protected override ProcessStartInfo GetProcessStartInfo(Action action)
        {
            return new ProcessStartInfo
            {
                FileName = _fileSystem.Path.Combine(Context.InstallDir, "setup.exe"),
                Arguments = "/auto upgrade /quiet /compat IgnoreWarning /dynamicupdate disable" + (_delayedReboot ? " /noreboot" : string.Empty),
                WorkingDirectory = Context.InstallDir
            };
        }
    }
}
