// Stand-in for Windows' Update Agent API (WUApiLib): the small parts of an update and of the
// catalogue (identity, image, installation behaviour, file, history entry, service).
using System;
using System.Xml.Linq;

namespace WUApiLib
{
    internal class UpdateIdentity : IUpdateIdentity
    {
        public UpdateIdentity(string updateId, int revisionNumber)
        {
            UpdateID = updateId;
            RevisionNumber = revisionNumber;
        }

        public int RevisionNumber { get; }
        public string UpdateID { get; }
    }

    internal class ImageInformation : IImageInformation
    {
        public ImageInformation(XElement e)
        {
            AltText = XmlValues.Text(e, "AltText");
            Source = XmlValues.Text(e, "Source");
            Height = XmlValues.Number(e, "Height", 0);
            Width = XmlValues.Number(e, "Width", 0);
        }

        public string AltText { get; }
        public int Height { get; }
        public string Source { get; }
        public int Width { get; }
    }

    internal class InstallationBehavior : IInstallationBehavior
    {
        /// <summary>
        /// Reads the behaviour from the element; a missing element gives the defaults.
        /// </summary>
        public InstallationBehavior(XElement e)
        {
            CanRequestUserInput = XmlValues.Flag(e, "CanRequestUserInput", false);
            Impact = XmlValues.Choice(e, "Impact", "ii", InstallationImpact.iiNormal);
            RebootBehavior = XmlValues.Choice(e, "RebootBehavior", "irb", InstallationRebootBehavior.irbNeverReboots);
            RequiresNetworkConnectivity = XmlValues.Flag(e, "RequiresNetworkConnectivity", false);
        }

        public bool CanRequestUserInput { get; }
        public InstallationImpact Impact { get; }
        public InstallationRebootBehavior RebootBehavior { get; }
        public bool RequiresNetworkConnectivity { get; }
    }

    internal class UpdateDownloadContent : IUpdateDownloadContent
    {
        public UpdateDownloadContent(string downloadUrl)
        {
            DownloadUrl = downloadUrl;
        }

        public string DownloadUrl { get; }
    }

    /// <summary>
    /// Unlike the agent's history entries, which also give Title, Operation, HResult and more, this
    /// stub keeps only the date, result code and identity, all read from a catalogue element.
    /// </summary>
    internal class UpdateHistoryEntry : IUpdateHistoryEntry
    {
        public UpdateHistoryEntry(XElement e)
        {
            Date = XmlValues.Date(e, "Date") ?? default(DateTime);
            ResultCode = XmlValues.Choice(e, "ResultCode", "orc", OperationResultCode.orcSucceeded);
            UpdateIdentity = new UpdateIdentity(XmlValues.Text(e, "UpdateID"), XmlValues.Number(e, "RevisionNumber", 1));
        }

        public DateTime Date { get; }
        public OperationResultCode ResultCode { get; }
        public IUpdateIdentity UpdateIdentity { get; }
    }

    /// <summary>
    /// The agent's update services also have Name, IsManaged and other properties, but this stub
    /// holds only ServiceID and ServiceUrl.
    /// </summary>
    internal class UpdateService : IUpdateService
    {
        public UpdateService(string serviceId, string serviceUrl)
        {
            ServiceID = serviceId;
            ServiceUrl = serviceUrl;
        }

        public string ServiceID { get; }
        public string ServiceUrl { get; }
    }
}
