using System;
using System.Collections.Generic;
using Castle.Windsor;
using MspPlatform.Contracts.Common.RegistryTools;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.ExtProcess;
using MspPlatform.Contracts.Logging;
using PME.Contracts.QueryManager;
using PME.Contracts.QueryManager.DataProviders;
using PME.Core.RegistryHandling;
using PME.Core.Wua;
using PME.Core.Logging;
using PME.Core.Configuration;
using PME.Core.RepositoryProviders.OomTroubleMakerPatternProvider;
using PME.QueryManager.Aggregators.WuaFeatureUpdatesAggregator;

namespace PME.QueryManager.DataProviders.WuaDataProvider
{
    /// <summary>
    /// Executes a separate WUA scan targeted at Feature Updates.
    /// This extended scan is used after normal scan attempts have failed to find Feature Updates.
    /// </summary>
    public class FeatureUpdatesExtendedScan
    {
        /// <summary>
        /// Used as the prefix of every log line from this class, so the logs keep the full
        /// namespace.
        /// </summary>
        private const string FullClassName = "PME.QueryManager.DataProviders.WuaDataProvider.FeatureUpdatesExtendedScan";
        private readonly IMspLog _logger;
        private readonly IExtProcess _extProcess;
        private readonly IWuaServiceWrapper _wuaServiceWrapper;
        private readonly IOomTroubleMakerPatternProvider _oomTroublemakerPatternProvider;
        private readonly IRegistryEntryUtils _registryUtility;
        private readonly IFeatureUpdatesPatternRepositoryProvider _featureUpdatesPatternRepositoryProvider;
        private readonly IOsUtility _osUtility;
        private readonly IPmeConfigProvider _pmeConfigProvider;

        /// <summary>
        /// From the WuaDataProvider; used to create new WuaDataProvider with identical search criteria
        /// </summary>
        public string SearchCriteria { get; set; }

        /// <summary>
        /// From the WuaDataProvider; used to create new WuaDataProvider with identical PM disabled
        /// </summary>
        public bool IsPmDisabled { get; set; }

        /// <summary>
        /// From the WuaDataProvider; used to create new WuaDataProvider with identical update source
        /// </summary>
        public string PreferredUpdateServices { get; set; }

        /// <summary>
        /// From the WuaDataProvider; used to create new WuaDataProvider with identical update source
        /// </summary>
        public bool SearchForUpdatesOnline { get; set; }

        /// <summary>
        /// From the WuaDataProvider; used to create new WuaDataProvider with identical locale
        /// </summary>
        public uint UserLocale { get; set; }

        /// <summary>
        /// From the WuaDataProvider; used to create new WuaDataProvider with identical history scanning ignore
        /// </summary>
        public bool IgnoreHistory { get; set; }

        /// <summary>
        /// From the WuaDataProvider; used to create new WuaDataProvider with identical WsusOnly setting
        /// </summary>
        public bool OnlyUseWsus { get; set; }

        /// <summary>
        /// From the WuaDataProvider; passed along to the new WuaDataProvider
        /// </summary>
        public IWuaProxy WuaProxy { get; set; } = new WuaProxy();

        /// <summary>
        /// Resolves the same dependencies the main constructor takes from the container, so both
        /// build identical scanners.
        /// </summary>
        public FeatureUpdatesExtendedScan(IWindsorContainer container) :
            this(
                container.Resolve<IMspLogT<MspLogTypePmeQueryManager>>(),
                container.Resolve<IExtProcess>(),
                container.Resolve<IWuaServiceWrapper>(),
                container.Resolve<IOomTroubleMakerPatternProvider>(),
                container.Resolve<IRegistryEntryUtils>(),
                container.Resolve<IFeatureUpdatesPatternRepositoryProvider>(),
                container.Resolve<IOsUtility>(),
                container.Resolve<IPmeConfigProvider>())
        { }

        /// <summary>
        /// Stores the dependencies without checks; all of them are handed on to the nested
        /// WuaDataProvider built for the scan.
        /// </summary>
        public FeatureUpdatesExtendedScan(
            IMspLog logger, 
            IExtProcess extProcess, 
            IWuaServiceWrapper wuaServiceWrapper, 
            IOomTroubleMakerPatternProvider oomTroublemakerPatternProvider,
            IRegistryEntryUtils registryUtility,
            IFeatureUpdatesPatternRepositoryProvider featureUpdatesPatternRepositoryProvider,
            IOsUtility osUtility,
            IPmeConfigProvider pmeConfigProvider)
        {
            _logger = logger;
            _extProcess = extProcess;
            _wuaServiceWrapper = wuaServiceWrapper;
            _oomTroublemakerPatternProvider = oomTroublemakerPatternProvider;
            _registryUtility = registryUtility;
            _featureUpdatesPatternRepositoryProvider = featureUpdatesPatternRepositoryProvider;
            _osUtility = osUtility;
            _pmeConfigProvider = pmeConfigProvider;
        }

