/*
 * Drives the JSON-RPC action methods end to end through PmeRpcServerApiWrapper.Execute. Each test
 * builds ScanJobsTests' machine with NewMachine, scans it, then installs, uninstalls,
 * pre-downloads or stops actions and checks the output file, the catalogue's IsInstalled
 * attributes and the results ActionPersistenceProvider saved. The catalogue named by
 * PME_WUA_CATALOGUE is the shared state: AddUpdates adds to it, the action jobs update it and
 * IsInstalled reads it back. A scan has to come before an action, since an update no scan found
 * fails with an error. Files the jobs persist are registered with KeepFile so the scope can put
 * them back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Win32;
using MspPlatform.Common.Utility;
using MspPlatform.Contracts.Logging;
using MspPlatform.Logging;
using Newtonsoft.Json.Linq;
using PME.ActionManager.ActionHandlers.FileBasedInstallerActionHandler;
using PME.Contracts.ActionManager;
using PME.Core;
using PME.Core.ActionPersistanceProvider;
using PME.Core.RepositoryProviders;
using PME.RpcServerApiWrapper;
using Xunit;

namespace PME.Tests.RpcServerApiWrapper
{
    /// <summary>
    /// The action jobs as the host runs them, on updates that a scan of the machine the test makes
    /// found (ScanJobsTests' machine, with the Windows programs' stand-ins as its system tools).
    /// </summary>
    [Collection("ProcessState")]
    public class ActionJobsTests
    {
        /// <summary>
        /// Guids taken from ScanJobsTests: two updates its machine lacks and one it has installed.
        /// </summary>
        private const string Missing1 = ScanJobsTests.Missing1;
        private const string Missing2 = ScanJobsTests.Missing2;
        private const string Installed = ScanJobsTests.Installed;
        /// <summary>
        /// NewMachine copies the tool's installer here, and the stop test deletes it so the scan
        /// has to wait.
        /// </summary>
        private static readonly string ToolArchive = Path.Combine(Constants.PmeDataLocation, Constants.ArchivesDir, "ThirdPartyPatch_1.0.0.1.exe");

        /// <summary>
        /// ScanJobsTests' machine: the updates' files served, the stand-ins in its System32, its
        /// Windows folder, and the third-party tool's installer already fetched.
        /// </summary>
        private static ProcessStateScope NewMachine()
        {
            // Starts from ScanJobsTests' machine and adds what the action jobs need on top of it.
            var scope = ScanJobsTests.NewMachine();
            var tools = Path.Combine(scope.Folder, "System32");
            Directory.CreateDirectory(tools);
            // Copies every file of the WindowsTools folder under ScanJobsTests.StubsFolder into
            // the System32 folder that PME_SYSTEM_TOOLS then names.
            foreach (var file in Directory.GetFiles(Path.Combine(ScanJobsTests.StubsFolder, "WindowsTools")))
            {
                File.Copy(file, Path.Combine(tools, Path.GetFileName(file)));
            }
            scope.Set("PME_SYSTEM_TOOLS", tools);
            scope.Set("PME_WINDOWS_FOLDER", Path.Combine(scope.Folder, "Windows"));
            scope.Set("PME_WUA_CACHE", Path.Combine(scope.Folder, "WuaCache"));
            // Serves an msu for each of the two missing KBs, each with distinct content that
            // PreDownload checks exactly.
            foreach (var kb in new[] { "5034122", "5034203" })
            {
                File.WriteAllText(Path.Combine(scope.RepositoryFolder, $"kb{kb}.msu"), "update " + kb);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ToolArchive));
            // With the installer already in the archives folder, scans don't wait to fetch it.
            File.Copy(Path.Combine(scope.RepositoryFolder, "ThirdPartyPatchSetup.exe"), ToolArchive);
            // ThirdPartyAdditionalInfo.xml is registered so the scope puts it back however the
            // third-party actions change it.
            scope.KeepFile(Path.Combine(Constants.PmeDataLocation, Constants.PersistenceDir, "ThirdPartyAdditionalInfo.xml"));
            return scope;
        }

        /// <summary>
        /// Adds the updates, and the categories they name that the catalogue lacks (id, name and type).
        /// </summary>
        private static void AddUpdates(string updates, params string[] categories)
        {
            // The path comes from the variable ScanJobsTests.NewMachine sets, so this only works
            // inside such a scope.
            var catalogue = Environment.GetEnvironmentVariable("PME_WUA_CATALOGUE");
            var document = XDocument.Load(catalogue);
            // Wrapping the string in an Updates element lets several sibling Update elements parse
            // as one document; their children are appended to the catalogue's list.
            document.Root.Element("Updates").Add(XElement.Parse("<Updates>" + updates + "</Updates>").Elements());
            // categories is read in triples of id, name and type: nine strings give three
            // categories, and a count that isn't a multiple of three runs past the end and throws.
            for (var i = 0; i < categories.Length; i += 3)
            {
                document.Root.Element("Categories").Add(new XElement("Category",
                    new XAttribute("CategoryID", categories[i]), new XAttribute("Name", categories[i + 1]), new XAttribute("Type", categories[i + 2])));
            }
            document.Save(catalogue);
        }

        /// <summary>
        /// Loads the catalogue again on each call, so it sees what the jobs saved; Single throws on
        /// a missing or repeated id, and the bool cast throws if the update has no IsInstalled
        /// attribute.
        /// </summary>
        private static bool IsInstalled(string id) =>
            (bool)XDocument.Load(Environment.GetEnvironmentVariable("PME_WUA_CATALOGUE")).Root
                .Element("Updates").Elements("Update").Single(u => (string)u.Attribute("UpdateID") == id).Attribute("IsInstalled");

        /// <summary>
        /// Sends one JSON-RPC 2.0 request with positional name=value strings to a new wrapper and
        /// parses the reply text.
        /// </summary>
        private static JObject Execute(string method, params string[] parameters) =>
            JObject.Parse(new PmeRpcServerApiWrapper().Execute(new JObject
            {
                ["jsonrpc"] = "2.0", ["id"] = "1", ["method"] = method, ["params"] = new JArray(parameters)
            }.ToString()));

        /// <summary>
        /// The scan is written to scan.xml in the scope's folder, and later actions use the
        /// metadata it found.
        /// </summary>
        private static void Scan(ProcessStateScope scope) =>
            Assert.NotNull(Execute("Pme.StartScan", "outputFileName=" + Path.Combine(scope.Folder, "scan.xml"))["result"]);

        /// <summary>
        /// Runs the action job on the updates with the RMM adapter's output in the test's folder and
        /// gives that output; their saved results are put back afterwards.
        /// </summary>
        private static string Act(ProcessStateScope scope, string method, string guids, params string[] parameters)
        {
            // The ActionType is part of the saved result's file name; any method other than
            // install or uninstall counts as pre-download.
            var type = method == "Pme.Install" ? ActionType.Installation : method == "Pme.Uninstall" ? ActionType.Uninstallation : ActionType.PreDownload;
            // guids is comma-separated, and each guid's result file for this type is registered so
            // it can be put back.
            foreach (var guid in guids.Split(','))
            {
                scope.KeepFile(Path.Combine(Constants.ActionResultsLocation, $"{guid}-{type}"));
            }
            // A new name on every call keeps the outputs of several calls in one test apart.
            var output = Path.Combine(scope.Folder, Guid.NewGuid().ToString("N") + ".xml");
            var reply = Execute(method, new[] { "PatchGuidList=" + guids, "outputFileName=" + output }.Concat(parameters).ToArray());
            // The reply's FileName must be the path that was asked for; the file's contents are
            // what Act returns.
            Assert.Equal(output, (string)reply["result"]["FileName"]);
            return File.ReadAllText(output);
        }

        /// <summary>
        /// Reads what the job persisted for the guid and type, independent of its reply.
        /// </summary>
        private static PME.Contracts.ActionManager.Action Saved(string guid, ActionType type) =>
            new ActionPersistenceProvider(new MspLogT<MspLogTypeBase>()).LoadAction(guid, type);

        [Fact]
        public void PreDownload_PutsTheUpdatesFileInTheCache_AndSavesTheAction()
        {
            using (var scope = NewMachine())
            {
                Scan(scope);
                // Pme.PreDownload is called directly here rather than through Act, so its result
                // file is registered by hand.
                scope.KeepFile(Path.Combine(Constants.ActionResultsLocation, $"{Missing1}-PreDownload"));

                // This method takes a guid parameter and answers with the actions in the reply
                // instead of an output file.
                var action = Execute("Pme.PreDownload", "guid=" + Missing1)["result"]["Actions"].Single();

                Assert.Null((string)action["Error"]);
                // The cached file lives under a folder named by the guid plus ".1" as a file
                // called content, and the update stays uninstalled.
                Assert.Equal("update 5034122", File.ReadAllText(Path.Combine(scope.Folder, "Cache", Missing1 + ".1", "content")));
                Assert.Contains("Pre-downloading file", Saved(Missing1, ActionType.PreDownload).Messages.Single());
                Assert.False(IsInstalled(Missing1));
            }
        }

        [Fact]
        public void Install_InstallsTwoMissingUpdatesThroughTheAgent_InBothAdapters_AndTheNextScanSeesThem()
        {
            using (var scope = NewMachine())
            {
                Scan(scope);

                // Both missing guids go in one call, and the output carries a Digest entry for
                // each.
                var rmm = Act(scope, "Pme.Install", Missing1 + "," + Missing2);

                Assert.Contains("<GeneralStatus Code=\"0\">", rmm);
                Assert.Contains($"Digest=\"{Missing1}\" DetailedStatus=\"6\"", rmm);
                Assert.Contains($"Digest=\"{Missing2}\" DetailedStatus=\"6\"", rmm);
                Assert.True(IsInstalled(Missing1) && IsInstalled(Missing2));
                Assert.Contains("Patch installation successful.", Saved(Missing2, ActionType.Installation).Messages);
                // The install copies the msu into the agent cache named by PME_WUA_CACHE, under
                // the guid plus "-1".
                Assert.True(File.Exists(Path.Combine(scope.Folder, "WuaCache", Missing1 + "-1", "kb5034122.msu")));

                Scan(scope);
                var scan = File.ReadAllText(Path.Combine(scope.Folder, "scan.xml"));
                // Only the text after <alerts> is searched, since the guid may still appear
                // earlier in the scan file.
                Assert.DoesNotContain(Missing1, scan.Substring(scan.IndexOf("<alerts>", StringComparison.Ordinal)));

                // Installed now: N-central's output lists the action, skipped (no message, no error).
                var nCentral = Execute("Pme.Install", "guid=" + Missing1, "ClientAdapter=NCentralAdapter");
                // With ClientAdapter=NCentralAdapter the reply names an output file of its own,
                // which the test reads and then deletes.
                var nCentralFile = (string)nCentral["result"]["FileName"];
                var actions = File.ReadAllText(nCentralFile);
                File.Delete(nCentralFile);
                Assert.Contains($"<Guid>{Missing1}</Guid>", actions);
                Assert.Contains("<Messages />", actions);
                Assert.DoesNotContain("<Error", actions);
            }
        }

        [Fact]
        public void Uninstall_RemovesTheInstalledUpdatesPackageWithDism_InBothAdapters()
        {
            using (var scope = NewMachine())
            {
                Scan(scope);

                // Uninstalls the update ScanJobsTests' machine has installed; the output records
                // the DISM command with the package name.
                var rmm = Act(scope, "Pme.Uninstall", Installed);

                Assert.Contains($"Digest=\"{Installed}\" DetailedStatus=\"6\"", rmm);
                Assert.Contains("/Remove-Package /PackageName:\"Package_for_KB5033372~31bf3856ad364e35~amd64~~10.0.1.0\"", rmm);
                Assert.False(IsInstalled(Installed));
                Assert.Null(Saved(Installed, ActionType.Uninstallation).Error);

                // The scan's metadata still says installed; DISM lists no package now, and wusa
                // doesn't know the KB either.
                var nCentral = Execute("Pme.Uninstall", "guid=" + Installed, "ClientAdapter=NCentralAdapter");
                var nCentralFile = (string)nCentral["result"]["FileName"];
                var actions = File.ReadAllText(nCentralFile);
                File.Delete(nCentralFile);
                // The second uninstall uses the same scan, so the job tries again and reports the
                // error the tools give.
                Assert.Contains("<Error>The update KB5033372 is not installed on this computer.", actions);
            }
        }

        [Fact]
        public void StopAllRemediationActions_CancelsARunningInstall()
        {
            using (var scope = NewMachine())
            {
                Scan(scope);
                // Not served: the install waits for the file.
                File.Delete(Path.Combine(scope.RepositoryFolder, "kb5034122.msu"));
                // The install runs on a background task, and the 4-second delay lets it start
                // waiting for the missing file before the stop.
                var install = Task.Run(() => Act(scope, "Pme.Install", Missing1));
                Task.Delay(4000).Wait();

                var stop = Execute("Pme.StopAllRemediationActions");

                Assert.NotNull(stop["result"]);
                // After the stop, the install must finish within 30 seconds, save a canceled error
                // and report status 4 for the guid.
                Assert.True(install.Wait(30000));
                Assert.Contains("canceled", Saved(Missing1, ActionType.Installation).Error);
                Assert.Contains($"Digest=\"{Missing1}\" DetailedStatus=\"4\"", install.Result);
                Assert.False(IsInstalled(Missing1));
            }
        }

        [Fact]
        public void StopAllScansAndRemediationActions_AndTheHostsStop_CancelARunningScanAndInstall()
        {
            using (var scope = NewMachine())
            {
                Scan(scope);
                File.Delete(Path.Combine(scope.RepositoryFolder, "kb5034122.msu"));
                // The same scenario runs once per way of stopping: first the JSON-RPC method, then
                // the wrapper's Stop.
                foreach (var stopAll in new System.Action[]
                {
                    () => Assert.NotNull(Execute("Pme.StopAllScansAndRemediationActions")["result"]["StopAllActionsResult"]),
                    () => new PmeRpcServerApiWrapper().Stop()
                })
                {
                    // Without the tool's installer archived or cached the scan waits 15 s for it.
                    File.Delete(ToolArchive);
                    // Directory.Delete throws when the folder is missing, so the Cache folder must
                    // exist at the start of each round.
                    Directory.Delete(Path.Combine(scope.Folder, "Cache"), true);
                    var scan = Task.Run(() => Execute("Pme.StartScan", "outputFileName=" + Path.Combine(scope.Folder, "stopped.xml")));
                    var install = Task.Run(() => Act(scope, "Pme.Install", Missing1));
                    Task.Delay(4000).Wait();

                    stopAll();

                    // scan.Result blocks until the scan replies; a stopped scan answers with a
                    // JSON-RPC error whose message says it was canceled.
                    Assert.Contains("canceled", (string)scan.Result["error"]["message"]);
                    Assert.Contains($"Digest=\"{Missing1}\" DetailedStatus=\"4\"", install.Result);
                    Assert.Contains("canceled", Saved(Missing1, ActionType.Installation).Error);
                }
            }
        }

        [Fact]
        public void GetLatestPatchPrerequisite_AnswersTheLatestOne_AndTheAttemptsOfTheInstallThatInstalledIt()
        {
            using (var scope = NewMachine())
            {
                // The persisted prerequisite file is registered and deleted, so the install
                // attempts start from zero.
                var persisted = Path.Combine(Constants.PmeDataLocation, Constants.PersistenceDir, "PatchPrerequisitePersistenceObjects.xml");
                scope.KeepFile(persisted);
                File.Delete(persisted);
                // Two prerequisites with different versions are served; the answer must be the
                // higher version, KB 5005463, and the feature update list is empty.
                scope.AddRepository(RepositoryGuids.SemiAnnualMetadata, new Dictionary<string, string>
                {
                    ["FeatureUpdates.xml"] = "<AnniversaryUpdates />",
                    ["WindowsUpdateAgent.xml"] = "<WindowsUpdateAgents>" + Prerequisite("4474419", "10.0.19041.1000") + Prerequisite("5005463", "10.0.19041.3636") + "</WindowsUpdateAgents>"
                });
                // Only the later prerequisite's installer is served, the one the install is
                // expected to use.
                File.WriteAllText(Path.Combine(scope.RepositoryFolder, "windows10.0-kb5005463-x64.msu"), "agent");
                // The prerequisite also goes into the catalogue, so its installation can be read
                // back through IsInstalled.
                AddUpdates(ScanJobsTests.Update("55555555-5555-5555-5555-555555555555", "5005463", false));
                // wusa.exe is found on the search path, as in System32 on Windows.
                scope.Set("PATH", Environment.GetEnvironmentVariable("PME_SYSTEM_TOOLS") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
                Scan(scope);

                // Asked before and after one install with PatchPrerequisitesFeatureEnabled=true:
                // attempts go from 0 to 1, and both the prerequisite and the update end up
                // installed.
                var before = Execute("Pme.GetLatestPatchPrerequisite")["result"];
                Act(scope, "Pme.Install", Missing1, "PatchPrerequisitesFeatureEnabled=true");
                var after = Execute("Pme.GetLatestPatchPrerequisite")["result"];

                Assert.Equal("5005463", (string)before["KBNumber"]);
                Assert.Equal("10.0.19041.3636", (string)before["Version"]);
                Assert.Equal("0", (string)before["InstallAttempts"]);
                Assert.Equal("1", (string)after["InstallAttempts"]);
                Assert.True(IsInstalled("55555555-5555-5555-5555-555555555555"));
                Assert.True(IsInstalled(Missing1));
            }
        }

        /// <summary>
        /// The GUID's last group is five zeros and the KB, so 4474419 gives 000004474419; the msu
        /// name in the download URL and in wusa's arguments is built from the KB as well.
        /// </summary>
        private static string Prerequisite(string kb, string version) =>
            $"<PatchPrerequisite><OSName>Windows 7,Windows 10</OSName><Architecture>x86,x64</Architecture><GUID>7f1e2d3c-0000-4000-8000-00000{kb}</GUID>" +
            $"<InstallerFile><InstallerFile><URL>http://download.windowsupdate.com/windows10.0-kb{kb}-x64.msu</URL></InstallerFile></InstallerFile>" +
            $"<Command><Command><Cmd>wusa.exe</Cmd><Args>windows10.0-kb{kb}-x64.msu /quiet /norestart</Args></Command></Command>" +
            $"<KBNumber>{kb}</KBNumber><Version>{version}</Version></PatchPrerequisite>";

        [Fact]
        public void InstallAndUninstall_ThirdPartyApplications_ThroughThePatchTool()
        {
            using (var scope = NewMachine())
            {
                // The first application is catalogued at a newer version than the one installed,
                // the second at the version already installed.
                const string notepad = "0e1d2c3b-0000-4000-8000-00000000cc01", sevenZip = "0e1d2c3b-0000-4000-8000-00000000cc02";
                // The first installer's SHA-256 goes into the catalogue so the download is checked
                // against it; the second application's checksum is left empty.
                var installer = Encoding.UTF8.GetBytes("Notepad++ 8.6.2 installer");
                File.WriteAllBytes(Path.Combine(scope.RepositoryFolder, "npp.8.6.2.Installer.x64.exe"), installer);
                string checksum;
                using (var sha = SHA256.Create())
                {
                    // Each byte becomes two lowercase hex digits, so the 32-byte hash gives 64
                    // characters.
                    checksum = string.Concat(sha.ComputeHash(installer).Select(b => b.ToString("x2")));
                }
                File.WriteAllText(Path.Combine(scope.RepositoryFolder, "ThirdPartyCatalogue.xml"),
                    "<ThirdPartyCatalogue><Vendor Name='Notepad++ Team' GUID='0e1d2c3b-0000-4000-8000-00000000aa01'>" +
                    Application("Notepad++", "bb01", notepad, "8.6.2", "npp.8.6.2.Installer.x64.exe", checksum) + "</Vendor>" +
                    "<Vendor Name='Igor Pavlov' GUID='0e1d2c3b-0000-4000-8000-00000000aa02'>" +
                    Application("7-Zip", "bb02", sevenZip, "23.1", "7z2301-x64.exe", "") + "</Vendor></ThirdPartyCatalogue>");
                // The installed-applications file that the tool reads and rewrites lists the first
                // application at an older version and the second at its latest.
                var applications = Environment.GetEnvironmentVariable("PME_THIRD_PARTY_APPLICATIONS");
                File.WriteAllText(applications, "<Applications><Application Name='Notepad++' Version='8.5.0' DateInstalled='2023-10-01 09:00' />" +
                    "<Application Name='7-Zip' Version='23.1' DateInstalled='2023-07-01 09:00' /></Applications>");
                Scan(scope);

                // The install upgrades the first application and the uninstall removes the second,
                // so afterwards the file lists only the first, at the catalogue's version.
                var install = Act(scope, "Pme.Install", notepad);
                var uninstall = Act(scope, "Pme.Uninstall", sevenZip);

                Assert.Contains($"Digest=\"{notepad}\" DetailedStatus=\"6\"", install);
                Assert.Contains($"Digest=\"{sevenZip}\" DetailedStatus=\"6\"", uninstall);
                var installed = XDocument.Load(applications).Root.Elements().ToList();
                Assert.Equal("Notepad++", (string)Assert.Single(installed).Attribute("Name"));
                Assert.Equal("8.6.2", (string)installed[0].Attribute("Version"));
            }
        }

        /// <summary>
        /// Builds one catalogue Application whose product guid ends with product and whose
        /// installer_url and installer_filename both use file.
        /// </summary>
        private static string Application(string name, string product, string installer, string version, string file, string checksum) =>
            $"<Application Name='{name}' Product_Name='{name}' Product_GUID='0e1d2c3b-0000-4000-8000-00000000{product}' LatestVersion='{version}' " +
            $"DateReleased='2024-01-20' installer='{installer}' installer_platform='64' installer_url='https://download.example/{file}' " +
            $"installer_filename='{file}' installer_size='25' installer_Checksum='{checksum}' Removeable='True' RestartBehaviour='False' " +
            "MustBeInstalledExclusively='False' Severity='Moderate' />";

        [Fact]
        public void Install_DefenderAndSecurityEssentialsDefinitionUpdates_WithTheirMpCmdRun()
        {
            using (var scope = NewMachine())
            {
                const string defender = "44444444-4444-4444-4444-444444444444", essentials = "66666666-6666-6666-6666-666666666666";
                // Two definition updates, each in the definition category and in one product
                // category; AddUpdates adds those three categories to the catalogue.
                AddUpdates(Definitions(defender, "8c3fcc84-7410-4a95-8b89-a166a0190486") + Definitions(essentials, "6b9e8b26-8f50-44b9-94c6-7846084383ec"),
                    "e0789628-ce08-4437-be74-2495b842f43b", "Definition Updates", "UpdateClassification",
                    "8c3fcc84-7410-4a95-8b89-a166a0190486", "Microsoft Defender Antivirus", "Product",
                    "6b9e8b26-8f50-44b9-94c6-7846084383ec", "Microsoft Security Essentials", "Product");
                // The handlers look for MpCmdRun.exe under Program Files, which is "" under Mono.
                foreach (var folder in new[] { "Windows Defender", "Microsoft Security Client" })
                {
                    // Both products get a copy of the same MpCmdRun.exe, each in a folder of its
                    // own inside the scope's folder.
                    Directory.CreateDirectory(Path.Combine(scope.Folder, folder));
                    File.Copy(Path.Combine(ScanJobsTests.StubsFolder, "WindowsTools", "MpCmdRun.exe"), Path.Combine(scope.Folder, folder, "MpCmdRun.exe"));
                }
                // The working directory is switched to the scope's folder so the handlers'
                // relative folders resolve there, and the finally block restores it even if an
                // assertion fails.
                var currentDirectory = Environment.CurrentDirectory;
                Environment.CurrentDirectory = scope.Folder;
                try
                {
                    Scan(scope);

                    var rmm = Act(scope, "Pme.Install", defender + "," + essentials);

                    Assert.Contains($"Digest=\"{defender}\" DetailedStatus=\"6\"", rmm);
                    Assert.Contains($"Digest=\"{essentials}\" DetailedStatus=\"6\"", rmm);
                    // The output records each command line run, with the folder relative to the
                    // working directory.
                    Assert.Contains("'Windows Defender/MpCmdRun.exe' with arguments: '-SignatureUpdate'", rmm);
                    Assert.Contains("'Microsoft Security Client/MpCmdRun.exe' with arguments: '-SignatureUpdate'", rmm);
                    Assert.True(IsInstalled(defender) && IsInstalled(essentials));
                }
                finally
                {
                    Environment.CurrentDirectory = currentDirectory;
                }
            }
        }

        private static string Definitions(string id, string product) =>
            $"<Update UpdateID='{id}' Title='Definition Update (KB2267602)'><KBArticleID>2267602</KBArticleID>" +
            $"<CategoryID>e0789628-ce08-4437-be74-2495b842f43b</CategoryID><CategoryID>{product}</CategoryID></Update>";

        [Fact]
        public void Uninstall_ALanguagePackWithLpksetup()
        {
            using (var scope = NewMachine())
            {
                const string pack = "77777777-7777-7777-7777-777777777777";
                // An installed language pack whose title and download name both carry the language
                // code; the uninstall must pass that code to lpksetup in lower case.
                AddUpdates($"<Update UpdateID='{pack}' Title='Windows 10 Language Pack - German (de-DE)' IsInstalled='true'><KBArticleID>5012345</KBArticleID>" +
                           "<CategoryID>fc7c9913-7a1e-4b30-b602-3c62fffd9b1a</CategoryID>" +
                           $"<BundledUpdate UpdateID='{pack}-1'><DownloadUrl>http://download.windowsupdate.com/windows10.0-kb5012345-x64-de-de_1234abcd.cab</DownloadUrl></BundledUpdate></Update>",
                    "fc7c9913-7a1e-4b30-b602-3c62fffd9b1a", "Windows 10 Language Packs", "Product");
                Scan(scope);

                var rmm = Act(scope, "Pme.Uninstall", pack);

                Assert.Contains($"Digest=\"{pack}\" DetailedStatus=\"6\"", rmm);
                Assert.Contains("lpksetup.exe' with arguments: '/s /r /u de-de'", rmm);
                Assert.False(IsInstalled(pack));
            }
        }

        [Fact]
        public void Install_AFeatureUpdate_DecryptsItsEsd_MountsTheImage_AndRunsSetup()
        {
            using (var scope = NewMachine())
            {
                const string update = "88888888-8888-8888-8888-888888888888";
                // The installation flag is registered and deleted so the test can tell whether the
                // failed attempt creates it.
                var flag = Path.Combine(Constants.PmeDataLocation, Constants.PersistenceDir, "FeatureUpdateInstallationFlag.xml");
                scope.KeepFile(flag);
                File.Delete(flag);
                // Sets the machine's release id through PME_OS_RELEASE_ID to a value other than
                // the feature update's release.
                scope.Set("PME_OS_RELEASE_ID", "21H2");
                // A seeded Random gives the same key on every run.
                var key = new byte[32];
                new Random(8).NextBytes(key);
                var esd = EncryptedEsd(key);
                string sha1;
                using (var sha = SHA1.Create())
                {
                    sha1 = string.Concat(sha.ComputeHash(esd).Select(b => b.ToString("x2")));
                }
                // The ESD name ends with the SHA-1 of its bytes, which is what the installer
                // checks the file against.
                var esdName = $"19045.2006.220908-0225.22h2_release_svc_refresh_CLIENTCONSUMER_RET_x64FRE_en-us_{sha1}.esd";
                File.WriteAllBytes(Path.Combine(scope.RepositoryFolder, esdName), esd);
                // The semi-annual metadata gives the update's download name and size and the
                // base64 key the ESD is decrypted with, all for release 22H2.
                scope.AddRepository(RepositoryGuids.SemiAnnualMetadata, new Dictionary<string, string>
                {
                    ["WindowsUpdateAgent.xml"] = "<WindowsUpdateAgents />",
                    ["FeatureUpdates.xml"] = "<AnniversaryUpdates><AnniversaryUpdate><ReleaseId>22H2</ReleaseId><LanguageCode>en-us</LanguageCode>" +
                        "<Architecture>x64</Architecture><Edition>Combined</Edition><LicenseType>Retail</LicenseType><IndexedFileInfo><IndexedFileInfo>" +
                        $"<Index>1</Index><DownloadUrl>http://dl.delivery.mp.microsoft.com/filestreamingservice/files/{esdName}</DownloadUrl>" +
                        $"<SizeNeededInBytes>{esd.Length}</SizeNeededInBytes></IndexedFileInfo></IndexedFileInfo><Guid>{update}</Guid>" +
                        "<Title>Feature update to Windows 10, version 22H2</Title></AnniversaryUpdate>" +
                        "<GenericMetadata><ReleaseId>22H2</ReleaseId><CreationDate>2022-10-18T00:00:00</CreationDate><Revision>1</Revision>" +
                        "<ProductName>Windows 10</ProductName><Eula><![CDATA[EULA]]></Eula></GenericMetadata>" +
                        $"<EsdFileKey><ReleaseId>22H2</ReleaseId><Key>{Convert.ToBase64String(key)}</Key></EsdFileKey></AnniversaryUpdates>"
                });
                // The working folder is the update guid under the archives directory, and the
                // finally block deletes it.
                var workingFolder = Path.Combine(Constants.PmeDataLocation, Constants.ArchivesDir, update);
                using (var currentVersion = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    // EditionID is saved and replaced for the test; the finally block puts it
                    // back, or deletes it if it wasn't there.
                    var edition = currentVersion.GetValue("EditionID");
                    currentVersion.SetValue("EditionID", "Professional");
                    try
                    {
                        Scan(scope);
                        // A file left by an earlier run is used as it is: a bad one fails the
                        // checksum before any step, without taking the installation flag.
                        Directory.CreateDirectory(workingFolder);
                        File.WriteAllText(Path.Combine(workingFolder, esdName), "partial download");
                        // The partial file fails the checksum, and the assertion after it shows no
                        // flag file was written.
                        Assert.Contains("Installer file checksum error", Act(scope, "Pme.Install", update));
                        Assert.False(File.Exists(flag));

                        // The second install is expected to succeed, reporting status 5 for the
                        // update.
                        var rmm = Act(scope, "Pme.Install", update);

                        Assert.Contains($"Digest=\"{update}\" DetailedStatus=\"5\"", rmm);
                        var setup = File.ReadAllText(Path.Combine(scope.Folder, "Windows", "Panther", "setupact.log"));
                        // Setup's log in the Panther folder of the test's Windows folder records
                        // the arguments setup was started with.
                        Assert.Contains("setup.exe /auto upgrade /quiet /compat IgnoreWarning /dynamicupdate disable /noreboot", setup);
                        // A task file named after the update must be left in the tools folder's
                        // Tasks folder.
                        Assert.True(File.Exists(Path.Combine(scope.Folder, "System32", "Tasks", "PME Feature Update Cleanup " + update)));
                        // Decrypted and moved to the media's sources; the mount folder emptied.
                        var installEsd = File.ReadAllBytes(Path.Combine(workingFolder, "install", "sources", "install.esd"));
                        // Decryption changes the bytes, but the first 208 bytes, the header, must
                        // stay as they were.
                        Assert.NotEqual(esd, installEsd);
                        Assert.Equal(esd.Take(208), installEsd.Take(208));
                        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(workingFolder, "mnt")));
                    }
                    finally
                    {
                        if (edition == null)
                        {
                            currentVersion.DeleteValue("EditionID");
                        }
                        else
                        {
                            currentVersion.SetValue("EditionID", edition);
                        }
                        if (Directory.Exists(workingFolder))
                        {
                            Directory.Delete(workingFolder, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// An ESD the way the decryptor reads it: a 208-byte header, a region of resources ending
        /// with the lookup table, then the integrity table (the SHA-1 of each 256-byte chunk of the
        /// clear region); the region's whole 16-byte blocks AES-CBC encrypted with the key and the
        /// ESD's GUID as IV.
        /// </summary>
        private static byte[] EncryptedEsd(byte[] key)
        {
            // With a 1000-byte region and 256-byte chunks: count = (1000 + 255) / 256 = 4, table =
            // 208 + 1000 = 1208, and the file is 1208 + 12 + 20 * 4 = 1300 bytes.
            const int header = 208, chunk = 256;
            var region = new byte[1000];
            new Random(1).NextBytes(region);
            var count = (region.Length + chunk - 1) / chunk;
            var table = header + region.Length;
            var esd = new byte[table + 12 + 20 * count];
            // A new GUID on each call is stored in the header and used as the IV; its 16 bytes
            // match the AES block size.
            var guid = Guid.NewGuid().ToByteArray();
            // Header fields are written as little-endian values at fixed offsets; the ones at 124
            // and 132 hold the integrity table's length (92 bytes here) and its offset (1208).
            Encoding.ASCII.GetBytes("MSWIM\0\0\0").CopyTo(esd, 0);
            BitConverter.GetBytes(header).CopyTo(esd, 8);
            guid.CopyTo(esd, 24);
            BitConverter.GetBytes(200L).CopyTo(esd, 48);
            BitConverter.GetBytes((long)table - 200).CopyTo(esd, 56);
            BitConverter.GetBytes((long)(12 + 20 * count)).CopyTo(esd, 124);
            BitConverter.GetBytes((long)table).CopyTo(esd, 132);
            // The integrity table starts with its total size, the chunk count and the chunk size,
            // then one 20-byte SHA-1 per chunk.
            BitConverter.GetBytes(12 + 20 * count).CopyTo(esd, table);
            BitConverter.GetBytes(count).CopyTo(esd, table + 4);
            BitConverter.GetBytes(chunk).CopyTo(esd, table + 8);
            using (var sha = SHA1.Create())
            using (var aes = Aes.Create())
            {
                // The hashes cover the clear region, and the last chunk is shorter: 1000 - 3 * 256
                // = 232 bytes.
                for (var i = 0; i < count; i++)
                {
                    sha.ComputeHash(region, i * chunk, Math.Min(chunk, region.Length - i * chunk)).CopyTo(esd, table + 12 + 20 * i);
                }
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.None;
                // Only whole blocks are encrypted, with no padding: 1000 / 16 * 16 = 992 bytes.
                var encrypted = aes.CreateEncryptor(key, guid).TransformFinalBlock(region, 0, region.Length / 16 * 16);
                // The clear region is copied first and the 992 encrypted bytes are then written
                // over its start, so the last 8 bytes of the region stay clear.
                region.CopyTo(esd, header);
                encrypted.CopyTo(esd, header);
            }
            return esd;
        }

        [Fact]
        public void Actions_AnswerInvalidParamsWithoutGuids_AndAnErrorForAnUpdateNoScanFound()
        {
            using (var scope = NewMachine())
            {
                Scan(scope);

                // With no PatchGuidList the reply is a JSON-RPC error with -32602, the standard
                // invalid-params code.
                var noGuids = Execute("Pme.Uninstall", "outputFileName=" + Path.Combine(scope.Folder, "none.xml"));
                // A guid no scan found: the output carries the error message and a general status
                // of 4.
                var unknown = Act(scope, "Pme.Install", "99999999-9999-9999-9999-999999999999");

                Assert.Equal(-32602, (int)noGuids["error"]["code"]);
                Assert.Contains("ErrorMessage=\"Internal error: patch id [99999999-9999-9999-9999-999999999999] is not located in metadata. Please re-run the patch scan.\"", unknown);
                Assert.Contains("<GeneralStatus Code=\"4\">", unknown);
            }
        }

        /// <summary>
        /// The installers of the file-based handler (FILE actions, which no request starts): a cab
        /// through dism.exe, an msu through wusa.exe.
        /// </summary>
        [Fact]
        public void FileInstallers_AddACabWithDismAndAnMsuWithWusa_AndReportAPackageNotForThisMachine()
        {
            using (var scope = NewMachine())
            {
                var log = new MspLogT<MspLogTypeBase>();
                // A cab and an msu of the two missing KBs, plus an msu of a third KB; each file
                // gets its own new Action to collect errors.
                var files = new[] { "windows10.0-kb5034122-x64.cab", "windows10.0-kb5034203-x64.msu", "windows10.0-kb4000000-x64.msu" }
                    .Select(name => Path.Combine(scope.Folder, name)).ToList();
                files.ForEach(file => File.WriteAllText(file, "package"));
                var actions = files.Select(file => new PME.Contracts.ActionManager.Action()).ToList();

                // Calling the installers directly skips the RPC layer and the scan, so results
                // show only on the Action objects and in the catalogue.
                new DismInstaller(log, new OsUtility()).Install(actions[0], files[0], null);
                new WusaInstaller(log, new OsUtility()).Install(actions[1], files[1], null);
                new WusaInstaller(log, new OsUtility()).Install(actions[2], files[2], null);

                Assert.Null(actions[0].Error);
                Assert.Null(actions[1].Error);
                // Both missing updates are now installed in the catalogue, and the third msu gets
                // wusa's not-applicable message as its Error.
                Assert.True(IsInstalled(Missing1) && IsInstalled(Missing2));
                Assert.Contains("windows10.0-kb4000000-x64.msu is not applicable to your computer", actions[2].Error);
            }
        }
    }
}
