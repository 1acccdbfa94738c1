using PME.Contracts.Common;
using PME.Contracts.QueryManager.Filters.SupersededSecurityOnlyUpdatesFilter;

namespace PME.QueryManager.Filters.SupersededSecurityOnlyUpdatesFilter
{
    /// <summary>
    /// Gives the updates that supersede security-only updates.
    /// </summary>
    public interface ISupersedingSecurityUpdatesRepositoryProvider : IRepositoryProvider<SupersedingUpdateNode>
    {
    }
}
