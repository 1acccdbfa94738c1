using PME.Contracts.Common;
using PME.Contracts.QueryManager.Filters.SupersededSecurityOnlyUpdatesFilter;

namespace PME.QueryManager.Filters.SupersededSecurityOnlyUpdatesFilter
{
    /// <summary>
    /// Gives the title patterns of .NET preview rollups.
    /// </summary>
    public interface IPreviewRollupForDotNetPatternProvider : IRepositoryProvider<PreviewRollupForDotNetPattern>
    {
    }
}
