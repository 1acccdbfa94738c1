namespace PME.Core.Configuration
{
    /// <summary>
    /// Reads and saves the PME configuration (PmeConfig.xml).
    /// </summary>
    public interface IPmeConfigProvider
    {
        PmeConfig ReadConfiguration();

        void SaveConfiguration(PmeConfig configuration);
    }
}
