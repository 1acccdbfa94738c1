/*
 * Runs scans one at a time. Each StartScan call registers a ScanInProgress in a shared list and
 * waits until it can claim the single current-scan slot. It then runs the data providers,
 * aggregators and filters in that order, saves the resulting rows as cached metadata, and attaches
 * CVE IDs for the KBs found. The list and the slot are static, so all Program instances share
 * them, and each is guarded by its own lock. StopAllScans cancels every registered scan, whether
 * running or waiting. Whatever the outcome, the finally block releases the slot if this scan holds
 * it, then removes and disposes the scan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MspPlatform.Contracts.Logging;
using PME.Contracts.CachedMetadataProvider;
using PME.Contracts.QueryManager;
using PME.Contracts.QueryManager.Aggregators;
using PME.Contracts.QueryManager.DataProviders;
using PME.Contracts.QueryManager.Filters;
using PME.Core.CachedMetadataProvider;
using PME.Core.Configuration;
using PME.Core.Logging;
using PME.QueryManager.Cve;
using PME.QueryManager.Model;
using PME.QueryManager.Utilities;

namespace PME.QueryManager
{
    public class Program : IProgram
    {
        // can be only one CurrentScanInProgress, rest are queued in ScansInProgress
        private static ScanInProgress CurrentScanInProgress { get; set; }

        private static readonly Object ScansInProgressLock = new Object();
        /// <summary>
        /// Holds every scan that has entered StartScan and not yet left it, running or waiting;
        /// StopAllScans walks this list, so all access goes through ScansInProgressLock.
        /// </summary>
        private static IList<ScanInProgress> ScansInProgress { get; } = new List<ScanInProgress>();
        private static readonly Object CurrentScanInProgressLock = new Object();
        private readonly IMspLog _logger;
        private readonly IDataProvidersManager _dataProvidersManager;
        private readonly IAggregatorsManager _aggregatorsManager;
        private readonly IFiltersManager _filtersManager;
        private readonly ICachedMetadataProvider _cachedMetadataProvider;
        private readonly PmeConfig _pmeConfig;
        private readonly ICveManager _cveManager;
        private const string FullClassName = "PME.QueryManager.Program";

        public Program(
            IMspLogT<MspLogTypePmeQueryManager> logger,
            IDataProvidersManager dataProvidersManager,
            IAggregatorsManager aggregatorsManager,
            IFiltersManager filtersManager,
            ICachedMetadataProvider cachedMetadataProvider,
            IPmeConfigProvider pmeConfigProvider,
            ICveManager cveManager)
        {
            _logger = logger;
            _dataProvidersManager = dataProvidersManager;
            _aggregatorsManager = aggregatorsManager;
            _filtersManager = filtersManager;
            _cachedMetadataProvider = cachedMetadataProvider;
            // The configuration is read once here; StartScan takes its wait timeout and interval
            // from this object.
            _pmeConfig = pmeConfigProvider.ReadConfiguration();
            _cveManager = cveManager;
        }

        public StartScanResult StartScan(StartScanParameters parameters)
        {
            _logger.Debug($"Enter >>> {FullClassName}.StartScan()");

            StartScanResult result;
            ScanInProgress scanInProgress = new ScanInProgress();

            // The scan is registered before it starts waiting, so StopAllScans can cancel a scan
            // that is still queued.
            lock (ScansInProgressLock)
            {
                ScansInProgress.Add(scanInProgress);
            }

            try
            {
                // The deadline is absolute, so time spent sleeping counts against it; a 60-second
                // timeout with a 5-second interval allows about 12 polls before
                // InvalidOperationException is thrown.
                DateTime timeoutTime = DateTime.Now.Add(TimeSpan.FromSeconds(_pmeConfig.ScanWaitTimeoutInSeconds));
                // Converted to whole milliseconds for Thread.Sleep, so an interval of 2 seconds
                // becomes 2000.
                int waitIntervalInMilliseconds = (int)TimeSpan.FromSeconds(_pmeConfig.ScanWaitIntervalInSeconds).TotalMilliseconds;

                // Polls until this scan claims the slot. Cancellation is checked before the
                // timeout, so a waiting scan that was stopped reports cancellation rather than
                // "already in progress".
                while (!SetCurrentScanInProgress(scanInProgress))
                {
                    if (scanInProgress.CancellationTokenSource.IsCancellationRequested)
                    {
                        throw new OperationCanceledException(scanInProgress.CancellationTokenSource.Token);
                    }

                    if (DateTime.Now >= timeoutTime)
                    {
                        throw new InvalidOperationException("The scan is already in progress.");
                    }

                    _logger.Info($"Another scan is in progress, waiting for its finish... ({timeoutTime.Subtract(DateTime.Now):mm\\:ss} remaining)");
                    Thread.Sleep(waitIntervalInMilliseconds);
                }

                // The token is passed so that each pipeline stage can observe a StopAllScans call.
                result = StartScanInternal(parameters, scanInProgress.CancellationTokenSource.Token);

                // A scan cancelled mid-way throws before its CVEs are gathered, since gathering
                // saves them as delivered and the cancellation discards the result.
                if (scanInProgress.CancellationTokenSource.IsCancellationRequested)
                {
                    throw new OperationCanceledException(scanInProgress.CancellationTokenSource.Token);
                }

                AddCves(result);
            }
            finally
            {
                // The slot is cleared only if this scan holds it; a scan that timed out or was
                // cancelled while waiting must not release the slot owned by the running scan.
                lock (CurrentScanInProgressLock)
                {
                    if (CurrentScanInProgress == scanInProgress)
                    {
                        CurrentScanInProgress = null;
                    }
                }

                // Removal and disposal happen under the same lock StopAllScans uses to cancel, so
                // StopAllScans never reaches a CancellationTokenSource after it has been disposed.
                lock (ScansInProgressLock)
                {
                    if (ScansInProgress.Contains(scanInProgress))
                    {
                        ScansInProgress.Remove(scanInProgress);
                    }

                    scanInProgress.Dispose();
                }
            }

            // Reached only on success; exceptions from the wait, the pipeline or the cancellation
            // check propagate past this line.
            _logger.Debug($"Exit  <<< {FullClassName}.StartScan()");
            return result;
        }

        /// <summary>
        /// Claims the single slot atomically: it returns false if another scan already holds it,
        /// and otherwise stores this scan and returns true. The check and the set share one lock,
        /// so two waiting scans can't both claim the slot.
        /// </summary>
        private bool SetCurrentScanInProgress(ScanInProgress scanInProgress)
        {
            lock (CurrentScanInProgressLock)
            {
                if (CurrentScanInProgress != null)
                {
                    return false;
                }

                CurrentScanInProgress = scanInProgress;
            }
            return true;
        }

        /// <summary>
        /// The same Data object from the providers' result is passed to the aggregators and then to
        /// the filters, saved as cached metadata, and returned inside that same result object.
        /// </summary>
        private StartScanResult StartScanInternal(StartScanParameters startScanParameters, CancellationToken cancellationToken)
        {
            _logger.Debug($"Enter >>> {FullClassName}.StartScanInternal()");

            _logger.Audit("===============================>>>>> Start scan <<<<<========================================");

            // The parameters are converted once and shared by all three stages; the "as" cast
            // yields null if the conversion returns any other type.
            var parameters = DictionaryExtensions.ConvertToDictionary(startScanParameters) as Dictionary<string, object>;

            var dataProvidersResult = _dataProvidersManager.GetData(cancellationToken, parameters);
            // Errors whose text contains PME008 don't trigger the audit warning; it is written
            // only if some other error exists. Errors are never thrown here, so the scan continues
            // with whatever data was collected.
            if (dataProvidersResult.Errors != null && dataProvidersResult.Errors.Any(x => !x.Text.Contains("PME008")))
            {
                _logger.Audit("!!! Error(s) during detection. Check other logs !!!");
            }

            _aggregatorsManager.Aggregate(cancellationToken, dataProvidersResult.Data, parameters);
            _filtersManager.Filter(cancellationToken, dataProvidersResult.Data, parameters);


            _logger.Audit("===================================== End scan ===============================================");
            _logger.Audit(string.Empty);

            // Saving happens after both aggregation and filtering have run on Data.
            SaveCachedMetadata(dataProvidersResult.Data);

            _logger.Debug($"Exit  <<< {FullClassName}.StartScanInternal()");
            return dataProvidersResult;
        }

        /// <summary>
        /// Cancels every registered scan, running or queued, and returns at once without waiting
        /// for any of them to stop.
        /// </summary>
        public StopAllScansResult StopAllScans(StopAllScansParameters parameters)
        {
            _logger.Debug($"Enter >>> {FullClassName}.StopAllScans()");

            lock (ScansInProgressLock)
            {
                foreach (ScanInProgress scanInProgress in ScansInProgress)
                {
                    scanInProgress.CancellationTokenSource.Cancel();
                }
            }

            _logger.Debug($"Exit  <<< {FullClassName}.StopAllScans()");

            return new StopAllScansResult();
        }

        /// <summary>
        /// Converts every row and hands the full list to the provider in one call; an empty Data
        /// still produces an empty list that gets saved.
        /// </summary>
        private void SaveCachedMetadata(IEnumerable<MetadataRow> metadata)
        {
            List<CachedMetadata> cachedMetadata = new List<CachedMetadata>();
            foreach (var metadataRow in metadata)
            {
                cachedMetadata.Add(ConvertToCachedMetadata(metadataRow));
            }

            _logger.Debug($"{FullClassName}.SaveCachedMetadata => save new metadata");
            _cachedMetadataProvider.SaveCachedMetadata(cachedMetadata);
        }

        /// <summary>
        /// Copies each known field only when the row has that key, leaving the rest at their
        /// defaults. The casts are direct, so a field holding another type throws
        /// InvalidCastException out of the scan, and a null IsInstalled, IsSuperseded or
        /// ReleaseDate throws NullReferenceException on unboxing.
        /// </summary>
        private CachedMetadata ConvertToCachedMetadata(MetadataRow metadataRow)
        {
            var cachedItem = new CachedMetadata();

            if (metadataRow.Fields.ContainsKey(MetadataRowFieldName.DataProviderType))
            {
                cachedItem.DataProviderType = (string)metadataRow.Fields[MetadataRowFieldName.DataProviderType];
            }

            if (metadataRow.Fields.ContainsKey(MetadataRowFieldName.Guid))
            {
                cachedItem.Guid = (string)metadataRow.Fields[MetadataRowFieldName.Guid];
            }

            if (metadataRow.Fields.ContainsKey(MetadataRowFieldName.Kb))
            {
                cachedItem.Kb = (string)metadataRow.Fields[MetadataRowFieldName.Kb];
            }

            if (metadataRow.Fields.ContainsKey(MetadataRowFieldName.FileUrl))
            {
                cachedItem.FileUrl = (string)metadataRow.Fields[MetadataRowFieldName.FileUrl];
            }

            if (metadataRow.Fields.ContainsKey(MetadataRowFieldName.InstallerFileNameList))
            {
                cachedItem.InstallerFileNameList = (string)metadataRow.Fields[MetadataRowFieldName.InstallerFileNameList];
            }

            if (metadataRow.Fields.ContainsKey(MetadataRowFieldName.Title))
            {
                cachedItem.Title = (string)metadataRow.Fields[MetadataRowFieldName.Title];
            }

            if (metadataRow.Fields.ContainsKey(MetadataRowFieldName.IsInstalled))
            {
                cachedItem.IsInstalled = (bool)metadataRow.Fields[MetadataRowFieldName.IsInstalled];
            }

            if (metadataRow.Fields.ContainsKey(MetadataRowFieldName.InstalledOn))
            {
                cachedItem.InstalledOn = (DateTime?)metadataRow.Fields[MetadataRowFieldName.InstalledOn];
            }

            if (metadataRow.Fields.ContainsKey(MetadataRowFieldName.Revision))
            {
                cachedItem.Revision = (string)metadataRow.Fields[MetadataRowFieldName.Revision];
            }

            if (metadataRow.Fields.ContainsKey(MetadataRowFieldName.SupersededUpdateIDs))
            {
                cachedItem.SupersededUpdateIDs = (List<string>)metadataRow.Fields[MetadataRowFieldName.SupersededUpdateIDs];
            }

            if (metadataRow.Fields.ContainsKey(MetadataRowFieldName.IsSuperseded))
            {
                cachedItem.IsSuperseded = (bool)metadataRow.Fields[MetadataRowFieldName.IsSuperseded];
            }

            if (metadataRow.Fields.ContainsKey(MetadataRowFieldName.ReleaseDate))
            {
                cachedItem.ReleaseDate = (DateTime)metadataRow.Fields[MetadataRowFieldName.ReleaseDate];
            }

            // The category is copied only when it is a non-null Guid, and it is stored as a string
            // in the default hyphenated format.
            if (metadataRow.Fields.ContainsKey(MetadataRowFieldName.UpdateCategoryGuid) &&
                metadataRow.Fields[MetadataRowFieldName.UpdateCategoryGuid] != null &&
                metadataRow.Fields[MetadataRowFieldName.UpdateCategoryGuid] is Guid)
            {
                cachedItem.ClassificationGuid = ((Guid?)metadataRow.Fields[MetadataRowFieldName.UpdateCategoryGuid])?.ToString();
            }

            return cachedItem;
        }

        /// <summary>
        /// Collects the distinct non-null string KB values from the result rows and stores the CVEs
        /// returned for them in CveList. Distinct uses ordinal, case-sensitive equality, so "KB1"
        /// and "kb1" count as two. Any failure is logged and swallowed, so the scan result is still
        /// returned, with CveList left as it was.
        /// </summary>
        private void AddCves(StartScanResult scanResult)
        {
            try
            {
                var kbList = scanResult.Data
                    .Where(p => p.Fields != null && p.Fields.ContainsKey(MetadataRowFieldName.Kb) &&
                                p.Fields[MetadataRowFieldName.Kb] != null && p.Fields[MetadataRowFieldName.Kb] is string)
                    .Select(p => p.Fields[MetadataRowFieldName.Kb] as string)
                    .Distinct()
                    .ToList();

                var cves = _cveManager.GetNewCvesAndSaveDelta(kbList);

                scanResult.CveList = cves.ToList();
            }
            catch (Exception ex)
            {
                _logger.Error($"{FullClassName}.AddCves => Adding CVE IDs failed. {ex.ToString()}");
            }
        }
    }
}
