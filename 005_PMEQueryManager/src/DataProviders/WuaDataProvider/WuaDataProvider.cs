/*
 * Scans a machine for Windows updates through the Windows Update Agent COM API, running the search
 * itself in a separate process and turning each found update into a metadata row. In the host,
 * GetResult may temporarily lift a registry policy that blocks internet update locations and
 * checks the update service. It then hands typeof(WuaDataProvider) and a parameter dictionary to
 * the external process runner; on that side RunFromExtProcess rebuilds the settings, searches and
 * converts the results. If the child reports an out-of-memory failure and the fail-safe is on, the
 * host guesses a troublemaker update and runs two narrower scans, merging them with the first one.
 * An optional feature-updates extended scan can add one more row, and a finally block restores the
 * policy value and calls the base RestoreAndUpdateWua.
 */
using Castle.Windsor;
using FileCacheServiceAgent.Interface.Client;
using MspPlatform.Common.Configuration;
using MspPlatform.Common.RegistryTools;
using MspPlatform.Common.Utility;
using MspPlatform.Contracts.Common.RegistryTools;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.ExtProcess;
using MspPlatform.Contracts.Logging;
using MspPlatform.ExtProcessWrapper;
using MspPlatform.Logging;
using PME.Contracts.Common;
using PME.Contracts.QueryManager;
using PME.Contracts.QueryManager.DataProviders;
using PME.Contracts.QueryManager.WorkflowConfiguration;
using PME.Core;
using PME.Core.Configuration;
using PME.Core.Logging;
using PME.Core.RepositoryProviders.OomTroubleMakerPatternProvider;
using PME.Core.Wua;
using PME.Core.WsusProductsLookup;
using PME.QueryManager.Aggregators.WuaFeatureUpdatesAggregator;
using PME.QueryManager.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using WUApiLib;

namespace PME.QueryManager.DataProviders.WuaDataProvider
{
    /// <summary>
    /// Implementation of the Windows Update Agent (WUA) integration.
    /// Also known as WUA (MS Update agent client) 3.0.
    /// </summary>
    public class WuaDataProvider : WuaDataProviderBase, IDataProvider, IWorkflowElement, IExtProcessRunner
    {
        /// <summary>
        /// Defines which steps of the ext process should be executed
        /// </summary>
        private enum Steps
        {
            /// <summary>
            /// The Step entry of the parameter dictionary carries one of these values. RegularScan
            /// is a full search that also collects file URLs. FailSafe is used for both narrowed
            /// scans of the out-of-memory recovery; it skips file URLs and builds rows with the
            /// last WuaMetadataRow argument set to true.
            /// </summary>
            RegularScan = 0,
            FailSafe = 1
        }

        /// <summary>
        /// This is the data the child process hands back through RunExtProc. A non-empty
        /// OomException means the child ran out of memory while collecting file URLs. In that case
        /// Updates still holds every converted row, but only the rows before the failing update
        /// have URLs.
        /// </summary>
        protected class WuaScanResult
        {
            public IEnumerable<WuaMetadataRow> Updates { get; set; }
            public string OomException { get; set; }
            public IList<string> Warnings { get; set; }
        }

        /// <summary>
        /// Holds the raw COM update objects and the formatted WUA warnings inside the child
        /// process, before they are converted into rows.
        /// </summary>
        protected class WuaSearchResult
        {
            public List<IUpdate> Updates { get; set; }
            public List<string> Warnings { get; set; }
        }

        #region Private members

        /// <summary>
        /// Runs every scan step in a separate process and is also passed to the extended scan.
        /// </summary>
        private readonly IExtProcess _extProcess;
        /// <summary>
        /// Picks the troublemaker from candidates built out of the first-pass rows, and is
        /// forwarded to the extended scan.
        /// </summary>
        private readonly IOomTroubleMakerPatternProvider _oomTroublemakerPatternProvider;
        /// <summary>
        /// Reads and writes the update policy DWORD used by BypassWsusGpo and RestoreWsusGpo.
        /// </summary>
        private readonly IRegistryEntryUtils _registryUtility;
        private readonly IFeatureUpdatesPatternRepositoryProvider _featureUpdatesPatternRepositoryProvider;
        private readonly IOsUtility _osUtility;

        #endregion

        #region Properties

        // Constant strings
        private const string FullClassName = "PME.QueryManager.DataProviders.WuaDataProvider.WuaDataProvider";
        /// <summary>
        /// This dictionary key selects the Steps value in the child. When the key is absent,
        /// RunFromExtProcess falls back to RegularScan.
        /// </summary>
        private const string StepLabel = "Step";

        /// <summary>
        /// https://msdn.microsoft.com/en-us/library/windows/desktop/aa386526(v=vs.85).aspx
        /// </summary>
        public string SearchCriteria { get; set; } = "IsInstalled=0 AND AutoSelectOnWebSites=0 or IsInstalled=0 AND AutoSelectOnWebSites=1 or IsInstalled=1 AND AutoSelectOnWebSites=0 or IsInstalled=1 AND AutoSelectOnWebSites=1";

        /// <summary>
        /// https://msdn.microsoft.com/en-us/library/windows/desktop/aa386099(v=vs.85).aspx
        /// </summary>
        public string PreferredUpdateServices { get; set; } =
            "7971f918-a847-4430-9279-4a52d1efe18d,9482f4b4-e343-43b6-b170-9a65bc822c77,3da21691-e39d-4da6-8a4b-b43877bcb1b7";

        /// <summary>
        /// https://msdn.microsoft.com/en-us/library/windows/desktop/aa386857(v=vs.85).aspx
        /// </summary>
        public bool IncludePotentiallySupersededUpdates { get; set; } = true;

