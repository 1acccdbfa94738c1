// Replacement of the maker's external-process contracts (MspPlatform.Contracts.ExtProcess): running
// a runner class in a child process and getting its data or its exception back.
using System;
using System.Collections.Generic;
using System.Threading;

namespace MspPlatform.Contracts.ExtProcess
{
    /// <summary>
    /// Runs a runner class in a child process.
    /// </summary>
    public interface IExtProcess
    {
        /// <summary>
        /// Creates the runner (an IExtProcessRunner with a parameterless constructor) in a child
        /// process, calls it with the input and hands back its data read as T.
        /// </summary>
        ExtProcessOutput<T> RunExtProc<T>(Type runner, Dictionary<string, object> input, ExtProcessContext context);
    }

    /// <summary>
    /// A class that can be run in a child process.
    /// </summary>
    public interface IExtProcessRunner
    {
        /// <summary>
        /// Runs in the child process. The input values arrive as JSON values (long, double, bool,
        /// string, DateTime, or JToken for lists and objects); the result goes back as JSON.
        /// </summary>
        object RunFromExtProcess(Dictionary<string, object> parameters);
    }

    /// <summary>
    /// How a child process run may be stopped, and where it keeps its files.
    /// </summary>
    public class ExtProcessContext
    {
        /// <summary>
        /// A timeout of TimeSpan.Zero means no time limit.
        /// </summary>
        public ExtProcessContext(CancellationToken cancellationToken, TimeSpan timeout, string tempDir)
        {
            CancellationToken = cancellationToken;
            Timeout = timeout;
            TempDir = tempDir;
        }

        internal CancellationToken CancellationToken { get; }

        internal TimeSpan Timeout { get; }

        internal string TempDir { get; }
    }

    /// <summary>
    /// How a child process run ended. Success and Completed are one value.
    /// </summary>
    public enum ExtProcessResult
    {
        Success = 0,
        Completed = Success,
        UnhandledException = 1
    }

    /// <summary>
    /// What a child process run gave: its result, the runner's data, or the exception that ended it.
    /// </summary>
    public class ExtProcessOutput<T>
    {
        public ExtProcessResult Result { get; set; }

        public Exception Exception { get; set; }

        public T Data { get; set; }
    }
}
