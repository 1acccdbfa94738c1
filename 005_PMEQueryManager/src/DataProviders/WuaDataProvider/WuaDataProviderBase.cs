/*
 * Shared plumbing for the WUA-based data providers: preparing the Windows Update service before a
 * scan, reading update history, and undoing service changes afterwards. A derived provider calls
 * CheckWuaServiceStatus before scanning and RestoreAndUpdateWua after it, while GetPatchHistory
 * turns a WUApiLib searcher's history into record lists keyed by update ID. The settable flags
 * change what happens: IgnoreHistory skips history, IsPmDisabled reduces service handling to a
 * warning, and OnlyUseWsus leaves WSUS entries in place.
 */
using System;
using System.Collections.Generic;
using MspPlatform.Contracts.Logging;
using PME.Core.Wua;
using PME.Core.Configuration;
using System.Linq;

namespace PME.QueryManager.DataProviders.WuaDataProvider
{
    public class WuaDataProviderBase
    {
        protected readonly IMspLog _logger;
        protected readonly IWuaServiceWrapper _wuaServiceWrapper;
        protected readonly IPmeConfigProvider _pmeConfigProvider;
        private const string ClassName = "WuaDataProviderBase";

        /// <summary>
        /// When force WUA detection. In this case the interactive WUA Agent is the only source of the Update History.
        /// </summary>
        public bool IgnoreHistory { get; set; }

        /// <summary>
        /// From the WuaDataProvider
        /// </summary>
		public bool IsPmDisabled { get; set; }

        /// <summary>
        /// From the WuaDataProvider
        /// </summary>
        public bool OnlyUseWsus { get; set; }

        /// <summary>
        /// Must be set from the parent WuaDataProvider
        /// </summary>
        public uint UserLocale { get; set; } = 1033;

        public WuaDataProviderBase(IMspLog logger, IWuaServiceWrapper wuaServiceWrapper, IPmeConfigProvider pmeConfigProvider)
        {
            _logger = logger;
            _wuaServiceWrapper = wuaServiceWrapper;
            _pmeConfigProvider = pmeConfigProvider;
        }

