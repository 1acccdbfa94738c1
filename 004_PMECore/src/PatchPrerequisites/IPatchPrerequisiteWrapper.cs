/*
 * Contract for getting a patch prerequisite and its identifier, checking whether it is installed
 * or may be installed, and recording attempt results.
 */
using PME.Core.PatchPrerequisites.Objects;

namespace PME.Core.PatchPrerequisites
{
    public interface IPatchPrerequisiteWrapper
    {
        PatchPrerequisite GetPatchPrerequisite();
        
        bool ArePatchPrerequisitesInstalled();
        
        string GetIdentifier();

        bool CanInstallPatchPrerequisite(PatchPrerequisite patchPrerequisite);

        void WritePersistenceObject(PatchPrerequisite patchPrerequisite, bool success);
    }
}
