/*
 * Queues each action's installation files for download ahead of time, without installing anything.
 * Each action's comma-separated FileUrl is split into URLs. Each URL is submitted to the download
 * utility's cache under an ID built from the action GUID and the file's position, and a message is
 * added to the action.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Castle.Windsor;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;
using PME.Contracts.ActionManager;
using PME.Contracts.ActionManager.ActionHandlers;
using PME.Core.Logging;

namespace PME.ActionManager.ActionHandlers.PreDownloadActionHandler
{
    public class PreDownloadActionHandler : IActionHandler
    {
        protected readonly IDownloadUtility _downloadUtility;
        protected readonly IMspLog _logger;
        private readonly string _className;

        /// <summary>
        /// Resolves the logger and the download utility from the container and passes them to the
        /// main constructor.
        /// </summary>
        public PreDownloadActionHandler(IWindsorContainer container)
            : this(container.Resolve<IMspLogT<MspLogTypePmeActionManager>>(), container.Resolve<IDownloadUtility>()) { }

        public PreDownloadActionHandler(IMspLog logger, IDownloadUtility downloadUtility)
        {
            _logger = logger;
            _downloadUtility = downloadUtility;
            _className = this.GetType().Name;
        }

        public virtual void Execute(CancellationToken token, DateTime? killTime, IEnumerable<ActionWithMetadata> actionsWithMetadata)
        {
            foreach (ActionWithMetadata actionWithMetadata in actionsWithMetadata)
            {
                if (!string.IsNullOrEmpty(actionWithMetadata.CachedMetadata.FileUrl))
                {
                    // Example: FileUrl 'a,b' gives two URLs. The parts are not trimmed, so a space
                    // after a comma stays in the URL.
                    string[] urls = actionWithMetadata.CachedMetadata.FileUrl.Split(',');
                    _logger.Info($"{_className}.Execute => Pre-downloading {urls.Length} file(s) for patch [{actionWithMetadata.Action.Guid}] {actionWithMetadata.CachedMetadata.Title}");
                    int fileOrderNum = 1;
                    foreach (var url in urls)
                    {
                        // The token is checked per file. Once it is set it stays set, so each
                        // later action still logs its file count but submits nothing.
                        if (token.IsCancellationRequested)
                            break;

                        // Numbering starts at 1 for each action: GUID 'G' with two URLs gives the
                        // cache IDs 'G.1' and 'G.2'.
                        string cacheId = actionWithMetadata.Action.Guid + "." + fileOrderNum;
                        actionWithMetadata.Action.Messages.Add("Pre-downloading file [" + url + "]");
                        _logger.Info($"{_className}.Execute => {fileOrderNum}. Pre-downloading file [{cacheId}] {url}");
                        _downloadUtility.SubmitToCache(cacheId, url, false);
                        fileOrderNum++;
                    }
                }
                else
                {
                    _logger.Info($"{_className}.Execute => Patch has no installation package! [{actionWithMetadata.Action.Guid}] {actionWithMetadata.CachedMetadata.Title}");
                }
            }
        }
    }
}