        /// <summary>
        /// https://msdn.microsoft.com/en-us/library/windows/desktop/aa386876(v=vs.85).aspx#Search
        /// </summary>
        public bool SearchForUpdatesOnline { get; set; } = true;

        /// <summary>
        /// Creates the update session and reports whether WSUS is in use. The same instance is
        /// handed to the extended scan, so replacing it affects both.
        /// </summary>
        public IWuaProxy WuaProxy { get; set; } = new WuaProxy();

        #endregion

        #region Constructors

        /// <summary>
        /// Builds the whole dependency graph by hand, giving each dependency its own logger, and
        /// fixes the name to "WuaDataProvider".
        /// </summary>
        public WuaDataProvider() :
            this("WuaDataProvider",
                new MspLogT<MspLogTypePmeQueryManager>(),
                new ExtProcess(new MspLogT<MspLogTypeExtProcess>()),
                new WuaServiceWrapper(
                    new MspLogT<MspLogTypePmeQueryManager>(),
                    new ServiceUtility(
                        new MspLogT<MspLogTypePmeQueryManager>(),
                        new RegistryUtility(new MspLogT<MspLogTypePmeQueryManager>())),
                    new RegistryUtility(new MspLogT<MspLogTypePmeQueryManager>()),
                    new WuaProxy()),
                new OomTroubleMakerPatternProvider(
                    new MspLogT<MspLogTypePmeQueryManager>(),
                    new DownloadUtility(
                        new MspLogT<MspLogTypeDownloadUtility>(),
                        new UpdateService(new MspLogT<MspLogTypeDownloadUtility>())),
                    new OsUtility(),
                    new WsusProductsLookup(new MspLogT<MspLogTypePmeQueryManager>(), new OsUtility()),
                    new FileIoUtility(new MspLogT<MspLogTypePmeQueryManager>())),
                new RegistryEntryUtils(new MspLogT<MspLogTypePmeQueryManager>()),
                new PmeConfigProvider(new MspLogT<MspLogTypePmeQueryManager>()),
                new FeatureUpdatesPatternRepositoryProvider(
                    new MspLogT<MspLogTypePmeQueryManager>(),
                    new DownloadUtility(
                        new MspLogT<MspLogTypeDownloadUtility>(),
                        new UpdateService(new MspLogT<MspLogTypePmeQueryManager>())),
                    new FileIoUtility(new MspLogT<MspLogTypePmeQueryManager>())),
                new OsUtility())
        {
        }

        /// <summary>
        /// Resolves each dependency from the container, so any resolution failure surfaces from
        /// this constructor. The name is again fixed to "WuaDataProvider".
        /// </summary>
        public WuaDataProvider(IWindsorContainer container) :
            this("WuaDataProvider",
                container.Resolve<IMspLogT<MspLogTypePmeQueryManager>>(),
                container.Resolve<IExtProcess>(),
                container.Resolve<IWuaServiceWrapper>(),
                container.Resolve<IOomTroubleMakerPatternProvider>(),
                container.Resolve<IRegistryEntryUtils>(),
                container.Resolve<IPmeConfigProvider>(),
                container.Resolve<IFeatureUpdatesPatternRepositoryProvider>(),
                container.Resolve<IOsUtility>())
        {
        }

        /// <summary>
        /// The logger, service wrapper and config provider go to the base class, which exposes them
        /// as _logger, _wuaServiceWrapper and _pmeConfigProvider for use below. No argument is
        /// checked for null here.
        /// </summary>
        public WuaDataProvider(string name, IMspLog logger, IExtProcess extProcess, IWuaServiceWrapper wuaServiceWrapper,
            IOomTroubleMakerPatternProvider oomTroublemakerPatternProvider, IRegistryEntryUtils registryUtility, IPmeConfigProvider pmeConfigProvider,
            IFeatureUpdatesPatternRepositoryProvider featureUpdatesPatternRepositoryProvider, IOsUtility osUtility)
            : base(logger, wuaServiceWrapper, pmeConfigProvider)
        {
            // Name is also sent to the child, so log and audit lines on both sides carry the same
            // provider name.
            Name = name;

            _extProcess = extProcess;
            _oomTroublemakerPatternProvider = oomTroublemakerPatternProvider;
            _registryUtility = registryUtility;
            _featureUpdatesPatternRepositoryProvider = featureUpdatesPatternRepositoryProvider;
            _osUtility = osUtility;
        }

        #endregion

        #region IDataProvider

        /// <summary>
        /// Name of the data provider. Will be displayed in logs, audit, and as the ReferenceSource value
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Forwarded to the child and read back there; GetResult itself does not check it.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Providers with the smaller value will run first.
        /// F.e. if you have MBSA and WUA providers, then MBSA should have smaller value, it'll run first and provide more accurate value for the 'IsSuperseded' field.
        /// </summary>
        public int Priority { get; set; }

        /// <summary>
        /// Should the system run an extra scan on OOM (to eliminate troublemaker)?
        /// </summary>
        public bool OomFailSafe { get; set; }

        /// <summary>
        /// When true, the child returns right after building rows. That skips the file-URL pass,
        /// which is the only place an out-of-memory error is caught and reported back, so no
        /// fail-safe can start.
        /// </summary>
        public bool WithoutFileUrls { get; set; }

        /// <summary>
        /// Runs the extended feature-update search after the regular scan, except in Hybrid mode.
        /// This setting is not forwarded to the child.
        /// </summary>
        public bool FeatureUpdatesExtendedScanFeatureEnabled { get; set; }

