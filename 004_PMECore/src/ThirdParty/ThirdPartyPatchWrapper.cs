/*
 * Drives the external ThirdPartyPatch console tool and reads its XML reports. EnsureExeExists
 * keeps the tool current: it fetches the latest installer through the inherited version lookup and
 * extracts it. Each Run method holds a static lock, starts the tool with query, update or
 * uninstall arguments, then renames each report the tool wrote to a name ending in this instance's
 * session GUID. The matching Read method deserializes that renamed file and throws if it is
 * missing, so a Run must come before its Read. A Clean method must remove a session's earlier copy
 * before the same report is taken again.
 */
using MspPlatform.Common.Utility;
using MspPlatform.Contracts.Common;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.FileCacheServiceAgent;
using MspPlatform.Contracts.Logging;
using PME.Contracts.Common;
using PME.Contracts.QueryManager.DataProviders.ThirdPartyDataProvider;
using PME.Core.Configuration;
using PME.Core.Logging;
using PME.Core.PmeGlobalConfiguration;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace PME.Core.ThirdParty
{
    public class ThirdPartyPatchWrapper : SetupWrapperBase, IThirdPartyPatchWrapper
    {
        private const string ClassName = nameof(ThirdPartyPatchWrapper);
        /// <summary>
        /// Static, so every instance in the process shares it; runs never overlap, because the tool
        /// writes its reports under the same unsuffixed names in one folder.
        /// </summary>
        private static readonly object _lock = new object();
        public static readonly string ThirdPartyPatchGUID = "cd51356a-205e-4825-853c-4b3f4fb2284c";
        /// <summary>
        /// A new GUID per instance, appended to report names so that two instances' copies of the
        /// same report get different names.
        /// </summary>
        private readonly string SessionId;
        /// <summary>
        /// ExtractExe runs the archive in the application base directory and then expects the exe
        /// inside this folder; DeleteOldExe removes this folder.
        /// </summary>
        private readonly string ExePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Constants.ThirdPartyPatchDir);
        /// <summary>
        /// The tool writes its reports here, and the renamed session copies and every cleanup step
        /// also work in this folder.
        /// </summary>
        private readonly string ApplicationDataDir = Path.Combine(Constants.PmeDataLocation, Constants.ThirdPartyPatchDir);
        private const string ExeFileName = "ThirdPartyPatch.exe";
        private const string InstalledPatchesXml = "installed_patches.xml";
        private const string InstalledVendorsXml = "installed_vendors.xml";
        private const string AvailablePatchesXml = "available_patches.xml";
        private const string AvailableVendorsXml = "available_vendors.xml";
        private const string UpdateResultXml = "update_results.xml";
        private const string UninstallResultXml = "uninstall_results.xml";


        /// <summary>
        /// Read once in the constructor, so later changes to the configuration file do not reach an
        /// existing instance.
        /// </summary>
        protected readonly ThirdPartyPatchConfiguration _configuration;
        protected readonly IAdministration _cacheAdministration;
        protected readonly IPmeGlobalConfigurationRepositoryProvider _pmeGlobalConfigurationRepositoryProvider;
        

        public ThirdPartyPatchWrapper(
            IMspLogT<MspLogTypePmeQueryManager> logger,
            IDownloadUtility downloadUtility,
            IAdministration cacheAdministration,
            IUpdateService updateService,
            IPmeConfigProvider pmeConfigProvider,
            IPmeGlobalConfigurationRepositoryProvider pmeGlobalConfigurationRepositoryProvider,
            IFileIoUtility fileIoUtility
        ) : base(logger, updateService, downloadUtility, pmeConfigProvider, fileIoUtility)
        {
            var configurationProvider = new ConfigurationProvider<ThirdPartyPatchConfiguration>(_logger);
            _configuration = configurationProvider.ReadConfiguration();
            _cacheAdministration = cacheAdministration;
            _pmeGlobalConfigurationRepositoryProvider = pmeGlobalConfigurationRepositoryProvider;

            this.SessionId = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Takes the fifth out value of the cache service configuration call as the server URL. If
        /// that call throws, a fixed default URL is used instead and a warning is logged.
        /// </summary>
        private string GetSisServerUrl()
        {
            string sisServerUrl;
            try
            {
                _cacheAdministration.GetConfiguration(out _, out _, out _, out _, out sisServerUrl, out _, out _);
            }
            catch (Exception exception)
            {
                sisServerUrl = "https://sis.patchvendor.example";
                _logger.Warn($"Error when getting SIS Server url from Cache Service, using default value {sisServerUrl}", exception);
            }

            return sisServerUrl;
        }

        /// <summary>
        /// Reads this session's copy of the installed-patches report written by
        /// RunQueryInstalledUpdates; LoadFromFile throws if that copy does not exist.
        /// </summary>
        public IEnumerable<ThirdPartyApplicationMetadata> ReadInstalledUpdates()
        {
            var file = Path.Combine(ApplicationDataDir, this.GetFileNameWithSessionId(InstalledPatchesXml));
            return LoadFromFile<ThirdPartyApplicationMetadata>(file, "Applications");
        }

        public IEnumerable<ThirdPartyApplicationMetadata> ReadAvailableUpdates()
        {
            var file = Path.Combine(ApplicationDataDir, this.GetFileNameWithSessionId(AvailablePatchesXml));
            return LoadFromFile<ThirdPartyApplicationMetadata>(file, "Applications");
        }

        /// <summary>
        /// The vendor reports use "Vendors" as their XML root; the application and result reports
        /// use "Applications".
        /// </summary>
        public IEnumerable<ThirdPartyVendor> ReadInstalledVendors()
        {
            var file = Path.Combine(ApplicationDataDir, this.GetFileNameWithSessionId(InstalledVendorsXml));
            return LoadFromFile<ThirdPartyVendor>(file, "Vendors");
        }

        public IEnumerable<ThirdPartyVendor> ReadAvailableVendors()
        {
            var file = Path.Combine(ApplicationDataDir, this.GetFileNameWithSessionId(AvailableVendorsXml));
            return LoadFromFile<ThirdPartyVendor>(file, "Vendors");
        }

        /// <summary>
        /// Reads the copy saved by RunUpdate; the uninstall variant below reads the copy saved by
        /// RunUninstall.
        /// </summary>
        public IEnumerable<ThirdPartyPatchUpdateResult> ReadUpdateResult()
        {
            var file = Path.Combine(ApplicationDataDir, this.GetFileNameWithSessionId(UpdateResultXml));
            return LoadFromFile<ThirdPartyPatchUpdateResult>(file, "Applications");
        }

        public IEnumerable<ThirdPartyPatchUninstallResult> ReadUninstallResult()
        {
            var file = Path.Combine(ApplicationDataDir, this.GetFileNameWithSessionId(UninstallResultXml));
            return LoadFromFile<ThirdPartyPatchUninstallResult>(file, "Applications");
        }

        
        /// <summary>
        /// Asks the tool for up-to-date applications. Both reports are renamed while the lock is
        /// still held, so no other run can overwrite the unsuffixed files first. If ExecuteCommand
        /// throws, no renaming happens.
        /// </summary>
        public void RunQueryInstalledUpdates()
        {
            lock (_lock)
            {
                ExecuteCommand($"/query all /filter up_to_date /server {GetSisServerUrl()}");

                SnapshotFile(InstalledPatchesXml);
                SnapshotFile(InstalledVendorsXml);
            }
        }

        /// <summary>
        /// Same steps as RunQueryInstalledUpdates, but with the update_available filter and the two
        /// "available" reports.
        /// </summary>
        public void RunQueryAvailableUpdates()
        {
            lock (_lock)
            {
                ExecuteCommand($"/query all /filter update_available /server {GetSisServerUrl()}");

                SnapshotFile(AvailablePatchesXml);
                SnapshotFile(AvailableVendorsXml);
            }
        }

        /// <summary>
        /// Only the update result report is saved for this command; the application name goes
        /// through QuoteArgument so it stays one argument.
        /// </summary>
        public void RunUpdate(string application)
        {
            lock (_lock)
            {
                ExecuteCommand($"/update {QuoteArgument(application)} /skipdownload /server {GetSisServerUrl()}");

                SnapshotFile(UpdateResultXml);
            }
        }

        public void RunUninstall(string application)
        {
            lock (_lock)
            {
                ExecuteCommand($"/uninstall {QuoteArgument(application)} /server {GetSisServerUrl()}");

                SnapshotFile(UninstallResultXml);
            }
        }

        /// <summary>
        /// Removes embedded double quotes and trailing backslashes, then wraps the value in quotes;
        /// for example My "App"\ becomes "My App". The trailing backslashes go because, under the
        /// usual Windows argument rules, a backslash before the closing quote would escape it. Null
        /// becomes "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            string sanitized = (value ?? string.Empty).Replace("\"", string.Empty).TrimEnd('\\');
            return "\"" + sanitized + "\"";
        }

        /// <summary>
        /// Deletes this session's four query copies, then the unsuffixed originals and aged
        /// leftovers, all under the lock. The update and uninstall copies are left to
        /// CleanUpdateResult and CleanUninstallResult.
        /// </summary>
        public void CleanResultFiles()
        {
            lock (_lock)
            {
                try
                {
                    // File.Delete does not throw for a missing file but does throw when its
                    // directory is missing, hence this check; a session that never ran a query
                    // therefore passes quietly.
                    if (Directory.Exists(ApplicationDataDir))
                    {
                        File.Delete(Path.Combine(ApplicationDataDir, this.GetFileNameWithSessionId(InstalledPatchesXml)));
                        File.Delete(Path.Combine(ApplicationDataDir, this.GetFileNameWithSessionId(AvailablePatchesXml)));
                        File.Delete(Path.Combine(ApplicationDataDir, this.GetFileNameWithSessionId(InstalledVendorsXml)));
                        File.Delete(Path.Combine(ApplicationDataDir, this.GetFileNameWithSessionId(AvailableVendorsXml)));
                    }
                }
                catch (Exception exception)
                {
                    _logger.Warn($"{nameof(ThirdPartyPatchWrapper)}.{nameof(CleanResultFiles)} => cleaning TPP result files failed. Result might be inaccurate.", exception);
                }

                // Runs even when the deletes above failed, because their catch only logs.
                CleanOriginalTppFiles();
                CleanOrphanedFiles();
            }
        }

        /// <summary>
        /// Deletes original files generated by TPP engine.
        ///  </summary>
        private void CleanOriginalTppFiles()
        {
            try
            {
                if (Directory.Exists(ApplicationDataDir))
                {
                    // Removes unsuffixed reports that were never renamed, for example after
                    // ExecuteCommand timed out and threw before SnapshotFile ran.
                    File.Delete(Path.Combine(ApplicationDataDir, InstalledPatchesXml));
                    File.Delete(Path.Combine(ApplicationDataDir, AvailablePatchesXml));
                    File.Delete(Path.Combine(ApplicationDataDir, InstalledVendorsXml));
                    File.Delete(Path.Combine(ApplicationDataDir, AvailableVendorsXml));
                    File.Delete(Path.Combine(ApplicationDataDir, UpdateResultXml));
                    File.Delete(Path.Combine(ApplicationDataDir, UninstallResultXml));
                }
            }
            catch (Exception exception)
            {
                _logger.Warn($"{nameof(ThirdPartyPatchWrapper)}.{nameof(CleanOriginalTppFiles)} => cleaning TPP original files failed.", exception);
            }
        }

        /// <summary>
        /// Finds and deletes files which were left after killing TPP sub-processes.
        /// </summary>
        private void CleanOrphanedFiles()
        {
            try
            {
                // Uses the local clock with a one-day cutoff; a cleanup at noon removes matching
                // files created before noon of the previous day.
                DateTime aged = DateTime.Now.AddDays(-1);
                DirectoryInfo directoryInfo = new DirectoryInfo(ApplicationDataDir);
                if (directoryInfo.Exists)
                {
                    // Only files matching *.xml whose names start with one of these four prefixes
                    // and that were created before the cutoff are deleted; ToList is needed
                    // because ForEach is a List method.
                    directoryInfo.GetFiles("*.xml")
                        .Where(f => (f.Name.StartsWith("installed_") || f.Name.StartsWith("available_") ||
                                     f.Name.StartsWith("update_") || f.Name.StartsWith("uninstall_")) &&
                                    f.CreationTime < aged)
                        .ToList()
                        .ForEach(f => f.Delete());
                }
            }
            catch (Exception exception)
            {
                _logger.Warn($"{nameof(ThirdPartyPatchWrapper)}.{nameof(CleanOrphanedFiles)} => cleaning TPP orphaned files failed.", exception);
            }
        }

        /// <summary>
        /// The existence check happens outside the lock, so a missing copy returns at once; only
        /// the delete runs under the lock, and any error is logged and swallowed.
        /// </summary>
        public void CleanUpdateResult()
        {
            string file = Path.Combine(ApplicationDataDir, this.GetFileNameWithSessionId(UpdateResultXml));
            if (!File.Exists(file))
            {
                return;
            }

            try
            {
                lock (_lock)
                {
                    if (Directory.Exists(ApplicationDataDir))
                    {
                        File.Delete(file);
                    }
                }
            }
            catch (Exception exception)
            {
                _logger.Warn($"{nameof(ThirdPartyPatchWrapper)}.{nameof(CleanResultFiles)} => cleaning TPP update result files failed. Result might be inaccurate.", exception);
            }
        }

        /// <summary>
        /// Same steps as CleanUpdateResult, applied to this session's uninstall result copy.
        /// </summary>
        public void CleanUninstallResult()
        {
            string file = Path.Combine(ApplicationDataDir, this.GetFileNameWithSessionId(UninstallResultXml));
            if (!File.Exists(file))
            {
                return;
            }

            try
            {
                lock (_lock)
                {
                    if (Directory.Exists(ApplicationDataDir))
                    {
                        File.Delete(file);
                    }
                }
            }
            catch (Exception exception)
            {
                _logger.Warn($"{nameof(ThirdPartyPatchWrapper)}.{nameof(CleanResultFiles)} => cleaning TPP uninstall result files failed. Result might be inaccurate.", exception);
            }
        }

        /// <summary>
        /// Extracts the fetched installer only when IsLatestExeVersion reports the local exe as
        /// missing or older. When the lookup gives no installer or no version, the existing exe, if
        /// any, is kept. The lookup itself may retry for up to ten minutes.
        /// </summary>
        public void EnsureExeExists()
        {
            GetLatestVersionResult latestVersionResult = this.GetLatestThirdPartyPatchVersion();
            if (!this.IsLatestExeVersion(latestVersionResult))
            {
                this.ExtractExe(latestVersionResult.LatestVersionInstaller);
            }
        }

        /// <summary>
        /// Unlike the additional-info repository, a missing file is logged and thrown as a Pme004
        /// exception that wraps a FileNotFoundException, rather than giving an empty result.
        /// </summary>
        protected IEnumerable<T> LoadFromFile<T>(string path, string xmlRoot)
        {
            if (!File.Exists(path))
            {
                string message = "ThirdPartyPatchWrapper.LoadFromFile => File not found: " + path;
                _logger.Error(message);
                throw new Pme004ThirdPartyPatchCannotDownloadFromSisException(new FileNotFoundException(message, path));
            }

            using (var fileStream = new FileStream(path, FileMode.Open))
            {
                // The root name is passed explicitly because XmlSerializer would otherwise expect
                // the default ArrayOf... root for a List<T>, while these reports use Applications
                // or Vendors.
                var serializer = XmlSerializerStore.Get(typeof(List<T>), new XmlRootAttribute(xmlRoot));
                // Malformed XML makes Deserialize throw InvalidOperationException, which is not
                // caught here.
                return (List<T>)serializer.Deserialize(fileStream);
            }
        }

        private void ExecuteCommand(string args)
        {
            _logger.Debug($"{ClassName}.Execute => Execute with args[{args}], timeout = {_configuration.QueryTimeoutInMinutes} mins");

            string executable = Path.Combine(this.ExePath, ExeFileName);
            // Checked before starting so that a missing tool fails with a clear
            // FileNotFoundException; EnsureExeExists is what places the tool there.
            if (!File.Exists(executable))
            {
                string message = "ThirdPartyPatchWrapper.ExecuteCommand => Executable not found: " + executable;
                _logger.Error(message);
                throw new FileNotFoundException(message);
            }

            // Standard error is not redirected, and no OutputDataReceived handler is attached, so
            // lines read from output are dropped. The exit code is not examined; success shows in
            // whether the reports exist for SnapshotFile to move.
            var psInfo = new ProcessStartInfo()
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                FileName = executable,
                Arguments = args
            };

            using (var process = Process.Start(psInfo))
            {
                // The output is read as it comes, so a tool that writes more than the pipe holds
                // is not blocked.
                process.BeginOutputReadLine();
                // With the default 10 minutes this waits 10 * 60 * 1000 = 600000 ms; on timeout the
                // process is killed, so it cannot write the shared report files of the next run.
                if (!process.WaitForExit(_configuration.QueryTimeoutInMinutes * 60 * 1000))
                {
                    // Killed before throwing, so any unsuffixed reports it left are removed later
                    // by CleanOriginalTppFiles or CleanOrphanedFiles.
                    process.Kill();
                    string message = $"{ClassName}.ExecuteCommand => Process [{executable}] didn't finish within {_configuration.QueryTimeoutInMinutes} mins";
                    _logger.Error(message);
                    throw new Pme007ThirdPartyPatchTimesOutException(_configuration.QueryTimeoutInMinutes);
                }
            }
        }

        /// <summary>
        /// Polls until a result with an installer path comes back or ten minutes pass. The first
        /// attempt is immediate, since the sleep starts at zero. Later attempts wait 15 seconds
        /// each, so about 40 retries fit in that window. The global configuration is read again on
        /// every attempt. The last result is returned even when it is null or has no installer, and
        /// IsLatestExeVersion accepts both.
        /// </summary>
        private GetLatestVersionResult GetLatestThirdPartyPatchVersion()
        {
            _logger.Debug("ThirdPartyPatchWrapper.GetLatestThirdPartyPatchVersion => downloading latest version of ThirdPartyPatch...");
            GetLatestVersionResult result;
            var maximumTime = DateTime.Now.AddMinutes(10);
            var sleepInterval = TimeSpan.Zero;
            string latestVersionInstaller;
            do
            {
                System.Threading.Thread.Sleep(sleepInterval);
                var pmeGlobalConfiguration = this._pmeGlobalConfigurationRepositoryProvider.GetData();
                var thirdPartyPatch = pmeGlobalConfiguration.GetLatestSetupEntry(pmeGlobalConfiguration.ThirdPartyPatch, this._pmeConfig);
                result = this.GetLatestVersion(thirdPartyPatch, "ThirdPartyPatch");
                sleepInterval = TimeSpan.FromSeconds(15);
                latestVersionInstaller = result?.LatestVersionInstaller;
            } while (string.IsNullOrEmpty(latestVersionInstaller) && DateTime.Now < maximumTime);

            return result;
        }

        /// <summary>
        /// Runs the downloaded self-extracting archive with the application base directory as
        /// working directory, then checks that the exe appeared inside ExePath. A missing archive
        /// raises a Pme003 exception and a missing base directory raises
        /// DirectoryNotFoundException; errors inside the try are logged and rethrown.
        /// </summary>
        private void ExtractExe(string sfxLocation)
        {
            if (!File.Exists(sfxLocation))
            {
                _logger.Error($"{nameof(ThirdPartyPatchWrapper)}.{nameof(ExtractExe)} => Sfx archive not found [{sfxLocation}].");
                throw new Pme003FileCacheServiceAgentCannotDownloadFromSisException();
            }

            string extractPath = AppDomain.CurrentDomain.BaseDirectory;
            var dir = new DirectoryInfo(extractPath);
            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException($"{nameof(ThirdPartyPatchWrapper)}.{nameof(ExtractExe)} => directory [{extractPath}] not found, integrity error.");
            }

            // The old folder is removed before extracting. If extraction then fails,
            // ExecuteCommand throws FileNotFoundException on every run until a later
            // EnsureExeExists extracts successfully.
            DeleteOldExe();

            _logger.Debug($"{nameof(ThirdPartyPatchWrapper)}.{nameof(ExtractExe)} => extracting sfx archive [{sfxLocation}] to [{extractPath}]");

            var psInfo = new ProcessStartInfo()
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                WorkingDirectory = extractPath,
                FileName = sfxLocation,
            };

            try
            {
                using (var process = Process.Start(psInfo))
                {
                    process.BeginOutputReadLine();
                    // 10 seconds timeout, this extract self-extractable archive only takes miliseconds
                    if (process.WaitForExit(10_000))
                    {
                        // EXE extracted. Validate version after.
                        var exeFilePath = Path.Combine(this.ExePath, ExeFileName);
                        if (File.Exists(exeFilePath))
                        {
                            // prints version info:
                            var verInfo = FileVersionInfo.GetVersionInfo(exeFilePath);
                            // Logs the extracted file's FileVersion, the same value
                            // IsLatestExeVersion compares on its next call.
                            _logger.TraceFormat("Successfully extracted [{0}] Version[{1}]", exeFilePath, verInfo.FileVersion);
                        }
                        else
                        {
                            string message = $"{nameof(ThirdPartyPatchWrapper)}.{nameof(ExtractExe)} => exe file [{exeFilePath}] not found.";
                            _logger.Error(message);
                            throw new FileNotFoundException(message);
                        }
                    }
                    else
                    {
                        // The old tool is already deleted, so an unfinished extraction leaves none.
                        process.Kill();
                        throw new TimeoutException($"{nameof(ThirdPartyPatchWrapper)}.{nameof(ExtractExe)} => extracting [{sfxLocation}] didn't finish within 10 seconds.");
                    }
                }
            }
            catch (Exception exception)
            {
                _logger.Error($"{nameof(ThirdPartyPatchWrapper)}.{nameof(ExtractExe)} => error when extracting file: " + exception.Message, exception);
                throw;
            }
        }

        /// <summary>
        /// Tries to remove the whole tool folder. On IOException it falls back to deleting each
        /// top-level file, logging and skipping any that fail; subfolders are left alone in that
        /// fallback. Exceptions other than IOException, such as UnauthorizedAccessException,
        /// propagate to ExtractExe.
        /// </summary>
        private void DeleteOldExe()
        {
            try
            {
                if (Directory.Exists(this.ExePath))
                {
                    Directory.Delete(this.ExePath, true);
                }
            }
            catch (IOException)
            {
                _logger.Warn($"[{this.ExePath}] is in use by another process, deleting folder content instead.");
                string[] filePaths = Directory.GetFiles(this.ExePath);
                foreach (string filePath in filePaths)
                {
                    try
                    {
                        File.Delete(filePath);
                    }
                    catch
                    {
                        _logger.Warn($"Exception occuring when deleting the file: [{this.ExePath}]");
                    }
                }
            }
        }

        private bool IsLatestExeVersion(GetLatestVersionResult latestVersionResult)
        {
            if (string.IsNullOrEmpty(latestVersionResult?.LatestVersionInstaller) ||
                string.IsNullOrEmpty(latestVersionResult?.LatestVersion))
            {
                _logger.Warn("ThirdPartyPatchWrapper.IsLatestExeVersion => The info about the latest ThirdPartyPatch is empty, skipping update.");
                return true;
            }

            // check the current version of TPP.exe if there is any
            string path = Path.Combine(ExePath, ExeFileName);
            if (!File.Exists(path))
            {
                _logger.Warn("ThirdPartyPatchWrapper.IsLatestExeVersion => The local ThirdPartyPatch doesn't exist, updating.");
                return false;
            }

            try
            {
                // Both sides are wrapped in NormalizedVersion so the comparison below uses that
                // type's ordering rather than string order.
                var installedFileVersion = new NormalizedVersion(FileVersionInfo.GetVersionInfo(path).FileVersion);
                var latestFileVersion = new NormalizedVersion(latestVersionResult.LatestVersion);

                if (installedFileVersion < latestFileVersion)
                {
                    _logger.Trace($"{ClassName}.IsLatestExeVersion => new version of ThirdPartyPatch is available: {latestFileVersion} (installed version: {installedFileVersion})");
                    return false;
                }

                _logger.Debug($"{ClassName}.IsLatestExeVersion => current version of ThirdPartyPatch is up-to-date (installed: {installedFileVersion}, available: {latestFileVersion})");
            }
            catch (Exception ex)
            {
                _logger.Error("ThirdPartyPatchWrapper.IsLatestExeVersion => error when checking the latest version: " + ex.Message, ex);
            }

            return true;
        }

        /// <summary>
        /// Appending to a file name the latest api session id, following "FileLabel.SessionId" format.
        /// </summary>
        private string GetFileNameWithSessionId(string fileLabel)
        {
            // For example, "installed_patches.xml" becomes "installed_patches.xml." followed by
            // the GUID, so the name no longer ends in .xml.
            return fileLabel + "." + this.SessionId;
        }

        /// <summary>
        /// Snapshot of the latest status report produced by native TPP console. 
        /// let's move the latest TPP reports (with our session id) to a new folder where we 
        /// can progressively clean orphaned files over API Session.
        /// 
        /// Note: to simplify code, we only retain the latest status report instead of all copies.
        ///  </summary>
        private void SnapshotFile(string fileLabel)
        {
            // Let's move the latest TPP reports (with our session id) to a new folder where we 
            // can progressively clean orphaned files over API Session.
            string srcFile = Path.Combine(ApplicationDataDir, fileLabel);
            string dstFile = Path.Combine(ApplicationDataDir, this.GetFileNameWithSessionId(fileLabel));

            // Note: to simplify code, we only retain the latest status report instead of all copies.
            try
            {
                // File.Move throws when the target already exists or the source is missing. So a
                // Clean method must delete the session's earlier copy before the same report is
                // saved again. A run that produced no report fails here; both cases are logged and
                // rethrown.
                File.Move(srcFile, dstFile);
            }
            catch (Exception e)
            {
                _logger.Error($"ThirdPartyPatchWrapper.SnapshotFile => Couldn't move file '{fileLabel}' to [{dstFile}]. " + e.ToString());
                throw;
            }
        }
    }
}
