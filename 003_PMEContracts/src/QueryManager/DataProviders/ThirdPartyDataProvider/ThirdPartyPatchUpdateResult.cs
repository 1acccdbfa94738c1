/*
 * Update outcome for one application, read from an Application element's attributes, with Updated
 * and RebootRequired as XML booleans and the exit message as text.
 */
using System.Xml.Serialization;

namespace PME.Contracts.QueryManager.DataProviders.ThirdPartyDataProvider
{
    [XmlType("Application")]
    public class ThirdPartyPatchUpdateResult
    {
        [XmlAttribute("Name")]
        public string Name { get; set; }

        [XmlAttribute("Updated")]
        public bool Updated { get; set; }

        [XmlAttribute("RebootRequired")]
        public bool RebootRequired { get; set; }

        [XmlAttribute("ExitMsg")]
        public string ExitMessage { get; set; }
    }
}
