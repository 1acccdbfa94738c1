/*
 * Defines XML-mapped metadata for Windows Update agent packages: the installer files to fetch, the
 * commands to run, and descriptive fields. DeserializeFromFile turns a file rooted at
 * WindowsUpdateAgents into a list. It gives an empty list when the document has no entries and
 * lets read and parse errors reach the caller. Each class has a copy constructor that builds new
 * objects field by field, so a copy can be changed without touching its source. The agent copy
 * also rebuilds its installer and command lists.
 */
using MspPlatform.Common.Utility;
using MspPlatform.Contracts.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace PME.Core.PatchPrerequisites.Objects
{
    [Serializable]
    public class InstallerFile
    {
        public InstallerFile()
        {
        }

        /// <summary>
        /// Copies all three fields; installerFile must not be null.
        /// </summary>
        public InstallerFile(InstallerFile installerFile)
        {
            URL = installerFile.URL;
            SHA1Checksum = installerFile.SHA1Checksum;
            Size = installerFile.Size;
        }

        [XmlElement("URL")]
        public string URL { get; set; }

        [XmlElement("SHA1Checksum")]
        public string SHA1Checksum { get; set; }

        /// <summary>
        /// Size is kept as text, exactly as it appears in the XML.
        /// </summary>
        [XmlElement("Size")]
        public string Size { get; set; }
    }

    [Serializable]
    public class Command
    {
        public Command()
        {
        }

        /// <summary>
        /// Only Cmd and Args are copied, so a copy starts with Error null and ExitCode -1 whatever
        /// the source held.
        /// </summary>
        public Command(Command command)
        {
            Cmd = command.Cmd;
            Args = command.Args;
        }

        [XmlElement("Cmd")]
        public string Cmd { get; set; }

        [XmlElement("Args")]
        public string Args { get; set; }

        /// <summary>
        /// Error and ExitCode carry no XmlElement attribute, but as public read/write properties
        /// XmlSerializer still maps them under their own names.
        /// </summary>
        public string Error { get; set; }
        /// <summary>
        /// Starts at -1 rather than 0, so an unset value differs from an exit code of zero.
        /// </summary>
        public int ExitCode { get; set; } = -1;
    }

    [Serializable]
    public class WindowsUpdateAgent
    {
        [XmlArray("InstallerFile")]
        [XmlArrayItem(typeof(InstallerFile))]
        public List<InstallerFile> InstallerFile { get; set; } = new List<InstallerFile>();

        [XmlArray("Command")]
        [XmlArrayItem(typeof(Command))]
        public List<Command> Command { get; set; } = new List<Command>();

        [XmlElement("OSName")]
        public string OsName { get; set; }

        /// <summary>
        /// Boolean elements must hold true, false, 1 or 0 in the XML; any other text makes
        /// deserialization throw.
        /// </summary>
        [XmlElement("Is64Bit")]
        public bool Is64Bit { get; set; }

        [XmlElement("Version")]
        public string Version { get; set; }

        [XmlElement("GUID")]
        public string GUID { get; set; }

        [XmlElement("Title")]
        public string Title { get; set; }

        [XmlElement("InfoURL")]
        public string InfoUrl { get; set; }

        [XmlElement("Severity")]
        public string Severity { get; set; }

        [XmlElement("Classification")]
        public string Classification { get; set; }

        [XmlElement("ClassificationGuid")]
        public string ClassificationGuid { get; set; }

        [XmlElement("UninstallSupported")]
        public bool UninstallSupported { get; set; }

        [XmlElement("Product")]
        public string Product { get; set; }

        [XmlElement("ProductGuid")]
        public string ProductGuid { get; set; }

        [XmlElement("Removable")]
        public bool Removable { get; set; }

        [XmlElement("RestartBehaviour")]
        public bool RestartBehaviour { get; set; }

        [XmlElement("MayRequestUserInput")]
        public bool MayRequestUserInput { get; set; }

        [XmlElement("ExclusiveInstall")]
        public bool ExclusiveInstall { get; set; }

        [XmlElement("SupersedingUpdates")]
        public string SupersedingUpdates { get; set; }

        [XmlElement("LanguagesSupported")]
        public string LanguagesSupported { get; set; }

        [XmlElement("ReleaseDate")]
        public DateTime ReleaseDate { get; set; }

        [XmlElement("EULA")]
        public string EULA { get; set; }

        [XmlElement("Description")]
        public string Description { get; set; }

        [XmlElement("VendorGUID")]
        public string VendorGUID { get; set; }

        [XmlElement("VendorName")]
        public string VendorName { get; set; }

        [XmlElement("ExitCodes")]
        public string ExitCodes { get; set; }

        public static List<WindowsUpdateAgent> DeserializeFromFile(string file)
        {
            var fcontents = File.ReadAllText(file);
            using (var reader = new StringReader(fcontents))
            {
                // The serializer is fetched from XmlSerializerStore for the list type with a
                // WindowsUpdateAgents root; a null or empty result gives the empty list below.
                var serializer = XmlSerializerStore.Get(typeof(List<WindowsUpdateAgent>), new XmlRootAttribute("WindowsUpdateAgents"));
                if (serializer.Deserialize(reader) is List<WindowsUpdateAgent> agents && agents.Any())
                {
                    return agents.ToList();
                }
            }

            return new List<WindowsUpdateAgent>();
        }

        public WindowsUpdateAgent()
        {
        }

        /// <summary>
        /// The source and its two lists must not be null. Scalar fields are assigned directly,
        /// while the lists start empty from their initializers and get a fresh copy of each
        /// non-null entry. For example, an InstallerFile list of [a, null, b] copies to two
        /// entries.
        /// </summary>
        public WindowsUpdateAgent(WindowsUpdateAgent agent)
        {
            OsName = agent.OsName;
            Is64Bit = agent.Is64Bit;
            Version = agent.Version;
            GUID = agent.GUID;
            Title = agent.Title;
            InfoUrl = agent.InfoUrl;
            Classification = agent.Classification;
            ClassificationGuid = agent.ClassificationGuid;
            UninstallSupported = agent.UninstallSupported;
            Product = agent.Product;
            ProductGuid = agent.ProductGuid;
            Severity = agent.Severity;
            Removable = agent.Removable;
            RestartBehaviour = agent.RestartBehaviour;
            MayRequestUserInput = agent.MayRequestUserInput;
            ExclusiveInstall = agent.ExclusiveInstall;
            SupersedingUpdates = agent.SupersedingUpdates;
            LanguagesSupported = agent.LanguagesSupported;
            ReleaseDate = agent.ReleaseDate;
            EULA = agent.EULA;
            Description = agent.Description;
            ExitCodes = agent.ExitCodes;
            VendorGUID = agent.VendorGUID;
            VendorName = agent.VendorName;
            foreach (var installer in agent.InstallerFile)
            {
                if (installer != null)
                {
                    var newInstallerFile = new InstallerFile(installer);
                    InstallerFile.Add(newInstallerFile);
                }
            }
            foreach (var cmd in agent.Command)
            {
                if (cmd != null)
                {
                    var newCmd = new Command(cmd);
                    Command.Add(newCmd);
                }
            }
        }
    }
}
