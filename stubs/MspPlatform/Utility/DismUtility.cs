// Replacement of the maker's DISM utility (MspPlatform.Common.Utility.DismUtility): really runs
// dism.exe from the system tools folder (IOsUtility.GetSystemToolsDirectory(), i.e. PME_SYSTEM_TOOLS)
// and reads DISM's English list output ("Package Identity : <id>", "Description : <text>").
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;

namespace MspPlatform.Common.Utility
{
    public class DismUtility : IDismUtility
    {
        private readonly IMspLog _logger;
        private readonly IOsUtility _osUtility;

        public DismUtility(IMspLog logger, IOsUtility osUtility)
        {
            _logger = logger;
            _osUtility = osUtility;
        }

        /// <summary>
        /// The installed packages from "dism /Online /Get-Packages /English"; none when DISM fails.
        /// </summary>
        public IEnumerable<DismPackage> GetPackages() =>
            RunDism("/Online /Get-Packages /English")
                .Where(field => field.Key == "Package Identity")
                .Select(field => new DismPackage { PackageIdentity = field.Value })
                .ToList();

        /// <summary>
        /// Sets the package's description from "dism /Online /Get-PackageInfo /PackageName:id /English".
        /// </summary>
        public void FillPackageInfo(DismPackage package)
        {
            package.Description = RunDism($"/Online /Get-PackageInfo /PackageName:{package.PackageIdentity} /English")
                .Where(field => field.Key == "Description")
                .Select(field => field.Value)
                .FirstOrDefault();
        }

        /// <summary>
        /// Runs DISM and gives its "Name : value" lines; none when it exits with an error.
        /// </summary>
        private List<KeyValuePair<string, string>> RunDism(string arguments)
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(_osUtility.GetSystemToolsDirectory(), "dism.exe"),
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            };
            _logger.Debug($"DismUtility => running {startInfo.FileName} {arguments}");
            using (var process = Process.Start(startInfo))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    _logger.Error($"DismUtility => DISM {arguments} exited with {process.ExitCode}: {output}");
                    return new List<KeyValuePair<string, string>>();
                }
                return output.Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries)
                    .Select(line => line.Split(new[] { ':' }, 2))
                    .Where(parts => parts.Length == 2)
                    .Select(parts => new KeyValuePair<string, string>(parts[0].Trim(), parts[1].Trim()))
                    .ToList();
            }
        }
    }
}
