/*
 * Contract for creating a Windows Update Agent session for a user locale and for detecting WSUS
 * use.
 */
using MspPlatform.Contracts.Logging;
using WUApiLib;

namespace PME.Core.Wua
{
    public interface IWuaProxy
    {
        IUpdateSession3 CreateUpdateSessionClass(uint userLocale);

        bool IsUsingWsus(IMspLog logger);
    }
}
