using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using MspPlatform.Contracts.Logging;

using Microsoft.Win32;

using PME.Core.Logging;
using PME.QueryManager.RepositoryProviders;

namespace PME.QueryManager.DataProviders.SecurityOnlyUpdatesProvider
{
    public class DotNetDetector : IDotNetDetector
    {
        private readonly IMspLog _logger;
        private const string FullClassName = "PME.QueryManager.DataProviders.SecurityOnlyUpdatesProvider.DotNetDetector";


        /// <summary>
        /// Constructor with all the required params
        /// </summary>
        /// <param name="logger"></param>
        public DotNetDetector(IMspLogT<MspLogTypePmeQueryManager> logger)
        {
            _logger = logger;
        }


        /// <summary>
        /// Returns the .NET Framework versions installed on the device, using the release metadata for 4.5 and later
        /// </summary>
        /// <returns>Return a list with the installed .NET Framework versions</returns>
        public List<DotNetRegistry> InstalledDotNetVersions(IDotNetFrameworkRepositoryProvider metadataProvider)
        {
            _logger.Debug($"Enter >>> {FullClassName}.InstalledDotNetVersions()");
            var dotNetInstalled = new List<DotNetRegistry>();
            var metadata = metadataProvider.GetData();
            // CheckFor45PlusVersion returns the first entry whose KbId is at or below the release
            // value, so the metadata must be sorted highest first for that first hit to be the
            // newest matching version.
            metadata = metadata.OrderByDescending(dotNet => dotNet.KbId);
            // Pre-4.5 keys are read first, then at most one 4.5+ entry is appended; both write
            // into the same list.
            GetDotNetPre45(dotNetInstalled);
            GetDotNetAfter45(dotNetInstalled, metadata);
            _logger.Debug($"Exit  <<< {FullClassName}.InstalledDotNetVersions(), returns {string.Join(", ", dotNetInstalled)}");
            return dotNetInstalled;
        }


