/*
 * Subtype of TextWithDatePattern with no extra members or behavior of its own.
 */
namespace PME.Contracts.QueryManager.Filters.SupersededSecurityOnlyUpdatesFilter
{
    public class SecurityOnlyUpdatePattern : TextWithDatePattern
    {
    }
}
