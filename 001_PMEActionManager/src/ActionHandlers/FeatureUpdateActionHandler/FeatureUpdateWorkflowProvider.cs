/*
 * Builds the ordered list of steps that FeatureUpdateActionHandler runs: decrypt the ESD, export
 * an image to WIM, mount it, copy the mounted tree into the install folder, move the ESD into
 * sources, unmount, then install. It holds the shared services and passes each step only the ones
 * it needs.
 */
using System.Collections.Generic;
using System.IO.Abstractions;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;
using PME.ActionManager.ActionHandlers.FeatureUpdateActionHandler.Steps;
using PME.ActionManager.ActionHandlers.FeatureUpdateActionHandler.Util;
using PME.ActionManager.Utils;
using PME.Core.Configuration;
using PME.Core.Logging;

namespace PME.ActionManager.ActionHandlers.FeatureUpdateActionHandler
{
    public class FeatureUpdateWorkflowProvider : IFeatureUpdateWorkflowProvider
    {
        private readonly EsdDecryptor _esdDecryptor;
        private readonly IOsUtility _osUtility;
        private readonly IFileSystem _fileSystem;
        private readonly IMspLogT<MspLogTypePmeActionManager> _logger;
        private readonly ICleanupTaskRegistrator _cleanupTaskRegistrator;
        private readonly IPmeConfigProvider _pmeConfigProvider;

        public FeatureUpdateWorkflowProvider(EsdDecryptor esdDecryptor, IOsUtility osUtility, IFileSystem fileSystem, IMspLogT<MspLogTypePmeActionManager> logger, ICleanupTaskRegistrator cleanupTaskRegistrator, IPmeConfigProvider pmeConfigProvider)
        {
            _esdDecryptor = esdDecryptor;
            _osUtility = osUtility;
            _fileSystem = fileSystem;
            _logger = logger;
            _cleanupTaskRegistrator = cleanupTaskRegistrator;
            _pmeConfigProvider = pmeConfigProvider;
        }

        /// <summary>
        /// Every call builds a new list of new step instances, so per-run state set on a step never
        /// carries into the next installation. The handler stops at the first failing step and
        /// cleans up in reverse list order, so reordering here changes both what runs and what gets
        /// undone.
        /// </summary>
        public IList<IFeatureUpdateStep> GetOrderedSteps()
        {

            /* This is the order of steps supposed to be executed */
            return new List<IFeatureUpdateStep>
            {
                new DecryptEsd(_esdDecryptor),
                new ExportImage(_logger, _osUtility),
                new MountImage(_logger, _osUtility, _fileSystem),
                new CopyMountToInstall(_logger, _fileSystem),
                new MoveEsdToSources(_fileSystem),
                new UnmountWim(_logger, _osUtility),
                new InstallFeatureUpdate(_logger, _fileSystem, _cleanupTaskRegistrator, _pmeConfigProvider)
            };
        }

    }
}
