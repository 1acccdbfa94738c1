/*
 * Finds the servicing stack updates (SSUs) that apply to this device, drops the ones already
 * installed, and downloads and installs the rest with DISM. GetResult checks cancellation and the
 * feature flag, then builds candidates from the SSU repository, filtered by WSUS product,
 * architecture and, on Windows 10 or later, release ID. MarkInstalledSsus then removes entries
 * rejected by the installation-info store or reported as installed by a WMI QFE search. Each
 * remaining SSU gets its own folder named by its Guid under the archives directory, and is
 * downloaded and then installed. The folder is deleted in a finally block whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using PME.Contracts.QueryManager.DataProviders;
using PME.Contracts.QueryManager.WorkflowConfiguration;
using PME.QueryManager.WorkflowConfiguration;
using Castle.Windsor;
using MspPlatform.Contracts.Logging;
using PME.Contracts.Wmi;
using System.Diagnostics;
using System.IO.Abstractions;
using System.Text.RegularExpressions;
using Constants = PME.Core.Constants;
using MspPlatform.Common.Configuration;
using MspPlatform.Contracts.Common;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.FileCacheServiceAgent;
using PME.Core.Configuration;
using PME.Core.Logging;
using PME.Core.PersistenceProviders.InstallationInfoPersistenceProvider;
using PME.Core.ProcessWrapper;
using PME.Core.Wmi;
using PME.Core.WsusProductsLookup;
using PME.QueryManager.DataProviders.SecurityOnlyUpdatesProvider;
using PME.QueryManager.RepositoryProviders;

namespace PME.QueryManager.DataProviders.SsuDataProvider
{
    /// <summary>
    /// Besides the injected services, the only state is the settable Name, Enabled, Priority and
    /// TimeoutInMinutes; Name is written into the audit entry for each install.
    /// </summary>
    [WorkflowElement("SsuDataProvider")]
    public class SsuDataProvider : IDataProvider
    {
        private readonly IMspLog _logger;
        /// <summary>
        /// Prefix used by some of the log messages below; other messages spell the class name
        /// inline.
        /// </summary>
        private const string ClassName = "SsuDataProvider";

        private readonly IManagementObjectSearcherProxy _managementObjectSearcherProxy;
        private readonly IWsusProductsLookup _wsusProductsLookup;
        private readonly ISsuRepositoryProvider _ssuRepositoryProvider;
        private readonly IProcessWrapper _processWrapper;
        private readonly IOsUtility _osUtility;
        private readonly IDownloadUtility _downloadUtility;
        private readonly IFileSystem _fileSystem;
        private readonly IInstallationInfoPersistenceProvider _installationInfoProvider;
        private readonly IPmeConfigProvider _pmeConfigProvider;

        public string Name { get; set; }

        public bool Enabled { get; set; }

        public int Priority { get; set; }

        /// <summary>
        /// Resolves every dependency from the Windsor container and chains to the explicit
        /// constructor, which only stores them.
        /// </summary>
        public SsuDataProvider(IWindsorContainer container) : this(container.Resolve<IMspLogT<MspLogTypePmeQueryManager>>(), container.Resolve<IManagementObjectSearcherProxy>(), container.Resolve<ISsuRepositoryProvider>(), container.Resolve<IWsusProductsLookup>(), container.Resolve<IOsUtility>(), container.Resolve<IProcessWrapper>(), container.Resolve<IDownloadUtility>(), container.Resolve<IFileSystem>(), container.Resolve<IInstallationInfoPersistenceProvider>(), container.Resolve<IPmeConfigProvider>())
        {
        }

        /// <summary>
        /// Minutes allowed for the DISM process; InstallSsu multiplies by 60000, so the default 5
        /// waits 300000 ms, and the product must fit in an int (up to 35791 minutes).
        /// </summary>
        public int TimeoutInMinutes { get; set; } = 5;

        public SsuDataProvider(IMspLog logger, IManagementObjectSearcherProxy managementObjectSearcherProxy, ISsuRepositoryProvider ssuRepositoryProvider, IWsusProductsLookup wsusProductsLookup, IOsUtility osUtility, IProcessWrapper processWrapper, IDownloadUtility downloadUtility, IFileSystem fileSystem, IInstallationInfoPersistenceProvider installationInfoProvider, IPmeConfigProvider pmeConfigProvider)
        {
            _logger = logger;
            _managementObjectSearcherProxy = managementObjectSearcherProxy;
            _ssuRepositoryProvider = ssuRepositoryProvider;
            _wsusProductsLookup = wsusProductsLookup;
            _processWrapper = processWrapper;
            _osUtility = osUtility;
            _downloadUtility = downloadUtility;
            _fileSystem = fileSystem;
            _installationInfoProvider = installationInfoProvider;
            _pmeConfigProvider = pmeConfigProvider;
        }

        public DataProviderResult GetResult(DataProviderContext context)
        {
            var providerResult = new DataProviderResult();
            // Messages starts as a List so InstallSsu can cast it to IList<string> and append one
            // line per successful install.
            providerResult.Messages = new List<string>();

            _logger.Debug("Enter >>> SsuDataProvider: check for new Servicing Stack Update and install it (keeping WUA up-to-date)");

            // The token is checked only here, before any work; the download and install loop below
            // does not look at it again.
            if (context.CancellationToken.IsCancellationRequested)
            {
                _logger.Warn("SsuDataProvider.GetResult => cancellation requested. Returning empty data.");
                return providerResult;
            }

            // A failed read yields a default PmeConfig, so the feature flag then takes that type's
            // default value.
            var pmeConfiguration = GetPmeConfiguration();

            if (!pmeConfiguration.ServicingStackUpdatesFeatureEnabled)
            {
                _logger.Info("SsuDataProvider.GetResult() => Servicing Stack Updates feature is disabled.");
                return providerResult;
            }

            var ssusApplicable = GetSsusMetadataForDevice();
            // Filters the list in place, so it must run before the logging and the install loop
            // that read it.
            MarkInstalledSsus(ssusApplicable);

            if (ssusApplicable.Any())
            {
                _logger.DebugFormat("{0}.GetResult => applicable SSU: {1}", ClassName, string.Join(",", ssusApplicable.Select(x => x.Guid)));
            }
            else
            {
                _logger.Debug("SsuDataProvider.GetResult => not found applicable SSu");
            }

            // The order is create folder, download, install; a throw at any step is logged and the
            // loop moves to the next SSU.
            foreach (var ssu in ssusApplicable)
            {
                try
                {
                    EnsureDownloadDirectoryExists(ssu);
                    DownloadSsu(ssu);
                    InstallSsu(providerResult, ssu);
                }
                catch (Exception ex)
                {
                    _logger.Warn("SsuDataProvider.GetResult => downloading/installation of SSU failed. " + ex);
                    continue;
                }
                finally
                {
                    // Runs after success, failure or timeout alike; DeleteDownloadDirectory logs
                    // its own errors, so nothing escapes this finally.
                    DeleteDownloadDirectory(ssu);
                }
            }

            _logger.Debug("Exit  <<< SsuDataProvider.GetResult()");
            return providerResult;
        }

        /// <summary>
        /// Two passes over the list: first drop SSUs the installation-info store refuses, then
        /// query WMI for installed KBs, record matches as installed, and drop them. An exception
        /// leaves the list as far as it got and is only logged.
        /// </summary>
        private void MarkInstalledSsus(List<PatchMetadata> ssuMetadata)
        {
            try
            {
                // should never happen, but use extra caution when SSU is already installed
                var cnt = ssuMetadata.Count(ssu => !_installationInfoProvider.CanInstall(ssu.Guid));
                // CanInstall is evaluated twice per SSU, once for this count and once again by
                // RemoveAll.
                if (cnt > 0)
                {
                    _logger.Debug($"{ClassName}.MarkInstalledSsus => detected {cnt} installed SSU, removing from set");
                    ssuMetadata.RemoveAll(ssu => !_installationInfoProvider.CanInstall(ssu.Guid));
                }

                // WMI detection
                // check if SSU is installed on the machine (SSU won't be installed if the newer one is already there)
                if (ssuMetadata.Any())
                {
                    // The WMI query runs only when candidates remain after the store check.
                    var installedKbs = GetInstalledKbs();

                    // Matching is exact, case-sensitive string equality between the SSU's KbId and
                    // the Kb values WMI returned.
                    foreach (var newInstalledSsu in ssuMetadata.Where(x => installedKbs.Contains(x.KbId)))
                    {
                        _logger.Debug("SsuDataProvider.MarkInstalledSsus => WMI search - found installed SSU: " + newInstalledSsu.Title + " [" + newInstalledSsu.Guid + "], saving installation status");
                        _installationInfoProvider.SetInstallationStatus(newInstalledSsu.Guid, true);
                    }

                    // Recounted with the same predicate as the loop above, so it equals the number
                    // of SSUs just marked installed.
                    cnt = ssuMetadata.Count(x => installedKbs.Contains(x.KbId));
                    if (cnt > 0)
                    {
                        _logger.Debug($"{ClassName}.MarkInstalledSsus => removing {cnt} installed SSU (detected by WMI search)");
                        ssuMetadata.RemoveAll(x => installedKbs.Contains(x.KbId));
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("SsuDataProvider.MarkInstalledSsus => error. " + ex);
            }
        }

        /// <summary>
        /// Needs at least one non-null file entry, otherwise it throws ArgumentException, which
        /// GetResult's loop catches and logs.
        /// </summary>
        private void DownloadSsu(PatchMetadata ssu)
        {
            if (ssu.IndexedFileInfo == null || !ssu.IndexedFileInfo.Any() || ssu.IndexedFileInfo.First() == null)
            {
                throw new ArgumentException("SSU [" + ssu.Guid + "] doesn't have download link");
            }

            // Only the first file is used; any extra files are logged and ignored.
            if (ssu.IndexedFileInfo.Count > 1)
            {
                _logger.Warn($"{ClassName}.DownloadSsu => unexpected number of files ({ssu.IndexedFileInfo.Count}) for SSU {ssu.Guid}");
            }

            // take only first file
            var link = ssu.IndexedFileInfo.First().DownloadUrl;
            var localFilePath = ResolveLocalFile(ssu);

            _logger.Debug("SsuDataProvider.DownloadSsu => downloading (" + ssu.Guid + ") [" + link + "] to [" + localFilePath + "]...");
            // A non-Success status becomes a WebException, so InstallSsu is never reached for that
            // SSU.
            var res = _downloadUtility.DownloadByURL(ssu.Guid, link, localFilePath);
            _logger.Debug($"{ClassName}.DownloadSsu => download ({ssu.Guid}) complete, status: {res}");
            if (res != DownloadStatus.Success)
            {
                throw new WebException("Couldn't download file " + link + ", location: " + localFilePath);
            }
        }

        /// <summary>
        /// Runs DISM /Online /Add-Package against the file DownloadSsu saved, using the same path
        /// from ResolveLocalFile. It is silent and never restarts the machine. Only exit code 0
        /// marks the SSU installed and adds a result message.
        /// </summary>
        private void InstallSsu(DataProviderResult providerResult, PatchMetadata ssu)
        {
            var localFilePath = ResolveLocalFile(ssu);
            var startInfo = new ProcessStartInfo();

            // get DISM full path
            startInfo.FileName = _fileSystem.Path.Combine(_osUtility.GetSystemToolsDirectory(), "dism.exe");
            startInfo.Arguments = "/Online /Add-Package /PackagePath:\"" + localFilePath + "\" /quiet /norestart";

            startInfo.RedirectStandardError = true;
            startInfo.CreateNoWindow = true;
            startInfo.UseShellExecute = false;

            _logger.Debug("SsuDataProvider.InstallSsu => installing SSU " + ssu.KbId + " (" + ssu.Guid + ")...");

            // add installation attempt, in case we are about to force kill the process for update
            _installationInfoProvider.AddInstallAttempt(ssu.Guid);

            // start process
            var process = _processWrapper.StartProcess(startInfo);
            // A null process returns without throwing, so no status or message is recorded and the
            // folder is still deleted by GetResult.
            if (process == null)
            {
                _logger.Error("SsuDataProvider.InstallSsu => couldn't start process for installing SSU (" + ssu.Guid + "), null is returned.");
                return;
            }
            // wait with timeout
            if (!process.WaitForExit(TimeoutInMinutes * 1000 * 60))
            {
                _logger.Error($"{ClassName}.InstallSsu => failed installing SSU ({ssu.Guid}), process reached its timeout [{TimeoutInMinutes}]");
                return;
            }

            // Nonzero exit codes skip the status and message, but the trace and audit entries
            // below are written for any exit code and include it.
            if (process.ExitCode == 0)
            {
                _installationInfoProvider.SetInstallationStatus(ssu.Guid, true);
                // add to process result
                ((IList<string>)providerResult.Messages).Add("[SSU] " + ssu.Title + ".");
            }

            _logger.Trace($"{ClassName}.InstallSsu => --->>> installed SSU: {ssu.Title} [{ssu.Guid}], exit code: {process.ExitCode}");
            _logger.Audit($"[{Name}] [{ssu.Guid}] Installed SSU {ssu.Title}. Exit code: {process.ExitCode}");
        }

        /// <summary>
        /// Builds PmeDataLocation/ArchivesDir/&lt;Guid&gt;. Because each SSU has its own folder,
        /// deleting it removes only that SSU's files.
        /// </summary>
        private string ResolveDownloadDirectory(PatchMetadata metadata)
        {
            var dataPath = Constants.PmeDataLocation;
            var archivesDirectory = Constants.ArchivesDir;
            return _fileSystem.Path.Combine(dataPath, archivesDirectory, metadata.Guid);
        }

        /// <summary>
        /// The file name is the last segment of the URL path, without the query; a URL ending in
        /// /c/d/pkg.msu?v=2 gives pkg.msu. A relative or malformed URL makes the Uri constructor
        /// throw.
        /// </summary>
        private string ResolveLocalFile(PatchMetadata ssu)
        {
            var link = ssu.IndexedFileInfo.First().DownloadUrl;
            var downloadDirectory = ResolveDownloadDirectory(ssu);
            var fileName = System.IO.Path.GetFileName(new Uri(link).LocalPath);

            return System.IO.Path.Combine(downloadDirectory, fileName);
        }

        /// <summary>
        /// Any exception, or a null product Guid, yields an empty list, so GetResult installs
        /// nothing. The result is sorted by CreationDate, oldest first, so older SSUs install
        /// before newer ones.
        /// </summary>
        private List<PatchMetadata> GetSsusMetadataForDevice()
        {
            try
            {
                var architecture = _osUtility.GetArchitecture();
                var wsusProductGuid = _wsusProductsLookup.GetDeviceProductIdSpecific();

                _logger.Debug($"{ClassName}.GetSsusMetadataForDevice => architecture: {architecture}, productGuid: {wsusProductGuid}");

                if (wsusProductGuid == null)
                {
                    return new List<PatchMetadata>();
                }

                // ProductGuid must contain the device's product Guid as a substring, and the
                // device architecture string must contain the entry's Architecture. Titles
                // mentioning ARM64-based are excluded.
                var strippedList = _ssuRepositoryProvider.GetData()
                        .Where(x => x.ProductGuid.Contains(wsusProductGuid.ToString()) && architecture.Contains(x.Architecture) && !x.Title.Contains("ARM64-based"))
                        .ToList();


                // On Windows 10 or later an extra release ID filter applies, and its result
                // replaces the plain list, even when empty.
                if (_osUtility.IsWin10OrLater())
                {
                    var osReleaseId = _osUtility.GetWindows10ReleaseId(_logger);
                    _logger.Debug($"SsuDataProvider.DetectApplicableSsus => Win10+ system, additional search by ReleaseId ({osReleaseId})");

                    // Two title forms are tried, " Version <id> for " and then " (<id>) ".
                    // WindowsReleaseId.BuildRegexPattern fills the placeholder with the release ID
                    // pattern.
                    var releaseIdVersionRegex = new Regex(WindowsReleaseId.BuildRegexPattern(@"\sVersion\s(?<releaseId>RELEASE_ID_PATTERN)\sfor\s", "RELEASE_ID_PATTERN"),
                        RegexOptions.IgnoreCase | RegexOptions.Compiled);
                    var releaseIdInParenthesesRegex = new Regex(WindowsReleaseId.BuildRegexPattern(@"\s\((?<releaseId>RELEASE_ID_PATTERN)\)\s", "RELEASE_ID_PATTERN"),
                        RegexOptions.IgnoreCase | RegexOptions.Compiled);

                    var retList = new List<PatchMetadata>();

                    foreach (var ssu in strippedList)
                    {
                        // Titles with no recognizable release ID are kept; only a captured ID that
                        // differs from the OS release ID drops the SSU.
                        var releaseIdMatches = true;
                        
                        var matchResult = releaseIdVersionRegex.Match(ssu.Title);
                        if (!matchResult.Success)
                        {
                            matchResult = releaseIdInParenthesesRegex.Match(ssu.Title);
                        }

                        if (matchResult.Success)
                        {
                            string catalogReleaseId = matchResult.Groups["releaseId"].Value;
                            if (!string.IsNullOrEmpty(catalogReleaseId))
                            {
                                // The regex ignores case, but this comparison is exact, so the
                                // captured ID must equal the OS value string for string.
                                releaseIdMatches = (osReleaseId == catalogReleaseId);
                            }
                        }

                        if (releaseIdMatches)
                        {
                            retList.Add(ssu);
                        }
                    }

                    if (retList.Any())
                    {
                        _logger.Debug($"{ClassName}.GetApplicableMetadata => Found {retList.Count} applicable SSU(s) by ReleaseId ({osReleaseId})");
                        return retList.OrderBy(x => x.CreationDate).ToList();
                    }
                    else
                    {
                        _logger.Debug($"SsuDataProvider.GetApplicableMetadata => SSU for ReleaseId {osReleaseId} wasn't found in metadata");
                        return new List<PatchMetadata>();
                    }
                }

                _logger.InfoFormat($"{ClassName}.GetApplicableMetadata => Found {strippedList.Count} applicable SSU(s).");

                return strippedList.OrderBy(x => x.CreationDate)
                    .ToList();
            }
            catch (Exception ex)
            {
                _logger.Error("Exception when getting list of SSU: " + ex.Message, ex);
                return new List<PatchMetadata>();
            }
        }

        /// <summary>
        /// Any WMI error is logged and the KBs collected so far are returned, so MarkInstalledSsus
        /// then removes fewer entries or none.
        /// </summary>
        private List<string> GetInstalledKbs()
        {
            var installedKbs = new List<string>();

            try
            {
                _logger.Debug("SsuDataProvider.GetInstalledKbs => running WMI search...");

                var searcher = new QfeSearcher(_logger, _managementObjectSearcherProxy);
                var ssus = searcher.Search();
                foreach (var ssu in ssus)
                {
                    installedKbs.Add(ssu.Kb);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("SsuDataProvider.GetInstalledKbs => error when getting data from WMI, returning empty collection. " + ex);
            }

            return installedKbs;
        }

        /// <summary>
        /// Rethrows after logging so GetResult skips the download and install for this SSU. Its
        /// finally still attempts the delete.
        /// </summary>
        private void EnsureDownloadDirectoryExists(PatchMetadata metadata)
        {
            try
            {
                var downloadDir = ResolveDownloadDirectory(metadata);
                if (!_fileSystem.Directory.Exists(downloadDir))
                {
                    _fileSystem.Directory.CreateDirectory(downloadDir);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("SsuDataProvider.EnsureDownloadDirectoryExists => creating directory failed. [" + metadata.Guid + "]. " + ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// Recursive delete of the SSU's folder; failures are logged and swallowed, so cleanup
        /// cannot hide an earlier error or stop the loop.
        /// </summary>
        private void DeleteDownloadDirectory(PatchMetadata metadata)
        {
            try
            {
                var downloadDir = ResolveDownloadDirectory(metadata);
                if (_fileSystem.Directory.Exists(downloadDir))
                {
                    _fileSystem.Directory.Delete(downloadDir, true);
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"{ClassName}.DeleteDownloadDirectory => couldn't delete directory. [{metadata.Guid}]. {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Falls back to a freshly constructed PmeConfig when reading fails, so GetResult continues
        /// with default settings.
        /// </summary>
        private PmeConfig GetPmeConfiguration()
        {
            try
            {
                return _pmeConfigProvider.ReadConfiguration();
            }
            catch (Exception ex)
            {
                _logger.Error("SsuDataProvider.GetPmeConfiguration => reading PME config failed. Returning default configuration. " + ex.ToString());
                return new PmeConfig();
            }
        }
    }
}
