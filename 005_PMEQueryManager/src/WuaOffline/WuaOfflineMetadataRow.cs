/*
 * One update record from the offline metadata XML, with properties mapped to camelCase element
 * names. Lists use a wrapper element around repeated children. A second constructor builds the
 * same record from a `PatchMetadata` entry, so both data sources can be handled as one row type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using PME.QueryManager.DataProviders;
using PME.Contracts.QueryManager;


namespace PME.QueryManager.WuaOffline
{
    public class WuaOfflineMetadataRow
    {
        [XmlElement("guid")]
        public string Guid { get; set; }

        [XmlElement("title")]
        public string Title { get; set; }

        [XmlElement("kbId")]
        public string KbId { get; set; }

        [XmlElement("description")]
        public string Description { get; set; }

        [XmlElement("severity")]
        public string Severity { get; set; }

        [XmlElement("creationDate")]
        public DateTime CreationDate { get; set; }

        [XmlElement("classificationGuid")]
        public string ClassificationGuid { get; set; }

        /// <summary>
        /// Maps a single `infoUrl` element to a property named in the plural; it holds one string,
        /// not a list.
        /// </summary>
        [XmlElement("infoUrl")]
        public string InfoUrls { get; set; }

        [XmlElement("detectoidUrl")]
        public string DetectoidUrl { get; set; }

        [XmlElement("restartBehavior")]
        public string RestartBehavior { get; set; }

        [XmlElement("eula")]
        public string Eula { get; set; }

        [XmlElement("isUninstallable")]
        public bool IsUninstallable { get; set; }

        [XmlElement("uninstallationNotes")]
        public string UninstallationNotes { get; set; }

        [XmlElement("securityBulletinId")]
        public string SecurityBulletinId { get; set; }

        [XmlElement("revision")]
        public string Revision { get; set; }

        [XmlElement("uninstallationBehavior")]
        public string UninstallationBehavior { get; set; }

        /// <summary>
        /// Written as a wrapper `fileUrls` element containing repeated `fileUrl` elements. The
        /// three lists below follow the same wrapper-and-item pattern.
        /// </summary>
        [XmlArray("fileUrls"), XmlArrayItem(typeof(string), ElementName = "fileUrl")]
        public List<String> FileUrls { get; set; }

        [XmlArray("products"), XmlArrayItem(typeof(string), ElementName = "productGuid")]
        public List<String> Products { get; set; }

        [XmlArray("architectures"), XmlArrayItem(typeof(string), ElementName = "architecture")]
        public List<String> Architectures { get; set; }

        [XmlArray("supersededUpdates"), XmlArrayItem(typeof(string), ElementName = "supersededGuid")]
        public List<String> SupersededUpdates { get; set; }

        public override string ToString()
        {
            // For example, "[abc-123] Some update", useful in log lines.
            return "[" + Guid + "] " + Title;
        }

        /// <summary>
        /// Needed by `XmlSerializer` to create rows while reading.
        /// </summary>
        public WuaOfflineMetadataRow()
        {
        }

        /// <summary>
        /// `IsUninstallable`, `UninstallationNotes` and `UninstallationBehavior` are not copied, so
        /// they keep their defaults (false and null).
        /// </summary>
        public WuaOfflineMetadataRow(DataProviders.SecurityOnlyUpdatesProvider.PatchMetadata patchMetadata)
        {

            Guid = patchMetadata.Guid;
            Title = patchMetadata.Title;
            KbId = patchMetadata.KbId;
            Description = patchMetadata.Description;
            Severity = patchMetadata.Severity;
            CreationDate = patchMetadata.CreationDate;
            ClassificationGuid = patchMetadata.ClassificationGuid;
            InfoUrls = patchMetadata.InfoUrls;
            DetectoidUrl = patchMetadata.DetectoidUrl;
            RestartBehavior = patchMetadata.RestartBehavior;
            Eula = patchMetadata.Eula;
            // The plural `SecurityBulletinIds` string is copied as is into the single
            // `SecurityBulletinId` string.
            SecurityBulletinId = patchMetadata.SecurityBulletinIds;
            Revision = patchMetadata.Revision;
            // Keeps only each indexed file's `DownloadUrl`, in source order.
            FileUrls = patchMetadata.IndexedFileInfo.Select(f => f.DownloadUrl).ToList();
            // Split on commas without trimming: "a,b" gives ["a","b"], "a, b" gives ["a"," b"],
            // and an empty string gives one empty entry. A null `ProductGuid` throws.
            Products = patchMetadata.ProductGuid.Split(',').ToList();
            // The source holds a single architecture, which is wrapped in a one-item list.
            Architectures = new List<string> { patchMetadata.Architecture };
            // Built from the source's `SupersedingUpdates` string, split on commas in the same way
            // as `Products`.
            SupersededUpdates = patchMetadata.SupersedingUpdates.Split(',').ToList();

        }

    }
}
