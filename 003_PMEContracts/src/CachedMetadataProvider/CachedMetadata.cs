/*
 * Holds one update's metadata, as scanned or taken from the cache, with a derived installer
 * file-name list and a field-by-field content comparison. InstallerFileNameList returns the value
 * set on it when there is one; otherwise it derives file names from the comma-separated FileUrl on
 * each read. CompareByContent is a separate method and does not override Equals, so collections
 * and the equality operators still compare instances by reference.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace PME.Contracts.CachedMetadataProvider
{
    public class CachedMetadata
    {
        public string DataProviderType { get; set; }
        public string Guid { get; set; }
        public string Kb { get; set; }
        public bool IsInstalled { get; set; }
        public List<string> SupersededUpdateIDs { get; set; } = new List<string>();
        public string Revision { get; set; }
        public System.DateTime? ReleaseDate { get; set; }
        private string _installerFileNameList;
        public bool? IsSuperseded { get; set; }
        public string ClassificationGuid { get; set; }
        public string FileUrl { get; set; }
        public string InstallerFileNameList
        {
            get
            {
                // Derivation runs only while no value has been set. For example, a FileUrl of two
                // comma-separated URLs ending in x.msu and y.cab yields "x.msu,y.cab". The result
                // is not stored, so setting null brings derivation back.
                if (_installerFileNameList == null && FileUrl != null)
                {
                    var updateUrlPaths = new List<string>();
                    foreach (string url in FileUrl.Split(','))
                    {
                        updateUrlPaths.Add(Path.GetFileName(url));
                    }
                    return string.Join(",", updateUrlPaths);
                }
                else
                {
                    return _installerFileNameList;
                }
            }
            set { _installerFileNameList = value; }
        }

        public string Title { get; set; }
        public System.DateTime? InstalledOn { get; set; }

        /// <summary>
        /// Returns false for null or for an argument of another type; otherwise it compares twelve
        /// properties. InstallerFileNameList is not among them, and SupersededUpdateIDs must hold
        /// the same items in the same order.
        /// </summary>
        public bool CompareByContent(object obj)
        {
            var c = obj as CachedMetadata;
            if (c == null)
            {
                return false;
            }

            return c.Guid == this.Guid 
                   && c.Title == this.Title
                   && c.Kb == this.Kb
                   && c.FileUrl== this.FileUrl
                   && c.DataProviderType == this.DataProviderType
                   && c.IsInstalled == this.IsInstalled
                   && c.InstalledOn == this.InstalledOn
                   && c.Revision == this.Revision
                   && c.SupersededUpdateIDs.SequenceEqual(this.SupersededUpdateIDs)
                   && c.ReleaseDate == this.ReleaseDate
                   && c.IsSuperseded == this.IsSuperseded
                   && c.ClassificationGuid == this.ClassificationGuid;
        }
    }
}
