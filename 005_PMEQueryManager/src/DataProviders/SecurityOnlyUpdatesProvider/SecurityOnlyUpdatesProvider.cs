/*
 * Supplies the update workflow with security-only updates for this device. GetResult first checks
 * the detection mode and the feature switch, then gathers the OS architecture, the device's WSUS
 * product id and the installed .NET Framework versions, and passes them to SearchUpdates.
 * SearchUpdates loads the repository entries, keeps those matching product, architecture and
 * installed .NET, and wraps each as a CommonPatchMetadataRow. WriteAudit then records each
 * returned update before the result goes back to the caller.
 */
using System;
using Castle.Windsor;

using PME.Contracts.Common;
using PME.Contracts.QueryManager.DataProviders;
using MspPlatform.Contracts.Logging;

using PME.Contracts.QueryManager;
using PME.Contracts.QueryManager.WorkflowConfiguration;
using PME.Core.WsusProductsLookup;
using PME.Core.Logging;
using PME.QueryManager.RepositoryProviders;
using System.Collections.Generic;
using System.Linq;

namespace PME.QueryManager.DataProviders.SecurityOnlyUpdatesProvider
{
    /// <summary>
    /// Data provider to get security only updates
    /// </summary>
    public class SecurityOnlyUpdatesProvider : IDataProvider, IWorkflowElement
    {
        private readonly IMspLog _logger;
        private readonly IWsusProductsLookup _wsusProductsLookup;
        private readonly IDotNetFrameworkRepositoryProvider _dotNetFrameworkRepositoryProvider;
        private readonly IDotNetDetector _dotNetDetector;
        private readonly ISecurityOnlyUpdatesRepositoryProvider _securityOnlyUpdatesRepositoryProvider;

        /// <summary>
        /// Used only as a prefix in log messages.
        /// </summary>
        private const string FullClassName = "PME.QueryManager.DataProviders.SecurityOnlyUpdatesProvider.SecurityOnlyUpdatesProvider";


        /// <summary>
        /// Returns the instance of this class.
        /// </summary>
        /// <param name="container">Container with loaded dependencies</param>
        public SecurityOnlyUpdatesProvider(IWindsorContainer container) : this(
            container.Resolve<IMspLogT<MspLogTypePmeQueryManager>>(),
            container.Resolve<IWsusProductsLookup>(),
            container.Resolve<IDotNetFrameworkRepositoryProvider>(),
            container.Resolve<IDotNetDetector>(),
            container.Resolve<ISecurityOnlyUpdatesRepositoryProvider>())
        {
        }

        /// <summary>
        /// Defaults to true; when set to false, GetResult returns an empty result without reading
        /// the registry or the repository.
        /// </summary>
        public bool SecurityUpdatesFeatureEnabled { get; set; } = true;

        /// <summary>
        /// Security Only Updates Provider constructor
        /// </summary>
        /// <param name="logger"></param>
        public SecurityOnlyUpdatesProvider(IMspLog logger, IWsusProductsLookup wsusProductsLookup, IDotNetFrameworkRepositoryProvider dotNetFrameworkRepositoryProvider, IDotNetDetector dotNetDetector, ISecurityOnlyUpdatesRepositoryProvider securityOnlyUpdatesRepositoryProvider)
        {
            // Dependencies are stored without null checks, so a missing one fails only on first
            // use in GetResult or SearchUpdates.
            _logger = logger;
            _wsusProductsLookup = wsusProductsLookup;
            _dotNetFrameworkRepositoryProvider = dotNetFrameworkRepositoryProvider;
            _dotNetDetector = dotNetDetector;
            _securityOnlyUpdatesRepositoryProvider = securityOnlyUpdatesRepositoryProvider;
        }

        /// <summary>
        /// Name for this instance of  the SecurityOnlyUpdatesProvider
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// If this dataprovider is enabled.
        /// </summary>
        public bool Enabled { get; set; }


        /// <summary>
        /// Priority of this dataprovider compared to the other dataproviders
        /// </summary>
        public int  Priority { get; set; }


