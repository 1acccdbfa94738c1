/*
 * Contract for tracking install attempts and installed status per guid, and for deciding whether
 * another install may run, optionally against a given limit.
 */
namespace PME.Core.PersistenceProviders.InstallationInfoPersistenceProvider
{
    public interface IInstallationInfoPersistenceProvider
    {
        bool CanInstall(string guid);

        bool CanInstall(string guid, int limit);

        void AddInstallAttempt(string guid);

        void SetInstallationStatus(string guid, bool isInstalled);
    }
}