        /// <summary>
        /// When true, WriteAudit returns without writing anything.
        /// </summary>
        public bool Nested { get; set; }

        /// <summary>
        /// Gets the scan results.
        /// </summary>
        /// <returns>Data provider's result</returns>
        /// <exception cref="System.InvalidOperationException">Wraps any exception from the external process runner.</exception>
        /// <exception cref="PME.Core.Pme005WuaTimesOutException">All actions:
        /// https://techcommunity.microsoft.com/t5/Windows-Update/BITS-and-general-connection-and-handshake-timeout/td-p/135614
        /// Error code: w32tm /stripchart /computer:time.windows.com /dataonly /samples:3
        /// ProtocolHandler.Timeout
        ///     If you checked permissions and settings and WU still get stuck, then you may need to fix the proxy configuration.
        ///     https://stackoverflow.com/a/17231742/555937
        ///     'winhttp reset proxy; winhttp set proxy'
        ///     Also 'netsh winhttp import proxy source=ie' in individual cases.
        /// </exception>
        /// <exception cref="System.OutOfMemoryException">WUA can throw this exception time to time. It should be handled on the Manager side.</exception>
        public DataProviderResult GetResult(DataProviderContext context)
        {
            // Modes other than WuaOnly, Online and Hybrid return an empty result without touching
            // the registry or the update service.
            if (context.DetectionMode != DetectionMode.WuaOnly && 
                context.DetectionMode != DetectionMode.Online && 
                context.DetectionMode != DetectionMode.Hybrid)
            {
                // This return comes before the try block, so neither the policy restore nor
                // RestoreAndUpdateWua runs for skipped modes.
                _logger.Info($"{FullClassName}.GetResult => {Name} is not executed in {context.DetectionMode} detection mode");
                return new DataProviderResult();
            }

            _logger.Debug($"Enter >>> {FullClassName}.GetResult()");

            // Set to 1 only when BypassWsusGpo changed the policy from 1 to 0. It is declared
            // outside the try so the finally block still sees it if the service check or the scan
            // throws.
            var doNotConnectFlag = 0;
            try
            {
                // The policy is lifted before the service check and the scan, so the search runs
                // with the changed value in place.
                BypassWsusGpo(ref doNotConnectFlag);
                CheckWuaServiceStatus();

                // Exceptions from the child (timeout, disk, permission, out-of-memory) are not
                // caught here. They reach the caller after the finally block has run.
                var wuaScanResult = GetData_RegularScan(context.CancellationToken);
                // The rows are copied into a list so that the feature-update row can be appended.
                var rows = wuaScanResult.Updates.ToList();

                try
                {
                    // The extended scan never runs in Hybrid mode, even when the feature is
                    // enabled.
                    if (FeatureUpdatesExtendedScanFeatureEnabled && context.DetectionMode != DetectionMode.Hybrid)
                    {
                        _logger.Debug($"{FullClassName}.GetResult => Feature Updates Extended Scan is enabled");
                        // The existing rows are passed so that the applicability check can look at
                        // what the regular scan already found.
                        var featureRecord = GetData_FeatureUpdateExtendedScan(context, rows);
                        if (featureRecord != null)
                        {
                            _logger.Trace($"{FullClassName}.GetResult => found 1 record by Feature Updates Extended Scan: [{featureRecord.Guid}] {featureRecord.Title}");
                            rows.Add(featureRecord);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure of the extended scan is only logged; the regular scan result is
                    // still returned.
                    _logger.Error($"Exception in Feature Updates Extended Scan: {ex.Message}", ex);
                }

                _logger.Debug($"Exit  <<< {FullClassName}.GetResult(), returns {rows?.ToList().Count} items");

                // The third argument is always an empty sequence from this provider.
                var result = new DataProviderResult(rows, wuaScanResult.Warnings, Enumerable.Empty<string>());
                // Auditing happens before returning, and WriteAudit catches its own errors, so it
                // cannot fail the scan.
                WriteAudit(result);
                return result;
            }
            finally
            {
                // A value lifted earlier is restored even if the setting was turned off since.
                RestoreWsusGpo(doNotConnectFlag);
                // Runs after the policy restore on every path past the mode check, including paths
                // that throw.
                RestoreAndUpdateWua();
            }
        }

        #endregion

        #region GetDataType

        /// <summary>
        /// Makes up to three child runs. For example, say the first pass returns rows A, B and T
        /// with an out-of-memory error, and T is named the troublemaker and supersedes A. Step 2
        /// searches only UpdateID='B' and step 3 searches only UpdateID='T'. The merge then yields
        /// B and T, and A is appended from the first pass because neither narrower scan returned
        /// its GUID.
        /// </summary>
        private WuaScanResult GetData_RegularScan(CancellationToken cancellationToken)
        {
            _logger.Trace($"{FullClassName}.GetData => running Step 1");
            var extProcessInputParams = GetExtProcessInputParamsRegularScan();
            var wuaScanResult = RunWuaScanInExtProcess(extProcessInputParams, cancellationToken);

            // Take action if exception is typed: PME010_WuaScanEndedWithOutOfMemory
            if (string.IsNullOrEmpty(wuaScanResult.OomException))
            {
                // With no out-of-memory report, the first pass is returned as is, file URLs
                // included.
                return wuaScanResult;
            }

            // Every first-pass row becomes a candidate. CreateOomCandidate sets Size to 0 for each
            // one.
            var candidates = wuaScanResult.Updates.Select(CreateOomCandidate);
            var troublemakerId = _oomTroublemakerPatternProvider.GuessOomTroublemaker(candidates);

            // The fail-safe needs both the setting enabled and a guessed troublemaker. Otherwise a
            // plain OutOfMemoryException is raised, carrying the child's exception text as its
            // message.
            if (!OomFailSafe || troublemakerId == null)
            {
                _logger.Debug($"{FullClassName}.GetData => Failing WUA scan, couldn't run fail-safe action." +
                              $"OomFailSafe=[{OomFailSafe}], troublemaker=[{troublemakerId}] ");
                throw new OutOfMemoryException(wuaScanResult.OomException);
            }

            _logger.Trace($"{FullClassName}.GetData => running Step 2, troublemaker: {troublemakerId}");
            // Step 2 rescans everything except the troublemaker and the updates it supersedes.
            extProcessInputParams = GetExtProcessInputParamsExcludingTroublemaker(wuaScanResult, troublemakerId);
            var wuaScanResultExcludingTroublemaker = RunWuaScanInExtProcess(extProcessInputParams, cancellationToken);

            _logger.Trace($"{FullClassName}.GetData => running Step 3, troublemaker: {troublemakerId}");
            extProcessInputParams = GetExtProcessInputParamsOnlyTroublemaker(troublemakerId);
            // Step 3 rescans the troublemaker alone.
            var wuaScanResultTroublemakerOnly = RunWuaScanInExtProcess(extProcessInputParams, cancellationToken);

            // Merge the results
            var rows = wuaScanResultExcludingTroublemaker.Updates.ToList();
            // Rows from step 2 come first, then rows from step 3, with no de-duplication between
            // the two.
            rows.AddRange(wuaScanResultTroublemakerOnly.Updates);
            // First-pass rows are added only for GUIDs that neither narrower scan returned, such
            // as the updates the troublemaker supersedes.
            foreach (var update in wuaScanResult.Updates)
            {
                if (!rows.Any(x => x.Guid.Equals(update.Guid)))
                {
                    rows.Add(update);
                }
            }

            // Merge warnings
            var warnings = wuaScanResult.Warnings.ToList();
            // Only step 2 warnings are merged in, and any text already present is skipped.
            // Warnings from the troublemaker-only scan are not added.
            foreach (var warning in wuaScanResultExcludingTroublemaker.Warnings)
            {
                if (!warnings.Contains(warning))
                {
                    warnings.Add(warning);
                }
            }

            // The merged result leaves OomException unset.
            return new WuaScanResult { Updates = rows, Warnings = warnings };
        }

        /// <summary>
        /// Turns a child run that did not complete into an exception. A timeout becomes Pme005, a
        /// missing file becomes Pme006, and an unhandled non-PME exception with no access to the
        /// SoftwareDistribution folder becomes Pme002. Anything else rethrows the child's
        /// exception. A completed run returns the child's data.
        /// </summary>
        private WuaScanResult RunWuaScanInExtProcess(Dictionary<string, object> inputParams, CancellationToken cancellationToken)
        {
            var wuaOutput = _extProcess.RunExtProc<WuaScanResult>(
                typeof(WuaDataProvider), inputParams, new ExtProcessContext(cancellationToken, TimeSpan.Zero, Constants.TempFullPath));

            if (wuaOutput.Result != ExtProcessResult.Completed)
            {
                // With no exception to inspect, a generic InvalidOperationException is thrown.
                if (wuaOutput.Exception == null)
                {
                    throw new InvalidOperationException("Error when running WUA search as an external process: " + wuaOutput.Exception?.Message, wuaOutput.Exception);
                }

                if (wuaOutput.Exception is TimeoutException)
                {
                    throw new Pme005WuaTimesOutException();
                }

                if (wuaOutput.Exception is System.IO.FileNotFoundException)
                {
                    throw new Pme006ExtProcessCannotSaveToDiskException(wuaOutput.Exception.Message, wuaOutput.Exception);
                }

                // The folder permission check is made only for UnhandledException results whose
                // exception is not already a PmeException.
                if (!(wuaOutput.Exception is PmeException) && wuaOutput.Result == ExtProcessResult.UnhandledException)
                {
                    // Looks like the scan hasn't been executed:
                    //	'0x80070005' Access to the path "C:\Windows\SoftwareDistribution\DataStore\DataStore.edb" is denied.
                    //	https://serverfault.com/questions/326486/cannot-run-windows-7-windows-update-get-hresult-0x80070005-access-denied-error
                    var softwareDistributionFolder = System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.Windows), "SoftwareDistribution");
                    var fileSystemUtil = new FileSystemUtil();
                    // If access rights look fine, execution falls through and the child's original
                    // exception is rethrown.
                    if (!fileSystemUtil.UserHasAccessRights(softwareDistributionFolder))
                    {
                        throw new Pme002WuaErrorWhenSearchingException(new Exception("Check permissions on SoftwareDistribution folder"));
                    }
                }

                throw wuaOutput.Exception;
            }

            return wuaOutput.Data;
        }

