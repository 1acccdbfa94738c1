// Replacement of the maker's registry entry tools (MspPlatform.Common.RegistryTools.RegistryEntryUtils):
// reads and writes the real registry through Microsoft.Win32.Registry (under Mono on Linux, the keys
// are files under /etc/mono/registry for HKEY_LOCAL_MACHINE; writing there needs root). Reads no
// settings.
using Microsoft.Win32;
using MspPlatform.Contracts.Common.RegistryTools;
using MspPlatform.Contracts.Logging;

namespace MspPlatform.Common.RegistryTools
{
    public class RegistryEntryUtils : IRegistryEntryUtils
    {
        private readonly IMspLog _logger;

        public RegistryEntryUtils(IMspLog logger)
        {
            _logger = logger;
        }

        public object GetData(RegistryEntry entry) => GetData(entry, false);

        public object GetData(RegistryEntry entry, bool use64BitView)
        {
            using (var baseKey = OpenBaseKey(use64BitView))
            using (var key = baseKey.OpenSubKey(entry.Key))
            {
                return key?.GetValue(entry.ValueName);
            }
        }

        public void SetData(RegistryEntry entry, object data) => SetData(entry, data, false);

        public void SetData(RegistryEntry entry, object data, bool use64BitView)
        {
            _logger.Debug($"RegistryEntryUtils.SetData => {entry.ToFullString()} = {data}");
            using (var baseKey = OpenBaseKey(use64BitView))
            using (var key = baseKey.CreateSubKey(entry.Key))
            {
                if (data == null)
                {
                    key.DeleteValue(entry.ValueName, false);
                }
                else if (entry.DataType == RegistryEntryDataType.DWord)
                {
                    key.SetValue(entry.ValueName, data, RegistryValueKind.DWord);
                }
                else
                {
                    key.SetValue(entry.ValueName, data);
                }
            }
        }

        public bool SubKeyExists(RegistryEntry entry)
        {
            using (var baseKey = OpenBaseKey(false))
            using (var key = baseKey.OpenSubKey(entry.Key))
            {
                return key != null;
            }
        }

        /// <summary>
        /// HKEY_LOCAL_MACHINE (the only hive the callers use) in the 64-bit or the process's view.
        /// </summary>
        private static RegistryKey OpenBaseKey(bool use64BitView) =>
            RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, use64BitView ? RegistryView.Registry64 : RegistryView.Default);
    }
}
