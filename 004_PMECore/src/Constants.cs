using System;
using System.IO;

namespace PME.Core
{
    /// <summary>
    /// Where PME keeps its data: one folder under the common application data folder, with a
    /// sub-folder for each kind of data. The *Dir names are joined onto PmeDataLocation (and
    /// ThirdPartyPatchDir also onto the program's folder); the *Location and *Path values are full
    /// paths.
    /// </summary>
    public static class Constants
    {
        public static readonly string PmeDataLocation = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MspPlatform", "PME");

        public const string ArchivesDir = "archives";
        public const string PersistenceDir = "persistence";
        public const string ConfigDir = "config";
        public const string ThirdPartyPatchDir = "ThirdPartyPatch";

        public static readonly string CveLocation = Path.Combine(PmeDataLocation, "cve");
        public static readonly string ActionResultsLocation = Path.Combine(PmeDataLocation, "ActionResults");
        public static readonly string TempFullPath = Path.Combine(PmeDataLocation, "temp");
    }
}
