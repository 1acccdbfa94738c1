/*
 * Describes one update entry that XmlSerializer reads from XML: descriptive text, classification
 * and product identifiers, install and restart behaviour flags, per-file download data and the KB
 * number. Fields such as ProductGuid, Architecture, Title, KbId, Guid and IndexedFileInfo are the
 * ones the filter in SecurityOnlyUpdatesProvider reads.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

using PME.Contracts.QueryManager;

namespace PME.QueryManager.DataProviders.SecurityOnlyUpdatesProvider
{
    public class PatchMetadata
    {
        [XmlElement("Description")] public string Description { get; set; }

        [XmlElement("Severity")] public string Severity { get; set; }

        /// <summary>
        /// XmlSerializer parses this as an xs:dateTime, so a malformed date fails deserialization
        /// of the whole document.
        /// </summary>
        [XmlElement("CreationDate")] public DateTime CreationDate { get; set; }

        [XmlElement("Classification")] public string Classification { get; set; }

        [XmlElement("ClassificationGuid")] public string ClassificationGuid { get; set; }

        [XmlElement("InfoUrls")] public string InfoUrls { get; set; }

        /// <summary>
        /// Boolean elements accept only the XML forms true, false, 1 or 0.
        /// </summary>
        [XmlElement("UninstallSupported")] public bool UninstallSupported { get; set; }

        [XmlElement("Eula")] public string Eula { get; set; }

        [XmlElement("DeadlineSupported")] public bool DeadlineSupported { get; set; }

        [XmlElement("Product")] public string Product { get; set; }

        [XmlElement("ProductGuid")] public string ProductGuid { get; set; }

        [XmlElement("Removable")] public bool Removable { get; set; }

        [XmlElement("RestartBehavior")] public string RestartBehavior { get; set; }

        [XmlElement("MayRequestUserInput")] public bool MayRequestUserInput { get; set; }

        [XmlElement("ExclusiveInstall")] public bool ExclusiveInstall { get; set; }

        [XmlElement("SupersedingUpdates")] public string SupersedingUpdates { get; set; }

        [XmlElement("LanguagesSupported")] public string LanguagesSupported { get; set; }

        /// <summary>
        /// Without an XmlElement attribute, XmlSerializer still maps this public property, using
        /// the property name as the element name.
        /// </summary>
        public DateTime? InstalledDate { get; set; }

        /// <summary>
        /// Like InstalledDate, this has no attribute and is mapped under its own property name.
        /// </summary>
        public bool IsSuperseded { get; set; }

        [XmlElement("Architecture")] public string Architecture { get; set; }

        [XmlElement("Guid")] public string Guid { get; set; }

        [XmlElement("ThirdPartyName")] public string ThirdPartyName { get; set; }

        [XmlElement("Title")] public string Title { get; set; }

        [XmlElement("Revision")] public string Revision { get; set; }

        /// <summary>
        /// The element name is "Kbid", and XML names are case-sensitive, so a "KbId" element would
        /// be ignored.
        /// </summary>
        [XmlElement("Kbid")] public string KbId { get; set; }

        /// <summary>
        /// The items sit inside a wrapping IndexedFileInfo element, and each item is read as the
        /// IndexedFileInfo type.
        /// </summary>
        [XmlArray("IndexedFileInfo")]
        [XmlArrayItem(typeof(IndexedFileInfo))]
        public List<IndexedFileInfo> IndexedFileInfo { get; set; }

        [XmlElement("Type")] public string Type { get; set; }

        [XmlElement("IsThirdParty")] public bool IsThirdParty { get; set; }

        [XmlElement("IsLanguagePack")] public bool IsLanguagePack { get; set; }

        [XmlElement("IsInstalled")] public bool IsInstalled { get; set; }

        [XmlElement("SizeNeededInBytes")] public string SizeNeededInBytes { get; set; }

        /// <summary>
        /// The singular element SecurityBulletinId fills the plural-named property.
        /// </summary>
        [XmlElement("SecurityBulletinId")] public string SecurityBulletinIds { get; set; }

        [XmlElement("DetectoidUrl")] public string DetectoidUrl { get; set; }

        [XmlElement("RequiresManualApproval")] public bool RequiresManualApproval { get; set; }
    }
}