        /// <summary>
        /// Each key is the nameof of a property, and ProcessExtProcessInputParams reads the values
        /// back under the same names. A new setting must therefore be added in both places. This
        /// holds 11 entries. SearchCriteria and IncludePotentiallySupersededUpdates are left to the
        /// step builders, and the child requires both.
        /// </summary>
        private Dictionary<string, object> GetExtProcessInputParamsGeneric()
        {
            _logger.Debug($"Enter >>> {FullClassName}.GetExtProcessInputParams()");

            var inputParams = new Dictionary<string, object> {
                [nameof(Enabled)] = Enabled,
                [nameof(IgnoreHistory)] = IgnoreHistory,
                [nameof(IsPmDisabled)] = IsPmDisabled,
                [nameof(Name)] = Name,
                [nameof(PreferredUpdateServices)] = PreferredUpdateServices,
                [nameof(Priority)] = Priority,
                [nameof(SearchForUpdatesOnline)] = SearchForUpdatesOnline,
                [nameof(UserLocale)] = UserLocale,
                [nameof(OomFailSafe)] = OomFailSafe,
                [nameof(OnlyUseWsus)] = OnlyUseWsus,
                [nameof(WithoutFileUrls)] = WithoutFileUrls,
            };

            _logger.Debug($"Exit  <<< {FullClassName}.GetExtProcessInputParams(), returns {inputParams.Keys.Count} params");

            return inputParams;
        }

