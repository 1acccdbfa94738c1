using PME.Contracts.Common;
using PME.Contracts.QueryManager.Filters.SupersededSecurityOnlyUpdatesFilter;

namespace PME.QueryManager.Filters.SupersededSecurityOnlyUpdatesFilter
{
    /// <summary>
    /// Gives the title patterns of .NET security-only updates.
    /// </summary>
    public interface ISecurityOnlyUpdateForDotNetPatternProvider : IRepositoryProvider<SecurityOnlyUpdateForDotNetPattern>
    {
    }
}