        /// <summary>
        /// Checks whether the Feature Update Extended Scan should be executed.
        /// </summary>
        /// <returns>true if the preliminary scan found no FU and the extended scan applies; otherwise, false</returns>
        public bool CheckApplicability(IEnumerable<WuaMetadataRow> existingRows)
        {
            // skip scan if system is older than Windows 10 and return originally scanned list
            if (!_osUtility.IsWin10OrLater())
            {
                // Returning false leaves the rows from the regular scan as the only result.
                _logger.Debug($"{FullClassName}.CheckApplicability => skipping extended scan, not Win10+");
                return false;
            }

            // Clean up previous scan attempt if exists due to unexpected exit caused by platform scan failure.
            CleanPreviousAttempt();

            // check if WUA is configured for 'extended' FU scan; if so, skip
            RegistryEntry regEntryBranchingReadinessLevel = new RegistryEntry(
                RegistryEntryHive.LocalMachine,
                @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate",
                "BranchReadinessLevel",
                RegistryEntryDataType.DWord);
            // GetData can return null or a non-int value; either case means the policy is not set
            // and the scan goes ahead.
            var dataBranchingReadiness = _registryUtility.GetData(regEntryBranchingReadinessLevel);
            if (dataBranchingReadiness != null && (dataBranchingReadiness is int))
            {
                int intBranchingReadiness = (int)dataBranchingReadiness;
                // 16 is the same value ConfigureRegistry writes, so finding it means the policy is
                // already in the state the extended scan would set.
                if (intBranchingReadiness == 16)
                {
                    _logger.Debug($"{FullClassName}.CheckApplicability => skipping extended scan, " +
                        $"WUA has already been configured for 'extended' scan ({dataBranchingReadiness})");
                    return false;
                }
            }

            // check if FU has already been found in the preliminary scan; if so, skip
            foreach (var row in existingRows)
            {
                // One Feature Update in the regular results is enough to skip the scan; an empty
                // row list leads to true.
                if (_featureUpdatesPatternRepositoryProvider.IsFeatureUpdate(row.UpdateCategoryGuid.ToString(), row.Title))
                {
                    _logger.Debug($"{FullClassName}.CheckApplicability => Found Feature Update record in regular WUA scan, skipping extended FU scan.");
                    return false;
                }
            }

            // Reached only on Windows 10 or later, with the policy not yet at 16 and no Feature
            // Update among the rows.
            return true;
        }

        /// <summary>
        /// Executes the Feature Update Extended Scan.
        /// </summary>
        /// <returns>WuaMetadataRow object if FU was found; otherwise, null</returns>
        public WuaMetadataRow GetData(DataProviderContext context)
        {
            // Stays null when the scan throws or finds nothing, and null is what the caller gets
            // in both cases.
            WuaMetadataRow matchingRow = null;
            _logger.Debug($"{FullClassName}.GetData => ------ start FU Extended Scan ------");

            // Clean up previous scan attempt if exists due to unexpected exit caused by platform scan failure.
            CleanPreviousAttempt();

            // backup registry
            RegistryBackupProvider registryBackupProvider = new RegistryBackupProvider(_logger, @"FeatureUpdatesExtendedScan", _registryUtility);
            // The backup must list exactly the values ConfigureRegistry writes, or a changed value
            // would survive the restore.
            List<RegistryEntry> regEntries = GetRegistryEntries();
            // Backing up before the try block means an exception here skips both the configuration
            // and the restore.
            registryBackupProvider.BackupRegistry(regEntries);

            // restore the registry in 'finally' block, so it gets restored even if an exception is thrown
            try
            {
                // configure registry
                ConfigureRegistry();

                // run extended FU scan
                matchingRow = RunExtendedWuaScan(context);
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so callers only ever see a row or null.
                _logger.Error($"{FullClassName}.GetData => error: {ex}");
            }
            finally
            {
                // restore registry
                registryBackupProvider.RestoreRegistry();
            }

            string result = matchingRow == null ? "FU not found" : "FU found";
            _logger.Debug($"{FullClassName}.GetData => ------ finish FU Extended Scan ------, result: {result}");
            return matchingRow;
        }

