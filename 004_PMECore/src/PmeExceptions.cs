/*
 * Defines ten exception types for patch-management failures, each a PmeException subclass that
 * overrides PmeCode with a fixed code from PME001 to PME010. Each passes a ready-made, user-facing
 * message to the base constructor. Callers throw the type that matches the failure, so the code
 * and its advice text travel together with no extra setup. Several constructors also pass the
 * causing exception on as the inner exception, and PME002 copies that exception's message into its
 * own text. Each type carries the Serializable attribute and a protected constructor taking
 * SerializationInfo and StreamingContext that only chains to the base, so instances can be rebuilt
 * from serialized data.
 */
using PME.Contracts.Common;
using System;
using System.Runtime.Serialization;

namespace PME.Core
{
    [Serializable()]
    public class Pme001WuaErrorWhenReadingIUpdateException : PmeException
    {
        /// <summary>
        /// The code is a constant returned by the type rather than a stored field, so an instance
        /// rebuilt through the serialization constructor reports the same code.
        /// </summary>
        public override string PmeCode => "PME001";

        /// <summary>
        /// The updateId only appears inside the brackets of the message; ex is passed on as the
        /// inner exception and its text is not copied.
        /// </summary>
        public Pme001WuaErrorWhenReadingIUpdateException(string updateId, Exception ex)
            : base($"Windows Update Service is failing when reading information for the patch [{updateId}]. Please use Windows Update Troubleshooter tool to check the Windows Update Service", ex)
        {
        }

        protected Pme001WuaErrorWhenReadingIUpdateException(SerializationInfo info, StreamingContext context)
           : base(info, context) { }
    }

    [Serializable()]
    public class Pme002WuaErrorWhenSearchingException : PmeException
    {
        public override string PmeCode => "PME002";

        /// <summary>
        /// ex must be non-null, because its Message is read while the message string is built,
        /// before the base constructor runs. For an inner message "Access denied", the text ends
        /// with "Error message: Access denied".
        /// </summary>
        public Pme002WuaErrorWhenSearchingException(Exception ex)
            : base($"Windows Update Service is failing when searching for new patches. Please use Windows Update Troubleshooter tool to check the Windows Update Service. Error message: {ex.Message}", ex)
        {
        }

        protected Pme002WuaErrorWhenSearchingException(SerializationInfo info, StreamingContext context)
           : base(info, context) { }
    }

    [Serializable()]
    public class Pme003FileCacheServiceAgentCannotDownloadFromSisException : PmeException
    {
        public override string PmeCode => "PME003";

        /// <summary>
        /// Has no inner exception, so the message is fixed text only.
        /// </summary>
        public Pme003FileCacheServiceAgentCannotDownloadFromSisException()
            : base("FileCacheServiceAgent.exe cannot download files from SIS server. Please check your firewall and AV configurations to ensure this file and/or server has not been blocked")
        {
        }

        protected Pme003FileCacheServiceAgentCannotDownloadFromSisException(SerializationInfo info, StreamingContext context)
           : base(info, context) { }
    }

    [Serializable()]
    public class Pme004ThirdPartyPatchCannotDownloadFromSisException : PmeException
    {
        public override string PmeCode => "PME004";

        public Pme004ThirdPartyPatchCannotDownloadFromSisException(Exception ex)
            : base("ThirdPartyPatch.exe cannot download files from SIS server. Please check your firewall and AV configurations to ensure this file and/or server has not been blocked", ex)
        {
        }

        protected Pme004ThirdPartyPatchCannotDownloadFromSisException(SerializationInfo info, StreamingContext context)
           : base(info, context) { }
    }

    [Serializable()]
    public class Pme005WuaTimesOutException : PmeException
    {
        public override string PmeCode => "PME005";

        /// <summary>
        /// Carries no inner exception, so only the type and the PME005 code identify the timeout.
        /// </summary>
        public Pme005WuaTimesOutException()
            : base("Windows Update Service search took too long and was canceled. Please use Windows Update Troubleshooter tool to check the Windows Update Service")
        {
        }

        protected Pme005WuaTimesOutException(SerializationInfo info, StreamingContext context)
           : base(info, context) { }
    }

    [Serializable()]
    public class Pme006ExtProcessCannotSaveToDiskException : PmeException
    {
        public override string PmeCode => "PME006";

        /// <summary>
        /// Unlike the other types, the caller supplies the whole message, so the text reported for
        /// PME006 varies by call site.
        /// </summary>
        public Pme006ExtProcessCannotSaveToDiskException(string message, Exception ex) : base(message, ex)
        {
        }

        protected Pme006ExtProcessCannotSaveToDiskException(SerializationInfo info, StreamingContext context)
           : base(info, context) { }
    }

    [Serializable()]
    public class Pme007ThirdPartyPatchTimesOutException : PmeException
    {
        public override string PmeCode => "PME007";

        /// <summary>
        /// The value is embedded as given. For 30, the message starts "Third party patch scan took
        /// longer than 30 minutes and was canceled."
        /// </summary>
        public Pme007ThirdPartyPatchTimesOutException(int timeoutInMinutes)
            : base($"Third party patch scan took longer than {timeoutInMinutes} minutes and was canceled. " +
                "Please check your firewall and AV configurations to ensure that ThirdPartyPatch.exe has not been blocked")
        {
        }

        protected Pme007ThirdPartyPatchTimesOutException(SerializationInfo info, StreamingContext context)
           : base(info, context) { }
    }

    [Serializable()]
    public class Pme008WuaWarning : PmeException
    {
        public override string PmeCode => "PME008";

        /// <summary>
        /// The warning's own Message is used as-is when it is non-empty; otherwise a fallback is
        /// built from Context and HResult. With an empty message, context uecSearchIncomplete and
        /// HResult 255, the text is "WUA search finished with warning: Search incomplete.
        /// HResult=0xFF". Any other context gives ". Context=" followed by the enum value instead.
        /// The X format writes a negative HResult as eight hex digits in two's complement. No inner
        /// exception is passed.
        /// </summary>
        public Pme008WuaWarning(WUApiLib.IUpdateException warning)
            : base($"{ (!string.IsNullOrEmpty(warning.Message) ? warning.Message :
                $"WUA search finished with warning" +
                $"{(warning.Context == WUApiLib.UpdateExceptionContext.uecSearchIncomplete ? ": Search incomplete" : $". Context={warning.Context}")}. " +
                $"HResult=0x{warning.HResult:X}")}")
        {
        }

        protected Pme008WuaWarning(SerializationInfo info, StreamingContext context)
           : base(info, context) { }
    }

    [Serializable()]
    public class Pme009NoProbeIsSetUpException : PmeException
    {
        public override string PmeCode => "PME009";

        public Pme009NoProbeIsSetUpException()
            : base("Direct access to the Internet is disabled in your Patch Profile and there is no Probe set up for this device. " +
                  "We recommend enabling direct internet access or configuring a Probe for this device")
        {
        }

        protected Pme009NoProbeIsSetUpException(SerializationInfo info, StreamingContext context)
           : base(info, context) { }
    }

    [Serializable()]
    public class Pme010CannotConnectToProbeException : PmeException
    {
        public override string PmeCode => "PME010";

        public Pme010CannotConnectToProbeException()
            : base("Device cannot connect to the Probe. Please check your firewall and AV configurations to ensure that the Probe has not been blocked")
        {
        }

        protected Pme010CannotConnectToProbeException(SerializationInfo info, StreamingContext context)
           : base(info, context) { }
    }
}
