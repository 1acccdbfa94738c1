/*
 * Plain holder for an image's source, alternate text, height and width, all set through
 * properties.
 */
namespace PME.QueryManager.DataProviders.WuaDataProvider
{
    public class WuaMetadataRowImageInformation
    {
        public string AltText { get; set; }

        public int Height { get; set; }

        public string Source { get; set; }

        public int Width { get; set; }

        public WuaMetadataRowImageInformation() {}
    }
}
