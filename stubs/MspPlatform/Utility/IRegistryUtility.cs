// Replacement of the maker's registry reading contract (MspPlatform.Contracts.Common.Utility.IRegistryUtility
// and RegistryHiveId): the members the project calls.
using Microsoft.Win32;

namespace MspPlatform.Contracts.Common.Utility
{
    /// <summary>
    /// The hive and view a registry read goes to.
    /// </summary>
    public enum RegistryHiveId
    {
        /// <summary>
        /// HKEY_LOCAL_MACHINE in the process's own view.
        /// </summary>
        HKEY_LOCAL_MACHINE,

        /// <summary>
        /// HKEY_LOCAL_MACHINE in the 64-bit view.
        /// </summary>
        LocalMachine64
    }

    /// <summary>
    /// Reads registry keys and values; missing keys and values read as null (or no subkeys).
    /// </summary>
    public interface IRegistryUtility
    {
        string GetStringRegistryValue(RegistryHiveId hive, string key, string name);

        string[] GetSubKeyNames(RegistryHiveId hive, string key);

        RegistryKey OpenSubKeySafe(string hklmPath);

        string ReadRegKey64(RegistryHiveId hive, string key, string name);

        string ReadRegKey64Numeric(RegistryHiveId hive, string key, string name);
    }
}
