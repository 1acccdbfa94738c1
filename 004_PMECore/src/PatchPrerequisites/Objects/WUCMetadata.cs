/*
 * Value object for a Windows Update client build, with equality and hashing based on all five
 * string fields.
 */
using System;
using System.Xml.Serialization;

namespace PME.Core.PatchPrerequisites.Objects
{
    /// <summary>
    /// Metadata for a Windows Update Client
    /// </summary>
    [XmlType("WUCMetadata"), Serializable]
    public class WUCMetadata
    {
        public string Architecture { get; set; }
        public string Version { get; set; }
        public string OS { get; set; }
        public string KB { get; set; }
        public string KBURL { get; set; }

        public override int GetHashCode()
        {
            // Each field's hash, or 0 for null, is folded in by multiplying by 397 and XOR-ing,
            // using the same fields as Equals so that equal objects hash alike.
            return (((((((Architecture != null ? Architecture.GetHashCode() : 0) * 397) ^ (Version != null ? Version.GetHashCode() : 0)) * 397) ^
                      (OS != null ? OS.GetHashCode() : 0)) * 397) ^
                    (KB != null ? KB.GetHashCode() : 0)) * 397 ^
                   (KBURL != null ? KBURL.GetHashCode() : 0);
        }

        public override bool Equals(object obj)
        {
            // Strings are compared with ==, so comparison is ordinal and case-sensitive; a null
            // argument or another type gives false.
            var wucMetaData = obj as WUCMetadata;
            if (wucMetaData == null)
                return false;
            if (Architecture != wucMetaData.Architecture)
                return false;
            if (KB != wucMetaData.KB)
                return false;
            if (KBURL != wucMetaData.KBURL)
                return false;
            if (OS != wucMetaData.OS)
                return false;
            if (Version != wucMetaData.Version)
                return false;

            return true;
        }

        /// <summary>
        /// XmlSerializer needs this public parameterless constructor.
        /// </summary>
        public WUCMetadata()
        { }
    }
}
