/*
 * Recreates the mounted image's folder tree under the installation folder, then copies every file
 * into it, overwriting files that are already there. CleanUp removes the whole installation
 * folder. Both methods take their paths from the shared Context, so Context must be set before
 * either one runs.
 */
using System;
using System.IO;
using System.IO.Abstractions;
using MspPlatform.Contracts.Logging;
using Action = PME.Contracts.ActionManager.Action;

namespace PME.ActionManager.ActionHandlers.FeatureUpdateActionHandler.Steps
{
    /// <summary>
    /// Copies the mounted setup media into the installation folder.
    /// </summary>
    public class CopyMountToInstall : IFeatureUpdateStep
    {
        private readonly IMspLog _logger;
        private readonly IFileSystem _fileSystem;

        public Action Action { get; set; }

        public FeatureUpdateWorkflowContext Context { get; set; }

        public CopyMountToInstall(IMspLog logger, IFileSystem fileSystem)
        {
            _logger = logger;
            _fileSystem = fileSystem;
        }

        public void Execute(DateTime? killTime)
        {
            _logger.Debug($"{nameof(CopyMountToInstall)}.Execute => copying [{Context.MountDir}] to [{Context.InstallDir}]");
            _fileSystem.Directory.CreateDirectory(Context.InstallDir);
            // All folders are created before any file is copied, because copying into a folder
            // that doesn't exist fails.
            foreach (var directory in _fileSystem.Directory.GetDirectories(Context.MountDir, "*", SearchOption.AllDirectories))
            {
                // The target path is InstallDir plus the entry's path with the MountDir prefix cut
                // off. For example, with MountDir "C:\w\mount" and InstallDir "C:\w\install", the
                // entry "C:\w\mount\sources" becomes "C:\w\install\sources".
                _fileSystem.Directory.CreateDirectory(Context.InstallDir + directory.Substring(Context.MountDir.Length));
            }
            foreach (var file in _fileSystem.Directory.GetFiles(Context.MountDir, "*", SearchOption.AllDirectories))
            {
                _fileSystem.File.Copy(file, Context.InstallDir + file.Substring(Context.MountDir.Length), true);
            }
        }

        /// <summary>
        /// Deletes the installation folder.
        /// </summary>
        public void CleanUp()
        {
            if (_fileSystem.Directory.Exists(Context.InstallDir))
            {
                // The recursive flag also deletes the copied media inside the folder.
                _fileSystem.Directory.Delete(Context.InstallDir, true);
            }
        }
    }
}
