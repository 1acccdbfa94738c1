namespace PME.Core.RepositoryProviders
{
    /// <summary>
    /// The ids under which the file cache service serves the metadata repositories.
    /// </summary>
    public static class RepositoryGuids
    {
        public const string DailyMetadata = "5d3c2a7e-8f41-4b6a-9e0d-1a2b3c4d5e01";
        public const string MonthlyMetadata = "5d3c2a7e-8f41-4b6a-9e0d-1a2b3c4d5e02";
        public const string SemiAnnualMetadata = "5d3c2a7e-8f41-4b6a-9e0d-1a2b3c4d5e03";
        public const string PmeConfiguration = "5d3c2a7e-8f41-4b6a-9e0d-1a2b3c4d5e04";
    }
}
