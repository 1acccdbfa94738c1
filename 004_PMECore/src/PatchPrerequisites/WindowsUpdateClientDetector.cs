/*
 * Finds the version of the installed Windows Update client. It asks the Windows Update Agent COM
 * API first and otherwise reads the file version of wuaueng.dll in the system directory. Only
 * Version is filled in the returned WUCMetadata. GetInstalledWUCVersion never returns null,
 * because the file branch yields an object even when its lookup fails.
 */
using MspPlatform.Contracts.Common;
using MspPlatform.Contracts.Logging;
using PME.Core.PatchPrerequisites.Objects;
using System;
using System.Diagnostics;
using System.IO;

namespace PME.Core.PatchPrerequisites
{
    public class WindowsUpdateClientDetector : IWindowsUpdateClientDetector
    {
        private readonly IMspLog _logger;

        public WindowsUpdateClientDetector(IMspLog logger)
        {
            _logger = logger;
        }

        public WUCMetadata GetInstalledWUCVersion()
        {
            // A null from the API, whether the call failed or reported no version, sends the
            // lookup on to the file.
            var apiResult = GetInstalledVersionFromAPI();
            if (apiResult != null)
            {
                _logger.DebugFormat("WindowsUpdateClientDetector:GetInstalledWUCVersion(): WUC Version From API [{0}]", apiResult.Version);
                return apiResult;
            }

            var fileResult = GetInstalledVersionFromFile();
            _logger.DebugFormat("WindowsUpdateClientDetector:GetInstalledWUCVersion(): WUC Version not found via API, returning file version [{0}]", fileResult.Version);
            return fileResult;
        }

        private WUCMetadata GetInstalledVersionFromAPI()
        {
            try
            {
                var service = new WUApiLib.WindowsUpdateAgentInfoClass();

                var version = service.GetInfo("ProductVersionString");
                if (version != null)
                {
                    // The API string is passed through NormalizedVersion so it takes the same form
                    // as the file-based version.
                    return new WUCMetadata
                    {
                        Version = new NormalizedVersion(version.ToString()).ToString()
                    };
                }
            }
            catch (Exception e)
            {
                _logger.Error("WindowsUpdateClientDetector:GetInstalledVersionFromAPI:: threw an exception:" + e.Message);
            }

            return null;
        }

        private WUCMetadata GetInstalledVersionFromFile()
        {
            try
            {
                var sysDir32 = Path.Combine(Environment.ExpandEnvironmentVariables("%windir%"), "System32");
                var wuaFile = Path.Combine(sysDir32, "wuaueng.dll");

                return new WUCMetadata
                {
                    Version = GetFileVersion(wuaFile).ToString()
                };
            }
            catch (Exception e)
            {
                _logger.Error("WindowsUpdateClientDetector:GetInstalledVersionFromFile:: threw an exception:" + e.Message);
            }
            // Reached only after an exception, so Version stays null in this result.
            return new WUCMetadata();
        }

        private NormalizedVersion GetFileVersion(string file)
        {
            // A missing file leaves the default NormalizedVersion, and its string form is then
            // returned as the version.
            var version = new NormalizedVersion();
            if (File.Exists(file))
            {
                version = new NormalizedVersion(FileVersionInfo.GetVersionInfo(new FileInfo(file).FullName).FileVersion);
                _logger.Info("WindowsUpdateClientSearcher:GetFileVersion:: WUA Version:" + version);
            }
            return version;
        }
    }
}
