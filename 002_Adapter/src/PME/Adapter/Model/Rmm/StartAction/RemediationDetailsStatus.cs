/*
 * Patches serialize as repeated Patch elements with no wrapper, while messages sit inside one
 * Messages element as Message children.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace PME.Adapter.Model.Rmm.StartAction
{
    public class RemediationDetailsStatus
    {
        [XmlElement("Patch")]
        public List<Patch> Patches { get; set; }
      
        [XmlArray("Messages")]
        [XmlArrayItem("Message")]
        public List<string> Messages { get; set; }
    }
}
