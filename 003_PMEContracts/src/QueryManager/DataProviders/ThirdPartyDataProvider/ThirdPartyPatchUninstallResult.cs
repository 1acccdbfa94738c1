/*
 * Uninstall outcome for one application, read from the attributes of an Application element.
 * XmlSerializer parses Uninstalled and RebootRequired as xs:boolean, so it accepts "true",
 * "false", "1" and "0".
 */
using System.Xml.Serialization;

namespace PME.Contracts.QueryManager.DataProviders.ThirdPartyDataProvider
{
    [XmlType("Application")]
    public class ThirdPartyPatchUninstallResult
    {
        [XmlAttribute("Name")]
        public string Name { get; set; } 

        [XmlAttribute("Uninstalled")]
        public bool Uninstalled { get; set; }

        [XmlAttribute("RebootRequired")]
        public bool RebootRequired { get; set; }

        [XmlAttribute("ExitMsg")]
        public string ExitMessage { get; set; }
    }
}
