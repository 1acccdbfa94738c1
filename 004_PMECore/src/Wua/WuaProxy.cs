using Microsoft.Win32;
using MspPlatform.Contracts.Logging;
using WUApiLib;

namespace PME.Core.Wua
{
    /// <summary>
    /// Creates Windows Update Agent sessions and reads whether the agent is pointed at a WSUS
    /// server by policy.
    /// </summary>
    public class WuaProxy : IWuaProxy
    {
        private const string FullClassName = "PME.Core.Wua.WuaProxy";
        private const string AutoUpdatePolicyKey = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU";
        private const string WindowsUpdatePolicyKey = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate";

        public IUpdateSession3 CreateUpdateSessionClass(uint userLocale)
        {
            return new UpdateSession { UserLocale = userLocale };
        }

        /// <summary>
        /// True when the policy turns UseWUServer on and names a WUServer.
        /// </summary>
        public bool IsUsingWsus(IMspLog logger)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var autoUpdate = baseKey.OpenSubKey(AutoUpdatePolicyKey))
            using (var windowsUpdate = baseKey.OpenSubKey(WindowsUpdatePolicyKey))
            {
                var useWuServer = autoUpdate?.GetValue("UseWUServer") as int? == 1;
                var wuServer = windowsUpdate?.GetValue("WUServer") as string;
                var result = useWuServer && !string.IsNullOrEmpty(wuServer);
                logger.Debug($"{FullClassName}.IsUsingWsus => UseWUServer: {useWuServer}, WUServer: {wuServer}, returns {result}");
                return result;
            }
        }
    }
}
