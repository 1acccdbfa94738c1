using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace PME.Contracts.ActionManager
{
    /// <summary>
    /// Date defaults to the local time when the object is built; Messages starts empty.
    /// </summary>
    public class Action
    {
        public string Guid { get; set; }
        public ActionType ActionType { get; set; }
        public DateTime Date { get; set; } = DateTime.Now;
        public List<string> Messages { get; set; } = new List<string>();
        public string Error { get; set; }
        public bool RecacheFiles { get; set; }
        public bool RebootRequired { get; set; }
        public string Title { get; set; }
        [XmlIgnore]
        public bool IsSkippedInstallation { get; set; }
    }

    /// <summary>
    /// The numeric values are shared with other components, so do not renumber them.
    /// </summary>
    public enum ActionType
    {
        NotSet = 0,
        Installation = 1,
        Uninstallation = 2,
        PreDownload = 3,
        InstallAndUninstall = 4,
        FILE = 5,
        Update = 6
    }

    /// <summary>
    /// A struct, so copies share the Action and CachedMetadata references.
    /// </summary>
    public struct ActionWithMetadata
    {
        /// <summary>
        /// Contains information in Action sent from MSP (server)
        /// </summary>
        public Action Action { get; set; }

        /// <summary>
        /// Contains metadata that was scanned for the Action or selected from the cache
        /// </summary>
        public CachedMetadataProvider.CachedMetadata CachedMetadata { get; set; }
    }
}
