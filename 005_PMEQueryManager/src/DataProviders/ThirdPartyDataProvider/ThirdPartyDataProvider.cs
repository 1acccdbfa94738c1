/*
 * Collects third-party application patches, both installed and available, through
 * IThirdPartyPatchWrapper and returns them as ThirdPartyMetadataRow objects. GetResult runs the
 * wrapper's two queries and then reads back their results. It fills in vendor names from the
 * vendor lists, and gives installed patches that lack an install date a date kept in an
 * additional-info store. Every row is written to the audit log, and the wrapper's result files are
 * cleaned before returning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Castle.Windsor;
using MspPlatform.Contracts.Logging;
using PME.Contracts.QueryManager.DataProviders;
using PME.Contracts.QueryManager.DataProviders.ThirdPartyDataProvider;
using PME.Core.Logging;
using PME.Core.ThirdParty;
using PME.QueryManager.WorkflowConfiguration;

namespace PME.QueryManager.DataProviders.ThirdPartyDataProvider
{
    [WorkflowElement(nameof(ThirdPartyDataProvider))]
    internal class ThirdPartyDataProvider : IDataProvider
    {
        private readonly IMspLog _logger;
        private readonly IThirdPartyPatchWrapper _thirdPartyPatchWrapper;

        private const string ClassName = nameof(ThirdPartyDataProvider);

        public ThirdPartyDataProvider(IWindsorContainer container) :
            this(container.Resolve<IMspLogT<MspLogTypePmeQueryManager>>(),
                container.Resolve<IThirdPartyPatchWrapper>())
        {
        }

        public ThirdPartyDataProvider(
            IMspLogT<MspLogTypePmeQueryManager> logger,
            IThirdPartyPatchWrapper thirdPartyPatchWrapper)
        {
            _logger = logger;
            _thirdPartyPatchWrapper = thirdPartyPatchWrapper;
        }

        public string Name { get; set; }
        public bool Enabled { get; set; }
        public int Priority { get; set; }

        /// <summary>
        /// This is an instance field, so it only serializes concurrent GetResult calls on the same
        /// provider object.
        /// </summary>
        private readonly object _thirdPartyLock = new object();

        public DataProviderResult GetResult(DataProviderContext context)
        {
            var cancellationToken = context.CancellationToken;
            if (cancellationToken.IsCancellationRequested)
            {
                _logger.Warn($"{nameof(ThirdPartyDataProvider)}.{nameof(GetResult)} => cancellation requested. Returning empty data.");
                return new DataProviderResult();
            }

            // The executable check runs before the queries, and whatever it throws reaches
            // DataProvidersManager's catch blocks.
            _thirdPartyPatchWrapper.EnsureExeExists();

            lock (_thirdPartyLock)
            {
                // Installed updates are queried before available ones, and both run inside the
                // lock. The Read calls below run outside it.
                _thirdPartyPatchWrapper.RunQueryInstalledUpdates();
                _thirdPartyPatchWrapper.RunQueryAvailableUpdates();
            }            

            var installedPatches = _thirdPartyPatchWrapper.ReadInstalledUpdates().ToList();
            
            var installedVendors = _thirdPartyPatchWrapper.ReadInstalledVendors();

            MergeVendors(installedPatches, installedVendors);
            
            // Only installed patches go through MergeAdditionalInfo, so available patches keep the
            // InstalledOn value the wrapper read.
            MergeAdditionalInfo(installedPatches);
            
            var availablePatches = _thirdPartyPatchWrapper.ReadAvailableUpdates().ToList();

            var availableVendors = _thirdPartyPatchWrapper.ReadAvailableVendors();
            
            MergeVendors(availablePatches, availableVendors);

            // Installed rows come first, followed by available rows, in the order the wrapper
            // returned them.
            var updates = new List<ThirdPartyMetadataRow>();
            
            foreach (var installedPatch in installedPatches)
            {
                updates.Add(new ThirdPartyMetadataRow(installedPatch));
            }

            foreach (var availablePatch in availablePatches)
            {
                updates.Add(new ThirdPartyMetadataRow(availablePatch));
            }
            
            WriteAudit(updates);
            
            // Cleanup only happens on a normal return. An exception earlier in this method skips
            // it.
            _thirdPartyPatchWrapper.CleanResultFiles();

            return new DataProviderResult(updates);
        }

        /// <summary>
        /// Patches with no InstalledOn, or with a date in year 1900, get an install date. It comes
        /// from the stored entry with the same Guid, or from the current time when no entry exists.
        /// For example, a new Guid scanned today gets today's date, and later scans reuse that
        /// stored date.
        /// </summary>
        private void MergeAdditionalInfo(IEnumerable<ThirdPartyApplicationMetadata> metadata)
        {
            var tpAdditionalInfoRepository = new ThirdPartyAdditionalInfoRepositoryProvider(_logger);

            var additionalInfoFromFile = tpAdditionalInfoRepository.LoadData().ToList();

            var additionalInfoToBeSaved = new List<ThirdPartyAdditionalInfo>();
            foreach (var patch in metadata)
            {
                // A real install date from the wrapper is kept as is, and that patch is not
                // written to the store.
                if (patch.InstalledOn.HasValue && patch.InstalledOn.Value.Year != 1900)
                {
                    continue;
                }

                var existingData = additionalInfoFromFile.FirstOrDefault(x => x.Guid.Equals(patch.Guid));
                if (existingData != null)
                {
                    patch.InstalledOn = existingData.InstalledDate;
                }
                else
                {
                    patch.InstalledOn = DateTime.Now;

                    existingData = new ThirdPartyAdditionalInfo
                    {
                        Guid = patch.Guid,
                        InstalledDate = patch.InstalledOn.Value,
                        Name = patch.Name,
                        Version = patch.InstalledVersion
                    };
                }

                // The saved list holds exactly the entries for patches resolved in this call,
                // whether found or newly created.
                additionalInfoToBeSaved.Add(existingData);
            }

            tpAdditionalInfoRepository.SaveData(additionalInfoToBeSaved);
        }

        /// <summary>
        /// Sets VendorName by matching VendorGuid against the vendor list. A patch with a null or
        /// unmatched VendorGuid keeps its current VendorName, and a warning is logged.
        /// </summary>
        private void MergeVendors(IEnumerable<ThirdPartyApplicationMetadata> metadata, IEnumerable<ThirdPartyVendor> vendors)
        {
            foreach (var patch in metadata)
            {
                var vendorGuid = patch.VendorGuid;

                if (vendorGuid != null)
                {
                    var vendor = vendors.FirstOrDefault(x => x.Guid.Equals(patch.VendorGuid));
                    if (vendor != null)
                    {
                        patch.VendorName = vendor.Name;
                    }
                    else
                    {
                        _logger.Warn($"{nameof(ThirdPartyDataProvider)}.MergeVendor => vendor [{patch.VendorGuid}] not found");
                    }
                }
                else
                {
                    _logger.Warn($"{nameof(ThirdPartyDataProvider)}.MergeVendor => vendor is null [{patch.Name}]");
                }
            }
        }

        /// <summary>
        /// Writes one audit line per row. Any exception stops the remaining lines and logs a marker
        /// saying the audit may be incomplete.
        /// </summary>
        private void WriteAudit(IEnumerable<ThirdPartyMetadataRow> updates)
        {
            try
            {
                foreach (ThirdPartyMetadataRow update in updates)
                {
                    var title = $"[{Name}] [{update.Guid}] {update.Title}";
                    var flagsText = $", IsInstalled={update.IsInstalled}, ";
                    var dateText = $"ReleaseDate={update.ReleaseDate}, InstalledOn={update.InstalledOn}";

                    _logger.Audit(title + flagsText + dateText);
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"{ClassName}.{nameof(WriteAudit)} => Error. {ex}", ex);
                _logger.Audit("Error, audit can be incomplete.");
            }
        }
    }
}
