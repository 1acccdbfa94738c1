/*
 * Error description with the HResult held as text, plus recache and reboot flags.
 */
using System;

namespace PME.Contracts.ErrorHandler
{
    public class ErrorInfo
    {
        public string HResult { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public Boolean Recache { get; set; }
        public Boolean Reboot { get; set; }
    }
}
