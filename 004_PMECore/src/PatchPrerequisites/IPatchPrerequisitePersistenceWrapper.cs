/*
 * Contract for recording each patch prerequisite installation outcome, checking earlier attempts,
 * and listing the stored persistence objects.
 */
using System.Collections.Generic;
using PME.Core.PatchPrerequisites.Objects;

namespace PME.Core.PatchPrerequisites
{
    public interface IPatchPrerequisitePersistenceWrapper
    {
        bool CheckPreviousInstallationAttempts(PatchPrerequisite patchPrerequisite);

        void WritePersistenceObject(PatchPrerequisite patchPrerequisite, bool success);

        IEnumerable<PatchPrerequisitePersistenceObject> GetPersistenceObjects();
    }
}
