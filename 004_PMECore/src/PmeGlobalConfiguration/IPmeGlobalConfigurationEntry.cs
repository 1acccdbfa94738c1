/*
 * Contract for global configuration entries that carry a profile key.
 */
using PME.Contracts.Common;

namespace PME.Core.PmeGlobalConfiguration
{
    public interface IPmeGlobalConfigurationEntry
    {
        string ProfileKey { get; set; }
    }
}
