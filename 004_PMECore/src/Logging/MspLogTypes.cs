namespace PME.Core.Logging
{
    using MspPlatform.Contracts.Logging;

    /// <summary>
    /// Represents a symbolic name for the Platform Component <code>PMERpcServerApi</code>.
    /// </summary>
    public class MspLogTypePmeRpcServerApi : MspLogTypeBase
    {
    }

    /// <summary>
    /// Represents a symbolic name for the Platform Component <code>PMEAdapter</code>.
    /// </summary>
    public class MspLogTypePmeAdapter : MspLogTypeBase
    {
    }

    /// <summary>
    /// Represents a symbolic name for the Platform Component <code>PMEQueryManager</code>.
    /// </summary>
    public class MspLogTypePmeQueryManager : MspLogTypeBase
    {
    }

    /// <summary>
    /// Represents a symbolic name for the Platform Component <code>PMEQueryManagerWorkflowConfiguration</code>.
    /// </summary>
    public class MspLogTypePmeQueryManagerWorkflowConfiguration : MspLogTypeBase
    {
    }

    /// <summary>
    /// Represents a symbolic name for the Platform Component <code>PMEActionManager</code>.
    /// </summary>
    public class MspLogTypePmeActionManager : MspLogTypeBase
    {
    }

    /// <summary>
    /// Represents a symbolic name for the Platform Component <code>PMECore</code>.
    /// </summary>
    public class MspLogTypePmeCore : MspLogTypeBase
    {
    }

    /// <summary>
    /// Represents a symbolic name for the Platform Component <code>PMEMaintenanceEngine</code>.
    /// </summary>
    public class MspLogTypePmeMaintenance : MspLogTypeBase
    {
    }

    /// <summary>
    /// Represents a symbolic name for the Platform Component <code>PMEAgent</code>.
    /// </summary>
    public class MspLogTypePmeAgent : MspLogTypeBase
    {
    }

}