        private Dictionary<string, object> GetExtProcessInputParamsRegularScan()
        {
            var result = GetExtProcessInputParamsGeneric();

            // Add succeeds because the generic dictionary has neither of these keys. Add would
            // throw ArgumentException if a later change put them there.
            result[StepLabel] = Steps.RegularScan;
            result.Add(nameof(IncludePotentiallySupersededUpdates), IncludePotentiallySupersededUpdates);
            result.Add(nameof(SearchCriteria), SearchCriteria);

            return result;
        }

        private Dictionary<string, object> GetExtProcessInputParamsExcludingTroublemaker(WuaScanResult wuaScanResult, string troublemakerId)
        {
            // First throws InvalidOperationException if the troublemaker GUID is not among the
            // first-pass rows.
            var troublemaker = wuaScanResult.Updates.First(x => x.Guid.Equals(troublemakerId));
            // Drops the troublemaker and every update listed in its SupersededUpdateIDs.
            var updatesWithoutTroublemaker = wuaScanResult.Updates.Where(x => !troublemaker.SupersededUpdateIDs.Contains(x.Guid) && x.Guid != troublemakerId).ToList();

            var result = GetExtProcessInputParamsGeneric();

            result[StepLabel] = Steps.FailSafe;
            // Joins one clause per remaining row. For example, rows g1 and g2 give "UpdateID='g1'
            // OR UpdateID='g2'". With no rows the criteria is an empty string, and
            // SearchUpdatesImpl in the child throws ArgumentException for it.
            result[nameof(SearchCriteria)] = string.Join(" OR ", updatesWithoutTroublemaker.Select(x => $"UpdateID='{x.Guid}'"));
            result.Add(nameof(IncludePotentiallySupersededUpdates), IncludePotentiallySupersededUpdates);

            _logger.Debug($"{FullClassName}.GetExtProcessInputParamsStep2 => selected {updatesWithoutTroublemaker.Count()} " +
                          $"of {wuaScanResult.Updates.Count()} patches");

            return result;
        }

        /// <summary>
        /// Searches the troublemaker alone. Potentially superseded updates are switched off here,
        /// unlike in the other two scans.
        /// </summary>
        private Dictionary<string, object> GetExtProcessInputParamsOnlyTroublemaker(string troublemakerId)
        {
            var result = GetExtProcessInputParamsGeneric();

            result[StepLabel] = Steps.FailSafe;
            result[nameof(SearchCriteria)] = $"UpdateID='{troublemakerId}'";
            result[nameof(IncludePotentiallySupersededUpdates)] = false;
            result[nameof(OnlyUseWsus)] = OnlyUseWsus;

            return result;
        }

        #endregion

        #region RunFromExtProcess

        /// <summary>
        /// Runs in the child and overwrites this instance's settings from the dictionary. A missing
        /// key throws KeyNotFoundException. The Convert calls accept values boxed as other
        /// compatible types. UserLocale must fit in an unsigned 32-bit range, or Convert throws
        /// OverflowException.
        /// </summary>
        private void ProcessExtProcessInputParams(Dictionary<string, object> inputParams)
        {
            _logger.Debug($"Enter >>> {FullClassName}.ProcessExtProcessInputParams()");

            // Logs every received parameter before any value is converted, so a conversion failure
            // can be matched against the input.
            inputParams.Dump(_logger);
            Enabled = Convert.ToBoolean(inputParams[nameof(Enabled)]);
            IgnoreHistory = Convert.ToBoolean(inputParams[nameof(IgnoreHistory)]);
            IncludePotentiallySupersededUpdates = Convert.ToBoolean(inputParams[nameof(IncludePotentiallySupersededUpdates)]);
            IsPmDisabled = Convert.ToBoolean(inputParams[nameof(IsPmDisabled)]);
            Name = Convert.ToString(inputParams[nameof(Name)]);
            PreferredUpdateServices = Convert.ToString(inputParams[nameof(PreferredUpdateServices)]);
            Priority = Convert.ToInt32(inputParams[nameof(Priority)]);
            SearchCriteria = Convert.ToString(inputParams[nameof(SearchCriteria)]);
            SearchForUpdatesOnline = Convert.ToBoolean(inputParams[nameof(SearchForUpdatesOnline)]);
            UserLocale = Convert.ToUInt32(inputParams[nameof(UserLocale)]);
            OomFailSafe = Convert.ToBoolean(inputParams[nameof(OomFailSafe)]);
            OnlyUseWsus = Convert.ToBoolean(inputParams[nameof(OnlyUseWsus)]);
            WithoutFileUrls = Convert.ToBoolean(inputParams[nameof(WithoutFileUrls)]);

            _logger.Debug($"Exit  <<< {FullClassName}.ProcessExtProcessInputParams()");
        }

