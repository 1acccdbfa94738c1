/*
 * Maps a scan XML document onto objects for XmlSerializer. A Scan lists hosts, and each host
 * carries installed hotfixes grouped by product, missing hotfixes under alerts, result categories
 * and errors. Product and Hotfix serve for both installed and missing entries. Element names mix
 * lowercase and PascalCase, and XML matching is case-sensitive, so each name must match the
 * document exactly.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace PME.Adapter.Model.Rmm.StartScan
{

    public class Scan
    {
        public string IPsToScan { get; set; }

        [XmlArray("hosts")]
        [XmlArrayItem("host")]
        public List<Host> Hosts { get; set; }

        [XmlAttribute]
        public string CreatedOn { get; set; }
    }

    public class Host
    {
        [XmlElement("hostname")]
        public string Hostname { get; set; }

        [XmlElement("ip")]
        public string Ip { get; set; }

        public string StartTime { get; set; }

        public string EndTime { get; set; }

        /// <summary>
        /// Installed hotfixes use a hotfixes wrapper whose items are product elements, each
        /// grouping hotfix entries under a product name.
        /// </summary>
        [XmlArray("hotfixes")]
        [XmlArrayItem("product")]
        public List<Product> Hotfixes { get; set; }

        /// <summary>
        /// Missing hotfixes sit one level deeper, under alerts then missing_hotfixes, in the same
        /// product-then-hotfix shape.
        /// </summary>
        [XmlElement("alerts")]
        public Alerts Alerts { get; set; }

        /// <summary>
        /// With no mapping attributes, the wrapper is named CategoriesOfResults and each item takes
        /// the type name CategoryOfResults.
        /// </summary>
        public List<CategoryOfResults> CategoriesOfResults { get; set; }

        /// <summary>
        /// Only the item name is set, so error elements sit inside a wrapper named Errors after the
        /// property.
        /// </summary>
        [XmlArrayItem("error")]
        public List<ScanError> Errors { get; set; }
    }

    public class CategoryOfResults
    {
        [XmlAttribute]
        public string ResultsCategoryName { get; set; }

        /// <summary>
        /// An int, so the attribute text must parse as an integer or deserialization fails.
        /// </summary>
        [XmlAttribute]
        public int WasCollected { get; set; }
    }

    public class Alerts
    {
        [XmlArrayItem("product")]
        [XmlArray("missing_hotfixes")]
        public List<Product> MissingHotfixes { get; set; }
    }

    public class Product
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        /// <summary>
        /// XmlElement on a list means hotfix elements repeat directly inside product, with no
        /// wrapper.
        /// </summary>
        [XmlElement("hotfix")]
        public List<Hotfix> Hotfixes { get; set; }
    }

    public class Hotfix
    {
        [XmlElement("bulletinid")]
        public string BulletinId { get; set; }

        [XmlElement("date")]
        public string Date { get; set; }

        [XmlElement("name")]
        public string Name { get; set; }

        [XmlElement("title")]
        public string Title { get; set; }

        [XmlElement("url")]
        public string Url { get; set; }
        
        [XmlElement("updatetype")]
        public string UpdateType { get; set; }

        [XmlElement("severity")]
        public string Severity { get; set; }
        
        [XmlElement("filedigest")]
        public string FileDigest { get; set; }

        [XmlElement("vendor")]
        public string Vendor { get; set; }

        /// <summary>
        /// Flag-like values such as this are strings, so any text in the document is kept without
        /// boolean parsing.
        /// </summary>
        [XmlElement("IsDeployable")]
        public string IsDeployable { get; set; }

        [XmlElement("IsForMobileDevice")]
        public string IsForMobileDevice { get; set; }

        [XmlElement("fileurl")]
        public string FileUrl { get; set; }

        [XmlElement("msipatchguid")]
        public string MsiPatchGuid { get; set; }

        [XmlElement("IsUninstallable")]
        public string IsUninstallable { get; set; }

        [XmlElement("AppliesTo")]
        public string AppliesTo { get; set; }

        [XmlElement("OSFamily")]
        public string OsFamily { get; set; }

        [XmlElement("IsMajorVersionUpgrade")]
        public string IsMajorVersionUpgrade { get; set; }

        [XmlElement("IsSecurityUpdate")]
        public string IsSecurityUpdate { get; set; }

        [XmlElement("ApplicationId")]
        public string ApplicationId { get; set; }

        [XmlElement("Product")]
        public string Product { get; set; }

        [XmlElement("References")]
        public string References { get; set; }

        [XmlArrayItem("PatchesLocalizedData")]
        [XmlArray("PatchLocalization")]
        public List<PatchesLocalizedData> PatchLocalization { get; set; }

        [XmlElement("LastInstallationAttempt")]
        public LastInstallationAttempt LastInstallationAttempt { get; set; }

        [XmlElement("RequiresManualApproval")]
        public string RequiresManualApproval { get; set; }
    }

    /// <summary>
    /// Without mapping attributes, children are read as Date, Error and RebootRequired; unlike
    /// Hotfix flags, RebootRequired is an int.
    /// </summary>
    public class LastInstallationAttempt
    {
        public string Date { get; set; }

        public string Error { get; set; }

        public int RebootRequired { get; set; }
    }

    public class PatchesLocalizedData
    {

    }

    public class ScanError
    {
        [XmlAttribute]
        public string Text{ get; set; }

        [XmlAttribute]
        public int WindowsErrorCode { get; set; }

        [XmlAttribute]
        public string Context { get; set; }

        /// <summary>
        /// Unlike the string dates elsewhere here, this is a DateTime, so the attribute must use
        /// the XML date-time format.
        /// </summary>
        [XmlAttribute]
        public DateTime Timestamp { get; set; }
    }
}
