using System;
using System.Globalization;
using Microsoft.Win32;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;
using WUApiLib;

namespace PME.Core.Wua
{
    /// <summary>
    /// Keeps the Windows Update service usable for PME: its start type, the policies that block
    /// access to Windows Update (lifted while PME works and put back afterwards), the WSUS policy
    /// entries, the Microsoft Update service registration and the agent's last-success times.
    /// </summary>
    public class WuaServiceWrapper : IWuaServiceWrapper
    {
        private const string FullClassName = "PME.Core.Wua.WuaServiceWrapper";
        private const string ServiceName = "wuauserv";
        private const string WindowsUpdatePolicyKey = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate";
        private const string AutoUpdatePolicyKey = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU";
        private const string ResultsKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\Results";
        /// <summary>
        /// Where the lifted access policies are kept until they are put back.
        /// </summary>
        private const string AccessSettingsBackupKey = @"SOFTWARE\MspPlatform\PME\WindowsUpdateAccessSettings";
        private static readonly string[] AccessPolicies = { "DisableWindowsUpdateAccess", "DoNotConnectToWindowsUpdateInternetLocations" };
        private static readonly string[] WsusPolicies = { "WUServer", "WUStatusServer" };
        /// <summary>
        /// Lets the Microsoft Update service serve automatic updates, be registered with the agent
        /// and be used offline (asfAllowPendingRegistration | asfAllowOnlineRegistration |
        /// asfRegisterServiceWithAU).
        /// </summary>
        private const int MicrosoftUpdateServiceFlags = 7;

        private readonly IMspLog _logger;
        private readonly IServiceUtility _serviceUtility;
        private readonly IRegistryUtility _registryUtility;
        private readonly IWuaProxy _wuaProxy;

        public WuaServiceWrapper(IMspLog logger, IServiceUtility serviceUtility, IRegistryUtility registryUtility, IWuaProxy wuaProxy)
        {
            _logger = logger;
            _serviceUtility = serviceUtility;
            _registryUtility = registryUtility;
            _wuaProxy = wuaProxy;
        }

        /// <summary>
        /// Sets each access-blocking policy that is on to 0 and keeps its value, so a restart of
        /// the service is needed only when one was on.
        /// </summary>
        public void ApplyWindowsUpdateAccessSettings(out bool restartWuaNeeded)
        {
            _logger.Debug($"Enter >>> {FullClassName}.ApplyWindowsUpdateAccessSettings()");
            restartWuaNeeded = false;
            using (var policies = OpenKey(WindowsUpdatePolicyKey, false))
            {
                if (policies != null)
                {
                    foreach (var name in AccessPolicies)
                    {
                        var value = policies.GetValue(name) as int?;
                        if (value.GetValueOrDefault() != 0)
                        {
                            using (var backup = OpenKey(AccessSettingsBackupKey, true))
                            {
                                backup.SetValue(name, value.Value, RegistryValueKind.DWord);
                            }
                            policies.SetValue(name, 0, RegistryValueKind.DWord);
                            restartWuaNeeded = true;
                        }
                    }
                }
            }
            _logger.Debug($"Exit  <<< {FullClassName}.ApplyWindowsUpdateAccessSettings(), restartWuaNeeded: {restartWuaNeeded}");
        }

        /// <summary>
        /// Puts back the policies that ApplyWindowsUpdateAccessSettings lifted.
        /// </summary>
        public void RestoreWindowsUpdateAccessSettings()
        {
            _logger.Debug($"Enter >>> {FullClassName}.RestoreWindowsUpdateAccessSettings()");
            using (var backup = OpenKey(AccessSettingsBackupKey, false))
            {
                if (backup != null)
                {
                    using (var policies = OpenKey(WindowsUpdatePolicyKey, true))
                    {
                        foreach (var name in backup.GetValueNames())
                        {
                            policies.SetValue(name, backup.GetValue(name), RegistryValueKind.DWord);
                            backup.DeleteValue(name);
                        }
                    }
                }
            }
            _logger.Debug($"Exit  <<< {FullClassName}.RestoreWindowsUpdateAccessSettings()");
        }

        public void UpdateLastSuccessTimeInstallInRegistry() => UpdateLastSuccessTime("Install");

        public void UpdateLastSuccessTimeDetectInRegistry() => UpdateLastSuccessTime("Detect");

        public void UpdateLastSuccessTimeDownloadInRegistry() => UpdateLastSuccessTime("Download");

        /// <summary>
        /// Registers the Microsoft Update service with the agent, so that searches can use it.
        /// Failures are logged only.
        /// </summary>
        public void EnableMicrosoftUpdateService()
        {
            _logger.Debug($"Enter >>> {FullClassName}.EnableMicrosoftUpdateService()");
            try
            {
                var session = _wuaProxy.CreateUpdateSessionClass(0);
                var serviceManager = (IUpdateServiceManager2)session.CreateUpdateServiceManager();
                serviceManager.AddService2(UpdateServiceId.Microsoft, MicrosoftUpdateServiceFlags, string.Empty);
            }
            catch (Exception e)
            {
                _logger.Error($"{FullClassName}.EnableMicrosoftUpdateService => the Microsoft Update service couldn't be registered", e);
            }
            _logger.Debug($"Exit  <<< {FullClassName}.EnableMicrosoftUpdateService()");
        }

        public bool IsServiceDisabled() => _serviceUtility.IsServiceDisabled(ServiceName);

        public void SetServiceAutoStart() => _serviceUtility.SetServiceAutoStart(ServiceName);

        public void RestartWuaService() => _serviceUtility.RestartService(ServiceName);

        /// <summary>
        /// Deletes the WSUS server policy values and turns UseWUServer off; a restart of the
        /// service is needed when anything was there.
        /// </summary>
        public void RemoveWsusEntries(out bool restartWuaNeeded)
        {
            _logger.Debug($"Enter >>> {FullClassName}.RemoveWsusEntries()");
            restartWuaNeeded = false;
            using (var policies = OpenKey(WindowsUpdatePolicyKey, false))
            {
                foreach (var name in WsusPolicies)
                {
                    if (policies?.GetValue(name) != null)
                    {
                        policies.DeleteValue(name);
                        restartWuaNeeded = true;
                    }
                }
            }
            if (_registryUtility.ReadRegKey64Numeric(RegistryHiveId.HKEY_LOCAL_MACHINE, AutoUpdatePolicyKey, "UseWUServer") == "1")
            {
                using (var autoUpdate = OpenKey(AutoUpdatePolicyKey, true))
                {
                    autoUpdate.SetValue("UseWUServer", 0, RegistryValueKind.DWord);
                }
                restartWuaNeeded = true;
            }
            _logger.Debug($"Exit  <<< {FullClassName}.RemoveWsusEntries(), restartWuaNeeded: {restartWuaNeeded}");
        }

        /// <summary>
        /// Writes the time now (UTC) as the agent does: "yyyy-MM-dd HH:mm:ss" in LastSuccessTime of
        /// the result's key.
        /// </summary>
        private void UpdateLastSuccessTime(string result)
        {
            using (var key = OpenKey(ResultsKey + "\\" + result, true))
            {
                key.SetValue("LastSuccessTime", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), RegistryValueKind.String);
            }
        }

        /// <summary>
        /// Opens a key of the 64-bit HKLM view: created and writable when asked to, else writable
        /// and null when missing.
        /// </summary>
        private static RegistryKey OpenKey(string path, bool create)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                return create ? baseKey.CreateSubKey(path) : baseKey.OpenSubKey(path, true);
            }
        }
    }
}