        /// <summary>
        /// Queries the security only updates repository for updates applicable to this device and returns them in the result object
        /// </summary>
        public DataProviderResult GetResult(DataProviderContext context)
        {
            // WuaOnly mode skips detection entirely and returns an empty result.
            if (context.DetectionMode == DetectionMode.WuaOnly)
            {
                // This check runs before the Enter log, so in WuaOnly mode only this Info line is
                // written.
                _logger.Info($"{FullClassName}.GetResult => {Name} is not executed in {context.DetectionMode} detection mode");
                return new DataProviderResult();
            }
            _logger.Debug($"Enter >>> {FullClassName}.GetResult()");

            if (!SecurityUpdatesFeatureEnabled)
            {
                _logger.Info($"{FullClassName}.GetResult() => Security Only Updates feature is disabled.");
                return new DataProviderResult();
            }

            // The filter later tests architecture.Contains(x.Architecture), so an update matches
            // when its Architecture is a substring of "x64" or "x86"; an empty Architecture
            // matches either.
            var arch = Environment.Is64BitOperatingSystem ? "x64" : "x86";
            // A null product id makes SearchUpdates return an empty list without reading the
            // repository.
            var wsusProductGuid = _wsusProductsLookup.GetDeviceProductId();
            // The detector catches and logs its own registry errors, so a failure there yields
            // fewer versions here rather than an exception.
            var installedDotNetVersions = _dotNetDetector.InstalledDotNetVersions(_dotNetFrameworkRepositoryProvider);
            var result = SearchUpdates(arch, wsusProductGuid, installedDotNetVersions);

            _logger.Debug($"Exit  <<< {FullClassName}.GetResult(), returns {result?.ToList().Count} items");
            WriteAudit(result);
            return new DataProviderResult(result);
        }

        /// <summary>
        /// Public so it can run with given inputs; the returned list keeps the repository's order.
        /// </summary>
        public IEnumerable<CommonPatchMetadataRow> SearchUpdates(string architecture, Guid? wsusProductGuid, List<DotNetRegistry> installedDotNetVersions)
        {
            _logger.Debug($"Enter >>> {FullClassName}.SearchUpdates(architecture: {architecture}, wsusProductGuid: {wsusProductGuid}, installedDotNetVersions: {string.Join(", ", installedDotNetVersions)})");
            var result = new List<CommonPatchMetadataRow>();

            if (wsusProductGuid != null)
            {
                try
                {
                    // Guid.ToString gives the lowercase hyphenated form and Contains is
                    // case-sensitive, so ProductGuid must hold that form. A title naming .NET
                    // Framework passes only if one of its versions equals an installed common name
                    // or key name without "v": key v3.5 with SP 1 has common name 3.5.1, so a
                    // ".NET Framework 3.5.1" title matches. KB 3205406 is dropped only when its
                    // first file's DownloadUrl contains "ndp46-kb3204805"; other KBs, or that KB
                    // with no files or a null URL, pass.
                    var availableUpdates = _securityOnlyUpdatesRepositoryProvider.GetData()
                        .Where(x => x.ProductGuid.Contains(wsusProductGuid.ToString())
                            && architecture.Contains(x.Architecture)
                            && DotNetDetector.AppliesToInstalledDotNet(x.Title, installedDotNetVersions)
                            && (!"3205406".Equals(x.KbId) || 
                            (!x.IndexedFileInfo.Any() || x.IndexedFileInfo.First().DownloadUrl == null || !x.IndexedFileInfo.First().DownloadUrl.Contains("ndp46-kb3204805"))))
                        .ToList();
                    _logger.InfoFormat($"Found {availableUpdates.Count()} applicable security updates");

                    foreach (var update in availableUpdates)
                    {
                        _logger.DebugFormat("Adding security update (" + update.Guid + ") " + update.Title);
                        result.Add(new CommonPatchMetadataRow(_logger, update));
                    }
                }
                catch (Exception e)
                {
                    // The exception is logged and rethrown, so GetResult writes no audit and
                    // returns nothing.
                    _logger.Error($"Exception when getting list of security updates: {e.Message}", e);
                    throw;
                }
            }

            _logger.Debug($"Exit  <<< {FullClassName}.SearchUpdates(), returns {result.Count} items");
            return result;
        }

        /// <summary>
        /// Exceptions while auditing are caught so that they do not stop GetResult from returning
        /// the updates; lines already written remain, and a final note marks the audit as
        /// incomplete.
        /// </summary>
        private void WriteAudit(IEnumerable<CommonPatchMetadataRow> updates)
        {
            try
            {
                foreach (var update in updates)
                {
                    _logger.Audit($"[{Name}] [{update.Guid}] {update.Title}, KB={update.Kb}, ReleaseDate={update.ReleaseDate}");
                }
            }
            catch (Exception e)
            {
                _logger.Error($"{FullClassName}.WriteAudit => Error. {e}", e);
                _logger.Audit("Error, audit can be incomplete.");
            }
        }
    }
}