        /// <summary>
        /// Never returns null. Ignored history, a count of zero or less, a null collection or a
        /// caught exception all return the map as filled so far, so callers get at worst an empty
        /// or partial map.
        /// </summary>
        protected Dictionary<string, List<UpdateHistoryRecord>> GetPatchHistory(WUApiLib.IUpdateSearcher searcher)
        {
            _logger.Debug("Enter >>> WuaDataProviderBase.GetPatchHistory()");

            Dictionary<string, List<UpdateHistoryRecord>> patchHistory = new Dictionary<string, List<UpdateHistoryRecord>>();

            if (IgnoreHistory)
            {
                _logger.Info("Patch history is ignored.");
                return patchHistory;
            }

            try
            {
                _logger.Info("Calling WUApiLib.IUpdateSearcher.GetTotalHistoryCount()");
                int totalHistoryCount = searcher.GetTotalHistoryCount();
                _logger.Info($"WUApiLib.IUpdateSearcher.GetTotalHistoryCount returned {totalHistoryCount}");

                // Returning here means QueryHistory is never called with a zero or negative
                // length.
                if (totalHistoryCount <= 0)
                {
                    return patchHistory;
                }

                _logger.Info("Calling WUApiLib.IUpdateSearcher.QueryHistory()");
                // Reads the whole history in one call, from index 0 for totalHistoryCount entries.
                WUApiLib.IUpdateHistoryEntryCollection historyEntries = searcher.QueryHistory(0, totalHistoryCount);

                _logger.Info($"WUApiLib.IUpdateSearcher.QueryHistory returned {historyEntries?.Count} items");

                int skippedCount = 0;

                if (historyEntries != null)
                {
                    foreach (WUApiLib.IUpdateHistoryEntry historyEntry in historyEntries)
                    {
                        // Invalid entries are only counted here, and the total is logged once
                        // after the loop.
                        if (!ValidateHistoryRecord(historyEntry))
                        {
                            skippedCount++;
                            //Not logging for every record - too much.
                            continue;
                        }
                        UpdateHistoryRecord record = new UpdateHistoryRecord
                        {
                            DateUtc = historyEntry.Date,
                            ResultCode = historyEntry.ResultCode
                        };
                        
                        // Entries sharing an UpdateID are appended in the order QueryHistory
                        // returns them, so two entries for one ID give one key with a two-item
                        // list.
                        if (patchHistory.ContainsKey(historyEntry.UpdateIdentity.UpdateID))
                        {
                            patchHistory[historyEntry.UpdateIdentity.UpdateID].Add(record);
                        }
                        else
                        {
                            List<UpdateHistoryRecord> recordList = new List<UpdateHistoryRecord> { record };
                            patchHistory.Add(historyEntry.UpdateIdentity.UpdateID, recordList);
                        }
                    }
                }
                if(skippedCount > 0)
                {
                    _logger.Debug($@"{nameof(GetPatchHistory)} => Skipping [{skippedCount}] record(s) with incomplete data.");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error when getting patch history", ex);
            }

            _logger.Debug($"Exit  <<< {ClassName}.GetPatchHistory(), returns {patchHistory.Count} items");
            return patchHistory;
        }

        /// <summary>
        /// Rejects an entry whose identity is missing, whose UpdateID equals Guid.Empty's string
        /// form, or whose ResultCode or Date getter throws. Every check runs even after one fails.
        /// Each property is read inside its own try so a throwing getter marks the entry invalid
        /// instead of ending GetPatchHistory's loop in its outer catch.
        /// </summary>
        private bool ValidateHistoryRecord(WUApiLib.IUpdateHistoryEntry history)
        {
            bool valid = true;
            if (history.UpdateIdentity == null)
            {
                valid = false; //Rare, but can happen (bug in WUA?). See Case 114168
            }
            // The null-conditional keeps a null identity from throwing here; such an entry is
            // already marked invalid.
            string updateId = history.UpdateIdentity?.UpdateID;
            if(updateId == Guid.Empty.ToString())
            {
                valid = false; //Rare, but can happen (bug in WUA?). See Case 114168
            }
            try
            {
                var _ = history.ResultCode;
            }
            catch (Exception)
            {
                valid = false; //Rare, but can happen (bug in WUA?). See Case 114168
            }

            try
            {
                var _ = history.Date;
            }
            catch (Exception)
            {
                valid = false; //Rare, but can happen (bug in WUA?). See Case 114935
            }
            return valid;
        }

        /// <summary>
        /// When PM is disabled this only warns about a disabled service and changes nothing.
        /// Otherwise it sets a disabled service to auto start and applies the access settings. It
        /// then restarts the service once, and only if those settings or the WSUS cleanup reported
        /// a change.
        /// </summary>
        protected void CheckWuaServiceStatus()
        {
            if (IsPmDisabled)
            {
                // Patch Manager service is disabled, we should not intervene but just warn the user.
                // In this case we can use only the WUA Agent.
                if (this._wuaServiceWrapper.IsServiceDisabled() == true)
                {
                    this._logger.Warn("===> Wua service is disabled by the user, cannot obtain WUA patches. <===");
                }
                return; // No more operations in this function
            }

            if (this._wuaServiceWrapper.IsServiceDisabled() == true)
                this._wuaServiceWrapper.SetServiceAutoStart();

            // update WUA configurations
            bool isConfigChanged = false;
            // The flag set here is OR-ed with the WSUS result below, so either change leads to the
            // single restart.
            _wuaServiceWrapper.ApplyWindowsUpdateAccessSettings(out isConfigChanged);

            // check Pme config
            if (!OnlyUseWsus)
            {
                // The config is read only when WSUS entries may be removed; OnlyUseWsus skips both
                // the read and the removal.
                PmeConfig pmeConfig = GetPmeConfiguration();

                // remove WSUS settings
                bool wsusConfigChanged = false;

                if (pmeConfig.RemoveWsusEntries)
                    this._wuaServiceWrapper.RemoveWsusEntries(out wsusConfigChanged);

                isConfigChanged |= wsusConfigChanged;
            }

            // Apply net configuration changes
            if (isConfigChanged)
            {
                _wuaServiceWrapper.RestartWuaService();
            }
        }

        /// <summary>
        /// Never throws: a read failure is logged and a default PmeConfig is returned, so that
        /// object's RemoveWsusEntries value decides the cleanup.
        /// </summary>
        private PmeConfig GetPmeConfiguration()
        {
            try
            {
                return _pmeConfigProvider.ReadConfiguration();
            }
            catch (Exception ex)
            {
                _logger.Error($"{nameof(WuaDataProviderBase)}.{nameof(GetPmeConfiguration)} => reading PME config failed. Returning default configuration. {ex}");
                return new PmeConfig();
            }
        }

        /// <summary>
        /// Counterpart to CheckWuaServiceStatus, meant to run after the scan: it restores the
        /// access settings and then updates the last-success detect time in the registry.
        /// </summary>
        protected void RestoreAndUpdateWua()
        {
            _wuaServiceWrapper.RestoreWindowsUpdateAccessSettings();
            _wuaServiceWrapper.UpdateLastSuccessTimeDetectInRegistry();
        }
    }
}
