namespace PME.ActionManager.ActionHandlers.FeatureUpdateActionHandler.Steps
{
    /// <summary>
    /// The files and folders one feature update installation works with, shared by its steps.
    /// </summary>
    public class FeatureUpdateWorkflowContext
    {
        /// <summary>
        /// The downloaded ESD file of the feature update.
        /// </summary>
        public string EsdFile { get; set; }

        /// <summary>
        /// The feature update's download folder, which holds all the folders below.
        /// </summary>
        public string WorkingDir { get; set; }

        /// <summary>
        /// The installation media that setup.exe is run from.
        /// </summary>
        public string InstallDir { get; set; }

        /// <summary>
        /// The setup media image exported from the ESD.
        /// </summary>
        public string WimFile { get; set; }

        public string MountDir { get; set; }

        /// <summary>
        /// The sources folder of the installation media, where the ESD goes as install.esd.
        /// </summary>
        public string SourcesDir { get; set; }
    }
}
