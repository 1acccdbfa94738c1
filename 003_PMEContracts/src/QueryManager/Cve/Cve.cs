/*
 * Vulnerability record read from XML elements named Vulnerability. Every field is kept as text,
 * and Hash is excluded from serialization, so it has to be set in code.
 */
using System.Xml.Serialization;

namespace PME.Contracts.QueryManager.Cve
{
    [XmlType("Vulnerability")]
    public class Cve
    {
        public string ReleaseId { get; set; }
        public string UpdatedDate { get; set; }
        public string Kb { get; set; }
        public string CveId { get; set; }
        public string Title { get; set; }
        public string CvssBase { get; set; }
        public string CvssTemporal { get; set; }
        public string CvssVector { get; set; }
        [XmlIgnore] public string Hash { get; set; }
    }
}