        /// <summary>
        /// Entry point on the child side. Settings are loaded first because GetSearcher and
        /// SearchUpdatesImpl read them. The history comes from the same searcher as the search
        /// results.
        /// </summary>
        public object RunFromExtProcess(Dictionary<string, object> parameters)
        {
            _logger.Debug($"Enter >>> {FullClassName}.RunFromExtProcess()");

            ProcessExtProcessInputParams(parameters);

            var searcher = GetSearcher();
            var searchResults = SearchUpdatesImpl(searcher);
            var patchesHistory = GetPatchHistory(searcher);

            var step = Steps.RegularScan;
            if (parameters.ContainsKey(StepLabel))
            {
                // The value arrives as a boxed Steps, so ToString gives a name such as "FailSafe".
                // Enum.Parse also accepts numeric text: "1" gives FailSafe, and "5" parses to an
                // undefined value that lands in the default branch. Unknown names throw
                // ArgumentException.
                step = (Steps)Enum.Parse(typeof(Steps), parameters[StepLabel].ToString());
            }
            switch (step)
            {
                case Steps.RegularScan:
                    return ProcessResultFromExtProcessRegularScan(searchResults, patchesHistory);
                case Steps.FailSafe:
                    return ProcessResultFromExtProcessFailSafe(searchResults, patchesHistory);
                default:
                    _logger.Warn($"{FullClassName}.RunFromExtProcess => Undefined step");
                    return new WuaScanResult { Updates = new List<WuaMetadataRow>(), Warnings = new List<string>() };
            }
        }

        /// <summary>
        /// Converts in two passes. The first pass builds a row for every update; an update that
        /// fails becomes a Pme001 warning and gets no row. The second pass fills FileUrl and
        /// FileSizeList as comma-joined lists, so two files give "u1,u2" and "1024,2048". An
        /// out-of-memory error with the fail-safe on returns early with OomException set, and any
        /// other failure is rethrown.
        /// </summary>
        private WuaScanResult ProcessResultFromExtProcessRegularScan(
            WuaSearchResult searchResult, Dictionary<string, List<UpdateHistoryRecord>> history)
        {
            var result = new WuaScanResult();
            var rows = new List<WuaMetadataRow>();
            result.Updates = rows;
            // This is the same list object as the search warnings, so Pme001 entries added below
            // extend it.
            result.Warnings = searchResult.Warnings;

            var updates = searchResult.Updates;
            // An update is marked superseded when any found update lists its identity.
            var supersededUpdates = GetSupersededUpdates(updates);
            foreach (var update in updates)
            {
                var updateId = WuaMetadataRow.GetUpdateIdentity(update);
                try
                {
                    var isSuperseded = supersededUpdates.Contains(updateId);
                    // The last argument is false here and true in the fail-safe conversion.
                    var row = new WuaMetadataRow(updateId, update, isSuperseded, history, false);
                    rows.Add(row);
                }
                catch (Exception ex)
                {
                    _logger.Error($"Conversion to WuaMetadataRow failed for patch: {updateId}", ex);
                    var readException = new Pme001WuaErrorWhenReadingIUpdateException(updateId, ex);
                    result.Warnings.Add($"[{readException.PmeCode}] {readException.Message}");
                }
            }

            if (WithoutFileUrls)
            {
                return result;
            }

            foreach (var update in updates)
            {
                var updateId = WuaMetadataRow.GetUpdateIdentity(update);
                try
                {
                    // Updates whose conversion failed have no row, so they are skipped in this
                    // pass.
                    var row = rows.FirstOrDefault(x => x.Guid.Equals(updateId));
                    if (row != null)
                    {
                        var fileInfos = WuaMetadataRow.GetFileInfos(update);
                        row.FileUrl = string.Join(",", fileInfos.Select(x => x.DownloadUrl));
                        row.FileSizeList = string.Join(",", fileInfos.Select(x => x.SizeNeededInBytes));
                    }
                }
                catch (OutOfMemoryException ex)
                {
                    // Returning here leaves the rows after the failing update without file URLs.
                    // The host then runs its fail-safe steps.
                    if (OomFailSafe)
                    {
                        _logger.Error($"Get FileUrls failed for patch: {updateId}", ex);
                        result.OomException = ex.ToString();
                        return result;
                    }
                    _logger.Error($"Get FileUrls failed for patch: {updateId} [fail-safe disabled]", ex);
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.Error($"Get FileUrls(2) failed for patch: {updateId}", ex);
                    throw;
                }
            }

            return result;
        }

        /// <summary>
        /// Single pass with no file-URL collection, so these rows carry no FileUrl or FileSizeList
        /// values. The index counts the successful conversions, so the error log shows how many
        /// rows came before a failure.
        /// </summary>
        private WuaScanResult ProcessResultFromExtProcessFailSafe(
            WuaSearchResult searchResult, Dictionary<string, List<UpdateHistoryRecord>> history)
        {
            var result = new WuaScanResult();
            var rows = new List<WuaMetadataRow>();
            result.Updates = rows;
            result.Warnings = searchResult.Warnings;

            var updates = searchResult.Updates;
            var supersededUpdates = GetSupersededUpdates(updates);
            var index = 0;
            foreach (var update in updates)
            {
                var updateId = WuaMetadataRow.GetUpdateIdentity(update);
                try
                {
                    var isSuperseded = supersededUpdates.Contains(updateId);
                    var row = new WuaMetadataRow(updateId, update, isSuperseded, history, true);
                    rows.Add(row);
                    index++;
                }
                catch (Exception ex)
                {
                    _logger.Error($"{FullClassName}.ProcessResultFromExtProcessFailSafe => failed for patch {updateId}, index: {index}", ex);
                    var readException = new Pme001WuaErrorWhenReadingIUpdateException(updateId, ex);
                    result.Warnings.Add($"[{readException.PmeCode}] {readException.Message}");
                }
            }

            return result;
        }

