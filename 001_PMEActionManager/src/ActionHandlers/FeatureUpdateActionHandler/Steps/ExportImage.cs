using System.IO;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;

namespace PME.ActionManager.ActionHandlers.FeatureUpdateActionHandler.Steps
{
    /// <summary>
    /// Exports the setup media image (index 1) of the ESD into a WIM file with DISM, since an ESD
    /// can't be mounted.
    /// </summary>
    public class ExportImage : DismStep
    {
        public ExportImage(IMspLog logger, IOsUtility osUtility) : base(logger, osUtility)
        {
        }

        protected override string DismArguments =>
            $"/Export-Image /SourceImageFile:\"{Context.EsdFile}\" /SourceIndex:1 /DestinationImageFile:\"{Context.WimFile}\" /Compress:max /CheckIntegrity";

        /// <summary>
        /// Deletes the exported WIM file.
        /// </summary>
        public override void CleanUp()
        {
            if (File.Exists(Context.WimFile))
            {
                File.Delete(Context.WimFile);
            }
        }
    }
}
