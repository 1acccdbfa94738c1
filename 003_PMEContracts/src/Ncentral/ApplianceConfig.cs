/*
 * Settings read from XML. The tamper-proofing flag arrives as text, and XmlSerializer skips the
 * get-only bool? wrapper. That wrapper parses the text with bool.TryParse and gives null when it
 * is missing or not a boolean.
 */
using System.Xml.Serialization;

namespace PME.Contracts.Ncentral
{
    public class ApplianceConfig
    {
        [XmlElement("PatchWuaTamperProofingDisabled")]
        public string PatchWuaTamperProofingDisabledStr { get; set; }

        public bool? PatchWuaTamperProofingDisabled
        {
            get
            {
                if (bool.TryParse(PatchWuaTamperProofingDisabledStr, out var ret))
                {
                    return ret;
                }
                return null;
            }
        }

        public ProbeRepositoryEndpoints ProbeRepositoryEndpoints { get; set; }
    }   
}
