/*
 * Workflow aggregator that walks a list of metadata rows, finds the ones the pattern provider
 * reports as feature updates, and rewrites them in place as deployable rows. For each such row it
 * reads the machine's architecture and language, the edition from the registry and the license
 * type from WMI, and takes the release id from the title. It then keeps the single matching entry
 * from a metadata list that is loaded once and cached. A match supplies the download URLs, the
 * manual-approval flag and the EULA text, filled from a EULA repository when the entry has none,
 * and the change is audited. An exception raised for any row is logged and leaves the rest of the
 * rows unconverted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;
using Castle.Windsor;
using MspPlatform.Contracts.Common;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;
using PME.Contracts.Common;
using PME.Contracts.QueryManager;
using PME.Contracts.QueryManager.Aggregators;
using PME.Contracts.Wmi;
using PME.Core.Logging;
using PME.QueryManager.RepositoryProviders;
using PME.QueryManager.WorkflowConfiguration;

namespace PME.QueryManager.Aggregators.WuaFeatureUpdatesAggregator
{
    [WorkflowElement("WuaFeatureUpdatesAggregator")]
    internal class WuaFeatureUpdatesAggregator : IAggregator
    {
        /// <summary>
        /// Defaults to true; when it is set to false, Aggregate logs and returns without touching
        /// any row.
        /// </summary>
        public bool FeatureUpdatesFeatureEnabled { get; set; } = true;
        private readonly IMspLog _logger;
        private readonly IDownloadUtility _downloadUtility;
        private readonly IOsUtility _osUtility;
        private readonly IRegistryUtility _registryUtility;
        private readonly IFeatureUpdatesPatternRepositoryProvider _fuPatternRepositoryProvider;
        private readonly IFileIoUtility _fileIoUtility;
        private readonly IManagementObjectSearcherProxy _managementObjectSearcher;
        private const string ClassName = "WuaFeatureUpdatesAggregator";
        /// <summary>
        /// Cached metadata list: null until the first feature update is converted, then reused for
        /// every later row and call on this instance.
        /// </summary>
        private IEnumerable<FeatureUpdatesMetadata> _featureUpdatesMetadata;

        /// <summary>
        /// Resolves each dependency from the Windsor container, including the query-manager logger
        /// type, and forwards to the main constructor.
        /// </summary>
        public WuaFeatureUpdatesAggregator(IWindsorContainer container)
            :this(container.Resolve<IMspLogT<MspLogTypePmeQueryManager>>(),
                container.Resolve<IDownloadUtility>(),
                container.Resolve<IOsUtility>(),
                container.Resolve<IRegistryUtility>(),
                container.Resolve<IFeatureUpdatesPatternRepositoryProvider>(),container.Resolve<IFileIoUtility>(), 
                container.Resolve<IManagementObjectSearcherProxy>())
        {
        }

        public WuaFeatureUpdatesAggregator(IMspLog logger,
                                            IDownloadUtility downloadUtility,
            IOsUtility osUtility,
            IRegistryUtility registryUtility,
            IFeatureUpdatesPatternRepositoryProvider featureUpdatesPatternRepositoryProvider, IFileIoUtility fileIoUtility, IManagementObjectSearcherProxy managementObjectSearcher)
        {
            _logger = logger;
            _downloadUtility = downloadUtility;
            _osUtility = osUtility;
            _registryUtility = registryUtility;
            _fuPatternRepositoryProvider = featureUpdatesPatternRepositoryProvider;
            _fileIoUtility = fileIoUtility;
            _managementObjectSearcher = managementObjectSearcher;
        }

        #region IAggregator implementation

        public string Primary { get; set; }
        public string Secondary { get; set; }
        public List<string> Mapping { get; set; }
        /// <summary>
        /// Used only to label the error and audit messages.
        /// </summary>
        public string Name { get; set; }
        public bool Enabled { get; set; }
        public int Priority { get; set; }
        /// <summary>
        /// Copied into the DataProviderType field of each converted row.
        /// </summary>
        public string OutputDataProviderType { get; set; }

        #endregion IAggregator implementation

        #region IAggregator method

        /// <summary>
        /// Rows are changed in place. Cancellation is checked only once, before the loop, so a
        /// cancel requested mid-loop does not stop it.
        /// </summary>
        public void Aggregate(CancellationToken cancellationToken, IList<MetadataRow> metadata)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                _logger.Warn("WuaFeatureUpdatesAggregator.Aggregate => cancellation requested. Skipping aggregation");
                return;
            }

            if (!FeatureUpdatesFeatureEnabled)
            {
                _logger.Info("WuaFeatureUpdatesAggregator.Aggregate() => Feature Updates feature is disabled.");
                return;
            }

            // A single try surrounds the whole loop, so an exception from one row, such as an
            // empty EditionID, also skips every row after it.
            try
            {
                foreach (var patch in metadata)
                {
                    if (_fuPatternRepositoryProvider.IsFeatureUpdate(patch))
                    {
                        ConvertFeatureUpdate(patch);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("WuaFeatureUpdatesAggregator.Aggregate => aggregation failed [" + Name + "]. " + ex.Message, ex);
            }
        }
        #endregion // IAggregator method

        #region helpers

        /// <summary>
        /// Fields change only when exactly one metadata entry matches. Otherwise the row keeps its
        /// original values and no audit is written.
        /// </summary>
        private void ConvertFeatureUpdate(MetadataRow patch)
        {
            // The log uses the title when the Guid field holds null.
            _logger.Debug("WuaFeatureUpdatesAggregator.ConvertFeatureUpdate => detected Feature Update " +
                          string.Format("[{0}]", patch.Fields[MetadataRowFieldName.Guid] ?? patch.Fields[MetadataRowFieldName.Title]));
            var metadata = GetFeatureUpdatesMetadata(patch);
            if (metadata != null)
            {
                // Multiple files are joined with commas; for example, two download URLs give
                // "urlA,urlB".
                patch.Fields[MetadataRowFieldName.FileUrl] = string.Join(",", metadata.IndexedFileInfo.Select(x => x.DownloadUrl));
                patch.Fields[MetadataRowFieldName.Eula] = metadata.EulaText;
                patch.Fields[MetadataRowFieldName.IsDeployable] = true;
                patch.Fields[MetadataRowFieldName.DataProviderType] = OutputDataProviderType;
                patch.Fields[MetadataRowFieldName.RequiresManualApproval] = metadata.RequiresManualApproval;
                WriteAudit(patch);
            }
        }

        private FeatureUpdatesMetadata GetFeatureUpdatesMetadata(MetadataRow patch)
        {
            // Machine values are read again for every converted row, and the edition lookup throws
            // when the registry value is empty.
            var arch = _osUtility.GetArchitecture();
            var lang = _osUtility.GetLanguageCode();
            var edition = ResolveEditionForESD();
            var licenseType = ResolveLicenseTypeForEDS();
            var releaseId = ResolveReleaseId(patch);
            // An empty result means the title has no release id directly after "version ", so no
            // metadata can be chosen and the row stays unchanged.
            if (string.IsNullOrEmpty(releaseId))
            {
                _logger.WarnFormat("WuaFeatureUpdatesAggregator.GetFeatureUpdatesMetadata => Couldn't parse revision id of Feature Update for " +
                    string.Format("[{0}], KB{1}, title: {2}", patch.Fields[MetadataRowFieldName.Guid], patch.Fields[MetadataRowFieldName.Kb], patch.Fields[MetadataRowFieldName.Title]));
                return null;
            }

            // The metadata repository is created and read only the first time a feature update
            // with a release id reaches this point.
            if (_featureUpdatesMetadata == null)
            {
                var repository = new FeatureUpdatesMetadataRepositoryProvider(_logger, _downloadUtility, _fileIoUtility);
                _featureUpdatesMetadata = repository.GetData();
            }

            var logMsg = $"WuaFeatureUpdatesAggregator.GetFeatureUpdatesMetadata: arch={arch}, lang={lang}, edition={edition}, releaseId={releaseId}, licenseType={licenseType}";
            _logger.Debug(logMsg);
            // Edition, architecture and language match case-insensitively, but release id and
            // license type must match exactly, so a stored "volume" would not match "Volume".
            var applicableMetadataList = _featureUpdatesMetadata
                .Where(x => x.ReleaseId.Equals(releaseId) &&
                            x.Edition.Equals(edition, StringComparison.OrdinalIgnoreCase) &&
                            x.Architecture.Equals(arch, StringComparison.OrdinalIgnoreCase) &&
                            x.LanguageCode.Equals(lang, StringComparison.OrdinalIgnoreCase) && 
                            x.LicenseType.Equals(licenseType)).ToList();

            // Only exactly one match is accepted; zero matches and several matches both leave the
            // row unconverted.
            if (!applicableMetadataList.Any() || applicableMetadataList.Count > 1)
            {
                // The filter values go out as a warning only when debug logging is off, because
                // with debug on they were already logged above.
                if (!_logger.IsDebugEnabled) _logger.Warn(logMsg);
                _logger.Warn("WuaFeatureUpdatesAggregator.GetFeatureUpdatesMetadata => Metadata for applicable Feature Update wasn't found. " +
                               string.Format("[{0}] KB {1}, cnt: {2}", patch.Fields[MetadataRowFieldName.Guid], patch.Fields[MetadataRowFieldName.Kb], applicableMetadataList.Count));
                return null;
            }

            _logger.Debug($"{ClassName}.GetFeatureUpdatesMetadata => Found 1 applicable patch for [{patch.Fields[MetadataRowFieldName.Guid]}]");
            var metadata = applicableMetadataList.First();
            // The EULA is looked up only for the chosen entry, and only if its EulaText is empty.
            FillEula(metadata);
            return metadata;
        }

        /// <summary>
        /// Maps the registry EditionID to an ESD edition name. Listed single editions become
        /// "Combined", their N variants become "CombinedN", and any other value passes through
        /// unchanged. For example, "Professional" gives "Combined", "ProfessionalN" gives
        /// "CombinedN" and "Enterprise" stays "Enterprise". The lists are lowercase and compared
        /// with the lowercased id, so case does not matter.
        /// </summary>
        private string ResolveEditionForESD()
        {
            var editionId = _registryUtility.GetStringRegistryValue(RegistryHiveId.HKEY_LOCAL_MACHINE, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "EditionID");
            // An empty or missing EditionID throws here. That exception reaches Aggregate's catch
            // and ends the whole loop rather than skipping one row.
            if (string.IsNullOrEmpty(editionId)) throw new ArgumentNullException("edition");
            var singleEditions = new[] { "starter", "home", "homebasic", "homepremium", "professional",
                "professionalstudent", "professionaleducation", "ultimate", "core", "coreconnected", "professionalworkstation"};
            var nSingleEditions = new[] { "startern", "homen", "homebasicn", "homepremiumn", "professionaln",
                "professionalstudentn", "professionaleducationn", "ultimaten", "coren", "coreconnectedn", "professionalworkstationn"};
            var edition = editionId;
            if (singleEditions.Contains(editionId.ToLowerInvariant()))
            {
                edition = "Combined";
            }
            else if (nSingleEditions.Contains(editionId.ToLowerInvariant()))
            {
                edition = "CombinedN";
            }
            return edition;
        }

        /// <summary>
        /// The result defaults to "Retail" and becomes "Volume" only when the first product's
        /// description contains "volume" in any case. WMI failures are logged, and "Retail" is
        /// returned.
        /// </summary>
        private string ResolveLicenseTypeForEDS()
        {
            string path = "\\\\.\\ROOT\\cimv2";
            // Selects licensing products for the application id in the query that have a partial
            // product key installed.
            string wmiQuery = "SELECT Description FROM SoftwareLicensingProduct WHERE ApplicationID = '55c92734-d682-4d71-983e-d6ec3f16059f' and PartialProductKey is not NULL";
            string licenseType = "Retail";
            try
            {
                IEnumerable<ManagementObject> mObjectCollection = _managementObjectSearcher.Get(path, wmiQuery);
                if (mObjectCollection != null && mObjectCollection.Any())
                {
                    int cnt = mObjectCollection.Count();
                    // When more than one product matches, only the first is used and the count is
                    // logged.
                    if (mObjectCollection.Count() > 1)
                    {
                        _logger.Warn($"{ClassName}.ResolveLicenseTypeForEDS => Found multiple license types ({cnt}), returning first one.");
                    }

                    var description = mObjectCollection.First()["Description"] as string;
                    if (description != null && description.ToLower().Contains("volume"))
                    {
                        licenseType = "Volume";
                    }
                    _logger.Debug("WuaFeatureUpdatesAggregator.ResolveLicenseTypeForEDS => Found license type: " + description + ", returning " + licenseType);
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"{ClassName}.ResolveLicenseTypeForEDS => Gathering 'SoftwareLicensingProduct' by WMI failed. {ex}");
            }

            return licenseType;
        }

        /// <summary>
        /// Takes the release id that directly follows "version " in the title; the lookbehind keeps
        /// "version " out of the result. A null title or no match gives an empty string.
        /// </summary>
        private string ResolveReleaseId(MetadataRow patch)
        {
            string title = (string)patch.Fields[MetadataRowFieldName.Title];
            return Regex.Match(title ?? string.Empty, WindowsReleaseId.BuildRegexPattern(@"(?<=version )RELEASE_ID_PATTERN", "RELEASE_ID_PATTERN")).Value;
        }

        /// <summary>
        /// Leaves EulaText unchanged when it is already set or when neither a specific nor a
        /// generic EULA is found.
        /// </summary>
        private void FillEula(FeatureUpdatesMetadata metadata)
        {
            if (!string.IsNullOrEmpty(metadata.EulaText))
                return;
            // Unlike the metadata list, the EULA repository is created and read again on every
            // call that needs a EULA.
            var repository = new FeatureUpdatesEulaRepositoryProvider(_logger, _downloadUtility, _fileIoUtility);
            var eulaes = repository.GetData();
            // Contains is a substring test, so a EULA whose Edition is "CombinedN" also matches an
            // entry edition of "Combined", and list order decides which one wins.
            var eula = eulaes.FirstOrDefault(x => x.Edition.Contains(metadata.Edition) &&
                                                  x.LanguageCode.Contains(metadata.LanguageCode) &&
                                                  x.LicenseType.Contains(metadata.LicenseType) &&
                                                  x.ReleaseId.Contains(metadata.ReleaseId));
            if (eula != null)
            {
                metadata.EulaText = eula.EulaText;
                return;
            }
            // Fallback: the first EULA whose four fields all contain "generic".
            var eulaGeneric = eulaes.FirstOrDefault(x => x.Edition.Contains("generic") &&
                                                         x.LanguageCode.Contains("generic") &&
                                                         x.LicenseType.Contains("generic") &&
                                                         x.ReleaseId.Contains("generic"));
            if (eulaGeneric != null)
            {
                metadata.EulaText = eulaGeneric.EulaText;
            }
        }

        /// <summary>
        /// Audit failures are logged and noted in the audit trail instead of being thrown, so the
        /// row changes already made are kept.
        /// </summary>
        private void WriteAudit(MetadataRow row)
        {
            try
            {
                _logger.Audit(string.Format("[{0}] Aggregating update [{1}] {2}, ", Name, row.Fields[MetadataRowFieldName.Guid], row.Fields[MetadataRowFieldName.Title]) + "changing 'FileUrl', 'IsDeployable' and 'Eula'");
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("{0}.WriteAudit => Error. {1}", ClassName, ex), ex);
                _logger.Audit("Error, audit can be incomplete.");
            }
        }

        #endregion // helpers
    }
}
