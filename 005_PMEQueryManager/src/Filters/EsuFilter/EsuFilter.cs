/*
 * Removes rows from one configured data source whose release date is later than a fixed cutoff. It
 * does so only when the check is switched on in config, the device's OS product ID is one of three
 * listed values, and no active license matches the listed license IDs. FilterMetadata runs
 * IsFilterApplicable first, which reads config and the device product ID. Only if that passes does
 * it run IsEligibleByEsu, which gets active license IDs over WMI through GetLicenseIds, so WMI is
 * never queried when the first check fails. Matching rows are collected first and removed
 * afterwards, each with a debug and an audit log line.
 */
using Castle.Windsor;
using MspPlatform.Contracts.Logging;
using PME.Contracts.QueryManager;
using PME.Contracts.QueryManager.WorkflowConfiguration;
using PME.Core.Logging;
using PME.QueryManager.WorkflowConfiguration;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Management;
using PME.Contracts.QueryManager.Filters;
using PME.Contracts.Wmi;
using PME.Core.WsusProductsLookup;
using System.Threading;
using PME.Core.Configuration;
using PME.QueryManager.Utilities;

namespace PME.QueryManager.Filters.EsuFilter
{
    [WorkflowElement("EsuFilter")]
    public class EsuFilter : IFilter
    {
        protected readonly IMspLogT<MspLogTypePmeQueryManager> _logger;
        protected readonly string _className;
        /// <summary>
        /// Used only by GetLicenseIds; IsEligibleByEsu throws if the container handed back null for
        /// it.
        /// </summary>
        private readonly IManagementObjectSearcherProxy _managementObjectSearcherProxy;
        private readonly IWsusProductsLookup _wsusProductsLookup;
        private readonly IPmeConfigProvider _pmeConfigProvider;

        public string Name { get; set; }
        public bool Enabled { get; set; }
        public int Priority { get; set; }
        /// <summary>
        /// Compared, ignoring case, against each row's Source; only rows from this provider are
        /// date-checked, and a null value matches no row because string.Equals returns false for a
        /// null argument.
        /// </summary>
        public string SourceDataProvider { get; set; }

        /// <summary>
        /// Active license IDs that count as coverage: a match makes IsEligibleByEsu return false,
        /// which leaves metadata untouched. Matched with List.Contains, so exact and
        /// case-sensitive, unlike the case-insensitive OS ID check.
        /// </summary>
        private static List<string> EsuIds = new List<string>() 
        {
            "77db037b-95c3-48d7-a3ab-a9c6d41093e0", // Extended security update for Windows Server 2008 and R2 (WMI)
            "0e00c25d-8795-4fb7-9572-3803d91b6880", // Extended security update for Windows Server 2008 (DVD)
            "4220f546-f522-46df-8202-4d07afd26454", // Extended security update for Windows Server 2008 ROW (VOLUME)
            "553673ed-6ddf-419c-a153-b760283472fd", // Extended security update for Windows Server 2008 R2 (DVD)
            "04fa0286-fa74-401e-bbe9-fbfbb158010d", // Extended security update for Windows Server 2008 ROW (DVD)
            "16c08c85-0c8b-4009-9b2b-f1f7319e45f9"  // Extended security update for Windows Server 2008 R2 ROW (DVD)
        };
 

        /// <summary>
        /// Every dependency is resolved from the container here, so each must be registered before
        /// the filter is built; Castle Windsor throws on an unregistered service.
        /// </summary>
        public EsuFilter(IWindsorContainer container)
        {
            // Resolve/Inject all dependencies 
            _logger = container.Resolve<IMspLogT<MspLogTypePmeQueryManager>>();

            _className = this.GetType().Name;

            _managementObjectSearcherProxy = container.Resolve<IManagementObjectSearcherProxy>();
            _wsusProductsLookup = container.Resolve<IWsusProductsLookup>();
            _pmeConfigProvider = container.Resolve<IPmeConfigProvider>();
        }

        public void FilterMetadata(CancellationToken cancellationToken, IList<MetadataRow> metadata)
        {
            // Cancellation is checked once on entry; after filtering starts the token is not
            // looked at again.
            if (cancellationToken.IsCancellationRequested)
            {
                _logger.Warn($"{_className}.FilterMetadata => cancellation requested. Skipping filtering.");
                return;
            }

            // IsEligibleByEsu may throw ArgumentNullException when no searcher was resolved, and
            // that exception leaves FilterMetadata.
            if (IsFilterApplicable() && IsEligibleByEsu())
            {
                FilterMetadataByDate(metadata);
            }
        }


