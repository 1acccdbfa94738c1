/*
 * Turns the JSON-RPC responses for a patch scan and for install or uninstall actions into XML
 * files on disk, then swaps each response's Result for a small object that carries the file path.
 * For a scan, each MetadataRow's loosely typed field dictionary is mapped to a PatchMetadata
 * through helpers that supply defaults for missing fields and normalise labels, severities, sizes
 * and dates. Scan errors, warnings and messages are deduplicated. A general connection error is
 * swapped for a more specific one from the troubleshooter when it can supply one. The response
 * object passed in is changed in place and returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using MspPlatform.Contracts.Logging;
using MspPlatform.Contracts.Rpc;
using PME.Adapter.Model.NCentral;
using PME.Adapter.Model.NCentral.StartScan;
using PME.Contracts.QueryManager;
using PME.Core;
using System.IO;
using System.Globalization;
using PME.Contracts.ActionManager;
using PME.Contracts.Common;
using PME.QueryManager.DataProviders;
using WuaDataProvider = PME.QueryManager.DataProviders.WuaDataProvider;

namespace PME.Adapter
{
    /// <summary>
    /// Holds only the injected logger and troubleshooter; every other value is computed afresh on
    /// each call.
    /// </summary>
    public class NCentralAdapter : IAdapter
    {
        private readonly IMspLog _logger;
        private readonly IPmeTroubleshooter _pmeTroubleshooter;
        /// <summary>
        /// Used only as a prefix in log messages; it is a literal, so renaming the class does not
        /// change it.
        /// </summary>
        private const string FullClassName = "PME.Adapter.NCentralAdapter";

        public NCentralAdapter(IMspLog logger, IPmeTroubleshooter pmeTroubleshooter)
        {
            _logger = logger;
            _pmeTroubleshooter = pmeTroubleshooter;
        }

        /// <summary>
        /// Dispatches on the RPC method name. Only the three listed methods are handled, and any
        /// other method throws NotImplementedException, so callers must route nothing else here.
        /// Both handled paths return the same response instance with its Result replaced.
        /// </summary>
        public JsonRpc20Response AdaptResponse(JsonRpc20Request request, JsonRpc20Response response)
        {
            _logger.Debug($"Enter >>> {FullClassName}.AdaptResponse()");

            // This starting value is overwritten in every branch that does not throw.
            JsonRpc20Response adaptedResponse = response;

            switch (request.Method)
            {
                case "Pme.StartScan":
                    adaptedResponse = GetAdaptedStartScanResponse(request, response);
                    break;
                case "Pme.Install":
                case "Pme.Uninstall":
                    adaptedResponse = GetAdaptedStartActionsResponse(request, response);
                    break;
                default:
                    throw new NotImplementedException($"Method '{request.Method}' isn't supported");
            }

            _logger.Debug($"Exit  <<< {FullClassName}.AdaptResponse()");
            return adaptedResponse;
        }
    
        /// <summary>
        /// The order matters. Updates are built first, so a mapping failure is logged and rethrown
        /// before any file is written. The XML file is saved next, and Result is replaced only at
        /// the end, so if saving throws, the response's Result is left as it was. If Result is not
        /// a StartScanResult, the cast yields null and every helper returns an empty list, so an
        /// empty scan file is still written.
        /// </summary>
        private JsonRpc20Response GetAdaptedStartScanResponse(JsonRpc20Request request, JsonRpc20Response response)
        {
            var startScanResult = response.Result as StartScanResult;
            
            List<PatchMetadata> updates;

            try
            {
                updates = GetUpdates(startScanResult);
            }
            catch (Exception e)
            {
                _logger.Error($"{FullClassName}.GetAdaptedStartScanResponse => error adapting scan data. {e}");
                throw;
            }
            

            var outputFilePath = GenerateOutputFileName(request.Method, response.Id);
            
            var scanResultForSaving = new CompatibleScanResult
            {
                PatchMetadata = updates,
                CveList = startScanResult?.CveList == null ? new List<Contracts.QueryManager.Cve.Cve>() : startScanResult.CveList.ToList()
            };
            
            _logger.Debug($"{FullClassName}.GetAdaptedStartScanResponse => " + $"ScanResult counts: patches={scanResultForSaving.PatchMetadata.Count}, CVEs={scanResultForSaving.CveList.Count}");

            SaveXmlFile(scanResultForSaving, outputFilePath);

            // The returned payload keeps only the diagnostic strings and the file path; the patch
            // data itself reaches the consumer only through the saved file.
            var scanResult = new NCentralScanResult
            {
                Errors = GetStartScanErrors(startScanResult),
                Warnings = GetStartScanWarnings(startScanResult),
                Messages = GetStartScanMessages(startScanResult),
                FileName = outputFilePath
            };
            
            response.Result = scanResult;

            return response;
        }

        /// <summary>
        /// Only the Actions collection of the result is serialised, not the whole result. Result is
        /// then replaced by an object carrying just the file path, so this path reports no errors
        /// or warnings back.
        /// </summary>
        private JsonRpc20Response GetAdaptedStartActionsResponse(JsonRpc20Request request, JsonRpc20Response response)
        {
            var startActionResult = response.Result as StartActionsResult;
            var outputFilePath = GenerateOutputFileName(request.Method, response.Id);
            SaveXmlFile(startActionResult.Actions, outputFilePath);
            var actionsResult = new NCentralActionsResult
            {
                FileName = outputFilePath
            };
            response.Result = actionsResult;
            return response;
        }

        /// <summary>
        /// A null Text becomes an empty string, and duplicates are dropped while the order of first
        /// appearance is kept. For example, Texts "A", null, "A", "" give ["A", ""]. The list then
        /// goes through the general-error replacement before it is returned.
        /// </summary>
        private List<string> GetStartScanErrors(StartScanResult startScanResult)
        {
            if (startScanResult?.Errors == null || !startScanResult.Errors.Any())
                return new List<string>();

            var errors = new List<string>();
            foreach (var scanError in startScanResult.Errors)
            {
                string message = scanError.Text ?? "";
                if (!errors.Contains(message))
                {
                    errors.Add(message);
                    _logger.Debug($"{FullClassName}.GetStartScanErrors => reporting error: \"{message}\"");
                }
            }

            return ReplaceGeneralErrorsWithSpecificErrors(errors);
        }
        
        /// <summary>
        /// When any entry starts with the general connection prefix, the troubleshooter is asked
        /// for a specific exception. If it returns one, every prefixed entry is removed and a
        /// single "[code] message" entry is appended at the end. For example, ["[PME003] x", "B"]
        /// with code C and message M becomes ["B", "[C] M"]. If it returns null, the list is
        /// unchanged. Any exception is logged as a warning (under the GetStartScanErrors name), and
        /// the list is returned as it stood.
        /// </summary>
        private List<string> ReplaceGeneralErrorsWithSpecificErrors(List<string> list)
        {
            try
            {
                // General errors tell us nothing. We'll try to get more information about the problem
                string PME_GENERAL_CONNECTION_ERROR_PREFIX = "[PME003]";
                if (list.Any(i => i.StartsWith(PME_GENERAL_CONNECTION_ERROR_PREFIX)))
                {
                    _logger.Debug($"{FullClassName}.ReplaceGeneralErrorsWithSpecificErrors => General connection error detected, trying to find out specific issue...");
                    PmeException exception = _pmeTroubleshooter.GetConnectionException();
                    if (exception != null)
                    {
                        var specificError = $"[{exception.PmeCode}] {exception.Message}";
                        _logger.Info($"{FullClassName}.ReplaceGeneralErrorsWithSpecificErrors => Replacing general connection error with error \"{specificError}\"");
                        // A new filtered list is built rather than the caller's list being
                        // changed, so the return value must be used.
                        list = list.Where(i => !i.StartsWith(PME_GENERAL_CONNECTION_ERROR_PREFIX)).ToList();
                        list.Add(specificError);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Warn($"{FullClassName}.GetStartScanErrors => Error: {e.Message}", e);
            }

            return list;
        }

        /// <summary>
        /// Uses the same null-to-empty and first-occurrence deduplication as the errors, but with
        /// no replacement step.
        /// </summary>
        private List<string> GetStartScanWarnings(StartScanResult startScanResult)
        {
            if (startScanResult?.Warnings == null || !startScanResult.Warnings.Any())
                return new List<string>();

            var warnings = new List<string>();
            foreach (var scanError in startScanResult.Warnings)
            {
                string message = scanError.Text ?? "";
                if (!warnings.Contains(message))
                {
                    warnings.Add(message);
                    _logger.Debug($"{FullClassName}.GetStartScanWarnings => reporting warning: \"{message}\"");
                }
            }

            return warnings;
        }

        /// <summary>
        /// Messages are already plain strings, so they are only deduplicated, keeping the order of
        /// first appearance.
        /// </summary>
        private List<string> GetStartScanMessages(StartScanResult startScanResult)
        {
            if (startScanResult?.Messages == null || !startScanResult.Messages.Any())
                return new List<string>();

            var messages = new List<string>();
            foreach (var message in startScanResult.Messages)
            {
                if (!messages.Contains(message))
                {
                    messages.Add(message);
                    _logger.Debug($"{FullClassName}.GetStartScanMessages => reporting message: \"{message}\"");
                }
            }
            return messages;
        }

        /// <summary>
        /// Builds one PatchMetadata per row, in input order; an empty or missing Data collection
        /// gives an empty list. Guid is read with the dictionary indexer rather than GetField, so
        /// every row must contain that key. Most other fields fall back to their type's default
        /// when absent. Any exception propagates to GetAdaptedStartScanResponse, which logs it and
        /// rethrows, so the whole scan adaptation fails.
        /// </summary>
        private List<PatchMetadata> GetUpdates(StartScanResult startScanResult)
        {
            if (startScanResult?.Data == null || !startScanResult.Data.Any())
                return new List<PatchMetadata>();

            var updates = new List<PatchMetadata>();
            foreach (MetadataRow metadataRow in startScanResult.Data)
            {
                Dictionary<string, object> fields = metadataRow.Fields;

                var update = new PatchMetadata
                {
                    Guid = fields[MetadataRowFieldName.Guid] as string,
                    Title = GetField<string>(metadataRow, MetadataRowFieldName.Title),
                    Revision = GetField<string>(metadataRow, "Revision"),
                    Kbid = GetField<string>(metadataRow, MetadataRowFieldName.Kb),
                    Type = GetPatchType(metadataRow),
                    IsThirdParty = GetIsThirdParty(metadataRow),
                    IsLanguagePack = GetIsLanguagePack(metadataRow),
                    IsInstalled = GetField<bool>(metadataRow, MetadataRowFieldName.IsInstalled),
                    SizeNeededInBytes = GetSizeNeededInBytes(metadataRow),
                    Origin = GetOrigin(metadataRow),
                    FoundByWua = PatchHasBeenFoundByWua(metadataRow),
                    Description = GetField<string>(metadataRow, "Description"),
                    Severity = GetSeverity(metadataRow),
                };

                // ReleaseDate is used only when it holds a DateTime. It is then treated as UTC and
                // formatted as a string; otherwise CreationDate keeps its default and only a debug
                // line is written.
                if (!fields.ContainsKey("ReleaseDate") || !(fields["ReleaseDate"] is DateTime))
                {
                    _logger.Debug($"Missing field 'ReleaseDate' for patch [{update.Guid}] {update.Kbid} {update.Title}.");
                }
                else
                {
                    update.CreationDate = this.GetNcentralFormatDate((DateTime)fields["ReleaseDate"], true);
                }
                
                update.ClassificationGuid = GetGuidAsString(metadataRow, MetadataRowFieldName.UpdateCategoryGuid);
                update.Classification = GetClassification(metadataRow);

                update.InfoUrls = GetUrl(metadataRow);
                update.UninstallSupported = GetUninstallSupported(metadataRow);
                update.Removable = GetRemovable(metadataRow);
                update.DeadlineSupported = GetDeadlineSupported(metadataRow);
                update.RestartBehaviour = GetRestartBehaviour(metadataRow);
                update.MayRequestUserInput = GetField<bool>(metadataRow, "MayRequestUserInput");
                update.ExclusiveInstall = GetExclusiveInstall(metadataRow);
                update.SupersedingUpdates = GetStringOrList(metadataRow, "SupersededUpdateIDs");
                update.LanguagesSupported = GetLanguagesSupported(metadataRow);
                update.InstalledDate = GetInstalledDate(metadataRow);
                // This must follow the IsInstalled assignment in the initialiser, because that
                // value decides which status labels are possible.
                update.HistoricalUpdateStatus = GetUpdateStatus(metadataRow, update.IsInstalled);
                
                // The products are materialised once so that the first element can supply both
                // Product and ProductGuid. When there are no products, both become empty strings
                // rather than null.
                var products = GetProducts(metadataRow).ToList();
                update.Products = products;
                update.Product = products.Any() ? products.First().Name : string.Empty;
                update.ProductGuid = products.Any() ? products.First().Id : string.Empty;

                update.IndexedFileInfo = GetIndexedFileInfo(metadataRow).ToList();
                update.Eula = GetField<string>(metadataRow, "Eula");
                update.ThirdPartyName = GetField<string>(metadataRow, "ThirdPartyName");
                update.IsSuperseded = GetField<bool>(metadataRow, "IsSuperseded");
                update.Architecture = GetField<string>(metadataRow, "Architecture");
                update.RegistryKeyName = GetField<string>(metadataRow, "RegistryKeyName");
                update.InstalledVersion = GetField<string>(metadataRow, "InstalledVersion");
                
                updates.Add(update);
            }

            return updates;
        }
        
        /// <summary>
        /// Returns null when the key is absent or its value is not a string. All provider-dependent
        /// helpers below compare this result against enum member names produced by nameof.
        /// </summary>
        private string GetDataProviderType(MetadataRow row)
        {
            string dataProviderType = null;

            if (row.Fields.ContainsKey(MetadataRowFieldName.DataProviderType))
            {
                dataProviderType = row.Fields[MetadataRowFieldName.DataProviderType] as string;
            }
            return dataProviderType;
        }

        /// <summary>
        /// The comparison is ordinal and case-sensitive, so only the exact string "true" counts;
        /// "True" or an absent key gives false.
        /// </summary>
        private bool PatchHasBeenFoundByWua(MetadataRow row)
        {
            return row.Fields.ContainsKey("FoundByWua") && (string)row.Fields["FoundByWua"] == "true";
        }

        /// <summary>
        /// Maps the data provider name to an origin label. Several providers (Wua, WuaOffline,
        /// WindowsLanguagePack, CumulativeUpdates) collapse to "WUA". A missing or unknown provider
        /// is logged as a warning and reported as "NotSet" rather than throwing.
        /// </summary>
        private string GetOrigin(MetadataRow metadataRow)
        {
            string dataProviderType = GetDataProviderType(metadataRow);
            switch (dataProviderType)
            {
                case nameof(PatchDataProviderFlags.Wua):
                    return "WUA";
                case nameof(PatchDataProviderFlags.WuaOffline):
                    return "WUA";
                case nameof(PatchDataProviderFlags.SecurityOnly):
                    return "SecurityUpdates";
                case nameof(PatchDataProviderFlags.ThirdParty):
                    return "TPP";
                case nameof(PatchDataProviderFlags.WuaFeatureUpdate):
                    return "AnniversaryUpdates";
                case nameof(PatchDataProviderFlags.WindowsLanguagePack):
                    return "WUA";
                case nameof(PatchDataProviderFlags.Wmi):
                    return "Wmi";
                case nameof(PatchDataProviderFlags.Registry):
                    return "Registry";
                case nameof(PatchDataProviderFlags.CumulativeUpdates):
                    return "WUA";
            }

            _logger.Warn($"{FullClassName}.GetOrigin => unexpected DataProviderType: {dataProviderType}");
            return "NotSet";
        }

        /// <summary>
        /// Falls back to "utSoftware" both when the Type key is absent and when its value is not a
        /// string.
        /// </summary>
        private string GetPatchType(MetadataRow metadataRow)
        {
            return metadataRow.Fields.ContainsKey(nameof(PatchMetadata.Type)) ? metadataRow.Fields[nameof(PatchMetadata.Type)] as string ?? "utSoftware" : "utSoftware";
        }

        /// <summary>
        /// Matches the trimmed value case-insensitively against four severities. For example, "
        /// CRITICAL " returns "Critical", the enum member name. A blank or unrecognised value falls
        /// through: third-party patches then get Moderate, and all others get Unspecified.
        /// </summary>
        private string GetSeverity(MetadataRow row)
        {
            string severity = GetField<string>(row, MetadataRowFieldName.Severity);

            if (!string.IsNullOrWhiteSpace(severity))
            {
                switch (severity.ToLowerInvariant().Trim())
                {
                    case "critical":
                        return nameof(MsrcPatchSeverities.Critical);
                    case "important":
                        return nameof(MsrcPatchSeverities.Important);
                    case "moderate":
                        return nameof(MsrcPatchSeverities.Moderate);
                    case "low":
                        return nameof(MsrcPatchSeverities.Low);
                }
            }

            // 'Moderate' is the default severity for 3rd party patches
            if (GetDataProviderType(row) == nameof(PatchDataProviderFlags.ThirdParty))
                return nameof(MsrcPatchSeverities.Moderate);

            return nameof(MsrcPatchSeverities.Unspecified);
        }

        private bool GetIsThirdParty(MetadataRow metadataRow)
        {
            return GetDataProviderType(metadataRow) == nameof(PatchDataProviderFlags.ThirdParty);
        }

        private bool GetIsLanguagePack(MetadataRow metadataRow)
        {
            return GetDataProviderType(metadataRow) == nameof(PatchDataProviderFlags.WindowsLanguagePack);

        }

        /// <summary>
        /// An explicit SizeNeededInBytes field wins, and it must hold a boxed long for the unboxing
        /// cast to succeed. Otherwise the comma-separated FileSizeList is summed, and any "0" entry
        /// or unparsable entry makes the whole size 0, meaning unknown. For example, "100,250"
        /// gives 350, "100,0" gives 0 and "100,x" gives 0.
        /// </summary>
        private long GetSizeNeededInBytes(MetadataRow metadataRow)
        {
            if (metadataRow.Fields.ContainsKey(nameof(PatchMetadata.SizeNeededInBytes)))
            {
                return (long)metadataRow.Fields[nameof(PatchMetadata.SizeNeededInBytes)];
            }
            else if (metadataRow.Fields.ContainsKey(MetadataRowFieldName.FileSizeList))
            {
                string fileSizeList = metadataRow.Fields[MetadataRowFieldName.FileSizeList] as string;
                if (string.IsNullOrEmpty(fileSizeList))
                    return 0;

                var fileSizes = fileSizeList.Split(',');
                if (fileSizes.Any(x => x == "0"))
                    return 0;

                long totalFileSize = 0;
                foreach (string fileSizeItem in fileSizes)
                {
                    if (!long.TryParse(fileSizeItem, out long fileSize))
                        return 0;

                    totalFileSize += fileSize;
                }
                return totalFileSize;
            }
            return 0;
        }

        /// <summary>
        /// Returns null when the category GUID is absent, empty or equal to Guid.Empty; otherwise
        /// it returns the display name of the matching known category. A parse or lookup failure is
        /// logged with the patch's Guid, Title and category and then rethrown, which aborts the
        /// whole scan adaptation.
        /// </summary>
        private string GetClassification(MetadataRow metadataRow)
        {
            try
            {
                string categoryGuidString = GetGuidAsString(metadataRow, MetadataRowFieldName.UpdateCategoryGuid);
                return !string.IsNullOrEmpty(categoryGuidString) && categoryGuidString != Guid.Empty.ToString() ? WindowsUpdateCategory.GetByGuid(Guid.Parse(categoryGuidString)).DisplayName : null;
            }
            catch (Exception e)
            {
                _logger.Error($"NCentralAdapter.GetClassification => Unexpected category for patch [{metadataRow.Fields[MetadataRowFieldName.Guid]}] " +
                              $": {metadataRow.Fields[MetadataRowFieldName.Title]} {metadataRow.Fields[MetadataRowFieldName.UpdateCategoryGuid]}", e);
                
                throw;
            }
        }

        /// <summary>
        /// Apart from the third-party case, support is inferred only from the presence of non-empty
        /// UninstallationNotes.
        /// </summary>
        private bool GetUninstallSupported(MetadataRow metadataRow)
        {
            // 3rd party patches should be uninstallable but don't have 'UninstallationNotes'
            if (GetDataProviderType(metadataRow) == nameof(PatchDataProviderFlags.ThirdParty))
                return true;

            return !string.IsNullOrEmpty(GetField<string>(metadataRow, "UninstallationNotes"));
        }

        /// <summary>
        /// The order of precedence is: third-party first, then an explicit Removable field, then
        /// the uninstall-notes fallback.
        /// </summary>
        private bool GetRemovable(MetadataRow metadataRow)
        {
            // 3rd party patches should be uninstallable but don't have 'UninstallationNotes'
            if (GetDataProviderType(metadataRow) == nameof(PatchDataProviderFlags.ThirdParty))
                return true;

            if (metadataRow.Fields.ContainsKey("Removable"))
            {
                return GetField<bool>(metadataRow,"Removable");
            }
            // Best guess: if there are uninstall notes, it is removable
            return !string.IsNullOrEmpty(GetField<string>(metadataRow, "UninstallationNotes"));
        }

        /// <summary>
        /// An explicit DeadlineSupported value, which must be a boxed bool, takes precedence.
        /// Otherwise the patch counts as supporting deadlines when a non-null Deadline field
        /// exists.
        /// </summary>
        private bool GetDeadlineSupported(MetadataRow metadataRow)
        {
            if (metadataRow.Fields.ContainsKey("DeadlineSupported"))
            { 
                return (bool)metadataRow.Fields["DeadlineSupported"]; 
            }
            return metadataRow.Fields.ContainsKey("Deadline") && metadataRow.Fields["Deadline"] != null;
        }
        
        /// <summary>
        /// The three known tokens are matched case-insensitively after trimming and mapped to
        /// spaced labels; for example, "NeverReboots" becomes "Never Reboots". Any other non-blank
        /// value is returned exactly as stored, untrimmed. A blank or missing value is logged as a
        /// warning and gives null.
        /// </summary>
        private string GetRestartBehaviour(MetadataRow metadataRow)
        {
            string restartBehaviour = GetField<string>(metadataRow, "RestartBehaviour");

            if (!string.IsNullOrWhiteSpace(restartBehaviour))
            {
                switch (restartBehaviour.ToLowerInvariant().Trim())
                {
                    case "canrequestreboot":
                        return "Can Request Reboot";
                    case "neverreboots":
                        return "Never Reboots";
                    case "alwaysrequiresreboot":
                        return "Always Requires Reboot";
                }
                return restartBehaviour;
            }

            string patchGuid = GetField<string>(metadataRow, MetadataRowFieldName.Guid);
            _logger.Warn($"{FullClassName}.GetRestartBehaviour => empty 'Restart Behaviour'for patch [{patchGuid}]");
            return null;
        }

        /// <summary>
        /// A key that is present but holds null is treated as false, the same as a missing key.
        /// </summary>
        private bool GetExclusiveInstall(MetadataRow metadataRow)
        {
            if (metadataRow.Fields.ContainsKey("ExclusiveInstall"))
            {
                return (bool)(metadataRow.Fields["ExclusiveInstall"] ?? false);
            }
            return false;
        }

        /// <summary>
        /// The LanguagesSupported field is preferred, and Languages is used only when the first
        /// yields null, whether because it is absent or holds another type.
        /// </summary>
        private string GetLanguagesSupported(MetadataRow metadataRow)
        {
            string value = GetStringOrList(metadataRow, "LanguagesSupported");
            if (value == null) value = GetStringOrList(metadataRow, "Languages");
            return value;
        }

        /// <summary>
        /// The stored value is only marked as Local kind, without conversion, so its clock time is
        /// unchanged.
        /// </summary>
        private DateTime? GetInstalledDate(MetadataRow metadataRow)
        {
            DateTime? installedOn = GetField<DateTime?>(metadataRow, MetadataRowFieldName.InstalledOn);

            return installedOn == null ? (DateTime?)null : DateTime.SpecifyKind((DateTime)installedOn, DateTimeKind.Local);
        }

        /// <summary>
        /// One specific generic support URL, compared case-insensitively, is replaced with an empty
        /// string. Every other value passes through unchanged, and a null URL stays null.
        /// </summary>
        internal static string GetUrl(MetadataRow metadataRow)
        {
            string url = GetField<string>(metadataRow, MetadataRowFieldName.Url);
            if (string.Compare(url, "http://sysdev.microsoft.com/support/default.aspx", StringComparison.InvariantCultureIgnoreCase) == 0)
                url = string.Empty;
            return url;
        }

        /// <summary>
        /// A missing key gives default(T), such as null, false or 0. A present value is cast
        /// directly, so its stored type must match T; a boxed value type unboxes only to its own
        /// type.
        /// </summary>
        private static T GetField<T>(MetadataRow metadataRow, string fieldName)
        {
            if (metadataRow.Fields.ContainsKey(fieldName))
            {
                return (T)metadataRow.Fields[fieldName];
            }
            return default(T);
        }

        /// <summary>
        /// Uses the stored object's ToString, so the field may hold either a Guid or a string. A
        /// missing or null value gives null.
        /// </summary>
        private string GetGuidAsString(MetadataRow metadataRow, string fieldName)
        {
            if (metadataRow.Fields.ContainsKey(fieldName) && metadataRow.Fields[fieldName] != null)
            {
                return metadataRow.Fields[fieldName].ToString(); 
            }
            return null;
        }

        /// <summary>
        /// A string is returned as is, and a list of strings is joined with commas; for example,
        /// ["en","de"] becomes "en,de". A missing key or any other type gives null.
        /// </summary>
        private string GetStringOrList(MetadataRow metadataRow, string fieldName)
        {
            if (!metadataRow.Fields.ContainsKey(fieldName)) return null;

            object value = metadataRow.Fields[fieldName];

            if (value is string valueString) return valueString;
            
            if (value is IList<string> valueList) return string.Join(",", valueList);
            
            return null;
        }

        /// <summary>
        /// The status is read only when the field holds the enum type; otherwise it stays NotSet.
        /// An installed patch reports "Succeeded" unless the last attempt Failed. A patch that is
        /// not installed reports the status name, or "NotInstalled" when the status is NotSet. For
        /// example, isInstalled false with NotSet gives "NotInstalled".
        /// </summary>
        private string GetUpdateStatus(MetadataRow metadataRow, bool isInstalled)
        {
            WuaDataProvider.UpdateStatus status = WuaDataProvider.UpdateStatus.NotSet;
            if (metadataRow.Fields.ContainsKey("LastDeploymentChangeAttemptStatus") && metadataRow.Fields["LastDeploymentChangeAttemptStatus"] is WuaDataProvider.UpdateStatus)
            {
                status = (WuaDataProvider.UpdateStatus)metadataRow.Fields["LastDeploymentChangeAttemptStatus"];
            }

            if (isInstalled)
                return status != WuaDataProvider.UpdateStatus.Failed ? WuaDataProvider.UpdateStatus.Succeeded.ToString() : WuaDataProvider.UpdateStatus.Failed.ToString();

            return status != WuaDataProvider.UpdateStatus.NotSet ? status.ToString() : "NotInstalled";
        }

        /// <summary>
        /// Returns an empty sequence only when the key is absent; a present value is converted with
        /// an "as" cast.
        /// </summary>
        private IEnumerable<ProductMetadata> GetProducts(MetadataRow metadataRow)
        {
            if (!metadataRow.Fields.ContainsKey("Products"))
                return Enumerable.Empty<ProductMetadata>();

            return metadataRow.Fields["Products"] as IEnumerable<ProductMetadata>;
        }

        /// <summary>
        /// With no FileUrl key there are no entries. Otherwise the URL and size lists are split on
        /// commas. If their counts differ, or any size is empty, every size is replaced with "0".
        /// For example, URLs "a,b" with sizes "10" give sizes ["0","0"]. Indexes are 1-based, and
        /// an empty FileUrl still yields one entry with an empty URL.
        /// </summary>
        private IEnumerable<IndexedFileInfo> GetIndexedFileInfo(MetadataRow metadataRow)
        {
            if (!metadataRow.Fields.ContainsKey(MetadataRowFieldName.FileUrl))
            {
                return Enumerable.Empty<IndexedFileInfo>();
            }

            string downloadUrl = metadataRow.Fields[MetadataRowFieldName.FileUrl] as string ?? string.Empty;
            string fileSizeList = metadataRow.Fields.ContainsKey(MetadataRowFieldName.FileSizeList)
                ? metadataRow.Fields[MetadataRowFieldName.FileSizeList] as string ?? string.Empty
                : string.Empty;

            string[] downloadUrls = downloadUrl.Split(',');
            string[] fileSizes = fileSizeList.Split(',');

            if(downloadUrls.Length != fileSizes.Length || fileSizes.Any(string.IsNullOrEmpty))
            {
                fileSizes = downloadUrls.Select(x => "0").ToArray();
            }

            var fileInfo = new List<IndexedFileInfo>();
            for (int i = 0; i < downloadUrls.Length; i++)
            {
                var indexedFile = new IndexedFileInfo
                {
                    Index = i + 1,
                    DownloadUrl = downloadUrls[i],
                    SizeNeededInBytes = long.Parse(fileSizes[i])
                };
                fileInfo.Add(indexedFile);
            }

            return fileInfo;
        }

        /// <summary>
        /// A null input gives null. With isUtc true the value is only labelled as UTC and not
        /// shifted; with false it is treated as local time and converted to UTC. The output uses a
        /// 24-hour clock with milliseconds and a fixed " +0000" suffix; for example, a UTC time of
        /// 14:05:09.123 appears as "14:05:09.123 +0000" after the date part.
        /// </summary>
        public string GetNcentralFormatDate(DateTime? dateTime, bool isUtc)
        {
            string dateString = null;
            if (dateTime != null)
            {
                DateTime date = DateTime.SpecifyKind((DateTime)dateTime, isUtc ? DateTimeKind.Utc : DateTimeKind.Local);

                // Convert to UTC
                if (!isUtc)
                    date = date.ToUniversalTime();

                CultureInfo enUsCultureInfo = new CultureInfo("en-US"); // For AM/PM

                dateString = date.ToString("yyyy'-'MM'-'dd' 'HH':'mm':'ss.fff", enUsCultureInfo) + " +0000";
            }

            return dateString;
        }

        /// <summary>
        /// Resolves the machine-wide application data folder plus MspPlatform\PME\data, and creates
        /// the folder on any call where it is missing.
        /// </summary>
        private string GetOutputFilePath()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MspPlatform", "PME", "data");

            if (!System.IO.Directory.Exists(folder))
            {
                _logger.Debug($"{FullClassName}.GetOutputFilePath => Creating directory \"{folder}\"...");
                System.IO.Directory.CreateDirectory(folder);
            }
            
            return folder;
        }

        /// <summary>
        /// Builds a name from the method, the current local time to the second, and the response
        /// Id. For example, a scan with Id "42" becomes "Pme.StartScan_&lt;timestamp&gt;_42.xml"
        /// inside the output folder.
        /// </summary>
        private string GenerateOutputFileName(string methodName, string uniqueId)
        {
            string outputFilePath = Path.Combine(GetOutputFilePath(), $"{methodName}_{DateTime.Now:yyyyMMddHHmmss}_{uniqueId}.xml");

            _logger.Debug($"Exit  <<< {FullClassName}.GenerateOutputFileName(), returns \"{outputFilePath}\"");
            return outputFilePath;
        }

        /// <summary>
        /// The object is serialised with an XmlSerializer for its runtime type into an in-memory
        /// string first, so the null-character escape can be replaced before anything reaches disk.
        /// WriteAllText then creates the file or overwrites an existing one.
        /// </summary>
        private void SaveXmlFile(object data, string outputFileName)
        {
            _logger.Debug($"Enter >>> {FullClassName}.SaveXmlFile(outputFileName = \"{outputFileName}\")");

            var serialiser = new XmlSerializer(data.GetType());
            var stringBuilder = new StringBuilder();
            
            using (var writer = new StringWriter(stringBuilder))
            {
                serialiser.Serialize(writer, data);    
            }
            
            // N-central doesn't like sequences like "&#x0;" but is fine with "[0x00]"
            var xmlWithBadSequenseReplaced = stringBuilder
                .Replace("&#x0;", "[0x00]")
                .ToString();

            System.IO.File.WriteAllText(outputFileName, xmlWithBadSequenseReplaced);
            _logger.Debug($"Exit  <<< {FullClassName}.SaveXmlFile(outputFileName = \"{outputFileName}\")");
        }

        /// <summary>
        /// Chooses a readable key for log lines, in this order of priority: Kb (prefixed "KB", so
        /// 123456 gives "KB123456"), then Guid, then Title. A row with none of these, or with null
        /// Fields, gives an empty string.
        /// </summary>
        private string ResolveMetadataRowIdentifier(MetadataRow row)
        {
            if (row.Fields == null)
            {
                _logger.Error($"{FullClassName}.ResolveMetadataRowIdentifier => 'Fields' is null");
                return string.Empty;
            }

            if (row.Fields.ContainsKey("Kb"))
            {
                return string.Format("KB{0}", row.Fields["Kb"]);
            }

            if (row.Fields.ContainsKey("Guid"))
            {
                return row.Fields["Guid"] as string;
            }

            if (row.Fields.ContainsKey("Title"))
            {
                return row.Fields["Title"] as string;
            }

            return string.Empty;
        }

        /// <summary>
        /// Writes every field of a row as key=value at debug level, under the identifier chosen
        /// above. A null row or null Fields is skipped without logging.
        /// </summary>
        private void DumpMetadataRow(MetadataRow dataRow)
        {
            if (dataRow?.Fields == null)
                return;

            _logger.Debug($"{FullClassName}.DumpMetadataRow => dump record [{ResolveMetadataRowIdentifier(dataRow)}]: ");

            foreach (var pair in dataRow.Fields)
            {
                _logger.Debug($"\t{pair.Key}={pair.Value}");
            }
        }
    }
}
