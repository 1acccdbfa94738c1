/*
 * Contract for starting a process, waiting for it to exit with a timeout, and reading its exit
 * code and captured output.
 */
using System.Diagnostics;

namespace PME.Core.ProcessWrapper
{
    public interface IProcessWrapper
    {
        int ExitCode { get; }

        IProcessWrapper StartProcess(ProcessStartInfo psInfo);

        bool WaitForExit(int miliseconds);

        string StandardError { get; }

        string StandardOutput { get; }
    }
}
