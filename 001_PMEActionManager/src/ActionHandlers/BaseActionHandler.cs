/*
 * Drives a batch of patch actions through download and install. Every action that passes
 * ActionPreCheck has its installer URLs submitted to a download cache under per-file ids. Execute
 * then polls until some action's files are all cached, copies them into a per-action archive
 * folder, and hands that action to the subclass's ExecuteImpl. The wait is bounded by the
 * cancellation token and by DownloadTimeout, which is shortened to the kill time when that comes
 * sooner. After each attempt, ActionCleanUp deletes the local files or resubmits them to the
 * cache, depending on the action's Error and RecacheFiles. The same id scheme (Guid, a dot, then a
 * 1-based counter over non-empty URLs) links submission, completion checks, download and recache.
 */
using Castle.Windsor;
using FileCacheServiceAgent.Interface.Client;
using MspPlatform.Common.Configuration;
using MspPlatform.Common.Utility;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.FileCacheServiceAgent;
using MspPlatform.Contracts.Logging;
using MspPlatform.Logging;
using PME.Contracts.ActionManager;
using PME.Contracts.ActionManager.ActionHandlers;
using PME.Core;
using PME.Core.Configuration;
using PME.Core.Logging;
using PME.Core.Wua;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Threading;

namespace PME.ActionManager.ActionHandlers
{
    /// <summary>
    /// Both constructors set every dependency through Init. Subclasses must supply ExecuteImpl and
    /// may override the virtual hooks.
    /// </summary>
    internal abstract class BaseActionHandler : IActionHandler
    {
        protected IMspLog _logger;
        protected IDownloadUtility _downloadUtility;
        protected IWuaServiceWrapper _wuaServiceWrapper;
        protected string ClassName;
        protected IFileSystem _fileSystem;
        protected IPmeConfigProvider _pmeConfigProvider;

        /// <summary>
        /// Kill time of the current Execute call, kept so subclasses can read it during
        /// ExecuteImpl; null when the caller gave none.
        /// </summary>
        protected DateTime? _killTime;


        /// <summary>
        /// Builds concrete dependencies by hand, sharing one PmeActionManager logger and one
        /// RegistryUtility between the service utility and the WUA wrapper.
        /// </summary>
        protected BaseActionHandler()
        {
            var mspLogTypePmeActionManager = new MspLogT<MspLogTypePmeActionManager>();
            var registryUtility = new RegistryUtility(mspLogTypePmeActionManager);
            Init(
                mspLogTypePmeActionManager,
                new DownloadUtility(new MspLogT<MspLogTypeDownloadUtility>(), new UpdateService(new MspLogT<MspLogTypeDownloadUtility>())),
                new WuaServiceWrapper(mspLogTypePmeActionManager, new ServiceUtility(mspLogTypePmeActionManager, registryUtility), registryUtility, new WuaProxy()),
                new FileSystem(),
                new PmeConfigProvider(mspLogTypePmeActionManager));
        }

        /// <summary>
        /// Resolves the same five dependencies from the container; each must be registered or
        /// Resolve throws.
        /// </summary>
        protected BaseActionHandler(IWindsorContainer container)
        {
            Init(
                container.Resolve<IMspLogT<MspLogTypePmeActionManager>>(),
                container.Resolve<IDownloadUtility>(),
                container.Resolve<IWuaServiceWrapper>(),
                container.Resolve<IFileSystem>(),
                container.Resolve<IPmeConfigProvider>());
        }

        protected void Init(IMspLog logger, IDownloadUtility downloadUtility, IWuaServiceWrapper wuaServiceWrapper, IFileSystem fileSystem, IPmeConfigProvider pmeConfigProvider)
        {
            ClassName = GetType().Name;
            _logger = logger;
            _downloadUtility = downloadUtility;
            _wuaServiceWrapper = wuaServiceWrapper;
            _fileSystem = fileSystem;
            _pmeConfigProvider = pmeConfigProvider;
            var pmeConfig = pmeConfigProvider.ReadConfiguration();
            // ApplyConfiguration is virtual and runs during base construction, before a derived
            // constructor's body, so an override must not rely on fields that constructor sets.
            ApplyConfiguration(pmeConfig);
        }

        /// <summary>
        /// The 30-minute default is replaced by ApplyConfiguration during construction, and
        /// AdjustDownloadTimeout may shorten it further.
        /// </summary>
        public virtual TimeSpan DownloadTimeout { get; set; } = TimeSpan.FromMinutes(30);

