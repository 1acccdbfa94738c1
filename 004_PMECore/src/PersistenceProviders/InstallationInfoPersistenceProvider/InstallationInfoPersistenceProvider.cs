/*
 * Tracks install attempts and installed state per patch GUID in a persisted list of
 * InstallationInfo records, under the file name InstallationInfoList.xml. Every public method
 * reads the whole list and finds the first record whose Guid equals the argument. The mutating
 * methods change that record, or append a new one, and then save the whole list back. CanInstall
 * gates installs on the record, AddInstallAttempt counts attempts and SetInstallationStatus stores
 * the outcome.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using MspPlatform.Contracts.Logging;

namespace PME.Core.PersistenceProviders.InstallationInfoPersistenceProvider
{
	public class InstallationInfoPersistenceProvider : PersistenceProvider<List<InstallationInfo>>, IInstallationInfoPersistenceProvider
	{
		private const string FullClassName = "PME.Core.PersistenceProviders.InstallationInfoPersistenceProvider.InstallationInfoPersistenceProvider";

		public InstallationInfoPersistenceProvider(IMspLog logger) : base(logger) {

		}

		public InstallationInfoPersistenceProvider(IMspLog logger, String identifier) : base(logger, identifier) {

		}

		public bool CanInstall(string guid)
		{
			return CanInstall(guid, MAX_INSTALL_ATTEMPTS);
		}

		public bool CanInstall(string guid, int limit)
		{
			var infoList = ReadConfiguration();
			// Guid.Equals is ordinal and case-sensitive, so GUIDs that differ only in letter case
			// get separate records.
			var info = infoList.FirstOrDefault(x => x.Guid.Equals(guid));

			if (info ==null)
			{
				//no entry for this guid in persistence - ok for installation
				return true;
			}
			// With limit 3: 2 attempts and not installed returns true, 3 attempts returns false,
			// and an installed record returns false at any count.
			return (!info.IsInstalled && info.InstallAttempts < limit);
		}

		public void AddInstallAttempt(string guid)
		{
			if (guid == null)
			{
				throw new ArgumentNullException(nameof(guid));
			}

			var infoList = ReadConfiguration();
			var info = infoList.FirstOrDefault(x => x.Guid.Equals(guid));

			if (info == null)
			{
			  // A new record starts at 0 attempts, which the increment below turns into 1.
			  info = new InstallationInfo() { Guid = guid };
			  _logger.Debug(FullClassName + ".AddInstallAttempt => add new patch install attempt (" + guid + ")");
			  infoList.Add(info);
			}

			//update change date
			info.ChangeDate = DateTime.Now;
			//add another installation attempt
			info.InstallAttempts++;

			_logger.Debug($"{FullClassName}.AddInstallAttempt => patch ({guid}), install attempts count: {info.InstallAttempts}");

			// The cap stops repeated calls from pushing the int count toward overflow; the value
			// is held at 1000000.
			if (info.InstallAttempts > ABSOLUTE_LIMIT)
			{
				_logger.Warn($"{FullClassName}.AddInstallAttempt => large amount of installation attempts ({info.InstallAttempts})!");
				info.InstallAttempts = ABSOLUTE_LIMIT;
			}

			SaveConfiguration(infoList);
		}

		public void SetInstallationStatus(string guid, bool isInstalled)
		{
			var infoList = ReadConfiguration();
			var info = infoList.FirstOrDefault(x => x.Guid.Equals(guid));

			if (info == null)
			{
				_logger.Warn(FullClassName + ".SetInstallationStatus => patch [" + guid + "] wasn't found, creating new info");
				// A status can be stored for a GUID that was never attempted. With isInstalled
				// false and 0 attempts, CanInstall still returns true.
				info = new InstallationInfo() { Guid = guid, InstallAttempts = 0 };
				infoList.Add(info);
			}

			info.IsInstalled = isInstalled;

			SaveConfiguration(infoList);

		}

		public bool Exists(string guid)
		{
			var infoList = ReadConfiguration();
			var info = infoList.FirstOrDefault(x => x.Guid.Equals(guid));
			return info != null;
		}

		/// <summary>
		/// Get a name for the persistence file.
		/// </summary>
		/// <returns>The file name.</returns>
		protected override string GetFileName()
		{
			return "InstallationInfoList.xml";
		}

		/// <summary>
		/// The limit used by the single-argument CanInstall overload.
		/// </summary>
		int MAX_INSTALL_ATTEMPTS = 3;
		int ABSOLUTE_LIMIT = 1000000;
		protected override string XmlRootName { get; } = "InstallationInfoList";


	}
}
