// Replacement of the maker's logger (MspPlatform.Logging.MspLogT<T>): writes each message as one
// line to a log file. The folder is the PME_LOG_FOLDER environment variable, else "PME/Logs" under
// the temp folder; the level is PME_LOG_LEVEL (Trace, Debug, Info, Warn, Error; Debug by default).
using System;
using System.IO;
using MspPlatform.Contracts.Logging;

namespace MspPlatform.Logging
{
    public class MspLogT<T> : IMspLogT<T> where T : MspLogTypeBase
    {
        private static readonly object FileLock = new object();
        private static readonly string[] Levels = { "TRACE", "DEBUG", "INFO", "WARN", "ERROR", "AUDIT" };
        private readonly int _minimumLevel;
        private readonly string _file;

        public MspLogT()
        {
            var folder = Environment.GetEnvironmentVariable("PME_LOG_FOLDER");
            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.Combine(Path.GetTempPath(), "PME", "Logs");
            }
            _file = Path.Combine(folder, "PME.log");
            var level = Array.IndexOf(Levels, (Environment.GetEnvironmentVariable("PME_LOG_LEVEL") ?? "DEBUG").ToUpperInvariant());
            _minimumLevel = level < 0 ? 1 : level;
        }

        public bool IsDebugEnabled => _minimumLevel <= 1;

        public void Trace(string message) => Write(0, message, null);
        public void Debug(string message) => Write(1, message, null);
        public void Info(string message) => Write(2, message, null);
        public void Warn(string message) => Write(3, message, null);
        public void Error(string message) => Write(4, message, null);
        public void Audit(string message) => Write(5, message, null);
        public void Info(string message, Exception exception) => Write(2, message, exception);
        public void Warn(string message, Exception exception) => Write(3, message, exception);
        public void Error(string message, Exception exception) => Write(4, message, exception);
        public void Error(Exception exception) => Write(4, exception?.Message, exception);
        public void TraceFormat(string format, params object[] args) => Write(0, string.Format(format, args), null);
        public void DebugFormat(string format, params object[] args) => Write(1, string.Format(format, args), null);
        public void InfoFormat(string format, params object[] args) => Write(2, string.Format(format, args), null);
        public void WarnFormat(string format, params object[] args) => Write(3, string.Format(format, args), null);
        public void ErrorFormat(string format, params object[] args) => Write(4, string.Format(format, args), null);

        private void Write(int level, string message, Exception exception)
        {
            if (level < _minimumLevel)
            {
                return;
            }
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {Levels[level],-5} [{typeof(T).Name}] {message}";
            if (exception != null)
            {
                line += Environment.NewLine + exception;
            }
            lock (FileLock)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_file));
                    File.AppendAllText(_file, line + Environment.NewLine);
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
