/*
 * Loads the superseding-update tree for the filter by turning an XML stream into a flat list of
 * update nodes. The deserializer is fetched for a list of root elements under the caller's XML
 * root name. Exactly one such root is expected.
 */
using MspPlatform.Common.Utility;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;
using PME.Contracts.QueryManager.Filters.SupersededSecurityOnlyUpdatesFilter;
using PME.Core.Logging;
using PME.QueryManager.RepositoryProviders;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace PME.QueryManager.Filters.SupersededSecurityOnlyUpdatesFilter
{
    public class SupersedingSecurityUpdatesRepositoryProvider : AbstractSecurityUpdatesRepositoryProvider<SupersedingUpdateNode>, ISupersedingSecurityUpdatesRepositoryProvider
    {
        public SupersedingSecurityUpdatesRepositoryProvider(IMspLogT<MspLogTypePmeQueryManager> logger, IDownloadUtility downloadUtility, IFileIoUtility fileIoUtility)
            : base(logger, downloadUtility, fileIoUtility)
        {
        }

        /// <summary>
        /// Overrides the base class's stream hook. A null or empty result produces an empty
        /// sequence, and more than one root makes Single throw.
        /// </summary>
        protected override IEnumerable<SupersedingUpdateNode> ExtractMetadataFromStream(Stream stream, string xmlRoot)
        {
            var roots = XmlSerializerStore.Get(typeof(List<SupersedingUpdateRoot>), new XmlRootAttribute(xmlRoot)).Deserialize(stream) as List<SupersedingUpdateRoot>;

            if (roots == null || !roots.Any())
            {
                return Enumerable.Empty<SupersedingUpdateNode>();
            }

            return roots.Single().Updates.ToList();
        }
    }

    /// <summary>
    /// Each item in the deserialized list is an element named SupersedingUpdates. It holds repeated
    /// Update elements, which map to nodes.
    /// </summary>
    [System.Serializable]
    [System.Xml.Serialization.XmlRootAttribute("WSUSScanResult")]
    [System.Xml.Serialization.XmlTypeAttribute("SupersedingUpdates")]
    public class SupersedingUpdateRoot
    {
        [System.Xml.Serialization.XmlElementAttribute("Update")]
        public List<SupersedingUpdateNode> Updates { get; set; }
    }
}
