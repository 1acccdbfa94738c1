using MspPlatform.Contracts.Logging;
using PME.ActionManager.ActionHandlers.MseDefinitionUpdateActionHandler;
using PME.Core.Logging;

namespace PME.ActionManager.ActionHandlers.DefenderDefinitionUpdateActionHandler
{
    /// <summary>
    /// Refreshes Windows Defender definitions as the Microsoft security client's are refreshed,
    /// with the MpCmdRun of Windows Defender's folder.
    /// </summary>
    public class DefenderDefinitionUpdateInstaller : MseDefinitionUpdateInstaller, IDefenderDefinitionUpdateInstaller
    {
        public DefenderDefinitionUpdateInstaller(IMspLogT<MspLogTypePmeActionManager> logger) : base(logger) { }

        protected override string ClientFolderName => "Windows Defender";
    }
}
