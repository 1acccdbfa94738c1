/*
 * Runs the scan RPC methods end to end against a machine NewMachine builds under a
 * ProcessStateScope. It sets environment variables that point the scanners at files in the scope
 * folder and writes a Windows Update Agent catalogue. It also adds metadata repositories whose
 * files hold only empty root elements, and a configuration repository that names a third-party
 * installer by its SHA-256 checksum. Each test sends requests through Execute and inspects the
 * reply JSON together with the files the scans leave: scan outputs, cached metadata and telemetry.
 * Because the tests share machine-wide folders, they run in the same collection as the other
 * wrapper tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PME.Core;
using PME.Core.RepositoryProviders;
using PME.RpcServerApiWrapper;
using Xunit;

namespace PME.Tests.RpcServerApiWrapper
{
    /// <summary>
    /// The scan jobs as the host runs them, on a machine the test makes: a Windows Update Agent
    /// catalogue with two missing updates and one installed, empty metadata repositories, and the
    /// third-party patch tool served through the global configuration.
    /// </summary>
    [Collection("ProcessState")]
    public class ScanJobsTests
    {
        /// <summary>
        /// Update ids of the generated catalogue; the tests look for them in scan output to tell
        /// missing from installed updates.
        /// </summary>
        internal const string Missing1 = "11111111-1111-1111-1111-111111111111";
        internal const string Missing2 = "22222222-2222-2222-2222-222222222222";
        internal const string Installed = "33333333-3333-3333-3333-333333333333";

        /// <summary>
        /// Climbs four folders up from the test binary's base directory to reach the stubs folder
        /// that holds the third-party setup executable.
        /// </summary>
        internal static readonly string StubsFolder = Path.GetFullPath(Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));

        /// <summary>
        /// Builds the test machine and returns the scope, which the caller must dispose; every test
        /// here wraps it in a using block.
        /// </summary>
        internal static ProcessStateScope NewMachine()
        {
            var scope = new ProcessStateScope();
            // Hands both config files to the scope before deleting them, so each test starts with
            // only the PmeConfig.xml written below.
            foreach (var file in new[] { "Maintenance.xml", "PmeConfig.xml" }.Select(name => Path.Combine(Constants.PmeDataLocation, Constants.ConfigDir, name)))
            {
                scope.KeepFile(file);
                File.Delete(file);
            }
            Directory.CreateDirectory(Path.Combine(Constants.PmeDataLocation, Constants.ConfigDir));
            // Sets both the feature-flag threshold and the scan wait interval to 1.
            File.WriteAllText(Path.Combine(Constants.PmeDataLocation, Constants.ConfigDir, "PmeConfig.xml"),
                "<Configuration><FeatureFlagThreshold>1</FeatureFlagThreshold><ScanWaitIntervalInSeconds>1</ScanWaitIntervalInSeconds></Configuration>");
            // The scan writes CachedMetadata.xml, so it is handed to the scope before any scan
            // runs.
            scope.KeepFile(Path.Combine(Constants.PmeDataLocation, Constants.PersistenceDir, "CachedMetadata.xml"));
            scope.Set("PME_WUA_CATALOGUE", Path.Combine(scope.Folder, "Catalogue.xml"));
            scope.Set("PME_TELEMETRY_FOLDER", Path.Combine(scope.Folder, "Telemetry"));
            scope.Set("PME_THIRD_PARTY_APPLICATIONS", Path.Combine(scope.Folder, "Applications.xml"));
            // Two updates are not installed and one is, and each lists both catalogue categories.
            File.WriteAllText(Environment.GetEnvironmentVariable("PME_WUA_CATALOGUE"),
                "<WuaCatalogue><Categories><Category CategoryID='a3c2375d-0c8a-42f9-bce0-28333e198407' Name='Windows 10' Type='Product' />" +
                "<Category CategoryID='0fa1201d-4330-4fa8-8ae9-b877473b6441' Name='Security Updates' Type='UpdateClassification' /></Categories><Updates>" +
                Update(Missing1, "5034122", false) + Update(Missing2, "5034203", false) + Update(Installed, "5033372", true) + "</Updates></WuaCatalogue>");
            File.WriteAllText(Path.Combine(scope.RepositoryFolder, "ThirdPartyCatalogue.xml"), "<ThirdPartyCatalogue />");

            // Each metadata file holds only an empty root element, so these repositories
            // contribute no entries.
            scope.AddRepository(RepositoryGuids.DailyMetadata, new Dictionary<string, string>
            {
                ["VulnerabilityData.xml"] = "<Vulnerabilities />", ["WuaOfflineMetadata.xml"] = "<WuaOfflineMetadata />", ["PatchDirectives.xml"] = "<PatchDirectives />"
            });
            scope.AddRepository(RepositoryGuids.MonthlyMetadata, new Dictionary<string, string>
            {
                ["SecurityUpdates.xml"] = "<WSUSScanResult />", ["CumulativeUpdates.xml"] = "<CumulativeUpdates />",
                ["ServicingStackUpdates.xml"] = "<ServicingStackUpdates />", ["OomTroublemakerPatterns.xml"] = "<OomTroublemakerPatterns />"
            });
            scope.AddRepository(RepositoryGuids.SemiAnnualMetadata, new Dictionary<string, string>
            {
                ["FeatureUpdates.xml"] = "<AnniversaryUpdates />", ["WindowsUpdateAgent.xml"] = "<WindowsUpdateAgents />"
            });
            var setup = Path.Combine(scope.RepositoryFolder, "ThirdPartyPatchSetup.exe");
            File.Copy(Path.Combine(StubsFolder, "ThirdPartyPatch", "ThirdPartyPatchSetup.exe"), setup);
            string checksum;
            using (var sha = SHA256.Create())
            {
                // Hex of the hash without dashes and in lower case: bytes AB 01 become "AB-01",
                // then "ab01".
                checksum = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(setup))).Replace("-", "").ToLowerInvariant();
            }
            scope.AddRepository(RepositoryGuids.PmeConfiguration, "pmeConfiguration", JsonConvert.SerializeObject(new
            {
                ThirdPartyPatch = new[] { new { ProfileKey = "default", TargetVersion = "1.0.0.1", InstallerURI = "https://sis.example/ThirdPartyPatchSetup.exe", InstallerSHA256Checksum = checksum } },
                FeatureFlags = new[] { new { ProfileKey = "default", Features = new[] { new { Feature = "send-patch-metadata-to-perun" } } } }
            }));
            // Removes any archived copy of this version, so each scan has to fetch the installer
            // again.
            var archived = Path.Combine(Constants.PmeDataLocation, Constants.ArchivesDir, "ThirdPartyPatch_1.0.0.1.exe");
            scope.KeepFile(archived);
            File.Delete(archived);
            return scope;
        }

        /// <summary>
        /// The interpolated bool renders as "True" or "False". The bundled update id is the update
        /// id plus "-1", and its download URL is built from the KB number.
        /// </summary>
        internal static string Update(string id, string kb, bool installed) =>
            $"<Update UpdateID='{id}' Title='Update for Windows 10 (KB{kb})' IsInstalled='{installed}' LastDeploymentChangeTime='2024-01-09'>" +
            $"<KBArticleID>{kb}</KBArticleID><CategoryID>a3c2375d-0c8a-42f9-bce0-28333e198407</CategoryID><CategoryID>0fa1201d-4330-4fa8-8ae9-b877473b6441</CategoryID>" +
            $"<BundledUpdate UpdateID='{id}-1'><DownloadUrl>http://download.windowsupdate.com/kb{kb}.msu</DownloadUrl></BundledUpdate></Update>";

        /// <summary>
        /// Each parameter is a "key=value" string placed in a JSON array under params; the request
        /// id is always "1".
        /// </summary>
        private static JObject Execute(string method, params string[] parameters) =>
            JObject.Parse(new PmeRpcServerApiWrapper().Execute(new JObject
            {
                ["jsonrpc"] = "2.0", ["id"] = "1", ["method"] = method, ["params"] = new JArray(parameters)
            }.ToString()));

        [Fact]
        public void StartScan_ReportsInstalledState_InBothAdapters_CachesTheRows_AndSendsThemToTelemetry()
        {
            using (var scope = NewMachine())
            {
                // The third-party tool prints more than a pipe holds; it gets a minute a run.
                File.WriteAllText(Path.Combine(scope.RepositoryFolder, "ThirdPartyCatalogue.xml"), "<ThirdPartyCatalogue><Vendor Name='Vendor' GUID='v1'>" +
                    string.Concat(Enumerable.Range(0, 3000).Select(i => $"<Application Name='Application {i:D40}' />")) + "</Vendor></ThirdPartyCatalogue>");
                var configuration = Path.Combine(Constants.PmeDataLocation, Constants.ConfigDir, "ThirdPartyPatchConfiguration.xml");
                scope.KeepFile(configuration);
                // A one-minute query timeout gives the tool time to print its large catalogue.
                File.WriteAllText(configuration, "<ThirdPartyPatchConfiguration><QueryTimeoutInMinutes>1</QueryTimeoutInMinutes></ThirdPartyPatchConfiguration>");
                var rmmFile = Path.Combine(scope.Folder, "scan.xml");

                // One scan writes to a chosen output file; the other uses the ClientAdapter
                // parameter, and its reply names the file it wrote.
                var rmm = Execute("Pme.StartScan", "outputFileName=" + rmmFile);
                var nCentral = Execute("Pme.StartScan", "ClientAdapter=NCentralAdapter");

                Assert.Equal(rmmFile, (string)rmm["result"]["FileName"]);
                var scan = File.ReadAllText(rmmFile);
                // Only the text from the missing_hotfixes element onward is searched, so the
                // installed update must be absent there yet still appear earlier in the scan.
                var missing = scan.Substring(scan.IndexOf("<missing_hotfixes>", StringComparison.Ordinal));
                Assert.Contains(Missing1, missing);
                Assert.Contains(Missing2, missing);
                Assert.DoesNotContain(Installed, missing);
                Assert.Contains(Installed, scan);
                Assert.Empty(nCentral["result"]["Errors"]);
                var nCentralFile = (string)nCentral["result"]["FileName"];
                var patches = File.ReadAllText(nCentralFile);
                File.Delete(nCentralFile);
                Assert.Contains($"<Guid>{Installed}</Guid>", patches);
                // Splitting on the marker yields one more part than there are matches: two
                // not-installed updates give three parts, minus one is two.
                Assert.Equal(2, patches.Split(new[] { "<IsInstalled>false</IsInstalled>" }, StringSplitOptions.None).Length - 1);
                var cached = File.ReadAllText(Path.Combine(Constants.PmeDataLocation, Constants.PersistenceDir, "CachedMetadata.xml"));
                // The cached row keeps the download URL of the first missing update's bundled
                // update.
                Assert.Contains("<FileUrl>http://download.windowsupdate.com/kb5034122.msu</FileUrl>", cached);
                var telemetry = Directory.GetFiles(Environment.GetEnvironmentVariable("PME_TELEMETRY_FOLDER"));
                // The two scans leave two telemetry files, and the first lists all three catalogue
                // updates.
                Assert.Equal(2, telemetry.Length);
                Assert.Equal(3, JObject.Parse(File.ReadAllText(telemetry[0]))["Patches"].Count());
            }
        }

        [Fact]
        public void StartScan_AnswersServerErrorForAParameterThatCannotBeMapped()
        {
            using (NewMachine())
            {
                // "maybe" cannot be mapped to OomFailSafe, so the reply is a -32000 server error,
                // not a result.
                var reply = Execute("Pme.StartScan", "OomFailSafe=maybe");

                Assert.Equal(-32000, (int)reply["error"]["code"]);
                Assert.Contains("Couldn't map request parameters", (string)reply["error"]["message"]);
            }
        }

        [Fact]
        public void StopAllScans_CancelsTheRunningScanAndTheOneWaitingForIt()
        {
            using (var scope = NewMachine())
            {
                // Deletes the CVE hash file after handing it to the scope, so nothing stored from
                // earlier runs hides the CVE.
                var cveHashes = Path.Combine(Constants.CveLocation, "CveHash.txt");
                scope.KeepFile(cveHashes);
                if (File.Exists(cveHashes))
                {
                    File.Delete(cveHashes);
                }
                // Replaces the daily repository with one vulnerability tied to the first missing
                // update's KB.
                scope.AddRepository(RepositoryGuids.DailyMetadata, new Dictionary<string, string>
                {
                    ["VulnerabilityData.xml"] = "<Vulnerabilities><Vulnerability><Kb>5034122</Kb><CveId>CVE-2024-20666</CveId></Vulnerability></Vulnerabilities>",
                    ["WuaOfflineMetadata.xml"] = "<WuaOfflineMetadata />", ["PatchDirectives.xml"] = "<PatchDirectives />"
                });
                var running = Task.Run(() => Execute("Pme.StartScan", "outputFileName=" + Path.Combine(scope.Folder, "a.xml")));
                // The first scan waits for the third-party tool's installer to be fetched (15 s).
                Task.Delay(3000).Wait();
                var waiting = Task.Run(() => Execute("Pme.StartScan", "outputFileName=" + Path.Combine(scope.Folder, "b.xml")));
                Task.Delay(2000).Wait();

                var stop = Execute("Pme.StopAllScans");

                Assert.NotNull(stop["result"]);
                Assert.Contains("canceled", (string)running.Result["error"]["message"]);
                // Both blocked calls return errors whose messages contain "canceled".
                Assert.Contains("canceled", (string)waiting.Result["error"]["message"]);
                // The stopped scans delivered no CVE, so the next scan reports it.
                var nCentralFile = (string)Execute("Pme.StartScan", "ClientAdapter=NCentralAdapter")["result"]["FileName"];
                var scan = File.ReadAllText(nCentralFile);
                File.Delete(nCentralFile);
                Assert.Contains("CVE-2024-20666", scan);
            }
        }
    }
}
