using System;
using System.IO;

using PME.Contracts;
using PME.Contracts.Common;
using PME.Core.Configuration;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;
using MspPlatform.Contracts.FileCacheServiceAgent;
using PME.Core.PmeGlobalConfiguration;

namespace PME.Core
{
	public class SetupWrapperBase
	{
		/// <summary>
		/// The logger instance
		/// </summary>
		protected readonly IMspLog _logger;

		/// <summary>
		/// The PME configuration
		/// </summary>
		protected readonly PmeConfig _pmeConfig;

		/// <summary>
		/// The update service
		/// </summary>
		protected readonly IUpdateService _updateService;

        /// <summary>
        /// The download utility
        /// </summary>
        protected readonly IDownloadUtility _downloadUtility;

		protected readonly IFileIoUtility _fileIoUtility;

		public SetupWrapperBase(IMspLog logger, IUpdateService updateService, IDownloadUtility downloadUtility, IPmeConfigProvider pmeConfigProvider, IFileIoUtility fileIoUtility)
		{
			_logger = logger;
			_updateService = updateService;
			_downloadUtility = downloadUtility;
			_pmeConfig = pmeConfigProvider.ReadConfiguration();
			_fileIoUtility = fileIoUtility;
		}

		private const string FullClassName = "SetupWrapperBase";

		/// <summary>
		/// Gets the latest PME version (from the current target version) or submits download for it.
		/// </summary>
		/// <returns>The struct containing a full path to a setup executable and a version string</returns>
		protected GetLatestVersionResult GetLatestVersion(PmeGlobalConfigurationSetupEntry latestSetupMetadata, string setupName)
		{
			_logger.Debug("Enter >>> SetupWrapperBase.GetLatestVersion()");

			// Possible results are:
			// 1) Newer version is cached, so it returns the latest version and an path to an already cached executable
			// 2) Newer version is not cached, Submit to download new version and return empty
			// 3) No newer version exists nothing will be returned empty instance of struct

			var result = new GetLatestVersionResult();
			try
			{
				// There is no newer version check if we have a local cache of the latest version
				if (latestSetupMetadata != null)
				{
					_logger.Debug($"{FullClassName}.GetLatestVersion => Latest {setupName} version is {latestSetupMetadata.TargetVersion} (PME Version = {_pmeConfig.Version}, Profile = {_pmeConfig.Profile}, Region = {_pmeConfig.Region})");

					//check if local cached version exists
					var archivePath = Path.Combine(Constants.PmeDataLocation, Constants.ArchivesDir);
					var newVersionInstaller = Path.Combine(archivePath, $"{setupName}_{latestSetupMetadata.TargetVersion}.exe");

					string setupUrl = latestSetupMetadata.InstallerURI;

					//1) Check if newer version is cached
					if (File.Exists(newVersionInstaller))
					{
						// Found latest version of PME cached
						result.LatestVersion = latestSetupMetadata.TargetVersion;
						result.LatestVersionInstaller = newVersionInstaller;
					}
					else
					{
						// 2) No cached version was found so check if download was previously completed or submit for download
						var guid = latestSetupMetadata.InstallerSHA256Checksum;
						if (_downloadUtility.IsDownloadCompleted(guid))
						{
							//download completed so copy to local cache if checksum is correct
							var status = _downloadUtility.DownloadByUUID(guid, newVersionInstaller);
							if (status == DownloadStatus.DOWNLOAD_COMPLETE)
							{
								if (_fileIoUtility.VerifyFileChecksums(newVersionInstaller,
									latestSetupMetadata.InstallerSHA256Checksum, latestSetupMetadata.InstallerESHA256Checksum))
								{
									result.LatestVersion = latestSetupMetadata.TargetVersion;
									result.LatestVersionInstaller = newVersionInstaller;
									_logger.Info("SetupWrapperBase.GetLatestVersion => Download of new " + setupName + " has been successfully completed [File = " + newVersionInstaller + "]");

									//Delete old setup remains
									DeleteOldSetupFiles(archivePath, newVersionInstaller, setupName);
								}
								else
								{
									//new setup SHA256 hash doesn't match (probably caused by network instability) -> delete file and try download again
									_logger.Error("SetupWrapperBase.GetLatestVersion => Downloaded " + setupName + " has incorrect checksum, re-submitting for download");
									DeleteFileSafely(newVersionInstaller);
									_updateService.Submit(guid, setupUrl, true, false);
								}
							}
							else
							{
								_logger.Error($"{FullClassName}.GetLatestVersion => Download of new {setupName} failed with status {status} [GUID = {guid}]");
							}
						}
						else
						{
							//3) no newer version is cached and no download is in progress, start one
							//Start download of new version
							_logger.Info($"SetupWrapperBase.GetLatestVersion => Starting download of new {setupName} [GUID = {guid}, Url = {setupUrl}]");
							_updateService.Submit(guid, setupUrl, false, false);
						}
					}
				}
				else
				{
					//No data about the latest version found
					_logger.Warn($"{FullClassName}.GetLatestVersion => Info about the latest {setupName} version is not available (Version = {_pmeConfig.Version}, Profile = {_pmeConfig.Profile}, Region = {_pmeConfig.Region})");
				}
			}
			catch (Exception ex)
			{
				_logger.Error("Error when getting the latest " + setupName + " version: " + ex.Message, ex);
			}

			_logger.Debug($"Exit  <<< SetupWrapperBase.GetLatestVersion(), returns {{ LatestVersion: \"{result.LatestVersion}\", LatestVersionInstaller: \"{result.LatestVersionInstaller}\" }}");
			return result;
		}

		/// <summary>
		/// Deletes old setup executables after PME update
		/// </summary>
		private void DeleteOldSetupFiles(string archivePath, string latestSetupFile, string setupName)
		{
			var oldSetups = Directory.GetFiles(archivePath, $"{setupName}*.exe");
			foreach (var setup in oldSetups)
			{
				if (string.Compare(setup, latestSetupFile, StringComparison.InvariantCultureIgnoreCase) != 0)
				{
					DeleteFileSafely(setup);
				}
			}
		}

		private void DeleteFileSafely(string setupFile)
		{
			try
			{
				File.Delete(setupFile);
			}
			catch (Exception ex)
			{
				_logger.Error($"SetupWrapperBase.DeleteFileSafely => Cannot delete file {setupFile}, error: {ex.Message}", ex);
			}
		}
	}
}
