using MspPlatform.Contracts.Rpc;

namespace PME.RpcServerApiWrapper
{
    /// <summary>
    /// Answers one JSON-RPC request.
    /// </summary>
    internal interface IRpcServerApi
    {
        JsonRpc20Response Execute(JsonRpc20Request request);
    }
}
