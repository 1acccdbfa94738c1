/*
 * Uninstalls a language pack by running lpksetup.exe from the system tools directory, using the
 * culture code taken from the action's cached installer file name. It implements the action
 * handler interface itself rather than deriving from the base handler. It can be built either from
 * explicit dependencies or from a Windsor container.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;
using PME.Contracts.ActionManager;
using PME.Contracts.ActionManager.ActionHandlers;
using PME.Contracts.CachedMetadataProvider;
using Castle.Windsor;
using PME.Core.Logging;
using System.IO.Abstractions;
using System.Text.RegularExpressions;

namespace PME.ActionManager.ActionHandlers.LanguagePackUninstallHandler
{
    class LanguagePackUninstallHandler : ExternalProcessAction, IActionHandler
    {
        private readonly IOsUtility _osUtility;
        private readonly IFileSystem _fileSystem;
        /// <summary>
        /// Carries the current action's metadata from Execute into GetProcessStartInfo, which
        /// receives only the action. Execute overwrites it for each action just before launching
        /// that action's process, so actions must be processed one at a time.
        /// </summary>
        private CachedMetadata _metadata;

        public LanguagePackUninstallHandler(IMspLog logger, IOsUtility osUtility, IFileSystem fileSystem) : base(logger)
        {
            _osUtility = osUtility;
            _fileSystem = fileSystem;
        }

        public LanguagePackUninstallHandler(IWindsorContainer container) : base(container.Resolve<IMspLogT<MspLogTypePmeActionManager>>())
        {
            _osUtility = container.Resolve<IOsUtility>();
            _fileSystem = container.Resolve<IFileSystem>();
        }

        public void Execute(CancellationToken token, DateTime? killTime, IEnumerable<ActionWithMetadata> actionsWithMetadata)
        {
            foreach (ActionWithMetadata actionWithMetadata in actionsWithMetadata)
            {
                _metadata = actionWithMetadata.CachedMetadata;
                RunExternalProcess(actionWithMetadata.Action, killTime, true);
            }
        }

        protected override ProcessStartInfo GetProcessStartInfo(Contracts.ActionManager.Action action)
        {
            // The culture is a two-letter, hyphen, two-letter group that follows a hyphen and
            // comes before an underscore. For "lp-de-DE_x.cab", backtracking from the last hyphen
            // fails on "DE_", so the match settles on "de-DE". A name without such a group throws
            // instead of launching lpksetup with no culture.
            Regex regex = new Regex(@".*-(?<culture>\w{2}-\w{2})_.*");
            Match match = regex.Match(_metadata.InstallerFileNameList);
            if (!match.Success)
            {
                Logger.Error(ClassName + ".GetProcessStartInfo() => Unable to get correct arguments for uninstall process, language code not found in filename");
                throw new InvalidOperationException("Unable to uninstall language pack, filename doesn't contain language code.");
            }

            return new ProcessStartInfo
            {
                FileName = _fileSystem.Path.Combine(_osUtility.GetSystemToolsDirectory(), "lpksetup.exe"),
                Arguments = "/s /r /u " + match.Groups["culture"]
            };
        }
    }
}
