/*
 * Builds the list of Cumulative Updates for a device in the query workflow. The Cumulative Updates
 * repository is read and its entries are wrapped as offline metadata rows. These rows go to the
 * WUA offline engine, which returns matching update rows. In Offline detection mode only one row
 * is kept. Duplicate KBs are reduced to their newest release, and each survivor is audited.
 * Cancellation, a disabled feature or any exception during the query gives an empty
 * DataProviderResult instead of an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Castle.Windsor;
using MspPlatform.Contracts.Logging;
using PME.Contracts.Common;
using PME.Contracts.QueryManager.DataProviders;
using PME.Contracts.QueryManager.WorkflowConfiguration;
using PME.Core.Configuration;
using PME.Core.Logging;
using PME.QueryManager.DataProviders.WuaDataProvider;
using PME.QueryManager.WorkflowConfiguration;
using PME.QueryManager.WuaOffline;

namespace PME.QueryManager.DataProviders.CumulativeUpdatesDataProvider
{
    [WorkflowElement("CumulativeUpdatesDataProvider")]
    public class CumulativeUpdatesDataProvider : IDataProvider, IWorkflowElement
    {
        private readonly IMspLog _logger;
        private const string ClassName = "CumulativeUpdatesDataProvider";
        private readonly IPmeConfigProvider _pmeConfigProvider;
        private readonly ICumulativeUpdatesRepositoryProvider _cumulativeUpdatesProvider;
        private readonly IWuaOfflineEngine _wuaOfflineEngine;

        public string Name { get; set; }
        public bool Enabled { get; set; }
        public int Priority { get; set; }

        /// <summary>
        /// Resolves the logger, repository provider, config provider and offline engine from the
        /// container, then hands them to the explicit constructor.
        /// </summary>
        public CumulativeUpdatesDataProvider(IWindsorContainer container) : this(container.Resolve<IMspLogT<MspLogTypePmeQueryManager>>(),
                                                                                   container.Resolve<ICumulativeUpdatesRepositoryProvider>(),
                                                                                   container.Resolve<IPmeConfigProvider>(),
                                                                                   container.Resolve<IWuaOfflineEngine>())
        {
        }

        public CumulativeUpdatesDataProvider(IMspLog logger, ICumulativeUpdatesRepositoryProvider cumulativeUpdatesProvider,
                                             IPmeConfigProvider pmeConfigProvider, IWuaOfflineEngine wuaOfflineEngine)
        {
            _logger = logger;
            _cumulativeUpdatesProvider = cumulativeUpdatesProvider;
            _pmeConfigProvider = pmeConfigProvider;
            _wuaOfflineEngine = wuaOfflineEngine;
        }

        /// <summary>
        /// Checks run in a fixed order: cancellation, feature switch, query, trim, dedupe, audit.
        /// Any exception inside the query block is logged and turned into an empty result, so
        /// callers never see a throw from here.
        /// </summary>
        public DataProviderResult GetResult(DataProviderContext context)
        {
            _logger.Debug("Enter >>> CumulativeUpdatesDataProvider.GetResult()");

            if (context.CancellationToken.IsCancellationRequested)
            {
                _logger.Warn("CumulativeUpdatesDataProvider.GetResult => cancellation requested. Returning empty data.");
                return new DataProviderResult();
            }

            // Configuration is read again on every call. A failed read falls back to a freshly
            // constructed PmeConfig, whose CumulativeUpdatesEnabled value then decides whether the
            // query runs.
            if (!GetPmeConfiguration().CumulativeUpdatesEnabled)
            {
                _logger.Trace("CumulativeUpdatesDataProvider.GetResult() => 'Cumulative Updates' feature is disabled.");
                return new DataProviderResult();
            }

            try
            {
                const uint culture = 1033; // English
                const bool includePotentiallySuperseded = false;
                // Asking for both IsInstalled states makes the engine report already-installed
                // updates as well as missing ones.
                const string whereClause = "IsInstalled=0 or IsInstalled=1";

                // If reading the repository fails, this is an empty list, and the engine is still
                // called with it.
                var cuMetadataForDevice = GetCuMetadataForDevice();

                var data = _wuaOfflineEngine.GetData(context.CancellationToken, cuMetadataForDevice, culture, whereClause, includePotentiallySuperseded);

                // Only one row is kept in Offline mode; with one row or none there is nothing
                // to choose, so the list is left as is.
                if (context.DetectionMode == DetectionMode.Offline && data != null && data.Count > 1)
                {
                    // select just one latest update,
                    // in case of Scan+Install modes all metadata will be used because of manual approvals
                    _logger.Debug(string.Format("{0}.GetResult => Detection mode is {1} - returning just the latest Cumulative Update.", ClassName, context.DetectionMode));
                    // The row kept is the one whose Title sorts last as text; ReleaseDate plays no
                    // part here.
                    data = new List<WuaMetadataRow> { data.OrderByDescending(p => p.Title).FirstOrDefault() };
                }

                // Runs after the Offline-mode cut, so in that mode it usually has nothing to remove.
                // It would throw on a null list from the engine, and the catch below then turns
                // that into an empty result.
                RemoveDuplicatedCUs(data);
                // Counted after deduplication, so the number logged matches what is audited and
                // returned.
                _logger.Debug(string.Format("{0}.GetResult => found {1} Cumulative Updates. ", ClassName, data.Count()));

                WriteAudit(data);

                // set result
                return new DataProviderResult(data);
            }
            catch (Exception ex)
            {
                _logger.Error("CumulativeUpdatesDataProvider.GetResult => error. " + ex);
            }

            // Reached only when the try block threw, because the success path returns from inside
            // it.
            _logger.Debug("Exit  <<< CumulativeUpdatesDataProvider.GetResult()");
            return new DataProviderResult();
        }

        /// <summary>
        /// Groups rows by Kb and ignores null or empty KBs. For each KB seen more than once, it
        /// keeps the row with the latest ReleaseDate and removes every other row, auditing each
        /// removal. Example: KB123 rows A (January) and B (March) leave only B. The list passed in
        /// is changed in place.
        /// </summary>
        internal void RemoveDuplicatedCUs(IList<WuaMetadataRow> data)
        {
            var duplicatedKbs = data.GroupBy(p => p.Kb).Where(g => g.Count() > 1 && !string.IsNullOrEmpty(g.Key)).Select(p => p.Key).ToList();

            foreach (var duplicatedKb in duplicatedKbs)
            {
                // When release dates tie, OrderByDescending keeps list order, so the first tied
                // row in the list wins. Rows sharing the winner's Guid are all kept.
                var latestPatchGuid = data.Where(p => p.Kb == duplicatedKb).OrderByDescending(p => p.ReleaseDate).Select(p => p.Guid).FirstOrDefault();
                // ToList takes a snapshot before removing, because removing from data while
                // enumerating it would throw.
                data.Where(p => p.Kb == duplicatedKb && p.Guid != latestPatchGuid).ToList().ForEach(p =>
                {
                    _logger.Audit(string.Format("[{0}] Removing [{1}] {2}, KB={3}, ReleaseDate={4} - it's a duplicate for patch [{5}]",
                        Name, p.Guid, p.Title, p.Kb, p.ReleaseDate, latestPatchGuid));
                    data.Remove(p);
                });
            }
        }

        /// <summary>
        /// Never throws; any read error becomes a default PmeConfig.
        /// </summary>
        private PmeConfig GetPmeConfiguration()
        {
            try
            {
                return _pmeConfigProvider.ReadConfiguration();
            }
            catch (Exception ex)
            {
                _logger.Error("CumulativeUpdatesDataProvider.GetPmeConfiguration => reading PME config failed. Returning default configuration. " + ex);
                return new PmeConfig();
            }
        }

        /// <summary>
        /// Wraps every repository entry in a WuaOfflineMetadataRow for the engine; on failure it
        /// returns an empty list.
        /// </summary>
        private IList<WuaOfflineMetadataRow> GetCuMetadataForDevice()
        {
            try
            {
                return _cumulativeUpdatesProvider.GetData().Select(p => new WuaOfflineMetadataRow(p)).ToList();
            }
            catch (Exception ex)
            {
                _logger.Error("Exception when getting list of Cumulative Updates: " + ex.Message, ex);
                return new List<WuaOfflineMetadataRow>();
            }
        }

        /// <summary>
        /// Writes one audit line per update. If enumeration or formatting fails partway, the lines
        /// already written stay, and a note marks the audit as incomplete.
        /// </summary>
        private void WriteAudit(IEnumerable<WuaMetadataRow> updates)
        {
            try
            {
                foreach (var update in updates)
                {
                    _logger.Audit(string.Format("[{0}] [{1}] {2}, KB={3}, ReleaseDate={4}", Name, update.Guid, update.Title, update.Kb, update.ReleaseDate));
                }
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("{0}.WriteAudit => Error. {1}", ClassName, ex), ex);
                _logger.Audit("Error, audit can be incomplete.");
            }
        }
    }
}
