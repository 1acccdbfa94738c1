/*
 * Defines an XML-serializable record that pairs a release id with a key string, and a repository
 * provider for those records. The provider's constructor only passes its dependencies to the
 * generic feature-updates repository base, so all loading comes from that base.
 */
using System;
using System.IO.Abstractions;

using System.Xml.Serialization;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;
using PME.Contracts.Common;
using PME.Contracts.QueryManager;
using PME.Contracts.QueryManager.Aggregators;
using PME.QueryManager.RepositoryProviders;

namespace PME.QueryManager.Aggregators.FeatureUpdatesAggregator
{
    /// <summary>
    /// XmlType changes the serialized element name to EsdFileKey, so the XML data must use that
    /// name rather than the class name.
    /// </summary>
    [Serializable, XmlType("EsdFileKey")]
    public class FeatureUpdatesEsdFileKey
    {
        public string ReleaseId { get; set; }

        public string Key { get; set; }
    }

    public class FeatureUpdatesEsdFileKeyRepositoryProvider :
        AbstractFeatureUpdatesRepositoryProvider<FeatureUpdatesEsdFileKey>
    {
        public FeatureUpdatesEsdFileKeyRepositoryProvider(IMspLog logger, IDownloadUtility downloadUtility, IFileIoUtility fileIoUtility)
            : base(logger, downloadUtility, fileIoUtility)
        {
        }
    }
}
