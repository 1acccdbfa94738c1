using System.Collections.Generic;
using System.IO;
using System.Linq;
using MspPlatform.Contracts.Common.RegistryTools;
using MspPlatform.Contracts.Logging;
using PME.Core.PersistenceProviders;

namespace PME.Core.RegistryHandling
{
    /// <summary>
    /// Saves the current data of registry values to a named store under the persistence folder,
    /// and writes it back later. A value that did not exist is written back as null, which removes
    /// it. The store is deleted once it has been restored, so StoreExists tells whether a backup is
    /// still waiting to be restored.
    /// </summary>
    public class RegistryBackupProvider : PersistenceProvider<List<RegistryBackupEntry>>
    {
        private const string FullClassName = "PME.Core.RegistryHandling.RegistryBackupProvider";
        private readonly IRegistryEntryUtils _registryEntryUtils;

        public RegistryBackupProvider(IMspLog logger, string storeName, IRegistryEntryUtils registryEntryUtils)
            : base(logger, storeName)
        {
            _registryEntryUtils = registryEntryUtils;
        }

        public void BackupRegistry(List<RegistryEntry> entries)
        {
            _logger.Debug($"Enter >>> {FullClassName}.BackupRegistry({entries.Count} entries)");
            SaveConfiguration(entries.Select(e => new RegistryBackupEntry
            {
                Key = e.Key,
                Value = e.ValueName,
                DataType = e.DataType,
                Data = _registryEntryUtils.GetData(e, true)?.ToString()
            }).ToList());
        }

        public void RestoreRegistry()
        {
            _logger.Debug($"Enter >>> {FullClassName}.RestoreRegistry()");
            foreach (var backup in ReadConfiguration())
            {
                var entry = backup.DataType.HasValue
                    ? new RegistryEntry(RegistryEntryHive.LocalMachine, backup.Key, backup.Value, backup.DataType.Value)
                    : new RegistryEntry(RegistryEntryHive.LocalMachine, backup.Key, backup.Value);
                object data = backup.Data;
                if (backup.Data != null && backup.DataType == RegistryEntryDataType.DWord)
                {
                    data = int.Parse(backup.Data);
                }
                _registryEntryUtils.SetData(entry, data, true);
                _logger.Debug($"{FullClassName}.RestoreRegistry => {entry.ToFullString()} = {backup.Data ?? "(removed)"}");
            }
            File.Delete(Path.Combine(StorePath, GetFileName()));
        }
    }

    /// <summary>
    /// One saved value of HKEY_LOCAL_MACHINE; Data is null when the value did not exist.
    /// </summary>
    public class RegistryBackupEntry
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public RegistryEntryDataType? DataType { get; set; }
        public string Data { get; set; }
    }
}
