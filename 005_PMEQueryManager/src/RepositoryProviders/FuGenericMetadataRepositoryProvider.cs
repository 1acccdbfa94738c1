/*
 * Defines the `GenericMetadata` record and a provider for it. The provider reads the same
 * semi-annual `FeatureUpdates.xml` file and root as `FeatureUpdatesMetadataRepositoryProvider`,
 * only with a different record type.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using PME.Core.RepositoryProviders;
using PME.QueryManager.Utilities;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;

namespace PME.QueryManager.RepositoryProviders
{
    [XmlType("GenericMetadata")]
    public class FuGenericMetadata
    {
        public string ReleaseId { get; set; }
        public string RegexPattern { get; set; }
        public string ClassificationId { get; set; }
        public DateTime CreationDate { get; set; }
        public string Revision { get; set; }
        public string ProductName { get; set; }

        //Used for filtering
        public string InfoUrls { get; set; }
        /// <summary>
        /// Held as an `XmlCDataSection` node, so the EULA text is kept as a CDATA section and is
        /// not entity-escaped when written.
        /// </summary>
        public XmlCDataSection Eula { get; set; }

        public FuGenericMetadata()
        {
        }
    }

    public class FuGenericMetadataRepositoryProvider : AbstractFeatureUpdatesRepositoryProvider<FuGenericMetadata>, IFuGenericMetadataRepositoryProvider
    {
        public FuGenericMetadataRepositoryProvider(IMspLog logger, IDownloadUtility downloadUtility, IFileIoUtility fileIoUtility) :
            base( logger, downloadUtility, fileIoUtility)
        {
        }
    }
}
