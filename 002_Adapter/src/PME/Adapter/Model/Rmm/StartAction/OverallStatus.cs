namespace PME.Adapter.Model.Rmm.StartAction
{
    /// <summary>
    /// The code of the general status when no patch's detailed status overrides it.
    /// </summary>
    public enum OverallStatus
    {
        Succeeded = 0,
        Failed = 1
    }
}
