/*
 * Exercises the plug-in's JSON-RPC jobs end to end. Each test opens a scope through NewScope and
 * sends requests through Execute. It then checks the reply along with what was written to disk:
 * the cache agent settings XML named by PME_CACHE_AGENT_SETTINGS, the detection mode read back by
 * PmeConfigProvider, Maintenance.xml, and the archived installer. Each test reads these files
 * again after every request, so the assertions follow what the jobs persisted rather than any
 * in-memory state. The "ProcessState" collection keeps xUnit from running these tests in parallel
 * with other classes that share the same files and environment variables.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using MspPlatform.Contracts.Logging;
using MspPlatform.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PME.Contracts.Common;
using PME.Core;
using PME.Core.Configuration;
using PME.Core.Maintenance;
using PME.Core.RepositoryProviders;
using PME.RpcServerApiWrapper;
using Xunit;

namespace PME.Tests.RpcServerApiWrapper
{
    /// <summary>
    /// The settings, maintenance and version jobs, as the host runs them: one JSON-RPC request
    /// through the plug-in's Execute, then the reply and the stored files.
    /// </summary>
    [Collection("ProcessState")]
    public class SettingsJobsTests
    {
        /// <summary>
        /// Logger shared by every provider the tests construct to seed or read stored
        /// configuration.
        /// </summary>
        private static readonly IMspLog Log = new MspLogT<MspLogTypeBase>();
        private static readonly string ConfigFolder = Path.Combine(Constants.PmeDataLocation, Constants.ConfigDir);

        /// <summary>
        /// A scope whose PME configuration files start missing (defaults) and are put back after.
        /// Every request runs the unforced maintenance, which saves Maintenance.xml.
        /// </summary>
        private static ProcessStateScope NewScope()
        {
            // Each file is registered with the scope before it is deleted, so the scope can put it
            // back when disposed; File.Delete does not throw when the file is already missing.
            var scope = new ProcessStateScope();
            foreach (var file in new[] { "Maintenance.xml", "PmeConfig.xml" }.Select(name => Path.Combine(ConfigFolder, name)))
            {
                scope.KeepFile(file);
                File.Delete(file);
            }
            return scope;
        }

        /// <summary>
        /// Builds a JSON-RPC 2.0 request with the fixed id "1" and parses the reply so callers can
        /// index "result" or "error". JObject.FromObject turns an anonymous object's property names
        /// into the parameter names, and "params" is left out entirely when no parameters are
        /// given.
        /// </summary>
        private static JObject Execute(string method, object parameters = null)
        {
            var request = new JObject { ["jsonrpc"] = "2.0", ["id"] = "1", ["method"] = method };
            if (parameters != null)
            {
                request["params"] = JObject.FromObject(parameters);
            }
            return JObject.Parse(new PmeRpcServerApiWrapper().Execute(request.ToString()));
        }

        /// <summary>
        /// Loads the settings file fresh on each call and returns the named root child's text, or
        /// null if that element is absent; an empty string therefore means the element exists but
        /// was cleared.
        /// </summary>
        private static string Setting(string name) =>
            XDocument.Load(Environment.GetEnvironmentVariable("PME_CACHE_AGENT_SETTINGS")).Root.Element(name)?.Value;

        [Fact]
        public void ProxyRequests_StoreUserPasswordAtHostPort_EachKeepingWhatItDoesNotSet()
        {
            using (NewScope())
            {
                Assert.Equal("OK", (string)Execute("Pme.SetProxyServer", new { proxyHostIP = "10.0.0.5", proxyPort = "3128" })["result"]);
                Assert.Equal(":@10.0.0.5:3128", Setting("updateServerUrl"));

                Assert.Equal("OK", (string)Execute("Pme.SetProxyCredentials", new { proxyUser = "alice", proxyPassword = "s3cret" })["result"]);
                Assert.Equal("alice:s3cret@10.0.0.5:3128", Setting("updateServerUrl"));

                // Changing the server keeps the credentials stored by the previous request.
                Execute("Pme.SetProxyServer", new { proxyHostIP = "10.0.0.6", proxyPort = "8080" });
                Assert.Equal("alice:s3cret@10.0.0.6:8080", Setting("updateServerUrl"));

                // The cache agent refuses a malformed port; the job doesn't check its error message.
                Execute("Pme.SetProxyServer", new { proxyHostIP = "10.0.0.7", proxyPort = "99999" });
                // Port 99999 exceeds the TCP maximum of 65535, so the previous value must survive.
                Assert.Equal("alice:s3cret@10.0.0.6:8080", Setting("updateServerUrl"));

                // Clearing the proxy empties the whole value, credentials included.
                Assert.Equal("OK", (string)Execute("Pme.SetNoProxy")["result"]);
                Assert.Equal(string.Empty, Setting("updateServerUrl"));
            }
        }

        [Fact]
        public void ProxyCacheServiceRequests_StoreIpPortAtAppliance_KeepItOnAMalformedIp_AndClearIt()
        {
            using (NewScope())
            {
                // Stored as ip:port@applianceId.
                Assert.Equal("OK", (string)Execute("Pme.SetProxyCacheService", new { ip = "192.168.1.20", port = "15000", applianceId = "123" })["result"]);
                Assert.Equal("192.168.1.20:15000@123", Setting("proxyCacheServiceAgent"));

                // The cache agent refuses it; the job doesn't check its error message.
                Execute("Pme.SetProxyCacheService", new { ip = "192.168.1.x", port = "15000", applianceId = "124" });
                // The new applianceId 124 is not stored either; the whole value stays as it was.
                Assert.Equal("192.168.1.20:15000@123", Setting("proxyCacheServiceAgent"));

                Assert.Equal("OK", (string)Execute("Pme.SetNoProxyCacheService")["result"]);
                Assert.Equal(string.Empty, Setting("proxyCacheServiceAgent"));
            }
        }

        [Fact]
        public void SetSISServerUrl_StoresTheUrl_AndAnEmptyOneLeavesIt()
        {
            using (NewScope())
            {
                Assert.Equal("OK", (string)Execute("Pme.SetSISServerUrl", new { sisServerUrl = "http://127.0.0.1:8080/sis" })["result"]);
                Assert.Equal("http://127.0.0.1:8080/sis", Setting("sisServerUrl"));

                // An empty URL is still answered "OK" but does not overwrite the stored one.
                Assert.Equal("OK", (string)Execute("Pme.SetSISServerUrl", new { sisServerUrl = "" })["result"]);
                Assert.Equal("http://127.0.0.1:8080/sis", Setting("sisServerUrl"));
            }
        }

        [Fact]
        public void SetPatchProfile_WritesTheBypassSettingsOnlyWhenChanged_AndSavesTheDetectionMode()
        {
            using (NewScope())
            {
                // Path kept so the file's last-write time can be checked directly.
                var settings = Environment.GetEnvironmentVariable("PME_CACHE_AGENT_SETTINGS");
                // A fresh provider on each call, so the mode reflects what was saved to disk.
                DetectionMode StoredMode() => new PmeConfigProvider(Log).ReadConfiguration().DetectionMode;

                // The stored "patchManagementEnabled" element holds the bypass flag, not the
                // request's flag: PatchManagementEnabled true with CanBypassProxyCache false
                // stores "false".
                Assert.Null(Execute("Pme.SetPatchProfile", new { DetectionMethod = "Offline", PatchManagementEnabled = true, CanBypassProxyCache = false, BypassProxyCacheServiceTimeoutSeconds = 30 })["error"]);
                Assert.Equal("false", Setting("patchManagementEnabled"));
                Assert.Equal("30", Setting("patchManagementTimeout"));
                Assert.Equal(DetectionMode.Offline, StoredMode());

                // The file is backdated to a fixed time; a request with the same bypass values
                // must leave that time untouched, showing the file was not rewritten, while the
                // detection mode is still saved.
                var unchanged = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                File.SetLastWriteTimeUtc(settings, unchanged);
                // Method names match regardless of case: "Offline" and "hybrid" both map to their
                // modes.
                Execute("Pme.SetPatchProfile", new { DetectionMethod = "hybrid", PatchManagementEnabled = true, CanBypassProxyCache = false, BypassProxyCacheServiceTimeoutSeconds = 30 });
                Assert.Equal(unchanged, File.GetLastWriteTimeUtc(settings));
                Assert.Equal(DetectionMode.Hybrid, StoredMode());

                // Patch management off: bypass on, no timeout; another method means online.
                Execute("Pme.SetPatchProfile", new { DetectionMethod = "wua", PatchManagementEnabled = false });
                Assert.Equal("true", Setting("patchManagementEnabled"));
                // Timeout is "0" even though the request carried no timeout.
                Assert.Equal("0", Setting("patchManagementTimeout"));
                Assert.Equal(DetectionMode.Online, StoredMode());

                // "yes" is not a boolean, so the request answers an error, and the mode stays
                // Online; the "offline" method was never applied.
                Assert.NotNull(Execute("Pme.SetPatchProfile", new { DetectionMethod = "offline", PatchManagementEnabled = "yes" })["error"]);
                Assert.Equal(DetectionMode.Online, StoredMode());
            }
        }

        [Fact]
        public void Maintenance_DeletesOldFilesAndSavesTheRunTime_TheUnforcedRunOnlyAfterItsPeriod()
        {
            using (NewScope())
            {
                // Unique folder name so leftover files from other runs cannot affect the test; the
                // finally block removes it.
                var name = "PmeTests_" + Guid.NewGuid().ToString("N");
                var folder = Path.Combine(ProcessStateScope.PlatformFolder, name, "Logs");
                // Creates a log 40 days old, past the 30-day limit configured below.
                string OldLog()
                {
                    Directory.CreateDirectory(folder);
                    var path = Path.Combine(folder, "old.log");
                    File.WriteAllText(path, "old");
                    File.SetLastWriteTime(path, DateTime.Now.AddDays(-40));
                    return path;
                }
                try
                {
                    var provider = new PmeMaintenanceConfigurationProvider(Log);
                    // A run one hour ago falls inside the maintenance period, so the unforced run
                    // skips it.
                    var configuration = new MaintenanceConfiguration { LastMaintenanceTime = DateTime.Now.AddHours(-1) };
                    // The test relies on %MspProgramData% expanding to
                    // ProcessStateScope.PlatformFolder, where OldLog creates the file.
                    configuration.DeleteOldFilesConfigurations.Add(new DeleteOldFilesConfiguration
                    {
                        Path = $"%MspProgramData%\\{name}\\Logs", SearchPattern = "*.log", NumberOfDays = 30
                    });
                    provider.SaveConfiguration(configuration);
                    var oldLog = OldLog();

                    // Every request runs unforced maintenance; here it is skipped, so the old log
                    // survives.
                    Execute("Pme.Ping");
                    Assert.True(File.Exists(oldLog));

                    // Captured before the forced run so the saved run time can be shown to be at
                    // or after it.
                    var before = DateTime.Now;
                    Assert.Equal("OK", (string)Execute("Pme.Maintenance")["result"]);
                    Assert.False(File.Exists(oldLog));
                    Assert.True(provider.ReadConfiguration().LastMaintenanceTime >= before);

                    // The same configuration object still carries the delete rule; dated 25 hours
                    // back, the period has passed.
                    configuration.LastMaintenanceTime = DateTime.Now.AddHours(-25);
                    provider.SaveConfiguration(configuration);
                    oldLog = OldLog();
                    // An ordinary request now performs the deletion.
                    Execute("Pme.Ping");
                    Assert.False(File.Exists(oldLog));
                }
                finally
                {
                    // Recursive delete of the whole test folder, which runs even when an assertion
                    // fails.
                    Directory.Delete(Path.Combine(ProcessStateScope.PlatformFolder, name), true);
                }
            }
        }

        [Fact]
        public void GetLatestVersion_AnswersNoVersion_WhenTheGlobalConfigurationIsEmpty()
        {
            using (var scope = NewScope())
            {
                // Empty repository content still yields a result object, with LatestVersion null.
                scope.AddRepository(RepositoryGuids.PmeConfiguration, "pmeConfiguration", "");
                Assert.Null((string)Execute("Pme.GetLatestVersion")["result"]["LatestVersion"]);
            }
        }

        [Fact]
        public void GetLatestVersion_SubmitsTheInstaller_ResubmitsItOnAChecksumMismatch_ThenAnswersTheVerifiedCopy()
        {
            using (var scope = NewScope())
            {
                var good = Encoding.UTF8.GetBytes("PME setup 2.4.0.1");
                string checksum;
                using (var sha = SHA256.Create())
                {
                    // Lowercase hex SHA-256, two characters per byte, for 64 characters in all.
                    checksum = string.Concat(sha.ComputeHash(good).Select(b => b.ToString("x2")));
                }
                // PME.Core is 2.3.0.5120 and the profile "default": "2.3_default" comes before "default".
                scope.AddRepository(RepositoryGuids.PmeConfiguration, "pmeConfiguration", JsonConvert.SerializeObject(new
                {
                    AutoUpdate = new[]
                    {
                        new { ProfileKey = "default", TargetVersion = "9.9.9.9", InstallerURI = "https://download.example/pme/PMESetup_9.9.9.9.exe", InstallerSHA256Checksum = "00" },
                        new { ProfileKey = "2.3_default", TargetVersion = "2.4.0.1", InstallerURI = "https://download.example/pme/PMESetup_2.4.0.1.exe", InstallerSHA256Checksum = checksum }
                    }
                }));
                // The test acts as the download by writing into the scope's repository folder
                // under the installer URI's file name.
                var installer = Path.Combine(scope.RepositoryFolder, "PMESetup_2.4.0.1.exe");
                var archived = Path.Combine(Constants.PmeDataLocation, Constants.ArchivesDir, "PMESetup_2.4.0.1.exe");
                // The archive copy is kept and removed so the test can observe when it is created.
                scope.KeepFile(archived);
                File.Delete(archived);

                // Content that does not match the checksum gives no version.
                File.WriteAllText(installer, "broken download");
                Assert.Null((string)Execute("Pme.GetLatestVersion")["result"]["LatestVersion"]);

                // Even with the correct bytes in place, this request still answers no version and
                // has not archived the file; the test name calls this the resubmission after the
                // mismatch.
                File.WriteAllBytes(installer, good);
                Assert.Null((string)Execute("Pme.GetLatestVersion")["result"]["LatestVersion"]);
                Assert.False(File.Exists(archived));

                // Only the next request verifies the download, archives it and answers the
                // archived path with identical bytes.
                var result = Execute("Pme.GetLatestVersion")["result"];
                Assert.Equal("2.4.0.1", (string)result["LatestVersion"]);
                Assert.Equal(archived, (string)result["LatestVersionInstaller"]);
                Assert.Equal(good, File.ReadAllBytes(archived));
            }
        }
    }
}
