using PME.Contracts.Common;
using PME.Contracts.QueryManager.Filters.SupersededSecurityOnlyUpdatesFilter;

namespace PME.QueryManager.Filters.SupersededSecurityOnlyUpdatesFilter
{
    /// <summary>
    /// Gives the title patterns of preview rollups.
    /// </summary>
    public interface IPreviewRollupPatternRepositoryProvider : IRepositoryProvider<PreviewRollupPattern>
    {
    }
}