        private WuaSearchResult SearchUpdatesImpl(IUpdateSearcher searcher)
        {
            _logger.Debug($"Enter >>> {FullClassName}.SearchUpdatesImpl()");

            // This check is outside the try block, so the ArgumentException is not wrapped into
            // Pme002.
            if (string.IsNullOrEmpty(SearchCriteria))
            {
                throw new ArgumentException("The parameter isn't set.", nameof(SearchCriteria));
            }

            try
            {
                _logger.Info($"Calling WUApiLib.IUpdateSearcher.Search(\"{SearchCriteria}\")");
                var searchResult = searcher.Search(SearchCriteria);
                _logger.Info($"WUApiLib.IUpdateSearcher.Search finished. Found {searchResult?.Updates?.Count} Updates. ResultCode={searchResult?.ResultCode}");

                // Warnings are read before the updates. A null search result gives an empty
                // warning list.
                var warnings = GetWuaWarnings(searchResult);

                // Search all updates even if it was some error if warnings.
                var updates = new List<IUpdate>();
                // Copies the COM collection into a list. When searchResult or Updates is null, the
                // lifted comparison is false, the loop does not run, and an empty list is
                // returned.
                for (var i = 0; i < searchResult?.Updates?.Count; i++)
                {
                    updates.Add(searchResult.Updates[i]);
                }
                _logger.Debug($"Exit  <<< {FullClassName}.SearchUpdatesImpl(), returns {updates.Count} updates");
                
                return new WuaSearchResult { Updates = updates, Warnings = warnings};
            }
            catch (Exception ex)
            {
                _logger.Error("Exception when searching for updates", ex);
                // Any failure in Search, warning collection or copying surfaces as Pme002, with
                // the original exception as its cause.
                throw new Pme002WuaErrorWhenSearchingException(ex);
            }
        }

        /// <summary>
        /// The session uses UserLocale. Online and IncludePotentiallySupersededUpdates are set on
        /// the searcher before WuaUtilities picks the service, and the ServiceID and
        /// ServerSelection it chose are then logged.
        /// </summary>
        private IUpdateSearcher GetSearcher()
        {
            _logger.Debug($"Enter >>> {FullClassName}.GetSearcher()");

            IUpdateSession3 session = WuaProxy.CreateUpdateSessionClass(UserLocale);

            IUpdateSearcher searcher = session.CreateUpdateSearcher();
            searcher.Online = SearchForUpdatesOnline;
            searcher.IncludePotentiallySupersededUpdates = IncludePotentiallySupersededUpdates;

            WuaUtilities.SetPreferredUpdateService(
                _logger, session, searcher, IsPmDisabled, PreferredUpdateServices, OnlyUseWsus, WuaProxy.IsUsingWsus(_logger));

            _logger.Debug($"Exit  <<< {FullClassName}.GetSearcher(). ServiceID: {searcher.ServiceID}, ServerSelection: {searcher.ServerSelection}");
            return searcher;
        }

        /// <summary>
        /// Collects every superseded ID named by any update into a set, which removes duplicates.
        /// Updates whose SupersededUpdateIDs is null are skipped.
        /// </summary>
        private IList<string> GetSupersededUpdates(IEnumerable<IUpdate> updates)
        {
            _logger.Debug($"Enter >>> {FullClassName}.GetSupersededUpdates()");

            var supersededUpdateIdSet = new HashSet<string>();
            foreach (var update in updates.Where(u => u.SupersededUpdateIDs != null))
            {
                foreach (string supersededUpdateId in update.SupersededUpdateIDs)
                {
                    supersededUpdateIdSet.Add(supersededUpdateId);
                }
            }

            _logger.Debug($"Exit  <<< {FullClassName}.GetSupersededUpdates(), returns {supersededUpdateIdSet.Count} items");
            return supersededUpdateIdSet.ToList();
        }

        #endregion

        #region Used and for Fail-Safe feature and for Feature Updates Extended Scan

        /// <summary>
        /// Copies only the identifying fields of a row. Size is always 0, so the pattern provider
        /// gets no size information.
        /// </summary>
        private OomCandidate CreateOomCandidate(WuaMetadataRow row)
        {
            return new OomCandidate
            {
                Guid = row.Guid,
                Title = row.Title,
                ReleaseDate = row.ReleaseDate,
                IsSuperseded = row.IsSuperseded,
                Size = 0
            };
        }

        #endregion

        #region Feature Updates Extended Scan

        /// <summary>
        /// Creates a new scan object on each call and returns null when the scan does not apply.
        /// Only the listed settings and the proxy are copied. IncludePotentiallySupersededUpdates,
        /// WithoutFileUrls, OomFailSafe and Priority are not passed on.
        /// </summary>
        private WuaMetadataRow GetData_FeatureUpdateExtendedScan(DataProviderContext context, IEnumerable<WuaMetadataRow> existingRows)
        {
            var scan = new FeatureUpdatesExtendedScan(_logger, _extProcess, _wuaServiceWrapper, _oomTroublemakerPatternProvider,
                _registryUtility, _featureUpdatesPatternRepositoryProvider, _osUtility, _pmeConfigProvider);

            if (!scan.CheckApplicability(existingRows))
            {
                return null;
            }

            scan.OnlyUseWsus = OnlyUseWsus;
            scan.IgnoreHistory = IgnoreHistory;
            scan.IsPmDisabled = IsPmDisabled;
            scan.PreferredUpdateServices = PreferredUpdateServices;
            scan.SearchCriteria = SearchCriteria;
            scan.SearchForUpdatesOnline = SearchForUpdatesOnline;
            scan.UserLocale = UserLocale;

            scan.WuaProxy = WuaProxy;

            return scan.GetData(context);
        }

