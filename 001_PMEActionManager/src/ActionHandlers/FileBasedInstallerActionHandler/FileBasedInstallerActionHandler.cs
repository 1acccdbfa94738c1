/*
 * Installs file-based updates: for each locally cached file of an action, it picks an installer by
 * file extension, checks the file's signature through VerifyWinTrust, and runs the installer. A
 * failure on one file is written to the action's error, and the loop moves on to the next file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Castle.Windsor;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;
using PME.Contracts.ActionManager;

namespace PME.ActionManager.ActionHandlers.FileBasedInstallerActionHandler
{
    internal class FileBasedInstallerActionHandler : BaseActionHandler
    {
        /// <summary>
        /// Maps extension groups to installer factories. Lookup scans the entries in order rather
        /// than using the array keys, so a file goes to the first group containing an extension its
        /// name ends with. Each factory call returns a new installer, since an installer keeps its
        /// file path in a field.
        /// </summary>
        internal static Dictionary<string[], Func<IMspLog, IOsUtility, IInstaller>> FileHandlers =
            new Dictionary<string[], Func<IMspLog, IOsUtility, IInstaller>>
            {
                { new[] { "exe" }, (logger, osUtility) => new ExeFileInstaller(logger) },
                { new[] { "cab" }, (logger, osUtility) => new DismInstaller(logger, osUtility) },
                { new[] { "msu" }, (logger, osUtility) => new WusaInstaller(logger, osUtility) }
            };
        private readonly IOsUtility _osUtility;
        private readonly IFileIoUtility _fileIoUtility;

        public FileBasedInstallerActionHandler(IWindsorContainer container) : base(container)
        {
            _osUtility = container.Resolve<IOsUtility>();
            _fileIoUtility = container.Resolve<IFileIoUtility>();
        }

        /// <summary>
        /// Error is overwritten, so after the loop it holds only the message of the last failed
        /// file, and files after a failure still install.
        /// </summary>
        protected override void ExecuteImpl(CancellationToken token, ActionWithMetadata actionWithMetadata)
        {
            if (actionWithMetadata.Action.ActionType != ActionType.FILE) // This should not occur, it is here just for checking for a possible bug in PME
            {
                _logger.Warn(string.Format("{0}.ExecuteImpl => actionType: '{1}' is not supported. ", ClassName, actionWithMetadata.Action.ActionType) + "Guid: " + actionWithMetadata.Action.Guid);
                throw new NotSupportedException(string.Format("Action type '{0}' is not supported", actionWithMetadata.Action.ActionType));
            }

            // An empty file list in the cached metadata throws before any file is looked at.
            if (string.IsNullOrEmpty(actionWithMetadata.CachedMetadata.InstallerFileNameList))
            {
                throw new ArgumentException("Error in cached metadata - empty list of files");
            }

            foreach (var filePath in ResolveLocalFilePaths(actionWithMetadata).Values)
            {
                _logger.Debug(string.Format("{0}.ExecuteImpl => handling actionType: '{1}', filePath: '{2}'", ClassName, actionWithMetadata.Action.ActionType, filePath));

                // Cancellation is checked before each file and returns without setting an error;
                // an installer that is already running is not interrupted here.
                if (token.IsCancellationRequested)
                {
                    return;
                }

                var installer = SearchForHandler(filePath);
                if (installer == null)
                {
                    actionWithMetadata.Action.Error = $"Handler for file {filePath} is not available";
                    continue;
                }

                // An untrusted file is not installed and the action's files are queued for
                // recache. The check comes after the handler lookup, so a file with an unknown
                // extension is never verified.
                if (!_fileIoUtility.VerifyWinTrust(filePath))
                {
                    actionWithMetadata.Action.Error = $"Certificate verification failed, untrusted file [{filePath}]";
                    _logger.Error($"{ClassName}.ExecuteImpl => Certificate verification failed, untrusted file [{filePath}]. Skipping installation.");
                    RecacheFiles(actionWithMetadata);
                    continue;
                }

                installer.Install(actionWithMetadata.Action, filePath, _killTime);
            }
        }

        /// <summary>
        /// EndsWith compares without a dot and is case-sensitive, so "kb123.msu" maps to
        /// WusaInstaller while "KB123.MSU" finds no handler. When nothing matches, FirstOrDefault
        /// yields a default pair, which the comparison detects and turns into null.
        /// </summary>
        private IInstaller SearchForHandler(string fileName)
        {
            var installer = FileHandlers.FirstOrDefault(handlerDefinition => handlerDefinition.Key.Any(fileName.EndsWith));
            return !installer.Equals(new KeyValuePair<string[], Func<IMspLog, IOsUtility, IInstaller>>()) ? installer.Value.Invoke(_logger, _osUtility) : null;
        }
    }
}
