using System.Collections.Generic;

namespace PME.Core.PatchPrerequisites.Objects
{
    /// <summary>
    /// One record per prerequisite GUID; the wrapper copies InstallAttempts and Installed onto
    /// metadata entries.
    /// </summary>
    public class PatchPrerequisitePersistenceObject
    {
        public string GUID { get; set; }     // GUID for the Windows update
        public int InstallAttempts { get; set; }     // number of tries to install update
        public bool Installed { get; set; }     // is update installed
        public string ScanDate { get; set; }     // date of last scan
    }

    public class PatchPrerequisitePersistenceObjects
    {
        public List<PatchPrerequisitePersistenceObject> Objects = new List<PatchPrerequisitePersistenceObject>();
    }
}
