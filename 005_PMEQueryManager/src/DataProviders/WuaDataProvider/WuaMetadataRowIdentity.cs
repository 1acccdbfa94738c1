/*
 * Plain holder for an update's ID and revision number, set through properties.
 */
namespace PME.QueryManager.DataProviders.WuaDataProvider
{
    public class WuaMetadataRowIdentity
    {
        public int RevisionNumber { get; set; }

        public string UpdateId { get; set; }

        public WuaMetadataRowIdentity() {}
    }
}
