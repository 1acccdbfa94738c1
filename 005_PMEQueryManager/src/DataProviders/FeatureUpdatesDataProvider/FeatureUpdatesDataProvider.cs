/*
 * Finds Windows Feature Updates that would move this device to a newer Windows 10 release. It
 * reads the device's release id and keeps repository metadata for strictly newer ids. It then
 * matches each row against the device's edition, architecture, language and license type, read
 * from the registry, the OS utility and WMI. Each match becomes a CommonPatchMetadataRow, built
 * from fixed values plus the generic metadata for its release and a WSUS product lookup.
 * Cancellation, a pre-Windows 10 OS, or no newer release gives an empty result. Failures in
 * release data, edition lookup or generic metadata are not caught and leave GetResult as
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Castle.Windsor;
using MspPlatform.Contracts.Common;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;
using PME.Contracts.QueryManager.DataProviders;
using PME.Contracts.QueryManager.WorkflowConfiguration;
using PME.Contracts.Wmi;
using PME.Core;
using PME.Core.Logging;
using PME.Core.WsusProductsLookup;
using PME.QueryManager.DataProviders.SecurityOnlyUpdatesProvider;
using PME.QueryManager.RepositoryProviders;
using PME.QueryManager.WorkflowConfiguration;

namespace PME.QueryManager.DataProviders.FeatureUpdatesDataProvider
{
    [WorkflowElement("FeatureUpdatesDataProvider")]
    internal class FeatureUpdatesDataProvider : IDataProvider, IWorkflowElement
    {
        private readonly IMspLog _logger;
        private const string ClassName = "FeatureUpdatesDataProvider";
        private readonly IOsUtility _osUtility;
        private readonly IRegistryUtility _registryUtility;
        private readonly IManagementObjectSearcherProxy _managementObjectSearcher;
        private readonly IFeatureUpdatesMetadataRepositoryProvider _fuMetadataRepositoryProvider;
        private readonly IFuGenericMetadataRepositoryProvider _fuGenericMetadataRepositoryProvider;
        private readonly IWsusProductsLookup _wsusProductsLookup;

        public string Name { get; set; }
        public bool Enabled { get; set; }
        public int Priority { get; set; }

        /// <summary>
        /// Resolves the seven collaborators from the container and chains to the explicit
        /// constructor.
        /// </summary>
        public FeatureUpdatesDataProvider(IWindsorContainer container) : this(container.Resolve<IMspLogT<MspLogTypePmeQueryManager>>(),
                                                                                container.Resolve<IOsUtility>(),
                                                                                container.Resolve<IRegistryUtility>(),
                                                                                container.Resolve<IManagementObjectSearcherProxy>(),
                                                                                container.Resolve<IFeatureUpdatesMetadataRepositoryProvider>(),
                                                                                container.Resolve<IFuGenericMetadataRepositoryProvider>(),
                                                                                container.Resolve<IWsusProductsLookup>())
        {
        }

        public FeatureUpdatesDataProvider(IMspLogT<MspLogTypePmeQueryManager> logger, IOsUtility osUtility, IRegistryUtility registryUtility, IManagementObjectSearcherProxy managementObjectSearcher, IFeatureUpdatesMetadataRepositoryProvider fuMetadataRepositoryProvider, IFuGenericMetadataRepositoryProvider fuGenericMetadataRepositoryProvider, IWsusProductsLookup wsusProductsLookup)
        {
            _logger = logger;
            _osUtility = osUtility;
            _registryUtility = registryUtility;
            _managementObjectSearcher = managementObjectSearcher;
            _fuMetadataRepositoryProvider = fuMetadataRepositoryProvider;
            _fuGenericMetadataRepositoryProvider = fuGenericMetadataRepositoryProvider;
            _wsusProductsLookup = wsusProductsLookup;
        }

        /// <summary>
        /// Unlike the Cumulative Updates provider, there is no catch around the work here.
        /// Exceptions from the edition lookup, repositories or row building go straight to the
        /// caller.
        /// </summary>
        public DataProviderResult GetResult(DataProviderContext context)
        {
            // check cancellation flag
            if (context.CancellationToken.IsCancellationRequested)
            {
                _logger.Warn("FeatureUpdatesDataProvider.GetResult => Cancellation requested. Returning empty data.");
                return new DataProviderResult();
            }

            if (!_osUtility.IsWin10OrLater())
            {
                _logger.Trace("FeatureUpdatesDataProvider.GetResult => Not Windows 10 device. Feature Updates are applicable to Win10 only. Returning empty data.");
                return new DataProviderResult();
            }

            // Wrapping the id in WindowsReleaseId lets it be compared with the ids in the metadata
            // using the > operator below.
            var deviceReleaseId = new WindowsReleaseId(_osUtility.GetWindows10ReleaseId(_logger));

            // all metadata from SIS, they are annotated with single 'ReleaseId', irrespectively of applicability for this device
            var allMetadata = _fuMetadataRepositoryProvider.GetData().ToList();

            // filter out all the versions, that are lower or equal to the device 'ReleaseId' - to eliminate applicable updates at early stage
            var releaseIdsInMetadata = allMetadata.Select(m => m.ReleaseId).Distinct().Select(id => new WindowsReleaseId(id)).Where(id => id > deviceReleaseId).OrderByDescending(id => id).Select(x => x.ToString()).ToList();

            // Used only in the log message below.
            var availableReleaseIdsMessage = string.Join(", ", releaseIdsInMetadata);

            if (releaseIdsInMetadata.Any())
            {
                _logger.Debug($"{ClassName}.GetResult => Device ReleaseID = {deviceReleaseId}. " +
                              $"Filtering all Feature Updates from SIS, candidates: {availableReleaseIdsMessage}");
            }
            else
            {
                // no Win10 version available, or device is already in the newest version
                _logger.Debug($"{ClassName}.GetResult => Device ReleaseID = {deviceReleaseId}. " +
                                "Not found newer Feature Updates from SIS for this device. Returning empty data.");
                return new DataProviderResult();
            }

            var architecture = _osUtility.GetArchitecture();
            var languageCode = _osUtility.GetLanguageCode();
            // Throws when the registry has no EditionID, which ends GetResult with that exception.
            var edition = ResolveEditionForESD();
            // Never throws; falls back to "Retail".
            var licenseType = ResolveLicenseTypeForEDS();

            // searching for Feature Updates only applicable for this device (this makes decision path, that Windows goes through when it scans)
            var applicableFeatureUpdates = allMetadata
                .Where(x => releaseIdsInMetadata.Contains(x.ReleaseId)
                            && x.Edition.Equals(edition, StringComparison.OrdinalIgnoreCase)
                            && x.Architecture.Equals(architecture, StringComparison.OrdinalIgnoreCase)
                            && x.LanguageCode.Equals(languageCode, StringComparison.OrdinalIgnoreCase)
                            && x.LicenseType.Equals(licenseType))
                .Select(CreateCommonPatchMetadataRow).ToList();

            _logger.Debug($"{ClassName}.GetResult => Found: {applicableFeatureUpdates.Count} applicable Feature Update(s) " +
                          $"(search filter: device version={deviceReleaseId}, Architecture={architecture}, " +
                          "LanguageCode=" + languageCode +
                          ", Edition=" + edition +
                          ", LicenseType=" + licenseType +
                          ").");

            WriteAudit(applicableFeatureUpdates);

            return new DataProviderResult(applicableFeatureUpdates);
        }

        /// <summary>
        /// Fills a PatchMetadata with fixed values for a not-installed, non-removable, unsuperseded
        /// Feature Update. Release-level details are copied from the generic metadata whose
        /// ReleaseId matches. If that metadata is missing, an ApplicationException stops the whole
        /// Select in GetResult.
        /// </summary>
        private CommonPatchMetadataRow CreateCommonPatchMetadataRow(FeatureUpdatesMetadata fu)
        {
            var pm = new PatchMetadata
            {
                Guid = fu.Guid,
                Title = fu.Title,
                Description = fu.Description,
                IndexedFileInfo = fu.IndexedFileInfo,
                Type = WUApiLib.UpdateType.utSoftware.ToString(),
                IsThirdParty = false,
                IsLanguagePack = false,
                IsInstalled = false
            };
            // With zero or several files the size is left unset, because no single file size
            // applies.
            if (fu.IndexedFileInfo.Count == 1)
            {
                pm.SizeNeededInBytes = fu.IndexedFileInfo.First().SizeNeededInBytes.ToString();
            }
            pm.Severity = "Unspecified";

            // Every row gets the same Feature Updates classification, looked up by its fixed
            // category code.
            var classification = WindowsUpdateCategory.GetByCode(WindowsUpdateCategoryCode.FeatureUpdates);
            pm.ClassificationGuid = classification.Guid.ToString();
            pm.Classification = classification.DisplayName;

            pm.UninstallSupported = false;
            pm.DeadlineSupported = false;
            pm.Removable = false;
            pm.RestartBehavior = "Can Request Reboot";
            pm.MayRequestUserInput = false;
            pm.ExclusiveInstall = false;
            pm.SupersedingUpdates = string.Empty;
            pm.LanguagesSupported = fu.LanguageCode;
            pm.IsSuperseded = false;

            // The generic repository is queried again for every row built, and the first entry
            // with the same ReleaseId is used.
            var generalMetadata = _fuGenericMetadataRepositoryProvider.GetData().FirstOrDefault(x => x.ReleaseId == fu.ReleaseId);
            if (generalMetadata == null)
            {
                throw new ApplicationException($"Missing 'generic' metadata for Feature Updates version [{fu.ReleaseId}]");
            }

            pm.CreationDate = generalMetadata.CreationDate;
            pm.Revision = generalMetadata.Revision;
            pm.Eula = generalMetadata.Eula.InnerText;
            pm.InfoUrls = generalMetadata.InfoUrls;
            pm.RequiresManualApproval = fu.RequiresManualApproval;

            // product resolving
            if (!String.IsNullOrEmpty(generalMetadata.ProductName))
            {
                var product = _wsusProductsLookup.GetProductByName(generalMetadata.ProductName);
                if (product != null)
                {
                    pm.Product = product.Description;
                    pm.ProductGuid = product.ProductGuid.ToString();
                }
            }

            return new CommonPatchMetadataRow(_logger, pm);
        }
        
        /// <summary>
        /// Reads EditionID from the registry. Known consumer and professional ids map
        /// case-insensitively to "Combined", and their N variants to "CombinedN"; anything else is
        /// returned unchanged. Examples: "Professional" gives "Combined", "ProfessionalN" gives
        /// "CombinedN", and "Enterprise" stays "Enterprise".
        /// </summary>
        private string ResolveEditionForESD()
        {
            // this value is read from GenericMetadata, but at this stage is unknown
            var result = _registryUtility.GetStringRegistryValue(RegistryHiveId.HKEY_LOCAL_MACHINE, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "EditionID");

            if (String.IsNullOrEmpty(result))
            {
                // A null or empty EditionID cannot be matched against metadata, so it fails here
                // instead.
                throw new ArgumentNullException("edition");
            }

            var editionsForCombined = new[] { "starter", "home", "homebasic", "homepremium", "professional", "professionalstudent", "professionaleducation", "ultimate", "core", "coreconnected", "professionalworkstation" };
            var editionsForCombinedN = new[] { "startern", "homen", "homebasicn", "homepremiumn", "professionaln", "professionalstudentn", "professionaleducationn", "ultimaten", "coren", "coreconnectedn", "professionalworkstationn" };

            string resultType = result;

            if (editionsForCombined.Contains(result.ToLowerInvariant()))
            {
                resultType = "Combined";
            }
            else if (editionsForCombinedN.Contains(result.ToLowerInvariant()))
            {
                resultType = "CombinedN";
            }

            return resultType;
        }

        /// <summary>
        /// Queries WMI for licensing products with this ApplicationID and a partial product key.
        /// The result is "Volume" when the first row's Description contains "volume" in any case,
        /// and "Retail" otherwise. It is also "Retail" when there are no rows, the Description is
        /// not a string, or the WMI call throws.
        /// </summary>
        private string ResolveLicenseTypeForEDS()
        {
            const string scope = "\\\\.\\ROOT\\cimv2";
            const string query = "SELECT Description FROM SoftwareLicensingProduct WHERE ApplicationID = '55c92734-d682-4d71-983e-d6ec3f16059f' and PartialProductKey is not NULL";
            var type = "Retail";

            try
            {
                var resultSet = _managementObjectSearcher.Get(scope, query);
                if (resultSet != null && resultSet.Any())
                {
                    var count = resultSet.Count();
                    // With several rows only the first is used, and a warning records how many
                    // were found.
                    if (resultSet.Count() > 1)
                    {
                        _logger.Warn($"{ClassName}.ResolveLicenseTypeForEDS => Found multiple license types ({count}), returning first one.");
                    }

                    var description = resultSet.First()["Description"] as string;
                    if (description != null && description.ToLower().Contains("volume"))
                    {
                        type = "Volume";
                    }

                    _logger.Debug("FeatureUpdatesDataProvider.ResolveLicenseTypeForEDS => Found license type: " + description + ", returning " + type);
                }                
            }
            catch (Exception ex)
            {
                _logger.Error($"{ClassName}.ResolveLicenseTypeForEDS => Gathering 'SoftwareLicensingProduct' by WMI failed. {ex}");
            }

            return type;
        }

        /// <summary>
        /// For each update it logs a debug line and an audit line. An error partway keeps the lines
        /// already written and adds a note that the audit is incomplete.
        /// </summary>
        private void WriteAudit(IEnumerable<CommonPatchMetadataRow> updates)
        {
            try
            {
                foreach (var update in updates)
                {
                    _logger.Debug("\t\tfound: [" + update.Guid + "] " + update.Title);
                    _logger.Audit(string.Format("[{0}] [{1}] {2}, ReleaseDate={3}", Name, update.Guid, update.Title, update.ReleaseDate));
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
