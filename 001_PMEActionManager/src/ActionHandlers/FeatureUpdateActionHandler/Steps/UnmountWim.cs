using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;

namespace PME.ActionManager.ActionHandlers.FeatureUpdateActionHandler.Steps
{
    /// <summary>
    /// Unmounts the WIM file with DISM, discarding any change.
    /// </summary>
    public class UnmountWim : DismStep
    {
        public UnmountWim(IMspLog logger, IOsUtility osUtility) : base(logger, osUtility)
        {
        }

        protected override string DismArguments => $"/Unmount-Wim /MountDir:\"{Context.MountDir}\" /Discard";

        /// <summary>
        /// Nothing to undo.
        /// </summary>
        public override void CleanUp()
        {
        }
    }
}
