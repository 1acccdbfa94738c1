/*
 * Contract for running maintenance, with a flag that forces the run.
 */
namespace PME.Contracts.Common
{
    public interface IMaintenanceRunner
    {
        void Execute(bool forceRun);
    }
}
