/*
 * Vendor element with name and GUID attributes, both kept as strings.
 */
using System.Xml.Serialization;

namespace PME.Contracts.QueryManager.DataProviders.ThirdPartyDataProvider
{
    [XmlType("Vendor")]
    public class ThirdPartyVendor
    {
        [XmlAttribute("Name")]
        public string Name { get; set; }

        [XmlAttribute("GUID")]
        public string Guid { get; set; }
    }
}
