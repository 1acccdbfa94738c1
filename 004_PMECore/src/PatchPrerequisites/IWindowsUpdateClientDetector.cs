/*
 * Contract for reading the installed Windows Update client version as WUCMetadata.
 */
using PME.Core.PatchPrerequisites.Objects;

namespace PME.Core.PatchPrerequisites
{
    public interface IWindowsUpdateClientDetector
    {
        WUCMetadata GetInstalledWUCVersion();
    }
}
