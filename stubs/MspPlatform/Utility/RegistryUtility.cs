// Replacement of the maker's registry utility (MspPlatform.Common.Utility.RegistryUtility): reads
// the real registry through Microsoft.Win32.Registry (under Mono on Linux, the keys are files under
// /etc/mono/registry for HKEY_LOCAL_MACHINE, writable by root only; Mono keeps key names in lower
// case, so subkey names come back lower-cased). The 64 forms open the 64-bit view. Reads no settings.
using System;
using System.Globalization;
using System.Security;
using Microsoft.Win32;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;

namespace MspPlatform.Common.Utility
{
    public class RegistryUtility : IRegistryUtility
    {
        private readonly IMspLog _logger;

        public RegistryUtility(IMspLog logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// The value as text; null when the key or value is missing.
        /// </summary>
        public string GetStringRegistryValue(RegistryHiveId hive, string key, string name) =>
            ReadValue(hive, key, name)?.ToString();

        /// <summary>
        /// The names of the key's subkeys; none when the key is missing.
        /// </summary>
        public string[] GetSubKeyNames(RegistryHiveId hive, string key)
        {
            using (var baseKey = OpenBaseKey(hive))
            using (var subKey = baseKey.OpenSubKey(key))
            {
                return subKey?.GetSubKeyNames() ?? new string[0];
            }
        }

        /// <summary>
        /// Opens a key of HKEY_LOCAL_MACHINE (64-bit view) for reading; null when it is missing or
        /// cannot be opened. The caller closes it.
        /// </summary>
        public RegistryKey OpenSubKeySafe(string hklmPath)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    return baseKey.OpenSubKey(hklmPath);
                }
            }
            catch (Exception e) when (e is SecurityException || e is UnauthorizedAccessException || e is ArgumentException || e is System.IO.IOException)
            {
                _logger.Warn($"RegistryUtility.OpenSubKeySafe => cannot open HKLM\\{hklmPath}: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// The value as text, read from the 64-bit view; null when the key or value is missing.
        /// </summary>
        public string ReadRegKey64(RegistryHiveId hive, string key, string name) =>
            ReadValue(RegistryHiveId.LocalMachine64, key, name)?.ToString();

        /// <summary>
        /// A DWORD or QWORD value as an unsigned decimal string (other values as text), read from the
        /// 64-bit view; null when the key or value is missing.
        /// </summary>
        public string ReadRegKey64Numeric(RegistryHiveId hive, string key, string name)
        {
            var value = ReadValue(RegistryHiveId.LocalMachine64, key, name);
            switch (value)
            {
                case int dword:
                    return unchecked((uint)dword).ToString(CultureInfo.InvariantCulture);
                case long qword:
                    return unchecked((ulong)qword).ToString(CultureInfo.InvariantCulture);
                default:
                    return value?.ToString();
            }
        }

        private static object ReadValue(RegistryHiveId hive, string key, string name)
        {
            using (var baseKey = OpenBaseKey(hive))
            using (var subKey = baseKey.OpenSubKey(key))
            {
                return subKey?.GetValue(name);
            }
        }

        /// <summary>
        /// HKEY_LOCAL_MACHINE in the view the hive id names.
        /// </summary>
        private static RegistryKey OpenBaseKey(RegistryHiveId hive) =>
            RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, hive == RegistryHiveId.LocalMachine64 ? RegistryView.Registry64 : RegistryView.Default);
    }
}