        // Filter the metadata based on the date
        private void FilterMetadataByDate(IList<MetadataRow> metadata)
        {
            // The comparison below is a strict greater-than, so a row released exactly on this day
            // is kept.
            DateTime minimumReleaseDate = new DateTime(2020, 1, 14);

            // Filter the metadata according to their source
            List<MetadataRow> filteredData = metadata
               .Where(data => data.Source.Equals(SourceDataProvider, StringComparison.OrdinalIgnoreCase))
               .ToList();

            // The list of rows to be removed from metadata
            List<MetadataRow> rowsToRemove = new List<MetadataRow>();

            // Iterates the filtered copy, not metadata itself, and only records candidates; the
            // second loop does the removing.
            foreach (MetadataRow row in filteredData)
            {
                // Based on the release date, filter the patch
                try
                {
                    // All three checks matter: a missing key or null value keeps the row. The
                    // DateTime cast throws InvalidCastException for any other type; the catch logs
                    // it and the row is kept. Example: a row dated one day after the cutoff is
                    // removed, one dated on or before it stays.
                    if (row.Fields.ContainsKey(MetadataRowFieldName.ReleaseDate) && row.Fields[MetadataRowFieldName.ReleaseDate] != null && 
                        (DateTime)row.Fields[MetadataRowFieldName.ReleaseDate] > minimumReleaseDate)
                    {
                        rowsToRemove.Add(row);
                    }
                }
                catch (Exception e)
                {
                    _logger.Error($"{_className}.FilterMetadataByDate => Error in filtering data" + 
                        $" [{MetadataRowUtilities.ResolveMetadataRowIdentifierPreferGuid(row)}]. {e}");
                }
            }
            
            // Each removal writes a debug line with the row's key fields and an audit line with
            // its identifier and title.
            foreach (MetadataRow row in rowsToRemove)
            {
                _logger.Debug($"{_className}.FilterMetadata() => removing entry {GetRowFields(row)}");
                _logger.Audit($"[{Name}] Removing patch [{MetadataRowUtilities.ResolveMetadataRowIdentifierPreferGuid(row)}] " +
                    $"{MetadataRowUtilities.GetStringFieldValue(row, MetadataRowFieldName.Title, false)}");
                metadata.Remove(row);
            }
        }

        /// <summary>
        /// Joins "Key: Value" pairs for Guid, Title, Kb and ReleaseDate with ", ". Rows reaching
        /// this call always carry ReleaseDate, so the seedless Aggregate always has at least one
        /// pair.
        /// </summary>
        private static string GetRowFields(MetadataRow row)
        {
            return row.Fields
                .Where(f => f.Key.Equals(MetadataRowFieldName.Guid) ||
                    f.Key.Equals(MetadataRowFieldName.Title) ||
                    f.Key.Equals(MetadataRowFieldName.Kb) || 
                    f.Key.Equals(MetadataRowFieldName.ReleaseDate))
                .Select(f => $"{f.Key}: {f.Value}")
                .Aggregate((a, b) => a + ", " + b);
        }

        /// <summary>
        /// Returns true only when config enables the check and the device product ID is one of the
        /// three listed OS IDs; each false path logs its reason.
        /// </summary>
        private bool IsFilterApplicable() 
        {
            // Checked before anything else, so with the switch off no product lookup or WMI query
            // takes place.
            if(!_pmeConfigProvider.ReadConfiguration().EsuCheckEnabled) 
            {
                _logger.Info($"{_className}.IsFilterApplicable => ESU check is disabled in config, ESU License filter isn't applied.");
                return false;
            }

            var supportedOSes = new List<string>() 
            {
                "bfe5b177-a086-47a0-b102-097e4fa1f807", // Windows 7
                "ba0ae9cc-5f01-40b4-ac3f-50192b5d6aaf", // Windows Server 2008
                "fdfe8200-9d98-44ba-a12a-772282bf60ef", // Windows Server 2008 R2
            };


            // A null product ID stays null through ?. and is handled like an unrecognised OS.
            string productId = this._wsusProductsLookup.GetDeviceProductId()?.ToString();
            if (string.IsNullOrEmpty(productId))
            {
                _logger.Warn($"{_className}.IsFilterApplicable => Couldn't recognize OS, filtering by ESU License is not applied.");
                return false;
            }

            // Case is ignored, so the lowercase GUID text from Guid.ToString matches the entries
            // whichever case they use.
            bool found = supportedOSes.Any(x => x.Equals(productId, StringComparison.OrdinalIgnoreCase));
            if (!found)
            {
                _logger.Info($"{_className}.IsFilterApplicable => OS is supported, filtering by ESU License is not applied.");
                return false;
            }

            return true;
        }
        /// <summary>
        /// Returns false only when an active license ID is in EsuIds. No licenses, a WMI failure or
        /// an exception while matching all reach the final return true, which lets the date filter
        /// run.
        /// </summary>
        private bool IsEligibleByEsu()
        {
            if (_managementObjectSearcherProxy == null)
            {
                // Thrown outside the try, so unlike WMI errors it reaches the caller.
                throw new ArgumentNullException("managementObjectSearcherProxy");
            }

            try
            {
                List<string> ids = GetLicenseIds();
                foreach (string id in ids)
                {
                    if (EsuIds.Contains(id))
                    {
                        _logger.Trace($"{_className}.IsEligibleByEsu => ESU license is valid.");
                        // The first match decides; the remaining IDs are not checked.
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error($"{_className}.IsEligibleByEsu => Error, filtering by ESU license is not applied. {e}");
            }

            _logger.Trace($"{_className}.IsEligibleByEsu => ESU license wasn't found, ESU Filter is applied.");

            return true;
        }

        /// <summary>
        /// Queries the local ROOT\cimv2 namespace for the ID of each SoftwareLicensingProduct entry
        /// whose LicenseStatus is 1. On any exception it logs and returns the IDs gathered so far,
        /// possibly an empty list but never null.
        /// </summary>
        private List<string> GetLicenseIds()
        {
            string managementScope = @"\\.\ROOT\cimv2";
            string managementQuery = @"SELECT ID FROM SoftwareLicensingProduct where LicenseStatus=""1""";

            List<string> licenses = new List<string>();
            try
            {
                var managementObjectCollection = _managementObjectSearcherProxy.Get(managementScope, managementQuery);
                foreach (ManagementObject managementObject in managementObjectCollection)
                {
                    // The as cast skips a null or non-string ID instead of throwing.
                    string id = managementObject["ID"] as string;
                    if (id != null)
                    {
                        licenses.Add(id); 
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error($"{_className}.GetLicenseIds => Gathering 'SoftwareLicensingProduct' by WMI failed. {e}");
            }
            return licenses;
        }
    }
}
