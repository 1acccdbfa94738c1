/*
 * Defines the record shape for entries of `FeatureUpdates.xml`, together with a provider that
 * reads them through `AbstractFeatureUpdatesRepositoryProvider`.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using IndexedFileInfo = PME.Contracts.QueryManager.IndexedFileInfo;
using PME.Core.RepositoryProviders;
using PME.QueryManager.Utilities;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;


namespace PME.QueryManager.RepositoryProviders
{
    /// <summary>
    /// `XmlType` names each record element `AnniversaryUpdate`, which sits under the
    /// `AnniversaryUpdates` root set by the base provider.
    /// </summary>
    [Serializable]
    [XmlType("AnniversaryUpdate")]
    public class FeatureUpdatesMetadata
    {
        public string ReleaseId { get; set; }
        public string LanguageCode { get; set; }
        public string Architecture { get; set; }
        public string Edition { get; set; }
        public string LicenseType { get; set; }

        /// <summary>
        /// Serialized as a wrapper element named `IndexedFileInfo`, holding one child per
        /// `IndexedFileInfo` entry.
        /// </summary>
        [XmlArray("IndexedFileInfo")]
        [XmlArrayItem(typeof(IndexedFileInfo))]
        public List<IndexedFileInfo> IndexedFileInfo { get; set; }
        public string EulaText { get; set; }
        public string Guid { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public bool RequiresManualApproval { get; set; }

        /// <summary>
        /// `XmlSerializer` needs a public parameterless constructor to create records while
        /// reading.
        /// </summary>
        public FeatureUpdatesMetadata()
        {
        }
    }

    public class FeatureUpdatesMetadataRepositoryProvider : AbstractFeatureUpdatesRepositoryProvider<FeatureUpdatesMetadata>, IFeatureUpdatesMetadataRepositoryProvider
    {
        public FeatureUpdatesMetadataRepositoryProvider(IMspLog logger, IDownloadUtility downloadUtility, IFileIoUtility fileIoUtility) :
            base(logger, downloadUtility, fileIoUtility)
        {
        }
    }
}
