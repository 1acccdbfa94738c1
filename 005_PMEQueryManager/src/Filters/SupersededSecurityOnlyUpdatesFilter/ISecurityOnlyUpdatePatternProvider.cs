using PME.Contracts.Common;
using PME.Contracts.QueryManager.Filters.SupersededSecurityOnlyUpdatesFilter;

namespace PME.QueryManager.Filters.SupersededSecurityOnlyUpdatesFilter
{
    /// <summary>
    /// Gives the title patterns of security-only updates.
    /// </summary>
    public interface ISecurityOnlyUpdatePatternProvider : IRepositoryProvider<SecurityOnlyUpdatePattern>
    {
    }
}
