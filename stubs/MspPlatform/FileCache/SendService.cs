// Replacement of the maker's file cache service sending client
// (FileCacheServiceAgent.Interface.Client.SendService): the project only registers it, so it does
// nothing.
using MspPlatform.Contracts.FileCacheServiceAgent;

namespace FileCacheServiceAgent.Interface.Client
{
    /// <summary>
    /// The cache agent's sending side; nothing calls it.
    /// </summary>
    public class SendService : ISendService
    {
    }
}
