// Replacement of the maker's registry entry contract (MspPlatform.Contracts.Common.RegistryTools:
// IRegistryEntryUtils, RegistryEntry, RegistryEntryHive, RegistryEntryDataType): the members the
// project calls.
namespace MspPlatform.Contracts.Common.RegistryTools
{
    /// <summary>
    /// The hive of a registry entry; the callers name HKEY_LOCAL_MACHINE three ways.
    /// </summary>
    public enum RegistryEntryHive
    {
        LocalMachine,
        Local = LocalMachine,
        HKeyLocalMachine = LocalMachine
    }

    /// <summary>
    /// The data type of a registry value; the callers name REG_DWORD two ways.
    /// </summary>
    public enum RegistryEntryDataType
    {
        DWord,
        RegDword = DWord
    }

    /// <summary>
    /// A registry key, or a value of a key when a value name is given.
    /// </summary>
    public class RegistryEntry
    {
        /// <summary>
        /// The hive is always HKEY_LOCAL_MACHINE, the only one the enum names.
        /// </summary>
        public RegistryEntry(RegistryEntryHive hive, string key)
        {
            Key = key;
        }

        public RegistryEntry(RegistryEntryHive hive, string key, string valueName) : this(hive, key)
        {
            ValueName = valueName;
        }

        public RegistryEntry(RegistryEntryHive hive, string key, string valueName, RegistryEntryDataType dataType) : this(hive, key, valueName)
        {
            DataType = dataType;
        }

        public string Key { get; }

        /// <summary>
        /// Null for the key itself (its default value).
        /// </summary>
        public string ValueName { get; }

        /// <summary>
        /// Null when not given: values are then written in the type their data has.
        /// </summary>
        public RegistryEntryDataType? DataType { get; }

        /// <summary>
        /// The key and value with its type, e.g. "HKEY_LOCAL_MACHINE\SYSTEM\Setup\SetupPhase (DWord)".
        /// </summary>
        public string ToFullString() =>
            ToString() + (ValueName == null ? string.Empty : "\\" + ValueName) + (DataType == null ? string.Empty : $" ({DataType})");

        /// <summary>
        /// The key, e.g. "HKEY_LOCAL_MACHINE\SYSTEM\Setup".
        /// </summary>
        public override string ToString() => "HKEY_LOCAL_MACHINE\\" + Key;
    }

    /// <summary>
    /// Reads and writes registry entries.
    /// </summary>
    public interface IRegistryEntryUtils
    {
        /// <summary>
        /// The value's data (a DWORD as int, a string as string); null when it is missing.
        /// </summary>
        object GetData(RegistryEntry entry);

        /// <summary>
        /// As GetData(entry), from the 64-bit view when use64BitView is true.
        /// </summary>
        object GetData(RegistryEntry entry, bool use64BitView);

        /// <summary>
        /// Writes the value, creating the key when needed; null data removes the value.
        /// </summary>
        void SetData(RegistryEntry entry, object data);

        /// <summary>
        /// As SetData(entry, data), in the 64-bit view when use64BitView is true.
        /// </summary>
        void SetData(RegistryEntry entry, object data, bool use64BitView);

        /// <summary>
        /// True when the entry's key exists.
        /// </summary>
        bool SubKeyExists(RegistryEntry entry);
    }
}
