// Replacement of the maker's OS facts contract (MspPlatform.Contracts.Common.Utility.IOsUtility):
// the members the project calls.
using MspPlatform.Contracts.Logging;

namespace MspPlatform.Contracts.Common.Utility
{
    /// <summary>
    /// Facts of the Windows machine the engine runs on.
    /// </summary>
    public interface IOsUtility
    {
        /// <summary>
        /// "x64" or "x86", lower case.
        /// </summary>
        string GetArchitecture();

        /// <summary>
        /// The OS language as a lower-case culture name, e.g. "en-us".
        /// </summary>
        string GetLanguageCode();

        /// <summary>
        /// The OS caption, e.g. "Microsoft Windows 10 Pro".
        /// </summary>
        string GetOsCaption();

        /// <summary>
        /// The dotted OS version, e.g. "10.0.19045".
        /// </summary>
        string GetOsVersion();

        /// <summary>
        /// The upper-case OS name, e.g. "WINDOWS 10" or "WINDOWS SERVER 2019".
        /// </summary>
        string GetOsVersionAsReadableString();

        /// <summary>
        /// The folder of the Windows programs (System32).
        /// </summary>
        string GetSystemToolsDirectory();

        /// <summary>
        /// The Windows 10 release id, e.g. "22H2"; null before Windows 10.
        /// </summary>
        string GetWindows10ReleaseId(IMspLog logger);

        /// <summary>
        /// The Windows folder.
        /// </summary>
        string GetWindowsDirectory();

        bool Is64BitWindows();

        bool IsServerPlatform();

        bool IsWin10OrLater();

        bool IsWindowsVistaOrLater();

        /// <summary>
        /// True when the disk the engine works on has at least the given number of bytes free.
        /// </summary>
        bool IsDiskSpaceAvailable(double bytes);
    }
}