        public virtual TimeSpan DownloadRetryPeriod { get; set; } = TimeSpan.FromSeconds(10);

        protected virtual void ApplyConfiguration(PmeConfig pmeConfig)
        {
            // ComputeTimeoutInMinutes(null) returns 60, so the download timeout becomes 60
            // minutes; the retry period is the only value taken from pmeConfig here.
            DownloadTimeout = TimeSpan.FromMinutes(ComputeTimeoutInMinutes(null));
            DownloadRetryPeriod = TimeSpan.FromSeconds(pmeConfig.BaseActionHandlerDownloadRetryPeriodInSeconds);
        }

        /// <summary>
        /// Installs one action whose files are already in its archive folder; Execute records any
        /// exception on the action and runs cleanup afterwards.
        /// </summary>
        protected abstract void ExecuteImpl(CancellationToken token, ActionWithMetadata actionWithMetadata);

        /// <summary>
        /// Handles actions in the order their downloads finish, not input order. Returns early on
        /// cancellation, leaving unprocessed actions untouched, or on timeout, giving each
        /// remaining action an Error.
        /// </summary>
        public virtual void Execute(CancellationToken token, DateTime? killTime, IEnumerable<ActionWithMetadata> actionsWithMetadata)
        {
            _killTime = killTime;
            AdjustDownloadTimeout(_killTime);
            // The deadline is fixed once, before submission. With the 60-minute timeout and a kill
            // time 20 minutes away, it is now plus 20 minutes. A kill time already past puts the
            // deadline in the past, so any remaining action times out on the first pass.
            var downloadLimit = DateTime.Now.Add(DownloadTimeout);
            // Only actions passing ActionPreCheck come back, so rejected ones are never executed
            // or cleaned up here.
            var actionsWithMetadataToProcess = SubmitFilesForDownload(token, actionsWithMetadata);
            _logger.Debug($"{ClassName}.Execute => Waiting for finishing patch installers download (time limit: {downloadLimit:yyyy-MM-dd HH:mm})");
            while (actionsWithMetadataToProcess.Count > 0)
            {
                if (token.IsCancellationRequested)
                {
                    _logger.Warn(ClassName + ".Execute => cancellation requested.");
                    return;
                }
                // Checked before looking for finished downloads, so an action completing just
                // after the limit is still failed with Timeout.
                if (DateTime.Now > downloadLimit)
                {
                    foreach (var actionWithMetadataToProcess in actionsWithMetadataToProcess)
                    {
                        actionWithMetadataToProcess.Action.Error = "Couldn't download patch installation files, status: Timeout. Canceling installation.";
                        _logger.Error(ClassName + ".Execute => Couldn't download installation files for patch " + actionWithMetadataToProcess.Action.Guid + ", status: Timeout. Canceling installation.");
                    }
                    _logger.Warn($"{ClassName}.Execute => operation timed out");
                    return;
                }
                ActionWithMetadata downloadedActionWithMetadata;
                // Takes the first finished action in list order; an action with no FileUrl counts
                // as finished at once.
                if (GetFirstDownloadedActionWithMetadata(actionsWithMetadataToProcess, out downloadedActionWithMetadata))
                {
                    // One update is downloaded...
                    _logger.Debug(ClassName + ".Execute => Download of installation files for [" + downloadedActionWithMetadata.Action.Guid + "] patch is finished, starting installation...");
                    try
                    {
                        // Download copies cached files to their local paths and throws on any
                        // non-success status, which skips ExecuteImpl for that action.
                        Download(downloadedActionWithMetadata);
                        ExecuteImpl(token, downloadedActionWithMetadata);
                    }
                    catch (Exception e)
                    {
                        // Error gets only the message, while Messages gets the full exception text
                        // including the stack trace.
                        downloadedActionWithMetadata.Action.Error = e.Message;
                        downloadedActionWithMetadata.Action.Messages.Add(e.ToString());
                    }
                    finally
                    {
                        // Removal after cleanup keeps the list shrinking so the loop ends. The
                        // catch covers only the try block, so an exception from ActionCleanUp
                        // propagates out of Execute.
                        ActionCleanUp(downloadedActionWithMetadata);
                        actionsWithMetadataToProcess.Remove(downloadedActionWithMetadata);
                    }
                }
                else
                {
                    _logger.Debug($"{ClassName}.Execute => Download of installation files for remaining {actionsWithMetadataToProcess.Count} patches is still in progress, waiting {DownloadRetryPeriod.TotalSeconds} seconds...");
                    // Blocks the thread for the whole retry period; cancellation is only noticed
                    // on the next pass.
                    Thread.Sleep(DownloadRetryPeriod);
                }
            }
        }

