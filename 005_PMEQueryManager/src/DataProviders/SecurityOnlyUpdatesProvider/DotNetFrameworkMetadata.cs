/*
 * XML-serializable record pairing a release threshold, held in KbId, with the .NET version and
 * service pack it identifies.
 */
using System;
using System.Xml.Serialization;

namespace PME.QueryManager.DataProviders.SecurityOnlyUpdatesProvider
{
    [Serializable]
    [XmlType("DotNetFrameworkMetadata")]
    public class DotNetFrameworkMetadata
    {
        public int KbId { get; set; }

        public string Version { get; set; }

        public string Sp { get; set; }
    }
}
