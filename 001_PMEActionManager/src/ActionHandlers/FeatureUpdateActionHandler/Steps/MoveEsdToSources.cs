using System;
using System.IO.Abstractions;
using Action = PME.Contracts.ActionManager.Action;

namespace PME.ActionManager.ActionHandlers.FeatureUpdateActionHandler.Steps
{
    /// <summary>
    /// Moves the ESD file into the media's sources folder as install.esd, where setup looks for
    /// the images to install.
    /// </summary>
    public class MoveEsdToSources : IFeatureUpdateStep
    {
        private const string InstallEsdFileName = "install.esd";
        private readonly IFileSystem _fileSystem;

        public Action Action { get; set; }

        public FeatureUpdateWorkflowContext Context { get; set; }

        public MoveEsdToSources(IFileSystem fileSystem)
        {
            _fileSystem = fileSystem;
        }

        public void Execute(DateTime? killTime)
        {
            _fileSystem.Directory.CreateDirectory(Context.SourcesDir);
            _fileSystem.File.Move(Context.EsdFile, _fileSystem.Path.Combine(Context.SourcesDir, InstallEsdFileName));
        }

        /// <summary>
        /// Moves the ESD file back, so the handler finds and deletes it.
        /// </summary>
        public void CleanUp()
        {
            var installEsdFile = _fileSystem.Path.Combine(Context.SourcesDir, InstallEsdFileName);
            if (_fileSystem.File.Exists(installEsdFile) && !_fileSystem.File.Exists(Context.EsdFile))
            {
                _fileSystem.File.Move(installEsdFile, Context.EsdFile);
            }
        }
    }
}
