/*
 * Contract that returns a PmeException for a connection check.
 */
namespace PME.Contracts.Common
{
    public interface IPmeTroubleshooter
    {
        PmeException GetConnectionException();
    }
}