        /// <summary>
        /// Reports the first action whose files are all cached; when there is none it returns false
        /// with a default out value.
        /// </summary>
        protected bool GetFirstDownloadedActionWithMetadata(IList<ActionWithMetadata> actionsWithMetadataToProcess, out ActionWithMetadata downloadedActionWithMetadata)
        {
            foreach (var actionWithMetadataToProcess in actionsWithMetadataToProcess)
            {
                if (IsDownloadCompleted(actionWithMetadataToProcess))
                {
                    downloadedActionWithMetadata = actionWithMetadataToProcess;
                    return true;
                }
            }
            downloadedActionWithMetadata = default(ActionWithMetadata);
            return false;
        }

        /// <summary>
        /// Submits each non-empty entry of FileUrl's comma list as Guid.1, Guid.2 and so on. Empty
        /// entries use no number, so "a,,b" for Guid G gives G.1 for a and G.2 for b. Actions
        /// without FileUrl are still kept, so they run without any download.
        /// </summary>
        protected virtual IList<ActionWithMetadata> SubmitFilesForDownload(CancellationToken token, IEnumerable<ActionWithMetadata> actionsWithMetadata)
        {
            var actionsWithMetadataToProcess = new List<ActionWithMetadata>(); // Actions to process (meaning installation files are submitted to cache for download).
            foreach (var actionWithMetadata in actionsWithMetadata)
            {
                if (token.IsCancellationRequested)
                {
                    _logger.Warn(ClassName + ".SubmitFilesForDownload => cancellation requested.");
                    // Returns the actions submitted so far; Execute's own cancellation check then
                    // stops before installing anything.
                    return actionsWithMetadataToProcess;
                }
                if (ActionPreCheck(actionWithMetadata))
                {
                    if (!string.IsNullOrEmpty(actionWithMetadata.CachedMetadata.FileUrl))
                    {
                        var fileUrlSplit = actionWithMetadata.CachedMetadata.FileUrl.Split(',');
                        var partialCount = 1;
                        foreach (var fileUrl in fileUrlSplit)
                        {
                            if (!string.IsNullOrEmpty(fileUrl))
                            {
                                var uuid = actionWithMetadata.Action.Guid + "." + partialCount;
                                partialCount++;
                                actionWithMetadata.Action.Messages.Add("Submitting file for download [" + uuid + "] [" + fileUrl + "]");
                                _logger.Debug(ClassName + ".SubmitFilesForDownload => submitting file for download [" + uuid + "] [" + fileUrl + "]");
                                // RecacheFiles calls the same method with true as the third
                                // argument.
                                _downloadUtility.SubmitToCache(uuid, fileUrl, false);
                            }
                        }
                    }
                    else
                    {
                        _logger.Info(ClassName + ".SubmitFilesForDownload => Patch has no installation package! [" + actionWithMetadata.Action.Guid + "] " +
                            actionWithMetadata.CachedMetadata.Title);
                    }
                    actionsWithMetadataToProcess.Add(actionWithMetadata);
                }
            }
            return actionsWithMetadataToProcess;
        }

