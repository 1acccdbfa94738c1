/*
 * Installs a Windows feature update from a cached ESD file by running a fixed sequence of workflow
 * steps for one approved action. Execute first requires 20 GB of free disk. When several feature
 * update actions arrive together, it passes only the newest to the base handler, which calls back
 * into ExecuteImpl. ExecuteImpl checks the ESD's SHA-1 against the checksum embedded in its
 * download URL, claims a global installation flag, builds a shared context of working paths, and
 * runs the steps in order until one sets an error. Afterwards the steps that ran are cleaned up in
 * reverse, the ESD is deleted, and files are recached if requested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Castle.Windsor;
using MspPlatform.Contracts.Common;
using MspPlatform.Contracts.Common.Utility;
using PME.ActionManager.ActionHandlers.FeatureUpdateActionHandler.Steps;
using PME.ActionManager.ActionHandlers.FeatureUpdateActionHandler.Util;
using PME.Contracts.ActionManager;
using PME.Contracts.CachedMetadataProvider;
using PME.Core.Configuration;
using PME.Core.FeatureUpdateUtils;

namespace PME.ActionManager.ActionHandlers.FeatureUpdateActionHandler
{
    internal class FeatureUpdateActionHandler : BaseActionHandler
    {
        private readonly IOsUtility _osUtility;
        /// <summary>
        /// Replaced with a fresh list on every ExecuteImpl call; CleanUpAfterSteps reads it
        /// afterwards to find which steps ran and which one failed.
        /// </summary>
        private IList<IFeatureUpdateStep> _installerSteps;
        private readonly IFeatureUpdateWorkflowProvider _featureUpdateWorkflowProvider;
        private readonly IFeatureUpdateInstallationFlagProvider _featureUpdateInstallationFlagProvider;
        private readonly IFileIoUtility _fileIoUtility;

        public FeatureUpdateActionHandler(IWindsorContainer container) : base(container)
        {
            _osUtility = container.Resolve<IOsUtility>();
            _fileSystem = container.Resolve<System.IO.Abstractions.IFileSystem>();
            _featureUpdateWorkflowProvider = container.Resolve<IFeatureUpdateWorkflowProvider>();
            _featureUpdateInstallationFlagProvider = container.Resolve<IFeatureUpdateInstallationFlagProvider>();
            _fileIoUtility = container.Resolve<IFileIoUtility>();
        }

        protected override void ApplyConfiguration(PmeConfig pmeConfig)
        {
            base.ApplyConfiguration(pmeConfig);
            // The config value is in seconds; for example, 600 gives a ten minute retry period.
            DownloadRetryPeriod = TimeSpan.FromSeconds(pmeConfig.FeatureUpdateActionHandlerDownloadRetryPeriodInSeconds);
        }

        public override void Execute(CancellationToken token, DateTime? killTime, IEnumerable<ActionWithMetadata> actionsWithMetadata)
        {
            // The check runs before any action is handled, so too little space fails the whole
            // batch with an exception instead of setting an error on each action.
            if (!_osUtility.IsDiskSpaceAvailable(ByteSizeLib.ByteSize.FromGigaBytes(20d).Bytes))
            {
                throw new InvalidOperationException("Insufficient disk space for feature update installation (minimum: 20 GB).");
            }

            // if there is only one FU action, installation should be tried no matter what
            if (actionsWithMetadata.Count() == 1)
            {
                base.Execute(token, killTime, actionsWithMetadata);
                return;
            }

            // there may be more FU actions, installing the latest should have priority
            try
            {
                // get only the latest Feature Update
                var regex = new Regex(WindowsReleaseId.BuildRegexPattern("(?<=version )RELEASE_ID_PATTERN", "RELEASE_ID_PATTERN"));
                // Each title containing "version " followed by a release id yields that id as a
                // string. Ids are ordered descending as text, so "21H2" beats "2004" because '1'
                // follows '0' at the second character. Ties go to the newest release date. Titles
                // without a match are dropped; if none match, First throws and the catch skips
                // every action.
                var latestFu = actionsWithMetadata
                    .Where(x => regex.IsMatch(x.Action.Title))
                    .Select(x => new Tuple<string, ActionWithMetadata>(regex.Match(x.Action.Title).Value, x))
                    .OrderByDescending(x => x.Item1) // Feature release version (e.g. 2004, 20H2)
                    .ThenByDescending(x => x.Item2.CachedMetadata.ReleaseDate) // Release date of subservicing update for given version (e.g. 2022-01?)
                    .Select(x => x.Item2)
                    .First();
                _logger.Trace(ClassName + ".Execute => Selected the latest Feature Update for installation: " + latestFu.Action.Title + " [" + latestFu.Action.Guid + "]");

                // skip installation of other FUs
                foreach (var actionWithMetadata in actionsWithMetadata.Where(x => x.Action.Guid != latestFu.Action.Guid))
                {
                    // Skipped actions only get a message here; their Error is left unset.
                    actionWithMetadata.Action.Messages.Add("Skipping installation of " + actionWithMetadata.Action.Title + " [" + actionWithMetadata.Action.Guid + "]" + ", newer Feature Update is approved");
                }

                // execute the process
                base.Execute(token, killTime, actionsWithMetadata.Where(x => x.Action.Guid == latestFu.Action.Guid));
            }
            catch (Exception e)
            {
                // Selection runs before the skip messages, so when it fails no action is executed
                // and none receives a skip message.
                _logger.Error($"{ClassName}.{nameof(Execute)} => Selecting the latest Feature Update failed. Skipping installation. {e}"); // better to fail for all than process some wrongly
            }
        }

        /// <summary>
        /// The cheap checksum test runs before the flag is claimed, so a corrupt file never holds
        /// the flag. The flag is claimed before any step touches the disk.
        /// </summary>
        protected override void ExecuteImpl(CancellationToken token, ActionWithMetadata actionWithMetadata)
        {
            /* checksum is cheap to check, we do it immediately */
            if (!CheckInstallerFileChecksum(actionWithMetadata))
            {
                _logger.Error($"{ClassName}.ExecuteImpl => checksum of ESD file doesn't match, finishing installation.  Recache file for patch [{actionWithMetadata.Action.Guid}]");
                actionWithMetadata.Action.Error = "Installer file checksum error";
                actionWithMetadata.Action.RecacheFiles = true;
                // No step runs on a bad file: the base cleanup deletes it and recaches it.
                base.ActionCleanUp(actionWithMetadata);
                return;
            }

            /* Setting global installation flag */
            if (!_featureUpdateInstallationFlagProvider.CheckAndSetFlag(actionWithMetadata.Action.Guid))
            {
                // CheckAndSetFlag returning false means another installation holds the flag;
                // returning here happens before the try block, so no step cleanup, ESD deletion or
                // recache runs for this attempt.
                _logger.Warn("Execute => Installation of Feature Update is in progress, skipping installation. Id: [" + actionWithMetadata.Action.Guid + "]");
                actionWithMetadata.Action.Error = "Installation of Feature Update is in progress, skipping another installation attempt";
                return;
            }

            // GetOrderedSteps builds new step instances on each call, so the Context and Action
            // set below belong to this run only.
            _installerSteps = _featureUpdateWorkflowProvider.GetOrderedSteps();

            // The ESD path in the context is the same single file that just passed the checksum
            // check.
            var ctx = InitContext(actionWithMetadata);

            try
            {
                // Go through installer steps. If one step fails, following steps are skipped.
                foreach (var step in _installerSteps)
                {
                    // All steps share one context object, so paths and results written by one step
                    // are visible to the next.
                    step.Context = ctx;
                    step.Action = actionWithMetadata.Action;
                    try
                    {
                        // A step reports failure either by throwing or by setting Action.Error;
                        // the catch turns a thrown exception into Action.Error, so both cases
                        // reach the same check below.
                        step.Execute(_killTime);
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e);
                        actionWithMetadata.Action.Error = e.Message;
                    }
                    if (!string.IsNullOrEmpty(actionWithMetadata.Action.Error))
                    {
                        _logger.Error("Previous action ended with error, stopping feature update workflow. Error: " + actionWithMetadata.Action.Error);
                        return;
                    }
                }
            }
            finally
            {
                // The finally block runs on success, on a step failure and on an exception
                // escaping the loop, so cleanup, ESD deletion and recaching happen on every exit
                // from the step loop.
                CleanUpAfterSteps();
                
                if (_fileSystem.File.Exists(ctx.EsdFile)) // temporary fix to prevent disk space deficit
                {
                    _fileSystem.File.Delete(ctx.EsdFile);
                }
                // RecacheFiles is read after the ESD is deleted, so any step can request a fresh
                // download by setting it on the shared Action.
                if (actionWithMetadata.Action.RecacheFiles)
                {
                    RecacheFiles(actionWithMetadata);
                }
            }
        }

        /* We need this empty to avoid base action CleanUp, FU has it's own cleanup in CleanUpAfterSteps */
        protected override void ActionCleanUp(ActionWithMetadata actionWithMetadata)
        {
        }

        /// <summary>
        /// Derives every workflow path from the action's download directory: the install tree, its
        /// sources folder, the exported WIM and the mount point all sit under it, while the ESD
        /// stays where it was cached.
        /// </summary>
        private FeatureUpdateWorkflowContext InitContext(ActionWithMetadata actionWithMetadata)
        {
            // Takes the first resolved file as the ESD; the checksum check has already rejected
            // lists with no entry or more than one.
            var esdFile = ResolveLocalFilePaths(actionWithMetadata).First().Value;
            var workingDir = ResolveDownloadDirectory(actionWithMetadata.Action.Guid);
            return new FeatureUpdateWorkflowContext
            {
                EsdFile = esdFile,
                WorkingDir = workingDir,
                InstallDir = _fileSystem.Path.Combine(workingDir, "install"),
                WimFile = _fileSystem.Path.Combine(workingDir, "Install.wim"),
                MountDir = _fileSystem.Path.Combine(workingDir, "mnt"),
                SourcesDir = _fileSystem.Path.Combine(workingDir, "install", "sources")
            };
            
        }

        /// <summary>
        /// Walks back from the last step whose Action carries an error to the first step, calling
        /// CleanUp on each. Steps that ran share one Action, so the last match is the failed step
        /// as long as unreached steps have no Action. For example, if MountImage (third) fails,
        /// cleanup runs for MountImage, ExportImage and DecryptEsd. A successful run has no error,
        /// so nothing is cleaned up here. A failing CleanUp is logged and the walk continues.
        /// </summary>
        private void CleanUpAfterSteps()
        {
            _logger.Debug($"Executing {nameof(CleanUpAfterSteps)}()");

            var lastFailedStep = _installerSteps.LastOrDefault(step => step.Action != null && !string.IsNullOrEmpty(step.Action.Error));
            if (lastFailedStep != null)
            {
                for (int i = _installerSteps.IndexOf(lastFailedStep); i >= 0; i--)
                {
                    _logger.Debug("Executing cleanup of " + _installerSteps[i].GetType().Name);
                    try
                    {
                        _installerSteps[i].CleanUp();
                    }
                    catch (Exception e)
                    {
                        _logger.Error($"{ClassName}.{nameof(CleanUpAfterSteps)} => CleanUp failed for step {i}", e);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when the action resolves to exactly one file, its URL holds a
        /// 40-character SHA-1, and the local file's hash equals it as text. A thrown exception, a
        /// missing checksum or a file count other than one all return false, which ExecuteImpl
        /// treats as a bad download and recaches.
        /// </summary>
        private bool CheckInstallerFileChecksum(ActionWithMetadata actionWithMetadata)
        {
            // getting uRLs as keys, local file paths as values
            var urlToLocalFileMap = ResolveLocalFilePaths(actionWithMetadata);

            if (urlToLocalFileMap.Count != 1)
            {
                _logger.Error($"{ClassName}.CheckInstallerFile => unexpected number of installer files ({urlToLocalFileMap.Count}), skipping check");
                return false;
            }

            var urlMap = urlToLocalFileMap.First();
            var esdUrl = urlMap.Key;
            var localEsdFile = urlMap.Value;

            try
            {
                var expectedChecksum = GetSha1FromEsdUrl(esdUrl);
                _logger.Debug($"{ClassName}.{nameof(CheckInstallerFileChecksum)} => url={esdUrl}, checksum={expectedChecksum}");

                var esdChecksum = _fileIoUtility.ComputeFileHashSha1(localEsdFile);
                _logger.Debug($"{ClassName}.{nameof(CheckInstallerFileChecksum)} => file={localEsdFile}, checksum={esdChecksum}");

                if (string.IsNullOrEmpty(expectedChecksum) || string.IsNullOrEmpty(esdChecksum))
                {
                    _logger.Error($"{ClassName}.{nameof(CheckInstallerFileChecksum)} => unexpected null checksum ({expectedChecksum}/{esdChecksum})");
                    return false;
                }

                // Plain string equality is case-sensitive, so the hex case produced by
                // ComputeFileHashSha1 must match the case used in the URL.
                var result = expectedChecksum == esdChecksum;

                if (!result)
                {
                    _logger.Error($"{ClassName}.{nameof(CheckInstallerFileChecksum)} => checksum of installer file doesn't match. Expected: {expectedChecksum}, actual: {esdChecksum}");
                }

                return result;
            }
            catch (Exception e)
            {
                _logger.Error($"{ClassName}.{nameof(CheckInstallerFileChecksum)} => unexpected checksum", e);
                return false;
            }
        }
        /// <summary>
        /// Expects the URL to end in "_&lt;sha1&gt;.esd": the checksum runs from just after the
        /// last underscore up to the last ".esd". With the underscore at index 10, ".esd" must
        /// start at index 51, since 51 - 10 - 1 = 40. Any other shape is logged and returns null.
        /// </summary>
        private string GetSha1FromEsdUrl(string url)
        {
            var checksumLength = 40; // SHA-1 in hexadecimal form takes 2 * 20 = 40 characters
            var checksumStartIndex = url.LastIndexOf("_", StringComparison.InvariantCulture);
            var checksumEndIndex = url.LastIndexOf(".esd", StringComparison.InvariantCulture);
            if (checksumStartIndex == -1 || checksumEndIndex == -1 || checksumEndIndex - checksumStartIndex - 1 != checksumLength)
            {
                _logger.Error($"{ClassName}.{nameof(GetSha1FromEsdUrl)} => Unexpected format of ESD link, checksum cannot be found");
                return null;
            }
            return url.Substring(checksumStartIndex + 1, checksumLength);
        }
    }
}