        #endregion


        /// <summary>
        /// Any failure while reading the configuration is logged, and a new PmeConfig is returned
        /// instead. Its CanBypassWsusGpo value then decides whether the bypass is allowed.
        /// </summary>
        private PmeConfig GetPmeConfiguration()
        {
            try
            {
                return _pmeConfigProvider.ReadConfiguration();
            }
            catch (Exception ex)
            {
                _logger.Error($"{FullClassName}.GetPmeConfiguration => reading PME config failed. Returning default configuration. {ex}");
                return new PmeConfig();
            }
        }

        /// <summary>
        /// Changes the policy only when the DWORD is exactly 1. A missing value or any other value
        /// is left alone, and the flag stays 0. The flag is set after SetData, so if that write
        /// throws, no restore is attempted.
        /// </summary>
        private void BypassWsusGpo(ref int doNotConnectFlag)
        {
            if (!CanBypassWsusGpo())
            {
                return;
            }

            var regEntry = new RegistryEntry(RegistryEntryHive.LocalMachine,
                "SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate", "DoNotConnectToWindowsUpdateInternetLocations", RegistryEntryDataType.DWord);

            var value = _registryUtility.GetData(regEntry);
            if (value != null && (int)value == 1)
            {
                _logger.Debug($"{FullClassName}.BypassWsusGpo => set 'DoNotConnectToWindowsUpdateInternetLocations' to 0");
                _registryUtility.SetData(regEntry, 0);
                doNotConnectFlag = 1;
            }
        }

        /// <summary>
        /// Writes 1 back without reading the current value first.
        /// </summary>
        private void RestoreWsusGpo(int doNotConnectFlag)
        {
            // The flag alone decides, not the configuration read again now: a policy value this
            // scan changed is always put back.
            if (doNotConnectFlag == 1)
            {
                var regEntry = new RegistryEntry(RegistryEntryHive.LocalMachine,
                    "SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate", "DoNotConnectToWindowsUpdateInternetLocations", RegistryEntryDataType.DWord);

                _logger.Debug($"{FullClassName}.RestoreWsusGpo => restore 'DoNotConnectToWindowsUpdateInternetLocations' (set to 1)");
                _registryUtility.SetData(regEntry, 1);
            }
        }

        /// <summary>
        /// Reads the configuration again on each call through GetPmeConfiguration.
        /// </summary>
        private bool CanBypassWsusGpo()
        {
            var pmeConfig = GetPmeConfiguration();
            if (!pmeConfig.CanBypassWsusGpo)
            {
                _logger.Debug($"{FullClassName}.CanBypassWsusGpo => disabled");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Formats each WUA warning as "[code] message". A warning that cannot be read is logged
        /// and skipped, and the rest are still returned.
        /// </summary>
        private List<string> GetWuaWarnings(ISearchResult searchResult)
        {
            var warnings = new List<string>();
            for (var i = 0; i < searchResult?.Warnings?.Count; i++)
            {
                try
                {
                    var warning = searchResult.Warnings[i];
                    var wuaWarning = new Pme008WuaWarning(warning);

                    var warningStr = $"[{wuaWarning.PmeCode}] {wuaWarning.Message}";
                    warnings.Add(warningStr);
                    _logger.Warn($"GetWarnings => warning from WUA: " + warningStr);

                    // For an incomplete search, extra hints are written to the log only and are
                    // not added to the returned warnings. The Windows folder is taken as the
                    // parent of the System folder.
                    if (warning.Context == UpdateExceptionContext.uecSearchIncomplete)
                    {
                        var winFolder = System.IO.Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.System));

                        _logger.Warn("\tSome of MS Update servers can be inaccessible.");
                        _logger.Warn("\tCheck 'WindowsUpdate.log' and " +
                                     $"'{winFolder}\\SoftwareDistribution\\ReportingEvents.log' for more information.");
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error($"GetWarnings => error reading warning from SearchResult. {ex.Message}");
                }
            }

            return warnings;
        }

        /// <summary>
        /// Writes one audit line per row, then a count line if there are any warnings. The foreach
        /// casts every element to WuaMetadataRow. If a cast or a log call fails, the lines already
        /// written stay, and an "audit can be incomplete" entry follows.
        /// </summary>
        private void WriteAudit(DataProviderResult dataProviderResult)
        {
            if (Nested)
            {
                return;
            }

            try
            {
                foreach (WuaMetadataRow row in dataProviderResult.Data)
                {
                    _logger.Audit($"[{Name}] [{row.Guid}] {row.Title}, KB={row.Kb}, Revision={row.Revision}, ReleaseDate={row.ReleaseDate}, " +
                                  $"IsInstalled={row.IsInstalled}, InstalledOn={row.InstalledOn}, IsSuperseded={row.IsSuperseded}");
                }

                if (dataProviderResult.Warnings != null && dataProviderResult.Warnings.Any())
                {
                    _logger.Audit($"[{Name}] !!! {dataProviderResult.Warnings.Count()} warning(s) during WUA scan. Check other logs for more info !!!");
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"{FullClassName}.WriteAudit => Error. {ex}", ex);
                _logger.Audit("Error, audit can be incomplete.");
            }
        }
    }
}
