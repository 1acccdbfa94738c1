/*
 * Endpoint list serialized inside an ArrayOfProbeRepositoryEndpoint element, with one
 * ProbeRepositoryEndpoint element per item; host, port and key are all strings.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace PME.Contracts.Ncentral
{
    public class ProbeRepositoryEndpoints
    {
        [XmlArray("ArrayOfProbeRepositoryEndpoint")]
        [XmlArrayItem("ProbeRepositoryEndpoint")]
        public List<ProbeRepositoryEndpoint> Items { get; set; }
    }

    public class ProbeRepositoryEndpoint
    {
        public string Host { get; set; }
        public string Port { get; set; }
        public string AuthenticationKey { get; set; }
    }
}
