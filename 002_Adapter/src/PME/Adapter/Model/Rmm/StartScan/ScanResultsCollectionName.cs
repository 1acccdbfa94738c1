namespace PME.Adapter.Model.Rmm.StartScan
{
    /// <summary>
    /// The categories of results that a scan file says were collected, by name.
    /// </summary>
    public enum ScanResultsCollectionName
    {
        InstalledPatches,
        InstalledServicePacks,
        MissingPatches,
        MissingServicePacks
    }
}
