using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MspPlatform.Contracts.Logging;
using PME.Core;
using PME.Core.Configuration;
using PME.Core.Logging;
using PME.Core.Wua;
using PME.QueryManager.DataProviders.WuaDataProvider;
using WUApiLib;

namespace PME.QueryManager.WuaOffline
{
    /// <summary>
    /// Detects the updates of the offline metadata through the Windows Update Agent without going
    /// online: the agent is searched with the criteria, and each metadata row that the agent knows
    /// becomes a WuaMetadataRow as an online search gives, its files taken from the metadata.
    /// </summary>
    public class WuaOfflineEngine : WuaDataProviderBase, IWuaOfflineEngine
    {
        private const string FullClassName = "PME.QueryManager.WuaOffline.WuaOfflineEngine";
        private readonly IWuaProxy _wuaProxy;

        public WuaOfflineEngine(IMspLogT<MspLogTypePmeQueryManager> logger, IWuaServiceWrapper wuaServiceWrapper,
            IPmeConfigProvider pmeConfigProvider, IWuaProxy wuaProxy)
            : base(logger, wuaServiceWrapper, pmeConfigProvider)
        {
            _wuaProxy = wuaProxy;
        }

        /// <summary>
        /// A row is superseded when another row of the metadata supersedes it. A failed search
        /// throws Pme002WuaErrorWhenSearchingException; a cancelled token stops the scan with
        /// OperationCanceledException.
        /// </summary>
        public IList<WuaMetadataRow> GetData(CancellationToken cancellationToken, IEnumerable<WuaOfflineMetadataRow> wuaOfflineMetadata,
            uint userLocale, string searchCriteria, bool ignoreHistory)
        {
            _logger.Debug($"Enter >>> {FullClassName}.GetData(\"{searchCriteria}\")");
            var metadata = wuaOfflineMetadata.ToList();
            var rows = new List<WuaMetadataRow>();
            if (!metadata.Any())
            {
                _logger.Debug($"Exit  <<< {FullClassName}.GetData(), no metadata");
                return rows;
            }

            UserLocale = userLocale;
            IgnoreHistory = ignoreHistory;
            var searcher = _wuaProxy.CreateUpdateSessionClass(UserLocale).CreateUpdateSearcher();
            searcher.Online = false;
            searcher.IncludePotentiallySupersededUpdates = true;

            var updates = new Dictionary<string, IUpdate>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var searchResult = searcher.Search(searchCriteria);
                for (var i = 0; i < searchResult.Updates.Count; i++)
                {
                    updates[WuaMetadataRow.GetUpdateIdentity(searchResult.Updates[i])] = searchResult.Updates[i];
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"{FullClassName}.GetData => offline search failed", ex);
                throw new Pme002WuaErrorWhenSearchingException(ex);
            }

            var history = GetPatchHistory(searcher);
            var supersededIds = new HashSet<string>(
                metadata.Where(m => m.SupersededUpdates != null).SelectMany(m => m.SupersededUpdates), StringComparer.OrdinalIgnoreCase);
            foreach (var item in metadata)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!updates.TryGetValue(item.Guid ?? string.Empty, out var update))
                {
                    _logger.Debug($"{FullClassName}.GetData => {item} is not known to the agent, not applicable");
                    continue;
                }
                var row = new WuaMetadataRow(item.Guid, update, supersededIds.Contains(item.Guid), history, false)
                {
                    FileUrl = string.Join(",", item.FileUrls ?? new List<string>())
                };
                rows.Add(row);
            }

            _logger.Debug($"Exit  <<< {FullClassName}.GetData(), returns {rows.Count} items");
            return rows;
        }
    }
}
