/*
 * Describes one patch prerequisite entry as read from XML metadata, plus two fields for persisted
 * install state. DeserializeFromFile reads a file whose root element is WindowsUpdateAgents into a
 * list of these. It returns an empty list when the document holds none, and lets read and parse
 * exceptions reach the caller.
 */
using MspPlatform.Common.Utility;
using MspPlatform.Contracts.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PME.Core.PatchPrerequisites.Objects
{
    [Serializable]
    public class PatchPrerequisite
    {
        [System.Xml.Serialization.XmlElement("OSName")]
        public string OSName { get; set; }

        /// <summary>
        /// Defaults to empty so FindMatchingVersions can lower-case it even when the element is
        /// absent from the XML.
        /// </summary>
        [System.Xml.Serialization.XmlElement("Architecture")]
        public string Architecture { get; set; } = string.Empty;

        [System.Xml.Serialization.XmlArray("InstallerFile")]
        [System.Xml.Serialization.XmlArrayItem(typeof(InstallerFile))]
        public List<InstallerFile> InstallerFile { get; set; } = new List<InstallerFile>();

        [System.Xml.Serialization.XmlElement("GUID")]
        public string GUID { get; set; }

        [System.Xml.Serialization.XmlArray("Command")]
        [System.Xml.Serialization.XmlArrayItem(typeof(Command))]
        public List<Command> Command { get; set; } = new List<Command>();

        [System.Xml.Serialization.XmlElement("SuccessExitCodes")]
        public string SuccessExitCodes { get; set; } = string.Empty;

        [System.Xml.Serialization.XmlElement("RebootExitCodes")]
        public string RebootExitCodes { get; set; } = string.Empty;

        [System.Xml.Serialization.XmlElement("Title")]
        public string Title { get; set; }

        [System.Xml.Serialization.XmlElement("InfoURL")]
        public string InfoURL { get; set; }

        [System.Xml.Serialization.XmlElement("RestartBehaviour")]
        public bool RestartBehaviour { get; set; }

        [System.Xml.Serialization.XmlElement("LanguagesSupported")]
        public string LanguagesSupported { get; set; }

        /// <summary>
        /// XmlSerializer expects this element in xs:dateTime form; a malformed value makes the
        /// whole deserialization throw.
        /// </summary>
        [System.Xml.Serialization.XmlElement("ReleaseDate")]
        public DateTime ReleaseDate { get; set; }

        [System.Xml.Serialization.XmlElement("Description")]
        public string Description { get; set; }

        [System.Xml.Serialization.XmlElement("KBNumber")]
        public string KBNumber { get; set; } = string.Empty;

        /// <summary>
        /// An empty Version makes GetPatchPrerequisite skip the entry, and
        /// ArePatchPrerequisitesInstalled treats an empty chosen version as nothing to check.
        /// </summary>
        [System.Xml.Serialization.XmlElement("Version")]
        public string Version { get; set; } = string.Empty;

        /// <summary>
        /// Not set from any XML attribute mapping here; PatchPrerequisiteWrapper copies these two
        /// values from the persistence record with the same GUID.
        /// </summary>
        public bool IsInstalled { get; set; }

        public int InstallAttempts { get; set; }

        public static List<PatchPrerequisite> DeserializeFromFile(string file, IMspLog logger)
        {
            var fcontents = File.ReadAllText(file);
            using (var reader = new StringReader(fcontents))
            {
                var serializer = XmlSerializerStore.Get(typeof(List<PatchPrerequisite>), new System.Xml.Serialization.XmlRootAttribute("WindowsUpdateAgents"));
                // The pattern check covers both a null result and an empty list, and either one
                // leads to the empty list returned below.
                if (serializer.Deserialize(reader) is List<PatchPrerequisite> prerequisites && prerequisites.Any())
                {
                    return prerequisites.ToList();
                }
            }

            return new List<PatchPrerequisite>();
        }
    }
}
