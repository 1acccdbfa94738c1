/*
 * Recursive Update element: a guid attribute plus child SupersededUpdate elements, each of which
 * is again a node. SupersededUpdates is null until assigned.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace PME.Contracts.QueryManager.Filters.SupersededSecurityOnlyUpdatesFilter
{
    [Serializable, XmlType("Update")]
    public class SupersedingUpdateNode
    {
        [XmlAttribute("guid")]
        public string Guid { get; set; }

        [XmlElement("SupersededUpdate")]
        public List<SupersedingUpdateNode> SupersededUpdates { get; set; }
    }
}
