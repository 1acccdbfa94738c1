/*
 * Decides whether the Windows Update client on this machine is at least the version required by
 * prerequisite metadata, and whether a prerequisite may be installed. GetPatchPrerequisite loads
 * all metadata entries and keeps those whose OS list and architecture match this machine. It then
 * fills in install state from persistence records by GUID and returns the entry with the highest
 * version. ArePatchPrerequisitesInstalled compares that version with the detected client version,
 * and CanInstallPatchPrerequisite asks persistence whether earlier attempts rule an entry out.
 * When nothing matches or loading fails, an empty PatchPrerequisite is returned; its empty Version
 * counts as installed and its null GUID as not installable.
 */
using MspPlatform.Contracts.Common;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;
using PME.Contracts.Common;
using PME.Core.PatchPrerequisites.Objects;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PME.Core.PatchPrerequisites
{
    public class PatchPrerequisiteWrapper : IPatchPrerequisiteWrapper
    {
        private readonly IMspLog _logger;
        private const string _identifier = "PatchPrerequisite";
        private const string ClassName = "PatchPrerequisiteWrapper";

        protected readonly IOsUtility _osUtility;
        protected readonly IDownloadUtility _downloadUtility;
        protected readonly IWindowsUpdateClientDetector _windowsUpdateClientDetector;
        protected readonly IPatchPrerequisitePersistenceWrapper _patchPrerequisitePersistence;
        protected readonly IRepositoryProvider<PatchPrerequisite> _patchPrerequisiteMetadataRepositoryProvider;

        public PatchPrerequisiteWrapper(IMspLog logger,
                                        IDownloadUtility downloadUtility,
                                        IOsUtility osUtility,
                                        IWindowsUpdateClientDetector windowsUpdateClientDetector,
                                        IPatchPrerequisitePersistenceWrapper patchPrerequisitePersistence,
                                        IRepositoryProvider<PatchPrerequisite> patchPrerequisiteMetadataRepositoryProvider)

        {
            _logger = logger;
            _downloadUtility = downloadUtility;
            _osUtility = osUtility;
            _windowsUpdateClientDetector = windowsUpdateClientDetector;
            _patchPrerequisitePersistence = patchPrerequisitePersistence;
            _patchPrerequisiteMetadataRepositoryProvider = patchPrerequisiteMetadataRepositoryProvider;
        }

        /// <summary>
        /// Get prerequisite identifier 
        /// </summary>
        /// <returns>'PatchPrerequisite'</returns>
        public string GetIdentifier()
        {
            return _identifier;
        }
        /// <summary>
        /// Returns true when the chosen entry has no version. Any exception in detection or
        /// comparison gives false, so a failure is treated as not up to date.
        /// </summary>
        public bool ArePatchPrerequisitesInstalled()
        {
            try
            {
                WUCMetadata installedWUCVersion = _windowsUpdateClientDetector.GetInstalledWUCVersion();
                PatchPrerequisite managedPatchPrereq = GetPatchPrerequisite();
                if (string.IsNullOrEmpty(managedPatchPrereq.Version))
                {
                    // no version means nothing to check
                    return true;
                }

                var iVersion = new NormalizedVersion(installedWUCVersion.Version);
                var mVersion = new NormalizedVersion(managedPatchPrereq.Version);

                _logger.DebugFormat("ArePatchPrerequisitesInstalled():: Installed Version [{0}] Managed Version [{1}] IsUpToDate[{2}]",
                    iVersion.ToString(),
                    mVersion.ToString(),
                    iVersion >= mVersion);
                // Uses NormalizedVersion's >= operator, so the installed client counts as current
                // when it is equal to or above the managed version.
                return iVersion >= mVersion;

            }
            catch
            {
                _logger.Error("ArePatchPrerequisitesInstalled():: Exception throw, returning false");
                return false;
            }

        }

        /// <summary>
        /// Get the latest version from the metadata.
        /// </summary>
        /// <returns></returns>
        public PatchPrerequisite GetPatchPrerequisite()
        {
            try
            {
                var preqs = GetPatchPrerequisites();
                PatchPrerequisite latestVersion = null;

                // Entries with an empty Version are skipped. The first versioned entry seeds the
                // result, and a later one replaces it only if strictly greater, so among equal
                // versions the earliest wins. Example: versions "", "2.0", "1.5", "3.1" end with
                // the "3.1" entry.
                foreach (var preq in preqs)
                {
                    if (string.IsNullOrEmpty(preq.Version))
                    {
                        continue;
                    }

                    if (latestVersion == null)
                    {
                        latestVersion = preq;
                    }
                    else
                    {
                        var latestVersionNormalized = new NormalizedVersion(latestVersion.Version);
                        if (new NormalizedVersion(preq.Version) > latestVersionNormalized)
                        {
                            latestVersion = preq;
                        }
                    }
                }

                // When no versioned match exists this yields a new empty PatchPrerequisite rather
                // than null, so callers can read its fields without a null check.
                return latestVersion != null
                    ? latestVersion
                    : new PatchPrerequisite();
            }
            catch (Exception exception)
            {
                _logger.Error($"PatchPrerequisiteWrapper.GetPatchPrerequisite => Gathering the latest patch prerequisite failed. Using default (empty) patch prerequisite. {exception.Message}");
                return new PatchPrerequisite();
            }
        }


        /// <summary>
        /// Get the mathcing Patch Prerequisite
        /// </summary>
        /// <returns>Patch Prerequisite object from metafile and persistence layer</returns>
        private IEnumerable<PatchPrerequisite> GetPatchPrerequisites()
        {
            var metadata = _patchPrerequisiteMetadataRepositoryProvider.GetData();
            // ToList runs the lazy Where filter once, here, so the OS and architecture checks are
            // done before the loop below.
            var matchingMetadata = FindMatchingVersions(metadata).ToList();

            // metadata?.Count() logs an empty count instead of throwing when the repository
            // returns null.
            _logger.Debug(string.Format("GetPatchPrerequisites => {0} records found in metadata, {1} records remained after filtering.", metadata?.Count(), matchingMetadata?.Count));

            var persistenceObjects = _patchPrerequisitePersistence.GetPersistenceObjects();

            // Matching entries are updated in place. The first persistence record with the same
            // GUID supplies IsInstalled and InstallAttempts, and entries without a record keep
            // whatever values they already had. Any exception here reaches GetPatchPrerequisite's
            // catch.
            foreach (var patch in matchingMetadata)
            {
                var p = persistenceObjects.FirstOrDefault(x => x.GUID == patch.GUID);
                if (p != null)
                {
                    patch.IsInstalled = p.Installed;
                    patch.InstallAttempts = p.InstallAttempts;
                }
            }

            return matchingMetadata;
        }

        /// <summary>
        /// Find the matching entities with respect to architecture and OS Name
        /// </summary>
        /// <param name="col"></param>
        /// <returns></returns>
        private IEnumerable<PatchPrerequisite> FindMatchingVersions(IEnumerable<PatchPrerequisite> col)
        {
            if (col == null)
            {
                return Enumerable.Empty<PatchPrerequisite>();
            }

            var osName = _osUtility.GetOsVersionAsReadableString();
            var architecture = _osUtility.GetArchitecture();

            _logger.DebugFormat("PatchPrerequisiteWrapper: FindMatchingVersions, client OS: {0}, architecture: {1}", osName, architecture);
            // Both sides are wrapped in commas so that only whole list entries match. The metadata
            // OSName is upper-cased but osName is used as returned, so a match needs osName in
            // upper case: "Windows 10,Windows 11" becomes ",WINDOWS 10,WINDOWS 11," and matches
            // osName "WINDOWS 11".
            var versionFilter = "," + osName + ",";

            // Architecture is lower-cased and tested for containing the machine architecture as a
            // substring, so an entry with "x86,x64" matches "x64".
            return col
                .Where(p => ("," + p.OSName + ",").ToUpper(CultureInfo.InvariantCulture).Contains(versionFilter) &&
                              p.Architecture.ToLower(CultureInfo.InvariantCulture).Contains(architecture));
        }

        /// <summary>
        /// Write persistence object
        /// </summary>
        /// <param name="patchPrerequisite"></param>
        /// <param name="success"></param>
        public void WritePersistenceObject(PatchPrerequisite patchPrerequisite, bool success)
        {
            _patchPrerequisitePersistence.WritePersistenceObject(patchPrerequisite, success);
        }

        /// <summary>
        /// Returns if the given Patch Prerequisite can be installed
        /// </summary>
        /// <param name="patchPrerequisite"></param>
        /// <returns></returns>
        public bool CanInstallPatchPrerequisite(PatchPrerequisite patchPrerequisite)
        {
            // An entry without a GUID, such as the empty one GetPatchPrerequisite returns when
            // nothing matches, can never be installed.
            if (string.IsNullOrEmpty(patchPrerequisite.GUID))
            {
                return false;
            }

            // A true result from persistence means earlier attempts rule installation out, hence
            // the negation below.
            var installationRuledOut = _patchPrerequisitePersistence.CheckPreviousInstallationAttempts(patchPrerequisite);

            return !installationRuledOut;
        }
    }
}