        /// <summary>
        /// Uses the same numbering as SubmitFilesForDownload so the ids match. Stops at the first
        /// unfinished file, and returns true when FileUrl is empty or holds only empty entries.
        /// </summary>
        protected virtual bool IsDownloadCompleted(ActionWithMetadata actionWithMetadata)
        {
            if (!string.IsNullOrEmpty(actionWithMetadata.CachedMetadata.FileUrl))
            {
                var fileUrlSplit = actionWithMetadata.CachedMetadata.FileUrl.Split(',');
                var partialCount = 1;
                foreach (var fileUrl in fileUrlSplit)
                {
                    if (!string.IsNullOrEmpty(fileUrl))
                    {
                        var uuid = actionWithMetadata.Action.Guid + "." + partialCount;
                        partialCount++;
                        var isDownloadCompleted = _downloadUtility.IsDownloadCompleted(uuid);
                        _logger.Debug(string.Format("{0}.IsDownloadCompleted => checking download status for file [{1}] [{2}], IsDownloadCompleted = {3}",
                            ClassName, uuid, fileUrl, isDownloadCompleted));
                        if (!isDownloadCompleted)
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        protected virtual void ActionCleanUp(ActionWithMetadata actionWithMetadata)
        {
            // Files are deleted after success or when recache is requested. After a failure
            // without recache they stay, and a later Download for the same Guid skips files that
            // already exist.
            if (string.IsNullOrEmpty(actionWithMetadata.Action.Error) || actionWithMetadata.Action.RecacheFiles)
            {
                DeleteFiles(actionWithMetadata);
            }
            if (actionWithMetadata.Action.RecacheFiles)
            {
                // Runs after deletion, so the local copies are gone and only the cache receives
                // the URLs again.
                RecacheFiles(actionWithMetadata);
            }
        }

        /// <summary>
        /// Hook for subclasses to drop an action before submission; false means it is neither
        /// downloaded, executed nor cleaned up.
        /// </summary>
        protected virtual bool ActionPreCheck(ActionWithMetadata actionWithMetadata)
        {
            return true;
        }

        /// <summary>
        /// Creates the archive folder only when there are local paths. A file that already exists
        /// is skipped, but its counter number is still used, so later ids stay aligned.
        /// </summary>
        protected void Download(ActionWithMetadata actionWithMetadata)
        {
            var localPaths = ResolveLocalFilePaths(actionWithMetadata);
            if (localPaths.Any())
            {
                EnsureDownloadDirectoryExists(actionWithMetadata.Action.Guid);
            }
            var partialCount = 1;
            foreach (var localPath in localPaths)
            {
                var uuid = actionWithMetadata.Action.Guid + "." + partialCount;
                partialCount++;
                if (File.Exists(localPath.Value))
                {
                    _logger.Debug(ClassName + ".Download => file already exists, skipping download [" + uuid + "] [" + localPath.Value + "]");
                    continue;
                }
                actionWithMetadata.Action.Messages.Add("Downloading file [" + localPath.Key + "]");
                _logger.Debug(ClassName + ".Download => Downloading file [" + uuid + "] to [" + localPath.Value + "]");
                // Fetches the cached content for this id into the local path; any status other
                // than Success throws and abandons the remaining files.
                var status = _downloadUtility.DownloadByUUID(uuid, localPath.Value);
                if (status != DownloadStatus.Success)
                {
                    var errorMessage = $"Couldn't download file [{uuid}], status: {status}. Cancelling installation.";
                    _logger.Warn($"{ClassName}.Download => {errorMessage}");
                    throw new InvalidOperationException(errorMessage);
                }
            }
            // Reached only when every file existed or downloaded successfully, including when the
            // action has no files, since a failure throws before this point.
            _wuaServiceWrapper.UpdateLastSuccessTimeDownloadInRegistry();
        }

        /// <summary>
        /// A failure to delete a single file is logged and ignored; the whole archive folder is
        /// then removed recursively anyway.
        /// </summary>
        private void DeleteFiles(ActionWithMetadata actionWithMetadata)
        {
            var filePaths = ResolveLocalFilePaths(actionWithMetadata).Select(x => x.Value);
            foreach (var filePath in filePaths)
            {
                if (File.Exists(filePath))
                {
                    try
                    {
                        File.Delete(filePath);
                    }
                    catch (Exception e)
                    {
                        // no impact, just clean leftover
                        _logger.Warn(ClassName + ".DeleteFiles => couldn't delete file [" + actionWithMetadata.Action.Guid + "] [" + filePath + "]", e);
                    }
                }
            }
            DeleteDownloadDirectory(actionWithMetadata.Action);
        }

        /// <summary>
        /// Maps each non-empty URL to the archive folder plus the file name at the same position in
        /// InstallerFileNameList. For "u1,u2" and "a.msu,b.msu" with Guid G, u1 maps to G's archive
        /// folder plus a.msu. A repeated URL makes Dictionary.Add throw.
        /// </summary>
        protected Dictionary<string, string> ResolveLocalFilePaths(ActionWithMetadata actionWithMetadata)
        {
            var localPaths = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(actionWithMetadata.CachedMetadata.FileUrl))
            {
                return localPaths;
            }
            var fileUrls = actionWithMetadata.CachedMetadata.FileUrl.Split(',');
            var fileNames = actionWithMetadata.CachedMetadata.InstallerFileNameList.Split(',');
            // Compares raw split counts including empty entries, so "a,,b" needs three names even
            // though the middle one is unused.
            if (fileUrls.Length != fileNames.Length)
            {
                var errorMessage = $"Different number of files and fileNames [{fileUrls.Length}/{fileNames.Length}]";
                _logger.Error(ClassName + ".ResolveLocalFilePaths => " + errorMessage);
                throw new InvalidOperationException(errorMessage);
            }
            var downloadDirectory = ResolveDownloadDirectory(actionWithMetadata.Action.Guid);
            for (var i = 0; i < fileUrls.Length; i++)
            {
                var fileUrl = fileUrls[i];
                if (!string.IsNullOrEmpty(fileUrl))
                {
                    localPaths.Add(fileUrl, _fileSystem.Path.Combine(downloadDirectory, fileNames[i]));
                }
            }
            return localPaths;
        }

        /// <summary>
        /// Per-action folder named by the Guid under the PME data location's archives directory.
        /// Overriding it moves path resolution, creation and deletion together.
        /// </summary>
        protected virtual string ResolveDownloadDirectory(string guid)
        {
            return _fileSystem.Path.Combine(Constants.PmeDataLocation, Constants.ArchivesDir, guid);
        }

        protected void EnsureDownloadDirectoryExists(string guid)
        {
            var downloadDirectory = ResolveDownloadDirectory(guid);
            var directoryExists = _fileSystem.Directory.Exists(downloadDirectory);
            if (!directoryExists)
            {
                try
                {
                    _fileSystem.Directory.CreateDirectory(downloadDirectory);
                }
                catch (Exception e)
                {
                    _logger.Error(ClassName + ".EnsureDownloadDirectoryExists => creating directory failed. [" + guid + "]. " + e.Message, e);
                    // Rethrows after logging, so Download fails and Execute records the error on
                    // the action.
                    throw;
                }
            }
        }

        /// <summary>
        /// Deletes recursively; failures are logged and not rethrown, so cleanup does not fail the
        /// action here.
        /// </summary>
        protected virtual void DeleteDownloadDirectory(Contracts.ActionManager.Action action)
        {
            var downloadDirectory = ResolveDownloadDirectory(action.Guid);
            var directoryExists = _fileSystem.Directory.Exists(downloadDirectory);
            if (directoryExists)
            {
                try
                {
                    _fileSystem.Directory.Delete(downloadDirectory, true);
                }
                catch (Exception e)
                {
                    _logger.Error(ClassName + ".DeleteDownloadDirectory =>couldn't delete directory. [" + action.Guid + "]. " + e.Message, e);
                }
            }
        }

        /// <summary>
        /// Resubmits the original URLs (the dictionary keys) under the same numbered ids, with the
        /// flag set to true.
        /// </summary>
        protected void RecacheFiles(ActionWithMetadata actionWithMetadata)
        {
            var localPaths = ResolveLocalFilePaths(actionWithMetadata);
            var partialCount = 1;
            foreach (var localPath in localPaths)
            {
                var uuid = actionWithMetadata.Action.Guid + "." + partialCount;
                partialCount++;
                _downloadUtility.SubmitToCache(uuid, localPath.Key, true);
            }
        }

        /// <summary>
        /// Minutes remaining until killTime, clamped to 0..1440 and truncated, so a past or
        /// under-one-minute deadline gives 0. A missing one gives 60. For example, 90.7 minutes
        /// left gives 90.
        /// </summary>
        protected int ComputeTimeoutInMinutes(DateTime? killTime)
        {
            if (killTime.HasValue)
            {
                // A kill time already passed leaves no time at all.
                var timeLeftToFinalKill = Math.Min(Math.Max(killTime.Value.Subtract(DateTime.Now).TotalMinutes, 0), 1440);
                return (int)timeLeftToFinalKill;
            }
            return 60;
        }

        /// <summary>
        /// Only shortens DownloadTimeout, never lengthens it, and the new value stays on the
        /// instance for later calls. With 60 minutes and a kill time 45 minutes away it becomes 45
        /// minutes; with a kill time 2 hours away it stays 60.
        /// </summary>
        protected void AdjustDownloadTimeout(DateTime? killTime)
        {
            if (!killTime.HasValue)
            {
                return;
            }

            var now = DateTime.Now;
            var maxTimeToDownload = killTime.Value.Subtract(now);
            // A kill time in the past gives a negative TimeSpan, which is always smaller and
            // becomes the timeout.
            if (maxTimeToDownload < DownloadTimeout)
            {
                DownloadTimeout = maxTimeToDownload;
                _logger.Info(string.Format("{0}.Execute => Download timeout ({1} minutes) ", ClassName, DownloadTimeout)
                    + string.Format("was aligned to Time Limit ({0:yyyy-MM-dd HH:mm})", killTime));
            }
        }
    }
}
