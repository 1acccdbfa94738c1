using System;
using System.Collections.Generic;
using System.Linq;
using MspPlatform.Contracts.Logging;
using PME.Contracts.CachedMetadataProvider;
using PME.Core.PersistenceProviders;

namespace PME.Core.CachedMetadataProvider
{
    /// <summary>
    /// Keeps the metadata of the last scan in CachedMetadata.xml under the persistence folder, so
    /// that actions can find each update by its id.
    /// </summary>
    public class CachedMetadataProvider : PersistenceProvider<List<CachedMetadata>>, ICachedMetadataProvider
    {
        private const string FullClassName = "PME.Core.CachedMetadataProvider.CachedMetadataProvider";

        public CachedMetadataProvider(IMspLog logger) : base(logger)
        {
        }

        protected override string GetFileName()
        {
            return "CachedMetadata.xml";
        }

        protected override string XmlRootName { get; } = "CachedMetadataList";

        public IEnumerable<CachedMetadata> LoadCachedMetadata()
        {
            return ReadConfiguration();
        }

        /// <summary>
        /// The entry whose Guid matches the id without regard to case, or null.
        /// </summary>
        public CachedMetadata LoadCachedMetadata(string id)
        {
            var metadata = ReadConfiguration().FirstOrDefault(m => string.Equals(m.Guid, id, StringComparison.OrdinalIgnoreCase));
            _logger.Debug($"{FullClassName}.LoadCachedMetadata => [{id}] {(metadata == null ? "not found" : "found")}");
            return metadata;
        }

        public void SaveCachedMetadata(IEnumerable<CachedMetadata> metadata)
        {
            SaveConfiguration(metadata.ToList());
        }

        public void ClearCachedMetadata()
        {
            SaveConfiguration(new List<CachedMetadata>());
        }
    }
}
