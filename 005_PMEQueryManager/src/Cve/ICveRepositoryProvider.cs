using PME.Contracts.Common;

namespace PME.QueryManager.Cve
{
    /// <summary>
    /// Gives the vulnerabilities (CVEs) of the updates.
    /// </summary>
    public interface ICveRepositoryProvider : IRepositoryProvider<PME.Contracts.QueryManager.Cve.Cve>
    {
    }
}
