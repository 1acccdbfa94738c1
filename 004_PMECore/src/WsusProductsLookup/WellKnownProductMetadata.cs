/*
 * Shared metadata nodes for the product tree: Microsoft is the parentless root and Windows sits
 * beneath it as the parent of each Windows lookup entry.
 */
using PME.Contracts.QueryManager;

namespace PME.Core.WsusProductsLookup
{
    internal static class WellKnownProductMetadata
    {
        public static ProductMetadata Microsoft = new ProductMetadata
        {
            Parent = null,
            Name = "Microsoft",
            Id = "56309036-4c77-4dd9-951a-99ee9c246a94"
        };

        public static ProductMetadata Windows = new ProductMetadata
        {
            Parent = Microsoft,
            Name = "Windows",
            Id = "6964aab4-c5b5-43bd-a17d-ffb4346a8e1d"
        };
    }
}
