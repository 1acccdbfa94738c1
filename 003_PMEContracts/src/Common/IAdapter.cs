/*
 * Lets a JSON-RPC response be rewritten with access to its originating request.
 */
using MspPlatform.Contracts.Rpc;

namespace PME.Contracts.Common
{
    public interface IAdapter
    {
        JsonRpc20Response AdaptResponse(JsonRpc20Request request, JsonRpc20Response response);
    }
}
