namespace PME.QueryManager.DataProviders
{
    /// <summary>
    /// The Microsoft Security Response Center's severity ratings of an update, by name.
    /// </summary>
    public enum MsrcPatchSeverities
    {
        Critical,
        Important,
        Moderate,
        Low,
        Unspecified
    }
}
