/*
 * Holds the request parameter keys and the values that the Adapter compares, ignoring case, to
 * choose the N-central adapter.
 */
namespace PME.Adapter
{
    public class Constants
    {
        public const string ClientAdapterTypeKey = "ClientAdapterType";
        public const string ClientAdapterKey = "ClientAdapter";
        public const string NcentralAdapterName = "NCentralAdapter";
        /// <summary>
        /// This assembly-qualified name is only compared as text and is never loaded.
        /// </summary>
        public const string NcentralLegacyAdapterType = "ValteMex.MSP.PME.Adapter.NCentralAdapter, ValteMex.MSP.PME.Adapter";
    }
}
