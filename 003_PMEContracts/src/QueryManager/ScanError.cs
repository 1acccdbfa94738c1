using System;

namespace PME.Contracts.QueryManager
{
    /// <summary>
    /// Error message populated into response.
    /// </summary>
    public class ScanError
    {
        /// <summary>
        /// Some wording about error.
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// Win Error code (not ErrorInfoCode).
        /// </summary>
        public int WindowsErrorCode { get; set; }

        /// <summary>
        /// Some component providing context.
        /// </summary>
        public string Context { get; set; }

        /// <summary>
        /// Time when error occurred.
        /// </summary>
        public DateTime Timestamp { get; set; }
    }
}
