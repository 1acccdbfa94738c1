// Replacement of the maker's service utility (MspPlatform.Common.Utility.ServiceUtility) over a
// stand-in for the Windows service control manager: a service's start type is the "Start" value of
// its key under HKLM\SYSTEM\CurrentControlSet\Services, where Windows keeps it (2 automatic,
// 3 manual, 4 disabled); a restart is recorded there as the "LastRestart" time, as no service
// process runs here.
using System;
using Microsoft.Win32;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;

namespace MspPlatform.Contracts.Common.Utility
{
    public interface IServiceUtility
    {
        bool IsServiceDisabled(string serviceName);

        void SetServiceAutoStart(string serviceName);

        void RestartService(string serviceName);
    }
}

namespace MspPlatform.Common.Utility
{
    public class ServiceUtility : IServiceUtility
    {
        private const int Automatic = 2;
        private const int Disabled = 4;
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";
        private readonly IMspLog _logger;
        private readonly IRegistryUtility _registryUtility;

        public ServiceUtility(IMspLog logger, IRegistryUtility registryUtility)
        {
            _logger = logger;
            _registryUtility = registryUtility;
        }

        public bool IsServiceDisabled(string serviceName)
        {
            return _registryUtility.ReadRegKey64Numeric(RegistryHiveId.HKEY_LOCAL_MACHINE, ServicesKey + serviceName, "Start") == Disabled.ToString();
        }

        public void SetServiceAutoStart(string serviceName)
        {
            _logger.Info($"ServiceUtility.SetServiceAutoStart => {serviceName}");
            using (var key = OpenServiceKey(serviceName))
            {
                key.SetValue("Start", Automatic, RegistryValueKind.DWord);
            }
        }

        public void RestartService(string serviceName)
        {
            _logger.Info($"ServiceUtility.RestartService => {serviceName}");
            using (var key = OpenServiceKey(serviceName))
            {
                key.SetValue("LastRestart", DateTime.UtcNow.ToString("o"), RegistryValueKind.String);
            }
        }

        private static RegistryKey OpenServiceKey(string serviceName)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                return baseKey.CreateSubKey(ServicesKey + serviceName);
            }
        }
    }
}