        /// <summary>
        /// Keep this list in step with ConfigureRegistry: every value written there must be backed
        /// up here.
        /// </summary>
        private List<RegistryEntry> GetRegistryEntries()
        {
            return new List<RegistryEntry> {
                new RegistryEntry(
                RegistryEntryHive.LocalMachine,
                @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate",
                "BranchReadinessLevel",
                RegistryEntryDataType.DWord),
                new RegistryEntry(
                RegistryEntryHive.LocalMachine,
                @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate",
                "DeferFeatureUpdatesPeriodInDays",
                RegistryEntryDataType.DWord)
            };
        }

        /// <summary>
        /// Writes the policy values only; RunExtendedWuaScan reads the results, and GetData
        /// restores the previous values afterwards.
        /// </summary>
        private void ConfigureRegistry()
        {
            _logger.Info($"{FullClassName}.ConfigureRegistry => configuring registry for Feature Update Extended Scan");
            RegistryEntry regEntryBranchingReadinessLevel = new RegistryEntry(
                RegistryEntryHive.LocalMachine,
                @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate",
                "BranchReadinessLevel",
                RegistryEntryDataType.DWord);
            RegistryEntry regEntryDelayDays = new RegistryEntry(
                RegistryEntryHive.LocalMachine,
                @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate",
                "DeferFeatureUpdatesPeriodInDays",
                RegistryEntryDataType.DWord);
            // The third argument is passed as true for both writes.
            _registryUtility.SetData(regEntryBranchingReadinessLevel, 16, true);
            // A zero deferral goes with the readiness level written above.
            _registryUtility.SetData(regEntryDelayDays, 0, true);
        }

        /// <summary>
        /// Returns the first row the pattern repository classes as a Feature Update; any other rows
        /// the scan finds are dropped.
        /// </summary>
        private WuaMetadataRow RunExtendedWuaScan(DataProviderContext context)
        {
            try
            {
                _logger.Debug($"{FullClassName}.RunExtendedWuaScan => running Feature Update Extended Scan");
                WuaDataProvider fuWuaExtendedDataProvider = GetWuaDataProvider();
                var scanResult = fuWuaExtendedDataProvider.GetResult(context);
                // The "as" cast yields null if Data is not a row sequence; the foreach then
                // throws, and the catch below turns that into a null result.
                var updates = scanResult.Data as IEnumerable<WuaMetadataRow>;
                foreach (WuaMetadataRow row in updates)
                {
                    if (_featureUpdatesPatternRepositoryProvider.IsFeatureUpdate(row.UpdateCategoryGuid.ToString(), row.Title))
                    {
                        return row;
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged here, not rethrown, so GetData's own catch never sees scan errors.
                _logger.Error($"{FullClassName}.RunExtendedWuaScan => error: {ex}");
            }
            return null;
        }

        /// <summary>
        /// Copies the caller's search settings so the nested scan differs from the normal one only
        /// by the registry policy in force.
        /// </summary>
        private WuaDataProvider GetWuaDataProvider()
        {
            // OomFailSafe, superseded updates and file URLs are turned off, and Nested is set, for
            // this inner scan only.
            return new WuaDataProvider("FeatureUpdateExtendedScan", _logger, _extProcess, _wuaServiceWrapper, _oomTroublemakerPatternProvider, _registryUtility, _pmeConfigProvider, _featureUpdatesPatternRepositoryProvider, _osUtility)
            {
                SearchCriteria = SearchCriteria,
                OomFailSafe = false,
                IsPmDisabled = IsPmDisabled,
                PreferredUpdateServices = PreferredUpdateServices,
                IncludePotentiallySupersededUpdates = false,
                SearchForUpdatesOnline = SearchForUpdatesOnline,
                UserLocale = UserLocale,
                IgnoreHistory = IgnoreHistory,
                WuaProxy = WuaProxy,
                OnlyUseWsus = OnlyUseWsus,
                WithoutFileUrls = true,
                Nested = true
            };
        }

        /// <summary>
        /// Clean up previous scan attempt if exists due to unexpected exit caused by platform scan failure.
        /// </summary>
        private void CleanPreviousAttempt()
        {
            // Any failure is only logged, so a bad backup store never stops the scan from running.
            try
            {
                // Uses the same store name as GetData, so this finds what an interrupted GetData
                // left behind.
                var registryBackupProvider = new RegistryBackupProvider(_logger, @"FeatureUpdatesExtendedScan", _registryUtility);
                if (registryBackupProvider.StoreExists())
                {
                    registryBackupProvider.RestoreRegistry();
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"{FullClassName}.CleanPreviousAttempt => error in checking previous scan attempt {ex}");
            }
        }
    }
}