        /// <summary>
        /// Retrieves the .NET versions (lesser than 4.5) installed in the target device.
        /// - Read the version keys under the NDP registry key
        /// - Add every version marked as installed to the collection
        /// </summary>
        /// <param name="installedDotNet">Object where the installed .NET's will be added</param>
        private void GetDotNetPre45(ICollection<DotNetRegistry> installedDotNet)
        {
            _logger.Debug($"Enter >>> {FullClassName}.GetDotNetPre45()");
            try
            {
                var localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
                using (var key = localKey.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\"))
                {
                    // Only subkeys starting with "v" are versions; other names under NDP are
                    // skipped.
                    var versionNames = key.GetSubKeyNames().Where(i => i.StartsWith("v"));
                    foreach (var versionName in versionNames)
                    {
                        // A subkey that cannot be opened gives null here, and the catch below then
                        // ends the whole scan, so versions after it are lost.
                        using (var versionKey = key.OpenSubKey(versionName))
                        {
                            // A missing Version value becomes an empty string, and the DotNetRegistry
                            // constructor cannot parse that into a Version, so the exception ends the
                            // whole loop, not just this key.
                            var version = (string) versionKey.GetValue("Version", "");
                            var sp = versionKey.GetValue("SP", "").ToString();
                            var install = versionKey.GetValue("Install", "").ToString();

                            // Keys without Install set to 1 are skipped, including keys such as v4
                            // whose values sit in child keys.
                            if (install != "1")
                                continue;

                            installedDotNet.Add(new DotNetRegistry(versionName, version, sp, install));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Error occured extracting .NET installed versions: {ex.Message}", ex);
            }
            _logger.Debug($"Exit  <<< {FullClassName}.GetDotNetPre45()");
        }


        /// <summary>
        /// Retrieves the .NET versions (greater than 4.5) installed in the target device.
        /// - Read the Release value of the v4 Full registry key
        /// - Match it against the metadata and add the resulting version to the collection
        /// </summary>
        /// <param name="installedDotNet">Object where the installed .NET's will be added</param>
        /// <param name="metadata">Metadata, versions and release keys</param>
        private void GetDotNetAfter45(ICollection<DotNetRegistry> installedDotNet, IEnumerable<DotNetFrameworkMetadata> metadata)
        {
            _logger.Debug($"Enter >>> {FullClassName}.GetDotNetAfter45()");
            try
            {
                // This reads the 32-bit registry view, while the pre-4.5 scan uses the default
                // view.
                var localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                using (var key = localKey.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\"))
                {
                    // A missing v4\Full key or Release value means no 4.5+ framework and adds
                    // nothing.
                    if (key != null && key.GetValue("Release") != null)
                    {
                        // The cast assumes Release is stored as a DWORD; any other type throws and
                        // is caught below.
                        var net45 = CheckFor45PlusVersion((int) key.GetValue("Release"), metadata);
                        if (net45 != null)
                        {
                            installedDotNet.Add(net45);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Error occured extracting .NET installed versions: {ex.Message}", ex);
            }
            _logger.Debug($"Exit  <<< {FullClassName}.GetDotNetAfter45()");
        }


        /// <summary>
        /// Checks the install .NET versions (greater than 4.5) if the release key if IN a range of the valid metadata.
        /// </summary>
        /// <param name="releaseKey">Release</param>
        /// <param name="metadata">Metadata, versions and kbid</param>
        /// <returns>DotNetRegistry with the .NET installed and it's kbid</returns>
        private static DotNetRegistry CheckFor45PlusVersion(int releaseKey, IEnumerable<DotNetFrameworkMetadata> metadata)
        {
            foreach (var version in metadata)
            {
                // KbId holds the minimum release number for that version here; with entries sorted
                // descending, a release of 100 against entries 120, 90, 80 matches the 90 entry.
                if (releaseKey >= version.KbId)
                {
                    return new DotNetRegistry(version.Version, version.Version, version.Sp, "1");
                }
            }
            // A release below every entry, or empty metadata, gives null and nothing is added.
            return null;
        }


        /// <summary>
        /// Applies-To rules:
        /// - The title names no .NET Framework version
        /// - OR a version in the title equals the common name of an installed version
        /// - OR a version in the title equals the key name of an installed version without its leading "v"
        /// </summary>
        /// <param name="title">Update title</param>
        /// <param name="installedDotNetVersions">Installed versions</param>
        /// <returns>True if applies</returns>
        public static bool AppliesToInstalledDotNet(string title, List<DotNetRegistry> installedDotNetVersions)
        {
            var titleVersions = ExtractVersionsFromString(title);
            // Titles that are not about .NET Framework, or that name no version, are never
            // filtered out by framework.
            if (titleVersions.Count == 0)
            {
                return true;
            }
            // CommonName is major.minor, or major.minor.SP when SP is nonzero, so "3.5.1" in a
            // title matches v3.5 with SP 1.
            var matchesCommonName = installedDotNetVersions.Where(x => titleVersions.Contains(x.CommonName)).ToList().Any();
            // The key name check lets a title version match the raw key name, for example "4.0"
            // against key "v4.0".
            var matchesKeyName = installedDotNetVersions.Where(x => titleVersions.Contains(x.KeyName.StartsWith("v")
                                                                                        ? x.KeyName.Substring(1)
                                                                                        : x.KeyName)).ToList().Any();
            return matchesCommonName || matchesKeyName;
        }


        /// <summary>
        /// Extracts x.x.x version numbers from a string
        /// </summary>
        /// <param name="title"></param>
        /// <returns></returns>
        private static List<string> ExtractVersionsFromString(string title)
        {
            var ret = new List<string>();
            // Version numbers are taken only from titles that contain ".NET Framework"; a null
            // title yields an empty list.
            if (title == null || !title.Contains(".NET Framework"))
            {
                return ret;
            }
            // Matches any dotted number with at least two parts, so "4.6.2" and "2.0" are both
            // captured, but a bare "4" is not.
            ret = (Regex.Matches(title, @"\d+(\.\d+)+")).Cast<Match>().Select(m => m.Value).ToList();
            return ret;
        }

    }
}
