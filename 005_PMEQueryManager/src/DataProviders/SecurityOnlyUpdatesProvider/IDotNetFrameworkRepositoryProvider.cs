using PME.Contracts.Common;

namespace PME.QueryManager.DataProviders.SecurityOnlyUpdatesProvider
{
    /// <summary>
    /// Gives the .NET Framework versions.
    /// </summary>
    public interface IDotNetFrameworkRepositoryProvider : IRepositoryProvider<DotNetFrameworkMetadata>
    {
    }
}
