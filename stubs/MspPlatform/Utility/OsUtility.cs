// Replacement of the maker's OS utility (MspPlatform.Common.Utility.OsUtility), standing in for
// Windows' own OS facts: reports the Windows machine the engine believes it runs on, from settings
// read at each call:
//   PME_OS_VERSION       dotted Windows version (default "10.0.19045")
//   PME_OS_CAPTION       OS caption (default "Microsoft Windows 10 Pro")
//   PME_OS_ARCHITECTURE  "x64" or "x86" (default "x64"); Is64BitWindows follows it
//   PME_OS_RELEASE_ID    Windows 10/11 release id (default "22H2")
//   PME_OS_LANGUAGE      OS language (default "en-us")
//   PME_OS_SERVER        "true" for a server edition (default false)
//   PME_WINDOWS_FOLDER   the Windows folder (default "PME/Windows" under the temp folder)
//   PME_SYSTEM_TOOLS     the System32 folder, where the Windows programs' stand-ins live
//                        (default "System32" in the Windows folder)
// Free disk space is the real free space of the drive that holds the temp folder.
using System;
using System.IO;
using System.Linq;
using MspPlatform.Contracts.Common;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;

namespace MspPlatform.Common.Utility
{
    public class OsUtility : IOsUtility
    {
        public string GetArchitecture() => Setting("PME_OS_ARCHITECTURE", "x64").ToLowerInvariant();

        public string GetLanguageCode() => Setting("PME_OS_LANGUAGE", "en-us").ToLowerInvariant();

        public string GetOsCaption() => Setting("PME_OS_CAPTION", "Microsoft Windows 10 Pro");

        public string GetOsVersion() => Setting("PME_OS_VERSION", "10.0.19045");

        /// <summary>
        /// The upper-case name of the Windows release that the version and server flag give, e.g.
        /// "WINDOWS 10", "WINDOWS 11" (build 22000 on) or "WINDOWS SERVER 2019"; the upper-case
        /// caption for a version it doesn't know.
        /// </summary>
        public string GetOsVersionAsReadableString()
        {
            var version = new NormalizedVersion(GetOsVersion());
            var server = IsServerPlatform();
            switch ($"{version.Major}.{version.Minor}")
            {
                case "5.1":
                    return "WINDOWS XP";
                case "5.2":
                    return server ? "WINDOWS SERVER 2003" : "WINDOWS XP";
                case "6.0":
                    return server ? "WINDOWS SERVER 2008" : "WINDOWS VISTA";
                case "6.1":
                    return server ? "WINDOWS SERVER 2008 R2" : "WINDOWS 7";
                case "6.2":
                    return server ? "WINDOWS SERVER 2012" : "WINDOWS 8";
                case "6.3":
                    return server ? "WINDOWS SERVER 2012 R2" : "WINDOWS 8.1";
                case "10.0":
                    if (!server)
                    {
                        return version.Build >= 22000 ? "WINDOWS 11" : "WINDOWS 10";
                    }
                    return version.Build >= 26100 ? "WINDOWS SERVER 2025"
                        : version.Build >= 20348 ? "WINDOWS SERVER 2022"
                        : version.Build >= 17763 ? "WINDOWS SERVER 2019"
                        : "WINDOWS SERVER 2016";
                default:
                    return GetOsCaption().Replace("Microsoft ", string.Empty).ToUpperInvariant();
            }
        }

        public string GetSystemToolsDirectory() => Setting("PME_SYSTEM_TOOLS", Path.Combine(GetWindowsDirectory(), "System32"));

        /// <summary>
        /// The release id setting on Windows 10 or later; null on an older version.
        /// </summary>
        public string GetWindows10ReleaseId(IMspLog logger)
        {
            if (!IsWin10OrLater())
            {
                logger?.Debug($"OsUtility.GetWindows10ReleaseId => no release id before Windows 10 (version {GetOsVersion()})");
                return null;
            }
            return Setting("PME_OS_RELEASE_ID", "22H2");
        }

        public string GetWindowsDirectory() => Setting("PME_WINDOWS_FOLDER", Path.Combine(Path.GetTempPath(), "PME", "Windows"));

        public bool Is64BitWindows() => GetArchitecture() == "x64";

        public bool IsServerPlatform() => string.Equals(Setting("PME_OS_SERVER", "false"), "true", StringComparison.OrdinalIgnoreCase);

        public bool IsWin10OrLater() => new NormalizedVersion(GetOsVersion()).Major >= 10;

        public bool IsWindowsVistaOrLater() => new NormalizedVersion(GetOsVersion()).Major >= 6;

        /// <summary>
        /// Compares with the free space of the drive that holds the temp folder (the mount point
        /// with the longest matching root).
        /// </summary>
        public bool IsDiskSpaceAvailable(double bytes)
        {
            var temp = Path.GetFullPath(Path.GetTempPath());
            var drive = DriveInfo.GetDrives()
                .Where(d => d.IsReady && temp.StartsWith(d.RootDirectory.FullName, StringComparison.Ordinal))
                .OrderByDescending(d => d.RootDirectory.FullName.Length)
                .First();
            return drive.AvailableFreeSpace >= bytes;
        }

        private static string Setting(string name, string defaultValue)
        {
            var value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }
    }
}
