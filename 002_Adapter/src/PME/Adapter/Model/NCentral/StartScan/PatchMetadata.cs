/*
 * Flat record describing one patch. It covers identity (guid, title, revision, KB id) and flags
 * for third-party, language pack, installed and superseded state. It also carries size,
 * classification and product references, install and restart behaviour, and the indexed files and
 * products linked to the patch. Every member is an auto-property with no logic, so reference-type
 * members, including both lists, start as null and unset booleans read false.
 */
using PME.Contracts.QueryManager;
using System;
using System.Collections.Generic;

namespace PME.Adapter.Model.NCentral.StartScan
{
    public class PatchMetadata
    {

        public string Guid { get; set; }

        public string ThirdPartyName { get; set; }

        public string Title { get; set; }
        
        public string Revision { get; set; }

        public string Kbid { get; set; }

        public string Type { get; set; }

        public bool IsThirdParty { get; set; }

        public bool IsLanguagePack { get; set; }

        public bool IsInstalled { get; set; }

        public long SizeNeededInBytes { get; set; }

        public string Origin { get; set; }

        public bool FoundByWua { get; set; }

        public string Description { get; set; }

        public string Severity { get; set; }

        /// <summary>
        /// The creation date is kept as a string, unlike InstalledDate, so no date parsing happens
        /// here.
        /// </summary>
        public string CreationDate { get; set; }

        public string Classification { get; set; }

        public string ClassificationGuid { get; set; }

        public string InfoUrls { get; set; }

        public bool UninstallSupported { get; set; }

        public string Eula { get; set; }

        public bool DeadlineSupported { get; set; }

        public string Product { get; set; }

        public string ProductGuid { get; set; }

        public bool Removable { get; set; }

        public string RestartBehaviour { get; set; }

        public bool MayRequestUserInput { get; set; }

        public bool ExclusiveInstall { get; set; }

        /// <summary>
        /// Superseding updates, supported languages and info URLs are each held in one string
        /// rather than a list.
        /// </summary>
        public string SupersedingUpdates { get; set; }

        public string LanguagesSupported { get; set; }

        /// <summary>
        /// Nullable, so a patch with no recorded install time holds null rather than a default
        /// date.
        /// </summary>
        public DateTime? InstalledDate { get; set; }

        public bool IsSuperseded { get; set; }

        public string HistoricalUpdateStatus { get; set; }

        public List<IndexedFileInfo> IndexedFileInfo { get; set; }

        public List<ProductMetadata> Products { get; set; }

        public string Architecture { get; set; }

        public string RegistryKeyName { get; set; }

        public string InstalledVersion { get; set; }
    }
}
