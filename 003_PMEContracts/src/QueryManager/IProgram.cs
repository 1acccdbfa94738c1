using PME.Contracts.Common;

namespace PME.Contracts.QueryManager
{
    /// <summary>
    /// Scan side of the program: one call starts a scan with its parameters, another stops every
    /// running scan.
    /// </summary>
    public interface IProgram
    {
        /// <summary>
        /// Retrieves updates meeting criteria specified in <see cref="StartScanParameters"/>
        /// </summary>
        /// <param name="parameters">Parameters to conduct scan with</param>
        /// <returns>Results of scan</returns>
        StartScanResult StartScan(StartScanParameters parameters);

        /// <summary>
        /// Stops all running scans immediately, including ones not started by current instance of program.
        /// </summary>
        StopAllScansResult StopAllScans(StopAllScansParameters parameters);

    }
}
