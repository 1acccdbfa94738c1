/*
 * Wraps System.Diagnostics.Process so callers can start a process, wait with a timeout, and read
 * its exit code and full output streams; StartProcess must come first, returns the wrapper for
 * chaining, and every other member reads the process it stored.
 */
using System.Diagnostics;

namespace PME.Core.ProcessWrapper
{
    public class ProcessWrapper : IProcessWrapper, System.IDisposable
    {
        private Process _process;

        public int ExitCode => _process.ExitCode;
        public IProcessWrapper StartProcess(ProcessStartInfo psInfo)
        {
            _process = Process.Start(psInfo);
            return this;
        }

        public bool WaitForExit(int miliseconds)
        {
            return _process.WaitForExit(miliseconds);
        }

        string IProcessWrapper.StandardError
        {
            // ReadToEnd blocks until the process closes the stream, and the property throws unless
            // the start info redirected standard error.
            get { return _process.StandardError.ReadToEnd(); }
        }

        string IProcessWrapper.StandardOutput
        {
            get { return _process.StandardOutput.ReadToEnd(); }
        }

        public void Dispose()
        {
            _process?.Dispose();
        }
    }
}
