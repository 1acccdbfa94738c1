/*
 * Contract for managing the Windows Update service, its registry success times and its access
 * settings. Two methods use an out flag to report whether the service needs a restart.
 */
namespace PME.Core.Wua
{
    public interface IWuaServiceWrapper
    {
        void ApplyWindowsUpdateAccessSettings(out bool restartWuaNeeded);

        void RestoreWindowsUpdateAccessSettings();

        void UpdateLastSuccessTimeInstallInRegistry();

        void UpdateLastSuccessTimeDetectInRegistry();

        void UpdateLastSuccessTimeDownloadInRegistry();

        void EnableMicrosoftUpdateService();

        bool IsServiceDisabled();

        void SetServiceAutoStart();

        void RestartWuaService();

        void RemoveWsusEntries(out bool restartWuaNeeded);
    }
}
