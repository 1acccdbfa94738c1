/*
 * Detects updates without an online WUA search by feeding stored offline metadata to an offline
 * engine. GetResult runs only in Offline or Online detection mode and prepares the WUA service
 * through the base class; a finally block restores the service whether or not the scan succeeds.
 * Before the engine runs, the metadata list is trimmed in place. First go patches that are not
 * made only of .msu files, then patches whose GUID or title a listed provider has already reported
 * in the context data. The engine's rows are audited one by one and returned.
 */
using Castle.Windsor;
using MspPlatform.Contracts.Logging;
using PME.Contracts.Common;
using PME.Contracts.QueryManager;
using PME.Contracts.QueryManager.DataProviders;
using PME.Core.Wua;
using PME.Core.Logging;
using PME.Core.Configuration;
using PME.QueryManager.WuaOffline;
using System;
using System.Collections.Generic;
using System.Linq;
namespace PME.QueryManager.DataProviders.WuaDataProvider
{
    public class WuaOfflineDataProvider : WuaDataProviderBase, IDataProvider
    {
        private const string ClassName = "WuaOfflineDataProvider";
        private readonly IRepositoryProvider<WuaOfflineMetadataRow> _wuaOfflineMetadataRepositoryProvider;
        private readonly IWuaOfflineEngine _wuaOfflineEngine;
        #region Configuration

        public string Name { get; set; }

        public bool Enabled { get; set; }

        public int Priority { get; set; }

        /// <summary>
        /// The default matches both installed and not-installed updates and is passed unchanged to
        /// the offline engine.
        /// </summary>
        public string SearchCriteria { get; set; } = "IsInstalled=0 or IsInstalled=1";

        //Patches already detected by these providers are skipped from offline detection.
        public string ExcludePatchesFromProviders { get; set; } = "WuaDataProvider,CumulativeUpdatesDataProvider";
        #endregion


        //Constructors
        public WuaOfflineDataProvider(IWindsorContainer container) :
            this(
                "WuaOfflineDataProvider",
                container.Resolve<IMspLogT<MspLogTypePmeQueryManager>>(),
                container.Resolve<IWuaServiceWrapper>(),
                container.Resolve<IRepositoryProvider<WuaOfflineMetadataRow>>(),
                container.Resolve<IPmeConfigProvider>(),
                container.Resolve<IWuaOfflineEngine>())
        { }

        public WuaOfflineDataProvider(string name, IMspLog logger, IWuaServiceWrapper wuaServiceWrapper, IRepositoryProvider<WuaOfflineMetadataRow> wuaOfflineMetadataRepositoryProvider, IPmeConfigProvider pmeConfigProvider, IWuaOfflineEngine wuaOfflineEngine) : base(logger, wuaServiceWrapper, pmeConfigProvider)
        {
            Name = name;
            _wuaOfflineMetadataRepositoryProvider = wuaOfflineMetadataRepositoryProvider;
            _wuaOfflineEngine = wuaOfflineEngine;
        }

        /// <summary>
        /// Other modes get an empty result before any WUA service change, so they need no restore.
        /// An exception from the scan still reaches the caller.
        /// </summary>
        public DataProviderResult GetResult(DataProviderContext context)
        {
            //Execute only in configured modes
            if (context.DetectionMode != DetectionMode.Offline
                && context.DetectionMode != DetectionMode.Online)
            {
                _logger.Info($"{ClassName}.GetResult => {Name} is not executed in {context.DetectionMode} detection mode");
                return new DataProviderResult();
            }

            _logger.Debug("Enter >>> WuaOfflineDataProvider.GetResult()");
            try
            {
                // Must come before the scan; the surrounding try/finally pairs it with
                // RestoreAndUpdateWua even if GetDataInternal throws.
                CheckWuaServiceStatus();
                IList<WuaMetadataRow> updates = GetDataInternal(context);

                _logger.Debug($"Exit  <<< {ClassName}.GetResult(), returns {updates?.Count} items");

                //  Audit returned updates
                WriteAudit(updates);

                return new DataProviderResult(updates);
            }
            finally
            {
                RestoreAndUpdateWua();
            }
        }

        private IList<WuaMetadataRow> GetDataInternal(DataProviderContext context)
        {
            List<WuaOfflineMetadataRow> wuaOfflineMetadata = _wuaOfflineMetadataRepositoryProvider.GetData().ToList();

            // A patch that is both old-generation and already detected is removed here, so it is
            // logged as old generation only.
            RemoveOlderGenerationPatches(wuaOfflineMetadata);

            RemoveAlreadyDetectedPatches(context, wuaOfflineMetadata);

            return _wuaOfflineEngine.GetData(context.CancellationToken, wuaOfflineMetadata,
                UserLocale,
                SearchCriteria,
                IgnoreHistory);
        }

