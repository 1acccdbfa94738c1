/*
 * Contract that checks and sets an installation flag for a guid in one call.
 */
namespace PME.Core.FeatureUpdateUtils
{
    public interface IFeatureUpdateInstallationFlagProvider
    {
        bool CheckAndSetFlag(string guid);
    }
}
