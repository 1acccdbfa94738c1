// Replacement of the maker's logging contract (MspPlatform.Contracts.Logging): the members the
// project calls.
using System;

namespace MspPlatform.Contracts.Logging
{
    /// <summary>
    /// A log that takes messages at six levels, with or without an exception, and in a format form.
    /// </summary>
    public interface IMspLog
    {
        bool IsDebugEnabled { get; }
        void Trace(string message);
        void Debug(string message);
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Audit(string message);
        void Info(string message, Exception exception);
        void Warn(string message, Exception exception);
        void Error(string message, Exception exception);
        void Error(Exception exception);
        void TraceFormat(string format, params object[] args);
        void DebugFormat(string format, params object[] args);
        void InfoFormat(string format, params object[] args);
        void WarnFormat(string format, params object[] args);
        void ErrorFormat(string format, params object[] args);
    }

    /// <summary>
    /// A log named after its log type, so that each component can ask for its own.
    /// </summary>
    public interface IMspLogT<T> : IMspLog
    {
    }

    /// <summary>
    /// The base of the log types; a log type names the log a component writes to.
    /// </summary>
    public class MspLogTypeBase
    {
    }

    public class MspLogTypeDownloadUtility : MspLogTypeBase
    {
    }

    public class MspLogTypeExtProcess : MspLogTypeBase
    {
    }

    public class MspLogTypeRegistryUtility : MspLogTypeBase
    {
    }

    public class MspLogTypePerun : MspLogTypeBase
    {
    }
}
