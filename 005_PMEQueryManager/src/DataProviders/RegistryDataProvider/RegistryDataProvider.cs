/*
 * Collects the updates installed on this Windows machine from registry data into
 * RegistryMetadataRow lists for the query manager. GetResult picks one of two paths by OS version,
 * and each path reads several sources into separate lists. The sources are Component Based
 * Servicing packages with their .mum files, Installer UserData patches, and the Updates, Uninstall
 * and, on older systems, Hotfix keys. Each list drops duplicate KBs before the lists are merged in
 * a fixed order: earlier sources keep their values and later ones only fill empty fields. A
 * support link is then derived for rows that still lack one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Castle.Windsor;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;
using PME.Contracts.QueryManager.DataProviders;
using PME.Contracts.QueryManager.WorkflowConfiguration;
using PME.Core.Logging;
using Microsoft.Win32;

namespace PME.QueryManager.DataProviders.RegistryDataProvider
{
    /// <summary>
    /// Holds no state between calls apart from the injected helpers; Name, Enabled and Priority are
    /// only stored here for the workflow.
    /// </summary>
    public class RegistryDataProvider : PME.Contracts.QueryManager.DataProviders.IDataProvider, PME.Contracts.QueryManager.WorkflowConfiguration.IWorkflowElement
    {
        private readonly IMspLog _logger;
        private readonly IOsUtility _osUtility;
        private readonly IRegistryUtility _registryUtility;

        private const string ClassName = "RegistryDataProvider";

        /// <summary>
        /// Resolves the logger and both helpers from the container and passes them to the main
        /// constructor, so both constructors leave the same three fields set.
        /// </summary>
        public RegistryDataProvider(IWindsorContainer container)
            : this(
                container.Resolve<IMspLogT<MspLogTypePmeQueryManager>>(),
                container.Resolve<IOsUtility>(), container.Resolve<IRegistryUtility>())
        {
        }

        public RegistryDataProvider(IMspLog logger, IOsUtility osUtility, IRegistryUtility registryUtility)
        {
            _logger = logger;
            _osUtility = osUtility;
            _registryUtility = registryUtility;
        }

        #region PME.Contracts.QueryManager.WorkflowConfiguration.IWorkflowElement Members

        public string Name { get; set; }
        public bool Enabled { get; set; }
        public int Priority { get; set; }

        #endregion

        #region PME.Contracts.QueryManager.DataProviders.IDataProvider Members

        /// <summary>
        /// The context argument is not read; the result depends only on the registry and files of
        /// the running machine.
        /// </summary>
        public DataProviderResult GetResult(DataProviderContext context)
        {
            List<RegistryMetadataRow> result;

            try
            {
                // The OS check chooses which set of registry sources is read and in which order
                // they are merged.
                result = _osUtility.IsWindowsVistaOrLater() ? GetInstalledUpdateVistaOrLater() : GetInstalledUpdateXpOrEarlier();
            }
            catch (System.Exception ex)
            {
                // A failure anywhere in either path, including the OS check itself, becomes an
                // empty list, so the workflow always receives a result instead of an exception.
                _logger.Error("Error when getting patch data from registry: " + ex.Message, ex);
                result = new List<RegistryMetadataRow>();
            }

            return new DataProviderResult(result);
        }

        #endregion

        private List<RegistryMetadataRow> GetInstalledUpdateVistaOrLater()
        {
            _logger.Debug("Enter >>> RegistryDataProvider.GetInstalledUpdateVistaOrLater()");

            // On 64-bit systems the Updates and Uninstall keys are read under Wow6432Node, while
            // the CBS and UserData reads below use the LocalMachine64 hive directly.
            string baseUpdatesLoc = _osUtility.Is64BitWindows()
                ? @"SOFTWARE\Wow6432Node\Microsoft\Updates"
                : @"SOFTWARE\Microsoft\Updates";

            string baseUninstallLoc = _osUtility.Is64BitWindows()
                ? @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
                : @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

            // All four sources are read before any merging, and each list is already free of
            // duplicate KBs within itself.
            List<RegistryMetadataRow> resultCbs = ResultFromLocationCbs();
            List<RegistryMetadataRow> resultUd = ResultFromLocationUd();
            List<RegistryMetadataRow> resultUpdate = ResultFromLocation(baseUpdatesLoc);
            List<RegistryMetadataRow> resultUninstall = ResultFromLocation(baseUninstallLoc);

            List<RegistryMetadataRow> result = new List<RegistryMetadataRow>();
            // Merge order sets priority: a field filled by the Updates key is never replaced, and
            // CBS rows only add KBs not seen before or fill empty Name, date, release type or URL.
            // CurrentState, Visibility and WaitingForReboot are not merged, so a CBS row whose KB
            // already came from another source contributes none of them.
            Merge(ref resultUpdate, ref result);
            Merge(ref resultUninstall, ref result);
            Merge(ref resultUd, ref result);
            Merge(ref resultCbs, ref result);
            // Runs after every merge so that a URL from any source, such as a .mum file, is kept
            // and only rows still without one get a derived link.
            AddUrl(ref result);
            PrintUpdates(ref result, "Final result after merging and updating url", true);

            _logger.Debug($"Exit  <<< {ClassName}.GetInstalledUpdateVistaOrLater(), returns {result?.Count} items");

            return result;
        }

        private List<RegistryMetadataRow> GetInstalledUpdateXpOrEarlier()
        {
            _logger.Debug("Enter >>> RegistryDataProvider.GetInstalledUpdateXpOrEarlier()");

            List<RegistryMetadataRow> resultUpdate = ResultFromLocation(@"SOFTWARE\Microsoft\Updates");
            List<RegistryMetadataRow> resultUninstall = ResultFromLocation(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            List<RegistryMetadataRow> resultHotfix = ResultFromLocation(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Hotfix");
            List<RegistryMetadataRow> resultUd = ResultFromLocationUd();

            List<RegistryMetadataRow> result = new List<RegistryMetadataRow>();
            // On older systems Uninstall comes first and therefore wins over Updates, Hotfix and
            // UserData when fields conflict.
            Merge(ref resultUninstall, ref result);
            Merge(ref resultUpdate, ref result);
            Merge(ref resultHotfix, ref result);
            Merge(ref resultUd, ref result);
            AddUrl(ref result);
            PrintUpdates(ref result, "Final result after merging and updating url", true);

            _logger.Debug($"Exit  <<< {ClassName}.GetInstalledUpdateXpOrEarlier(), returns {result?.Count} items");

            return result;
        }

        private List<RegistryMetadataRow> ResultFromLocationCbs()
        {
            _logger.Debug("Enter >>> RegistryDataProvider.ResultFromLocationCbs()");

            var result = new List<RegistryMetadataRow>();

            var packages = _registryUtility.GetSubKeyNames(RegistryHiveId.LocalMachine64,
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\Packages");

            // Rows survive the CBS filter only with one of these CurrentState values and one of
            // these Visibility values; a value that failed to convert keeps the -1 default and is
            // filtered out.
            var currentState = new[] { 112, 96 };
            var visibility = new[] { 1, 2 };

            for (int i = 0; i < packages.Length; i++)
            {
                // The name test is cheap and runs before any registry value or file is read for
                // the package.
                if (!IsValidKbPackageLocation(packages[i]))
                {
                    continue;
                }

                string path =
                    $@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\Packages\{packages[i]}";

                // Only packages whose InstallClient value names one of two installers are taken.
                if (!IsValidKbPackage(path))
                {
                    continue;
                }

                // The registry supplies state, visibility and install time; KB and name come only
                // from the .mum file read next.
                var iur = CreateUpdateRecordCbs(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\Packages"
                    , packages[i]);

                try
                {
                    // A missing file leaves KB and name unset, so the row fails the validity
                    // checks below and is not added; an exception skips the package completely.
                    ReadMumFile(packages[i], ref iur);
                }
                catch (Exception ex)
                {
                    _logger.Warn(
                        "RegistryDataProvider.ResultFromLocationCbs => error in MUM file, skipping record [" +
                        packages[i] + ". " + ex.Message);
                    continue;
                }

                int index;
                // The first row seen for a KB wins; later packages with the same KB are discarded,
                // not merged, unless the state filter below would drop the first one.
                bool contains = ContainsRegistryMetadataRow(ref result, iur, out index);
                if (iur.IsValidKb() && iur.IsValidName() && !contains)
                {
                    result.Add(iur);
                }
                else if (contains && iur.IsValidName() &&
                    !(currentState.Contains(result[index].CurrentState) && visibility.Contains(result[index].Visibility)))
                {
                    // The replacing row must have a name but its KB is not checked again, because
                    // it already matched the KB of the row it replaces.
                    result[index] = iur;
                }
            }

            // Origin is stamped before filtering so every surviving CBS row carries the CBS path.
            AddOrigin(ref result, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\Packages");
            PrintUpdates(ref result, "Result from Component Based Servicing", true);

            // The state filter runs after duplicates are removed; a package it would drop has
            // already given way to a later package with the same KB.
            var internalResult = new List<RegistryMetadataRow>();
            foreach (var r in result)
            {
                if (currentState.Contains(r.CurrentState) && visibility.Contains(r.Visibility))
                {
                    internalResult.Add(r);
                }
            }

            result = internalResult;

            PrintUpdates(ref result, "Filtered result from Component Based Servicing", false);

            _logger.Debug($"Exit  <<< {ClassName}.ResultFromLocationCbs(), returns {result?.Count} items");

            return result;
        }

        /// <summary>
        /// Reads the package manifest from the servicing\Packages folder under the Windows
        /// directory and overwrites the row's name, URL, KB and release type with its attributes.
        /// </summary>
        private void ReadMumFile(string filename, ref RegistryMetadataRow r)
        {
            string fileLoc = _osUtility.GetWindowsDirectory() + @"\servicing\Packages\" + filename + ".mum";

            if (!File.Exists(fileLoc))
            {
                _logger.Warn("RUR::ReadMumFile => File not found [" + fileLoc + "]");
                return;
            }

            var xmlDoc = new XmlDocument();
            // With no resolver, external DTDs or entities named in the file are not fetched during
            // Load.
            xmlDoc.XmlResolver = null;

            try
            {
                xmlDoc.Load(fileLoc);
            }
            catch (Exception ex)
            {
                _logger.ErrorFormat("RUR::ReadMumFile => Failed to read {0}. {1}", fileLoc, ex.ToString());
                return;
            }

            XmlNodeList assmbList = xmlDoc.GetElementsByTagName("assembly");
            // Only the first assembly and the first package element are used.
            if (assmbList.Count >= 1)
            {
                XmlElement assm = (XmlElement)assmbList[0];
                // If an attribute is absent the indexer returns null and InnerText throws; the
                // caller catches that and skips the package.
                r.Name = assm.Attributes["description"].InnerText;
                r.Url = assm.Attributes["supportInformation"].InnerText;
            }

            XmlNodeList pkgList = xmlDoc.GetElementsByTagName("package");
            if (pkgList.Count >= 1)
            {
                XmlElement pkg = (XmlElement)pkgList[0];
                // The package identifier becomes the KB, for example an identifier of KB1234567
                // gives a row keyed by KB1234567.
                r.KbWithPrefix = pkg.Attributes["identifier"].InnerText;
                r.ReleaseType = pkg.Attributes["releaseType"].InnerText;
            }
        }

        /// <summary>
        /// Builds a row from the package's numeric registry values; every conversion is wrapped
        /// separately, so one bad value leaves only that field at its default.
        /// </summary>
        private RegistryMetadataRow CreateUpdateRecordCbs(string regKey, string packageName)
        {
            var result = new RegistryMetadataRow();

            string path = regKey + @"\" + packageName;

            string currentStateS = _registryUtility.ReadRegKey64Numeric(RegistryHiveId.LocalMachine64
                , path, "CurrentState");

            string visibilityS = _registryUtility.ReadRegKey64Numeric(RegistryHiveId.LocalMachine64
                , path, "Visibility");

            try
            {
                result.CurrentState = Convert.ToInt32(currentStateS);
                // State 96 marks the row as waiting for reboot.
                if (result.CurrentState == 96)
                {
                    result.WaitingForReboot = true;
                }
                else if (result.CurrentState == 64)
                {
                    // State 64 is promoted to 96 when the ApplicabilityEvaluationCache entry for
                    // the same package reports 96, which also lets the row pass the CBS filter.
                    result.WaitingForReboot = ResolveWaitingForRebootInAec(packageName);

                    if (result.WaitingForReboot)
                    {
                        _logger.Trace(
                            "RegistryDataProvider.CreateUpdateRecordCbs => Detected 'Pending Reboot' situation in 'ApplicabilityEvaluationCache', changing installation status to '96' for " +
                            packageName);
                        result.CurrentState = 96;
                    }
                }
            }

            catch (System.Exception ex)
            {
                _logger.ErrorFormat("RUR::CreateUpdateRecordCBS => Converting 'CurrentState' failed. {0}", ex.ToString());
            }

            try
            {
                // A failed conversion leaves Visibility at -1, which the CBS filter rejects.
                result.Visibility = Convert.ToInt32(visibilityS);
            }
            catch (System.Exception ex)
            {
                _logger.ErrorFormat("RUR::CreateUpdateRecordCBS => Converting 'Visibility' failed. {0}", ex.ToString());
            }

            try
            {
                string installTimeHighS = _registryUtility.ReadRegKey64Numeric(RegistryHiveId.LocalMachine64
                    , path, "InstallTimeHigh");

                string installTimeLowS = _registryUtility.ReadRegKey64Numeric(RegistryHiveId.LocalMachine64
                    , path, "InstallTimeLow");

                // The date is set only when both halves are present; otherwise InstalledOn stays
                // null and a later merge may fill it.
                if (!string.IsNullOrEmpty(installTimeHighS) && !string.IsNullOrEmpty(installTimeLowS))
                {
                    long installTimeHigh = Convert.ToInt64(installTimeHighS);
                    long installTimeLow = Convert.ToInt64(installTimeLowS);

                    DateTime? installTimeLocal =
                        DateTime.FromFileTimeUtc(installTimeHigh * 4294967296L + installTimeLow).ToLocalTime();
                    SetNotEmptyInstalledOn(result, installTimeLocal);
                }
            }
            catch (System.Exception ex)
            {
                _logger.ErrorFormat("RUR::CreateUpdateRecordCBS => Resolving installation date failed. {0}", ex.ToString());
            }

            return result;
        }

        private bool IsValidKbPackage(string path)
        {
            string installClient = _registryUtility.ReadRegKey64(RegistryHiveId.LocalMachine64
                , path, "InstallClient");

            // Both names are compared case-insensitively; a missing value gives false.
            return string.Equals(installClient, "WindowsUpdateAgent", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(installClient, "DISM Package Manager Provider", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Example: "Package_for_KB1234567~..." has Package at 0 and KB at 12, has no
        /// Package_&lt;digits&gt;_for_ part, and is accepted; "Package_2_for_KB1234567" is rejected
        /// by the pattern below.
        /// </summary>
        private bool IsValidKbPackageLocation(string location)
        {
            int packageIndex = location.IndexOf("Package", StringComparison.OrdinalIgnoreCase);
            if (packageIndex == -1)
            {
                return false;
            }

            int kbIndex = location.IndexOf("KB", StringComparison.OrdinalIgnoreCase);
            int rollupFixIndex = location.IndexOf("RollupFix",
                StringComparison.OrdinalIgnoreCase);
            if (kbIndex == -1 && rollupFixIndex == -1)
            {
                return false;
            }

            // we want to extract KB url, therefore "Package" must be in front of "KB" string
            if (packageIndex >= kbIndex && packageIndex >= rollupFixIndex)
            {
                return false;
            }

            string patternSp = @"Package_\d+_for_";
            // Names such as Package_1_for_KB... are rejected even though they contain a KB.
            bool matched = Regex.IsMatch(location, patternSp, RegexOptions.CultureInvariant);
            if (matched)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Walks UserData\&lt;user&gt;\Products\&lt;product&gt;\Patches\&lt;patch&gt; under the
        /// 64-bit hive and builds one row per patch key, keeping the first row seen for each KB.
        /// </summary>
        private List<RegistryMetadataRow> ResultFromLocationUd()
        {
            _logger.Debug("Enter >>> RegistryDataProvider.ResultFromLocationUd()");

            var result = new List<RegistryMetadataRow>();

            var users = _registryUtility.GetSubKeyNames(RegistryHiveId.LocalMachine64
                , @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData");
            foreach (string user in users)
            {

                string productsLoc =
                    $@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\{user}\Products";

                var products = _registryUtility.GetSubKeyNames(RegistryHiveId.LocalMachine64
                    , productsLoc);
                foreach (string product in products)
                {

                    string patchesLoc = productsLoc + @"\" + product + @"\Patches";

                    var patches = _registryUtility.GetSubKeyNames(RegistryHiveId.LocalMachine64
                        , patchesLoc);
                    foreach (string patch in patches)
                    {

                        string target = patchesLoc + @"\" + patch;
                        var iur = CreateUpdateRecordUd(target);

                        int index;
                        bool contains = ContainsRegistryMetadataRow(ref result, iur, out index);
                        // Unlike the CBS source, a later duplicate never replaces an earlier one
                        // here.
                        if (iur.IsValidKb() && iur.IsValidName() && !contains)
                        {
                            result.Add(iur);
                        }
                    }
                }
            }

            AddOrigin(ref result, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData");
            PrintUpdates(ref result
                , @"Result from location SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData",
                false);

            _logger.Debug($"Exit  <<< {ClassName}.ResultFromLocationUd(), returns {result?.Count} items");

            return result;
        }

        /// <summary>
        /// The last path segment is only a first guess at the KB. For example, a patch key named
        /// ABCDEF with DisplayName "Security Update (KB1234567)" is invalid as a KB, so
        /// AutoCorrectKb finds "KB1234567)" in the name and keeps its first nine characters,
        /// KB1234567.
        /// </summary>
        private RegistryMetadataRow CreateUpdateRecordUd(string path)
        {
            var result = new RegistryMetadataRow();

            string[] split = path.Split(new[] { @"\" }, StringSplitOptions.RemoveEmptyEntries);
            if (split.Length != 0)
            {
                result.KbWithPrefix = split[split.Length - 1];
            }

            result.Name = _registryUtility.ReadRegKey64(RegistryHiveId.LocalMachine64
                , path, "DisplayName");

            string installDateStr = _registryUtility.ReadRegKey64(RegistryHiveId.LocalMachine64
                , path, "Installed");

            DateTime? installTimeLocal;
            bool parsed = TryParseInstallationDate(installDateStr, out installTimeLocal);
            // An empty or missing value counts as parsed with no date, so InstalledOn is left
            // untouched and nothing is logged.
            if (parsed)
            {
                SetNotEmptyInstalledOn(result, installTimeLocal);
            }
            else if (!string.IsNullOrEmpty(installDateStr))
            {
                _logger.Warn(
                    $"CreateUpdateRecordUd => Unexpected format of installation date: {installDateStr}. Path: HKLM\\{path}");
            }
            result.AutoCorrectKb();

            return result;
        }

        /// <summary>
        /// When the key cannot be opened, an empty list is returned and no origin is stamped or
        /// printed.
        /// </summary>
        private List<RegistryMetadataRow> ResultFromLocation(string location)
        {
            _logger.Debug($"Enter >>> RegistryDataProvider.ResultFromLocation(location={location})");

            var result = new List<RegistryMetadataRow>();
            
            var key = _registryUtility.OpenSubKeySafe(location);
            if (key != null)
            {
                ExtractUpdates(key, ref result);
                key.Close();

                AddOrigin(ref result, location);
                PrintUpdates(ref result
                    , "Result from location " + location, false);
            }
            
            _logger.Debug($"Exit  <<< {ClassName}.ResultFromLocation(location={location}), return {result?.Count} items");

            return result;
        }

        /// <summary>
        /// Depth-first walk: children are processed before the key itself, so with duplicate KBs a
        /// child's row is kept over its parent's. Each key opened here is closed before returning,
        /// including on the error path.
        /// </summary>
        private void ExtractUpdates(RegistryKey key, ref List<RegistryMetadataRow> iurs)
        {
            try
            {
                string[] subkeys = key.GetSubKeyNames();
                foreach (string subkey in subkeys)
                {
                    ExtractUpdates(key.OpenSubKey(subkey), ref iurs);
                }
            }
            catch (System.Exception ex)
            {
                _logger.DebugFormat("RUR::ExtractUpdates => Exception: {0}", ex.ToString());
                // A subkey gone after listing arrives as null.
                key?.Close();
                return;
            }
            // Any key that has values, not only a leaf, becomes a candidate row.
            if (key.GetValueNames().Length != 0)
            {
                RegistryMetadataRow iur = CreateUpdateRecord(key);
                int index;
                bool contains = ContainsRegistryMetadataRow(ref iurs, iur, out index);
                if (iur.IsValidKb() && iur.IsValidName() && !contains)
                {
                    iurs.Add(iur);
                }
            }
            key.Close();
        }

        /// <summary>
        /// The key's own name, the last segment of its full path, is the first guess at the KB;
        /// AutoCorrectKb falls back to the name when that guess is not a valid KB.
        /// </summary>
        private RegistryMetadataRow CreateUpdateRecord(RegistryKey key)
        {
            var result = new RegistryMetadataRow();

            string[] split = key.Name.Split(new[] { @"\" }, StringSplitOptions.RemoveEmptyEntries);
            if (split.Length != 0)
            {
                result.KbWithPrefix = split[split.Length - 1];
            }

            // Each Fill method sees one value name per call, so precedence between value names
            // comes from the checks on already filled fields and from the order in which names are
            // enumerated.
            foreach (string vn in key.GetValueNames())
            {
                FillInstalledDate(key, vn, result);
                FillName(key, vn, result);
                FillReleaseType(key, vn, result);
                FillUrl(key, vn, result);
            }

            result.AutoCorrectKb();

            return result;
        }

        private void FillUrl(RegistryKey key, string name, RegistryMetadataRow iur)
        {
            if (string.Equals(name, "HelpLink", StringComparison.OrdinalIgnoreCase))
            {
                iur.Url = GetValueSafe(key, name);
            }
        }
        private void FillReleaseType(RegistryKey key, string name, RegistryMetadataRow iur)
        {
            if (string.Equals(name, "ReleaseType", StringComparison.OrdinalIgnoreCase))
            {
                iur.ReleaseType = GetValueSafe(key, name);
            }

            // Type is used only while no ReleaseType has been read; a ReleaseType value enumerated
            // later still overwrites it.
            if (string.Equals(name, "Type", StringComparison.OrdinalIgnoreCase) && iur.ReleaseType == null)
            {
                iur.ReleaseType = GetValueSafe(key, name);
            }
        }

        /// <summary>
        /// PackageName always overwrites the name; the other four names only fill it while it is
        /// still null, so the first of them to be enumerated wins.
        /// </summary>
        private void FillName(RegistryKey key, string name, RegistryMetadataRow iur)
        {
            if (string.Equals(name, "PackageName", StringComparison.OrdinalIgnoreCase))
            {
                iur.Name = GetValueSafe(key, name);
            }
            if (string.Equals(name, "Description", StringComparison.OrdinalIgnoreCase) && iur.Name == null)
            {
                iur.Name = GetValueSafe(key, name);
            }
            if (string.Equals(name, "DisplayName", StringComparison.OrdinalIgnoreCase) && iur.Name == null)
            {
                iur.Name = GetValueSafe(key, name);
            }
            if (string.Equals(name, "Fix Description", StringComparison.OrdinalIgnoreCase) && iur.Name == null)
            {
                iur.Name = GetValueSafe(key, name);
            }
            if (string.Equals(name, "Comments", StringComparison.OrdinalIgnoreCase) && iur.Name == null)
            {
                iur.Name = GetValueSafe(key, name);
            }
        }

        /// <summary>
        /// Only one of the three names can match in a call. Across calls, every parsed date
        /// overwrites InstalledOn, so the last matching value enumerated takes effect.
        /// </summary>
        private void FillInstalledDate(RegistryKey key, string name, RegistryMetadataRow iur)
        {
            string dateStr = null;
            if (string.Equals(name, "InstalledDate", StringComparison.OrdinalIgnoreCase))
            {
                dateStr = GetValueSafe(key, name);
            }

            if (string.Equals(name, "InstallDate", StringComparison.OrdinalIgnoreCase) && dateStr == null)
            {
                dateStr = GetValueSafe(key, name);
            }

            if (string.Equals(name, "Installed On", StringComparison.OrdinalIgnoreCase) && dateStr == null)
            {
                dateStr = GetValueSafe(key, name);
            }

            DateTime? parsed;
            bool parseSuccess = TryParseInstallationDate(dateStr, out parsed);
            if (parseSuccess)
            {
                SetNotEmptyInstalledOn(iur, parsed);
            }
            else if (!string.IsNullOrEmpty(dateStr))
            {
                _logger.Warn($"FillInstalledDate => Unexpected format of installation date: {dateStr}. Path: {key}\\{name}");
            }
        }

        // installTimeLocal is out param
        private bool TryParseInstallationDate(string dateStr, out DateTime? installTimeLocal)
        {
            installTimeLocal = null;

            // Null or empty counts as success with a null date, so callers treat a missing date
            // differently from a malformed one.
            if (string.IsNullOrEmpty(dateStr))
            {
                return true;
            }

            DateTime installDateTime;
            // The text must match one of three exact invariant-culture forms; "M/dd/yyyy" needs a
            // two-digit day. The value is read as UTC and converted to local time below.
            bool parsed = DateTime.TryParseExact(dateStr, new[]
                        {
                            "yyyyMMdd",
                            "M/dd/yyyy",
                            "yyyy/MM/dd"
                        }, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out installDateTime);

            if(parsed)
            {
                installTimeLocal = installDateTime.ToLocalTime();
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// A null value never clears a date already set.
        /// </summary>
        private void SetNotEmptyInstalledOn(RegistryMetadataRow row, DateTime? val)
        {
            if(val.HasValue)
            {
                row.InstalledOn = val;
            }
        }
        /// <summary>
        /// GetValue returns null for a missing name; a non-string value, such as a DWORD, fails the
        /// cast, which is logged and also gives null.
        /// </summary>
        private string GetValueSafe(RegistryKey key, string name)
        {
            string result = null;
            try
            {
                result = (string)key.GetValue(name);
            }
            catch (System.Exception ex)
            {
                _logger.DebugFormat("RUR::GetValueSafe => {0}", ex.ToString());
            }
            return result;
        }

        /// <summary>
        /// Returns true only when the cache entry's CurrentState converts to 96; a missing value,
        /// an empty value or a failed conversion gives false.
        /// </summary>
        private bool ResolveWaitingForRebootInAec(string packageName)
        {
            try
            {
                string regPathAec = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\ApplicabilityEvaluationCache"
                                  + @"\" + packageName;
                string currentState = _registryUtility.ReadRegKey64Numeric(RegistryHiveId.LocalMachine64
                    , regPathAec, "CurrentState");
                if (string.IsNullOrEmpty(currentState))
                {
                    return false;
                }

                int? currentStateI = Convert.ToInt32(currentState);
                _logger.Debug(
                    $"{ClassName}.ResolveWaitingForRebootInAec => " +
                    $"Status check: {regPathAec}\\CurrentState = {currentStateI}");

                return currentStateI == 96;
            }
            catch (Exception ex)
            {
                _logger.Error($"{ClassName}.ResolveWaitingForRebootInAec => Failed. {ex.ToString()}");
            }

            return false;
        }

        // Merges source to destination
        private void Merge(ref List<RegistryMetadataRow> source, ref List<RegistryMetadataRow> destination)
        {
            // A match by ContainsRegistryMetadataRow fills only the destination's null fields, so
            // the earlier merged source always keeps priority. Origin and the CBS state fields are
            // left as they are.
            foreach (RegistryMetadataRow iur in source)
            {
                int index;
                if (ContainsRegistryMetadataRow(ref destination, iur, out index))
                {
                    destination[index].Name = destination[index].Name ?? iur.Name;
                    destination[index].InstalledOn = destination[index].InstalledOn ?? iur.InstalledOn;
                    destination[index].ReleaseType = destination[index].ReleaseType ?? iur.ReleaseType;
                    destination[index].Url = destination[index].Url ?? iur.Url;

                    continue;
                }
                destination.Add(iur);
            }
        }

        // Prints the entire iur list
        private void PrintUpdates(ref List<RegistryMetadataRow> iurs, string msg, bool newLine)
        {
            // Returns at once when debug logging is off, so the per-row formatting costs nothing
            // otherwise.
            if (!_logger.IsDebugEnabled)
            {
                return;
            }

            _logger.DebugFormat("RUR::PrintUpdate => {0}", msg);

            int i = 1;
            foreach (RegistryMetadataRow iur in iurs)
            {
                // When newLine is true, only the last row gets a trailing newline, which separates
                // this block from the next one in the log.
                string nL = i == iurs.Count ? "\n" : "";

                if (!newLine) { nL = ""; }

                _logger.DebugFormat("RUR::PrintUpdates => [{0}] [KB:{1}] [Name:{2}] [InstalledOn:{3}] [ReleaseType:{4}] [URL:{5}] [CurrentState:{6}] [Visibility:{7}] [Origin:{8}]{9}",
                    i, iur.KbWithPrefix, iur.Name, iur.InstalledOn, iur.ReleaseType, iur.Url, iur.CurrentState, iur.Visibility, iur.Origin, nL);
                i++;
            }
        }

        /// <summary>
        /// Example: KbWithPrefix KB1234567 gives kbIndex 0 and the digits 1234567 for the link; a
        /// service pack key such as SP2 has no KB part and keeps a null URL.
        /// </summary>
        private static void AddUrl(ref List<RegistryMetadataRow> iurs)
        {
            for (int i = 0; i < iurs.Count; i++)
            {
                if (iurs[i].Url == null)
                {
                    int kbIndex = iurs[i].KbWithPrefix.IndexOf("KB", StringComparison.OrdinalIgnoreCase);
                    if (kbIndex != -1)
                    {
                        string kb = iurs[i].KbWithPrefix.Substring(kbIndex + 2);
                        iurs[i].Url = @"http://support.microsoft.com/?kbid=" + kb;
                    }
                }
            }
        }

        /// <summary>
        /// Overwrites Origin on every row, which is why each source list is stamped before merging.
        /// A merged row keeps the origin of the list it first came from.
        /// </summary>
        private static void AddOrigin(ref List<RegistryMetadataRow> iurs, string origin)
        {
            foreach (RegistryMetadataRow iur in iurs)
            {
                iur.Origin = origin;
            }
        }

        // Checks whether the iurs contain the record's Kb number (and, for service packs, also its name)
        public bool ContainsRegistryMetadataRow(ref List<RegistryMetadataRow> iurs, RegistryMetadataRow record, out int index)
        {
            // Any key containing "SP" anywhere is matched on name as well, so service packs of
            // different products that share a key such as SP1 stay separate rows.
            bool spKb = record.KbWithPrefix != null && record.KbWithPrefix.IndexOf("SP", StringComparison.OrdinalIgnoreCase) != -1;

            // On a match, index is the position of the matching row; when nothing matches it ends
            // equal to the list's count and must not be used.
            index = 0;
            foreach (RegistryMetadataRow iur in iurs)
            {
                if (spKb)
                {
                    bool sameKb = string.Equals(iur.KbWithPrefix, record.KbWithPrefix, StringComparison.OrdinalIgnoreCase);
                    bool sameName = string.Equals(iur.Name, record.Name, StringComparison.OrdinalIgnoreCase);
                    if (sameKb && sameName)
                    {
                        return true;
                    }
                }
                else
                {
                    bool sameKb = string.Equals(iur.KbWithPrefix, record.KbWithPrefix, StringComparison.OrdinalIgnoreCase);

                    if (sameKb)
                    {
                        return true;
                    }
                }

                index++;
            }

            return false;
        }
    }
}
