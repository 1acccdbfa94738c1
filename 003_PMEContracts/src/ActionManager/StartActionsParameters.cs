/*
 * Request for starting actions. A new instance has CanBypassProxyCache and OomFailSafe true, a
 * 180-minute installation timeout, the other flags false, and Actions null until assigned.
 */
using System.Collections.Generic;

namespace PME.Contracts.ActionManager
{
    public class StartActionsParameters
    {
        public List<Action> Actions { get; set; }
        public bool CanBypassProxyCache { get; set; } = true;
        public bool OomFailSafe { get; set; } = true;
        public int InstallationTimeoutInMinutes { get; set; } = 180;
        public bool PatchPrerequisitesFeatureEnabled { get; set; }
        public bool OnlyUseWsus { get; set; }
    }
}
