/*
 * Gives the XML shape of a scan result: patch metadata entries and a list of CVEs.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using PME.Adapter.Model.NCentral.StartScan;

namespace PME.Adapter
{
    [XmlType("ArrayOfPatchMetadata")]
    public class CompatibleScanResult
    {
        /// <summary>
        /// With no wrapper element, each PatchMetadata item is written as a sibling element,
        /// whereas CveList nests its Cve items.
        /// </summary>
        [XmlElement("PatchMetadata")]
        public List<PatchMetadata> PatchMetadata { get; set; }

        [XmlArray("CveList")]
        [XmlArrayItem("Cve")]
        public List<Contracts.QueryManager.Cve.Cve> CveList { get; set; }
    }
}
