/*
 * Empty result of stopping all scans.
 */
namespace PME.Contracts.QueryManager
{
    public class StopAllScansResult
    {
    }
}
