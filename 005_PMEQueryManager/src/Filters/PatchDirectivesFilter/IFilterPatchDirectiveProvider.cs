using PME.Contracts.Common;

namespace PME.QueryManager.Filters.PatchDirectivesFilter
{
    /// <summary>
    /// Gives the patch directives that exclude updates from a scan.
    /// </summary>
    public interface IFilterPatchDirectiveProvider : IRepositoryProvider<FilterPatchDirective>
    {
    }
}
