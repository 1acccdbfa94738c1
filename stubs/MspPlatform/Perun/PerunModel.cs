// Replacement of the maker's telemetry client model (MspPlatform.Perun.PerunClient.Model): the
// patch metadata the project sends to the telemetry service. The types are [Serializable] and
// declare their own properties, since PME hashes them with BinaryFormatter.
using System;
using System.Collections.Generic;

namespace MspPlatform.Perun.PerunClient.Model
{
    /// <summary>
    /// Sends scan results to the telemetry service.
    /// </summary>
    public interface IPerunClient
    {
        /// <summary>
        /// Sends the patches found by one scan of the machine with that id, profile, region, PME
        /// version and host application.
        /// </summary>
        void SendPatchMetadata(IList<PerunPatchMetadata> patches, string id, string profile, string region, string version, string hostApp);
    }

    /// <summary>
    /// One patch as the telemetry service takes it.
    /// </summary>
    [Serializable]
    public class PerunPatchMetadata
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Kb { get; set; }
        public string InfoUrl { get; set; }
        public string Classification { get; set; }
        public PerunClassificationMetadata ClassificationMetadata { get; set; }
        public string Severity { get; set; }
        public bool IsUninstallable { get; set; }
        public string UninstallationNotes { get; set; }
        public bool Superseded { get; set; }
        public string RestartBehavior { get; set; }
        public IEnumerable<PerunProductMetadata> ProductsMetadata { get; set; }
        public List<string> Products { get; set; }
        public DateTime PublishedDate { get; set; }
        public bool MayRequestUserInput { get; set; }
        public bool MustBeInstalledExclusively { get; set; }
        public List<string> SupersededUpdateIds { get; set; }
        public string SecurityBulletinId { get; set; }
        public string Description { get; set; }
        public string Revision { get; set; }
        public string UninstallationBehavior { get; set; }
        public string Eula { get; set; }
        public string ContentHash { get; set; }
    }

    /// <summary>
    /// A patch's update classification.
    /// </summary>
    [Serializable]
    public class PerunClassificationMetadata
    {
        public string Id { get; set; }
        public string Title { get; set; }
    }

    /// <summary>
    /// A product a patch applies to, with its parent product.
    /// </summary>
    [Serializable]
    public class PerunProductMetadata
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string ParentId { get; set; }
        public PerunProductMetadata Parent { get; set; }
    }
}
