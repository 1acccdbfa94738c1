/*
 * Contract for loading all cached metadata or one entry by id, saving a batch of entries, and
 * clearing the cache.
 */
using System.Collections.Generic;
using PME.Contracts.CachedMetadataProvider;

namespace PME.Core.CachedMetadataProvider
{
    public interface ICachedMetadataProvider
    {
        IEnumerable<CachedMetadata> LoadCachedMetadata();

        CachedMetadata LoadCachedMetadata(string id);

        void SaveCachedMetadata(IEnumerable<CachedMetadata> metadata);

        void ClearCachedMetadata();
    }
}
