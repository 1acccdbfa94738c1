/*
 * Defines the status codes for remediated items and a per-patch record whose four fields all
 * serialize as XML attributes.
 */
using System.Xml.Serialization;

namespace PME.Adapter.Model.Rmm.StartAction
{
    /// <summary>
    /// List of status for elements remediated by agents
    /// </summary>
    public enum DetailedStatus
    {
        Pending,
        DownloadFailed,
        DownloadFailedSizeMismatch,
        DownloadFailedUnavailableConnection,
        ExecutionFailed,
        SuccessRebootRequired,
        Success,
        Unknown,
        DependenciesMissing,
        AlreadyInstalled,
        Duplicated,
        NotFound
    }

    public class Patch
    {

        [XmlAttribute]
        public string Title { get; set; }

        [XmlAttribute]
        public string Digest { get; set; }

        /// <summary>
        /// Held as an int rather than the enum above, so the attribute carries a number; with
        /// default numbering Pending is 0 and NotFound is 11.
        /// </summary>
        [XmlAttribute]
        public int DetailedStatus { get; set; }

        [XmlAttribute]
        public string ErrorMessage { get; set; }
    }

    
}