        #region Old generation patches
        /// <summary>
        /// The provider list is split on commas without trimming, and Source matching is exact and
        /// case-sensitive. So a name written with a leading space excludes nothing. GUIDs and
        /// titles are compared after lowercasing, so a title that differs only in case still counts
        /// as detected.
        /// </summary>
        private void RemoveAlreadyDetectedPatches(DataProviderContext context, List<WuaOfflineMetadataRow> wuaOfflineMetadata)
        {
            _logger.Debug($"{nameof(WuaOfflineDataProvider)}.{nameof(RemoveAlreadyDetectedPatches)} => Excluding patches found by providers {ExcludePatchesFromProviders}");
            //Find already found by non-offline providers
            List<string> excludePatchesFromProviders = new List<string>(ExcludePatchesFromProviders.Split(','));
            // Context rows that lack a Guid or Title field, or hold null there, add nothing to
            // that set.
            IEnumerable<string> alreadyDetectedGuids = context.Data.Where(d => excludePatchesFromProviders.Contains(d.Source)
                && d.Fields.ContainsKey(MetadataRowFieldName.Guid)
                && d.Fields[MetadataRowFieldName.Guid] != null
                ).Select(d => d.Fields[MetadataRowFieldName.Guid].ToString().ToLowerInvariant());
            IEnumerable<string> alreadyDetectedTitles = context.Data.Where(d => excludePatchesFromProviders.Contains(d.Source)
                && d.Fields.ContainsKey(MetadataRowFieldName.Title)
                && d.Fields[MetadataRowFieldName.Title] != null
                ).Select(d => d.Fields[MetadataRowFieldName.Title].ToString().ToLowerInvariant());

            //Log and exclude already detected patches
            foreach (WuaOfflineMetadataRow item in wuaOfflineMetadata.Where(p => alreadyDetectedGuids.Contains(p.Guid.ToLowerInvariant()) || alreadyDetectedTitles.Contains(p.Title.ToLowerInvariant())).ToList())
            {
                _logger.Info($"{nameof(WuaOfflineDataProvider)}.{nameof(RemoveAlreadyDetectedPatches)} => Skipping patch [{item.Guid}] {item.Title}. This patch has been already detected by another data provider.");

                // Removing works here only because the foreach walks a ToList snapshot; removing
                // while enumerating wuaOfflineMetadata itself would throw
                // InvalidOperationException. A row goes if either its GUID or its title matches.
                wuaOfflineMetadata.Remove(item);
            }
        }

        private void RemoveOlderGenerationPatches(List<WuaOfflineMetadataRow> wuaOfflineMetadata)
        {
            //Log and exclude old generation patches
            foreach (WuaOfflineMetadataRow item in wuaOfflineMetadata.Where(p => IsPatchOlderGeneration(p)).ToList())
            {
                _logger.Info($"{nameof(WuaOfflineDataProvider)}.{nameof(RemoveOlderGenerationPatches)} => Skipping patch [{item.Guid}] {item.Title}. This is an old generation patch which cannot be detected by offline scanning.");

                wuaOfflineMetadata.Remove(item);
            }
        }

        /// <summary>
        /// A patch counts as old generation if it has no file URLs at all, or any URL that does not
        /// end in .msu. For example, [a.msu, b.msu] keeps the patch and [a.msu, b.cab] drops it.
        /// </summary>
        private bool IsPatchOlderGeneration(WuaOfflineMetadataRow wuaOfflineMetadataRow)
        {
            if (wuaOfflineMetadataRow.FileUrls.Count < 1)
            {
                return true;
            }

            //If any file is not msu, this is an old generation patch
            foreach (string url in wuaOfflineMetadataRow.FileUrls)
            {
                // The check ignores case, so a URL ending in ".MSU" is an msu too.
                if (!url.EndsWith(".msu", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
        #endregion
        
        /// <summary>
        /// Logs one audit line per update. A failure partway, including a null updates list, keeps
        /// the lines already written and adds an error log plus an audit note that the audit may be
        /// incomplete.
        /// </summary>
        private void WriteAudit(IEnumerable<WuaMetadataRow> updates)
        {
            try
            {
                foreach (var item in updates)
                {
                    _logger.Audit($"[{Name}] [{item.Guid}] {item.Title}, KB={item.Kb}, ReleaseDate={item.ReleaseDate}");
                }
            }
            catch (System.Exception ex)
            {
                _logger.Error($"{ClassName}.WriteAudit => Error. {ex}", ex);
                _logger.Audit("Error, audit can be incomplete.");
            }
        }
    }
}
