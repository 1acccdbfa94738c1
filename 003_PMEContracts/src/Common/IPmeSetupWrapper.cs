/*
 * Contract for querying the latest version through a setup wrapper.
 */
namespace PME.Contracts.Common
{
    public interface IPmeSetupWrapper
    {
        GetLatestVersionResult GetLatestVersion();
    }
}
