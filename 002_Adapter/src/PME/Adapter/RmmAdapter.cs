/*
 * Turns JSON-RPC responses for patch scans and for install or uninstall actions into XML files on
 * disk, then replaces the response result with the name of the file written. AdaptResponse picks a
 * path by request method: the scan path builds a one-host skeleton and fills it with installed and
 * missing hotfixes grouped by product, while the action path builds a general status whose payload
 * is itself serialized XML. Both paths first resolve the output file name, either from the
 * request's "outputFileName" parameter or generated under the shared data directory, then fill the
 * model, then save it. Per-row values are read through GetFieldValue, which falls back to a
 * default on absent, null or wrongly typed fields. Scan rows also pull the last stored
 * installation attempt from the persistence provider.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using MspPlatform.Contracts.Logging;
using MspPlatform.Contracts.Rpc;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using PME.Adapter.Model.Rmm.StartAction;
using PME.Adapter.Model.Rmm.StartScan;
using PME.Contracts.ActionManager;
using PME.Contracts.Common;
using PME.Contracts.QueryManager;
using PME.Core;
using PME.Core.ActionPersistanceProvider;
using MetadataRow = PME.Contracts.QueryManager.MetadataRow;
using ScanError = PME.Adapter.Model.Rmm.StartScan.ScanError;

namespace PME.Adapter
{
    /// <summary>
    /// Adapter that writes an XML document for each handled response and mutates the given response
    /// in place so its Result only carries the output file name.
    /// </summary>
    internal class RmmAdapter : IAdapter
    {
        #region Constants
        /// <summary>
        /// Receives method enter and exit traces, scan counts, severity and field-type warnings,
        /// and audit entries when a pending reboot flips a row to missing.
        /// </summary>
        private readonly IMspLog _logger;
        /// <summary>
        /// Looked up once per hotfix while building scan products, keyed by the hotfix GUID and the
        /// installation action type.
        /// </summary>
        private readonly IActionPersistenceProvider _actionPersistanceProvider;

        private const string FullClassName = "PME.Adapter.RmmAdapter";
        private const string ClassName = "RmmAdapter";
        #endregion

        #region Constructor
        /// <summary>
        /// Both dependencies are stored as given; no null check is made here, so they must be
        /// supplied before any adapt call.
        /// </summary>
        public RmmAdapter(IMspLog logger, IActionPersistenceProvider actionPersistanceProvider)
        {
            _logger = logger;
            _actionPersistanceProvider = actionPersistanceProvider;
        }
        #endregion

        #region IAdapter implementation
        /// <summary>
        /// Only "Pme.StartScan", "Pme.Install" and "Pme.Uninstall" are adapted; for any other
        /// method the original response object is returned untouched.
        /// </summary>
        public JsonRpc20Response AdaptResponse(JsonRpc20Request request, JsonRpc20Response response)
        {
            _logger.Debug("Enter >>> PME.Adapter.RmmAdapter.AdaptResponse()");
            var adaptedResponse = response;

            switch (request.Method)
            {
                case "Pme.StartScan":
                    adaptedResponse = GetAdaptedStartScanResponse(request, response);
                    break;

                // Install and uninstall share one adapter because both produce the same
                // StartActionsResult shape and the same XML layout.
                case "Pme.Install":
                case "Pme.Uninstall":
                    adaptedResponse = GetAdaptedStartActionsResult(request, response);
                    break;
            }

            _logger.Debug("Exit  <<< PME.Adapter.RmmAdapter.AdaptResponse()");

            return adaptedResponse;
        }
        #endregion

        #region methods
        /// <summary>
        /// Resolves the output file, builds the action XML from either the error or the action
        /// results, saves it and then swaps the response result for an AdaptedResult holding the
        /// file name, so callers must read the XML file for details.
        /// </summary>
        private JsonRpc20Response GetAdaptedStartActionsResult(JsonRpc20Request request, JsonRpc20Response response)
        {
            _logger.Debug("Enter >>> PME.Adapter.RmmAdapter.GetAdaptedStartActionsResult()");
            var outputFileName = GetOutputFileNameFromParams(request);

            if (string.IsNullOrEmpty(outputFileName))
            {
                // Here the generated name uses the response id, whereas the scan path uses the
                // request id.
                outputFileName = GenerateOutputFileName(request.Method, response.Id);                
            }

            var rmmData = GetStartActionRmmDataSkeleton();

            if (response.Error != null)
            {
                ProcessStartActionResponseError(rmmData, request, response);
            }
            else
            {
                // If there is no error and Result is not a StartActionsResult, the file is still
                // written with an empty general status.
                if (response.Result is StartActionsResult startActions)
                {
                    FillStartActionRmmData(rmmData, startActions);
                }
            }
           
            // The file is written before Result is replaced, so a failed write leaves the response
            // unchanged and the exception propagates to the caller.
            SaveXmlFile(rmmData, outputFileName);

            response.Result = new Model.Rmm.AdaptedResult()
            {
                FileName = outputFileName
            };

            _logger.Debug("Exit  <<< PME.Adapter.RmmAdapter.GetAdaptedStartActionsResult()");

            return response;
        }

        /// <summary>
        /// Builds a failed status when the whole call errored: the error message, and the error
        /// data text if present, become messages, and every GUID from the request's comma-separated
        /// "guid" parameter gets a patch marked ExecutionFailed.
        /// </summary>
        private void ProcessStartActionResponseError(Results results, JsonRpc20Request request,
            JsonRpc20Response response)
        {
            var generalStatus = new RemediationDetailsStatus
            {
                Patches = new List<Patch>(),
                Messages = new List<string> { response.Error.Message }
            };

            if (response.Error.Data != null)
            {
                generalStatus.Messages.Add(response.Error.Data.ToString());
            }

            var requestParams = request.GetParams();

            if (requestParams.ContainsKey("guid"))
            {
                // For example a "guid" value of "a,b" yields two patches, with Digest "a" and
                // Digest "b", both carrying the same error message and an empty title.
                foreach (var guid in requestParams["guid"].Split(','))
                {
                    generalStatus.Patches.Add(new Patch
                    {
                        DetailedStatus = (int)DetailedStatus.ExecutionFailed,
                        Digest = guid,
                        ErrorMessage = response.Error.Message,
                        Title = string.Empty
                    });
                }
            }

            // The status object is embedded as an XML string inside PayLoad instead of as child
            // elements, which is why SerializeToString omits the declaration and namespaces.
            results.GeneralStatus.PayLoad = SerializeToString(generalStatus);
            results.GeneralStatus.Code = (int)OverallStatus.Failed;
        }

        /// <summary>
        /// Adds one patch per returned action and folds the per-action statuses into one overall
        /// code through GetOverallStatus, collecting every action's messages in order.
        /// </summary>
        private void FillStartActionRmmData(Results results, StartActionsResult startActions)
        {
            var generalStatus = new RemediationDetailsStatus
            {
                Patches = new List<Patch>(),
                Messages = new List<string>()
            };

            // The fold starts at 0; with no actions the general status code stays 0 and the
            // payload has empty lists.
            int result = 0;

            foreach (var act in startActions.Actions)
            {
                var detailedStatus = (int)GetDetailedStatus(act);
                // The running result is fed back as the second argument, so a higher-priority
                // status seen earlier is kept for the rest of the loop.
                result = GetOverallStatus(detailedStatus, result);

                generalStatus.Patches.Add(new Patch
                {
                    DetailedStatus = detailedStatus,
                    Digest = act.Guid,
                    ErrorMessage = HandleErrorMessage(act),
                    Title = act.Title
                });

                generalStatus.Messages.AddRange(act.Messages);
            }

            results.GeneralStatus.PayLoad = SerializeToString(generalStatus);
            results.GeneralStatus.Code = result;
        }

        /// <summary>
        /// Returns null for no error, the raw error otherwise, except that a download timeout,
        /// recognised by both substrings being present, is replaced with a fixed message saying the
        /// patch will be retried in the next maintenance window.
        /// </summary>
        private string HandleErrorMessage(Contracts.ActionManager.Action action)
        {
            if (action?.Error == null) return null;

            if (action.Error.Contains("Couldn't download file") &&
                action.Error.Contains("status: Timeout. Cancelling installation."))
            {
                return
                    "Patch did not download within allotted time it will be installed in the next Installation Maintenance Window.";
            }

            return action.Error;
        }

        /// <summary>
        /// Picks one status per action in a fixed order: a download failure text wins over
        /// everything, then a required reboot, then any other error, else success. For example an
        /// action with error "Couldn't download file x" and RebootRequired true becomes
        /// DownloadFailed, while one with RebootRequired true and some other error becomes
        /// SuccessRebootRequired.
        /// </summary>
        internal DetailedStatus GetDetailedStatus(Contracts.ActionManager.Action action)
        {
            DetailedStatus detailedStatus;
            var pattern = "Couldn't download file ";

            // A null error is matched as an empty string so the regex never receives null.
            if (Regex.Match(action.Error ?? string.Empty, pattern).Success)
            {
                detailedStatus = DetailedStatus.DownloadFailed;
            }
            else if (action.RebootRequired)
            {
                detailedStatus = DetailedStatus.SuccessRebootRequired;
            }
            else if (!string.IsNullOrEmpty(action.Error))
            {
                detailedStatus = DetailedStatus.ExecutionFailed;
            }
            else
            {
                detailedStatus = DetailedStatus.Success;
            }

            return detailedStatus;
        }

        /// <summary>
        /// Combines two status codes by priority: DownloadFailed, ExecutionFailed,
        /// DependenciesMissing, SuccessRebootRequired, AlreadyInstalled, Duplicated, NotFound. The
        /// first one found in either argument is returned; when none matches, including two plain
        /// successes, the OverallStatus.Succeeded value is returned. For example
        /// SuccessRebootRequired with ExecutionFailed gives ExecutionFailed.
        /// </summary>
        internal int GetOverallStatus(int status1, int status2)
        {
            var result = (int)OverallStatus.Succeeded;

            if (status1 == (int)DetailedStatus.DownloadFailed ||
                status2 == (int)DetailedStatus.DownloadFailed)
            {
                result = (int)DetailedStatus.DownloadFailed;
            }
            else if (status1 == (int)DetailedStatus.ExecutionFailed ||
                     status2 == (int)DetailedStatus.ExecutionFailed)
            {
                result = (int)DetailedStatus.ExecutionFailed;
            }
            else if (status1 == (int)DetailedStatus.DependenciesMissing ||
                     status2 == (int)DetailedStatus.DependenciesMissing)
            {
                result = (int)DetailedStatus.DependenciesMissing;
            }
            else if (status1 == (int)DetailedStatus.SuccessRebootRequired ||
                     status2 == (int)DetailedStatus.SuccessRebootRequired)
            {
                result = (int)DetailedStatus.SuccessRebootRequired;
            }
            else if (status1 == (int)DetailedStatus.AlreadyInstalled ||
                     status2 == (int)DetailedStatus.AlreadyInstalled)
            {
                result = (int)DetailedStatus.AlreadyInstalled;
            }
            else if (status1 == (int)DetailedStatus.Duplicated ||
                     status2 == (int)DetailedStatus.Duplicated)
            {
                result = (int)DetailedStatus.Duplicated;
            }
            else if (status1 == (int)DetailedStatus.NotFound ||
                     status2 == (int)DetailedStatus.NotFound)
            {
                result = (int)DetailedStatus.NotFound;
            }

            return result;
        }

        /// <summary>
        /// Produces compact XML text for embedding: the empty namespace set suppresses xmlns
        /// attributes, the declaration is omitted and nothing is indented. The serializer uses the
        /// runtime type, so value must not be null.
        /// </summary>
        public string SerializeToString<T>(T value)
        {
            var ns = new XmlSerializerNamespaces(new[] { XmlQualifiedName.Empty });
            var serializer = new XmlSerializer(value.GetType());
            var settings = new XmlWriterSettings
            {
                Indent = false,
                OmitXmlDeclaration = true
            };

            using (var stringWriter = new StringWriter())
            using (var xmlWriter = XmlWriter.Create(stringWriter, settings))
            {
                serializer.Serialize(xmlWriter, value, ns);
                // Reading the StringWriter inside the using block returns the text written so far,
                // which is the full document once Serialize has returned.
                return stringWriter.ToString();
            }
        }

        /// <summary>
        /// Resolves the output file, builds a single-host skeleton with the scan times, then
        /// records either the call error or the installed and missing products, saves the XML,
        /// optionally saves a JSON copy, and replaces Result with the file name.
        /// </summary>
        private JsonRpc20Response GetAdaptedStartScanResponse(JsonRpc20Request request, JsonRpc20Response response)
        {
            _logger.Debug("Enter >>> PME.Adapter.RmmAdapter.GetAdaptedStartScanResponse()");
            var outputFileName = GetOutputFileNameFromParams(request);

            if (string.IsNullOrEmpty(outputFileName))
            {
                outputFileName = GenerateOutputFileName(request.Method, request.Id);
            }

            // Result may be absent or of another type; the skeleton accepts null and then leaves
            // start and end times empty.
            var result = response.Result as StartScanResult;
            var rmmData = GetStartScanRmmDataSkeleton(result);

            // An error takes precedence: even when a result object is present, only the error is
            // recorded and the hotfix lists stay empty.
            if (response.Error != null)
            {
                ProcessStartScanResponseError(rmmData, response.Error);
            }
            else if (result != null)
            {
                FillStartScanRmmData(rmmData, result);

                try
                {
                    // These counts are only for the trace line; any exception while walking the
                    // lists is swallowed so the counting never prevents the file from being
                    // written.
                    int? installedHotfixCount = rmmData?.Scan?.Hosts?.SelectMany(x => x.Hotfixes).SelectMany(p => p.Hotfixes).Count();
                    int? missingHotfixCount = rmmData?.Scan?.Hosts?.Select(x => x.Alerts).SelectMany(a => a.MissingHotfixes).SelectMany(p => p.Hotfixes).Count();
                    _logger.Trace($"GetAdaptedStartScanResponse => Scan result numbers: {installedHotfixCount} installed patches, {missingHotfixCount} missing patches");
                }
                catch { }
            }
            
            SaveXmlFile(rmmData, outputFileName);

            // The JSON copy is the full response before Result is replaced, saved next to the XML
            // with ".json" appended, and only when debug logging is on.
            if (_logger.IsDebugEnabled) SaveJsonFile(response, outputFileName + ".json");

            response.Result = new Model.Rmm.AdaptedResult()
            {
                FileName = outputFileName
            };

            _logger.Debug("Exit  <<< PME.Adapter.RmmAdapter.GetAdaptedStartScanResponse()");

            return response;
        }

        /// <summary>
        /// Serializes the response with camel-cased property names, indented, with null members
        /// left out, and overwrites any existing file of that name.
        /// </summary>
        private void SaveJsonFile(JsonRpc20Response response, string outputFileName)
        {
            _logger.Debug($"Enter >>> PME.Adapter.RmmAdapter.SaveJsonFile(outputFileName = \"{outputFileName}\")");
            var resolver = new DefaultContractResolver
            {
                NamingStrategy = new CamelCaseNamingStrategy { OverrideSpecifiedNames = false }
            };
            var retVal = JsonConvert.SerializeObject(response, new JsonSerializerSettings
            {
                ContractResolver = resolver,
                Formatting = Newtonsoft.Json.Formatting.Indented,
                NullValueHandling = NullValueHandling.Ignore
            });
            File.WriteAllText(outputFileName, retVal);
            _logger.Debug($"Exit  <<< PME.Adapter.RmmAdapter.SaveJsonFile(outputFileName = \"{outputFileName}\")");
        }

        /// <summary>
        /// Serializes using the runtime type of data, so both the scan and the action models go
        /// through this one method; StreamWriter creates or overwrites the file.
        /// </summary>
        private void SaveXmlFile(object data, string outputFileName)
        {
            _logger.Debug($"Enter >>> PME.Adapter.RmmAdapter.SaveXmlFile(outputFileName = \"{outputFileName}\")");
            var xs = new XmlSerializer(data.GetType());
            using (var sw = new StreamWriter(outputFileName)) xs.Serialize(sw, data);
            _logger.Debug($"Exit  <<< PME.Adapter.RmmAdapter.SaveXmlFile(outputFileName = \"{outputFileName}\")");
        }

        /// <summary>
        /// Writes into the first and only host of the skeleton: rows are split into installed and
        /// missing, each side is grouped into products, and scan errors are copied across.
        /// </summary>
        private void FillStartScanRmmData(PME.Adapter.Model.Rmm.StartScan.Data data, StartScanResult result)
        {
            _logger.Debug("Enter >>> PME.Adapter.RmmAdapter.FillRmmData()");

            // The same row is judged installed or missing by GetIsInstalled here and again inside
            // GetProducts, so both places must keep using that method to stay consistent.
            CreateListOfHotfixesAndMissingHotfixes(result.Data, out var installed, out var missing);
            data.Scan.Hosts[0].Hotfixes = GetProducts(installed);
            data.Scan.Hosts[0].Alerts.MissingHotfixes = GetProducts(missing);
            data.Scan.Hosts[0].Errors = GetErrors(result.Errors);

            _logger.Debug("Exit  <<< PME.Adapter.RmmAdapter.FillRmmData()");
        }

        /// <summary>
        /// Maps query scan errors one to one into the RMM model; a null input stays null rather
        /// than becoming an empty list.
        /// </summary>
        private List<ScanError> GetErrors(IEnumerable<Contracts.QueryManager.ScanError> resultErrors)
        {
            if (resultErrors == null) return null;

            return resultErrors
                .Select(e =>
                    new ScanError
                    {
                        Context = e.Context,
                        Text = e.Text,
                        Timestamp = e.Timestamp,
                        WindowsErrorCode = e.WindowsErrorCode
                    }).ToList();
        }

        /// <summary>
        /// Replaces the host's errors with a single entry whose text prefers the error data over
        /// the message, stamped with the current UTC time.
        /// </summary>
        private void ProcessStartScanResponseError(PME.Adapter.Model.Rmm.StartScan.Data data, JsonRpc20Error error)
        {
            _logger.Debug("Enter >>> PME.Adapter.RmmAdapter.ProcessResponseError()");

            data.Scan.Hosts[0].Errors = new List<ScanError>
            {
                new ScanError
                {
                    Context = "Pme.StartScan",
                    Text = error.Data?.ToString() ?? error.Message,
                    Timestamp = DateTime.UtcNow
                }
            };

            _logger.Debug("Exit <<< PME.Adapter.RmmAdapter.ProcessResponseError()");
        }

        /// <summary>
        /// Partitions the rows into two new lists by GetIsInstalled, keeping the input order within
        /// each list.
        /// </summary>
        private void CreateListOfHotfixesAndMissingHotfixes(
            IEnumerable<MetadataRow> data,
            out IList<MetadataRow> hotfixes,
            out IList<MetadataRow> missingHotfixes)
        {
            _logger.Debug("Enter >>> PME.Adapter.RmmAdapter.CreateListOfHotfixesAndMissingHotfixes()");
            hotfixes = new List<MetadataRow>();
            missingHotfixes = new List<MetadataRow>();

            foreach (var resultItem in data)
            {
                if (GetIsInstalled(resultItem))
                {
                    hotfixes.Add(resultItem);
                }
                else
                {
                    missingHotfixes.Add(resultItem);
                }
            }

            _logger.Debug("Exit  <<< PME.Adapter.RmmAdapter.CreateListOfHotfixesAndMissingHotfixes()");
        }

        /// <summary>
        /// A row counts as installed only if its IsInstalled flag is true and it is not waiting for
        /// a reboot; an installed row pending reboot is reported as missing, and that change is
        /// written to both the info and audit logs.
        /// </summary>
        private bool GetIsInstalled(MetadataRow resultItem)
        {
            // Both flags default to false when the field is absent, null or not a bool.
            var isInstalled = GetFieldValue(resultItem, MetadataRowFieldName.IsInstalled, false);
            var waitingForReboot = GetFieldValue(resultItem, "WaitingForReboot", false);
            if (waitingForReboot && isInstalled)
            {
                _logger.Info($"[{GetFieldValue(resultItem, MetadataRowFieldName.Guid, "")}] Setting IsInstalled = false as the WaitingForReboot is {waitingForReboot}");
                _logger.Audit($"[RmmAdapter] [{GetFieldValue(resultItem, MetadataRowFieldName.Guid, "")}] " + $"Setting IsInstalled = false as the 'WaitingForReboot' is {waitingForReboot}");
                isInstalled = false;
            }
            return isInstalled;
        }

        /// <summary>
        /// Groups rows into products keyed by the Product field, which defaults to "Windows", and
        /// builds one hotfix per row with its date, flags, type, severity and last installation
        /// attempt.
        /// </summary>
        private List<Product> GetProducts(IList<MetadataRow> data)
        {
            _logger.Debug("Enter >>> PME.Adapter.RmmAdapter.GetProducts()");
            var products = new Dictionary<string, Product>();

            foreach (var resultItem in data)
            {
                var productName = GetFieldValue(resultItem, MetadataRowFieldName.Product, "Windows");

                // The dictionary keeps one product per distinct name, so rows with the same
                // product name end up in the same hotfix list.
                if (!products.ContainsKey(productName))
                {
                    products.Add(productName, new Product
                    {
                        Name = productName,
                        Hotfixes = new List<Hotfix>()
                    });
                }

                var isInstalled = GetIsInstalled(resultItem);
                string date;

                // Missing hotfixes are dated by ReleaseDate and installed ones by InstalledOn,
                // both as invariant-culture yyyy-MM-ddTHH:mm:ss; a missing or non-DateTime value
                // leaves Date null.
                if (!isInstalled)
                {
                    // Missing hotfix
                    date = GetFieldValue<DateTime?>(resultItem, "ReleaseDate", null)?.ToString("yyyy-MM-ddTHH:mm:ss",
                        CultureInfo.InvariantCulture);
                }
                else
                {
                    // Installed hotfix
                    date = GetFieldValue<DateTime?>(resultItem, MetadataRowFieldName.InstalledOn, null)?.ToString("yyyy-MM-ddTHH:mm:ss",
                        CultureInfo.InvariantCulture);
                }

                // The row GUID is reused as FileDigest and MsiPatchGuid, and FileDigest is also
                // the key for the last-attempt lookup.
                var guid = GetFieldValue(resultItem, MetadataRowFieldName.Guid, "");
                var hotfix = new Hotfix
                {
                    BulletinId = GetFieldValue(resultItem, MetadataRowFieldName.BulletinId, ""),
                    Date = date,
                    Name = GetFieldValue(resultItem, MetadataRowFieldName.Kb, ""),
                    Title = GetFieldValue(resultItem, MetadataRowFieldName.Title, ""),
                    Url = GetUrl(resultItem),
                    UpdateType = GetUpdateType(resultItem),
                    Severity = GetSeverity(resultItem),
                    FileDigest = guid,
                    Vendor = GetFieldValue(resultItem, MetadataRowFieldName.Vendor, ""),
                    IsDeployable = GetFieldValue(resultItem, MetadataRowFieldName.IsDeployable, false) ? "1" : "0",
                    IsForMobileDevice = "0",
                    FileUrl = GetFieldValue(resultItem, MetadataRowFieldName.FileUrl, ""),
                    MsiPatchGuid = guid,
                    IsUninstallable = GetIsUninstallable(resultItem),
                    AppliesTo = productName,
                    OsFamily = "Windows",
                    IsMajorVersionUpgrade = "0",
                    Product = productName,
                    ApplicationId = GetFieldValue(resultItem, "ApplicationId", ""),
                    References = string.Empty,
                    PatchLocalization = new List<PatchesLocalizedData>(),
                    RequiresManualApproval =
                        GetFieldValue(resultItem, "RequiresManualApproval", false)
                            ? "1"
                            : "0"
                };

                // Derived from the mapped update type, so it is "1" only when the category
                // resolved to "SecurityUpdates".
                hotfix.IsSecurityUpdate = hotfix.UpdateType == "5" ? "1" : "0";

                // Checking last installation attempt
                try
                {
                    // A stored installation action, if any, is attached with its time formatted as
                    // yyyy-MM-dd HH:mm:ss and the reboot flag as 1 or 0.
                    var action =
                        _actionPersistanceProvider.LoadAction(hotfix.FileDigest, ActionType.Installation);
                    if (action != null)
                    {
                        hotfix.LastInstallationAttempt = new LastInstallationAttempt()
                        {
                            Date = action.Date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                            Error = action.Error,
                            RebootRequired = action.RebootRequired ? 1 : 0
                        };
                    }
                }
                catch (Exception e)
                {
                    // A lookup failure is only logged; the hotfix is still added without a last
                    // installation attempt.
                    _logger.Error($"{FullClassName}.GetProducts => Error when evaluating last installation attempt for [{hotfix.FileDigest}-{ActionType.Installation}]: {e.Message}", e);
                }

                products[productName].Hotfixes.Add(hotfix);
            }

            _logger.Debug("Exit  <<< PME.Adapter.RmmAdapter.GetProducts()");

            return products.Values.ToList();
        }

        /// <summary>
        /// Returns the URL field, but clears it when it equals one fixed generic support-page
        /// address, compared ignoring case, so that address is never reported as a hotfix link.
        /// </summary>
        private string GetUrl(MetadataRow resultItem)
        {
            var result = GetFieldValue(resultItem, MetadataRowFieldName.Url, "");

            if (string.Compare(result, @"http://sysdev.microsoft.com/support/default.aspx",
                    StringComparison.InvariantCultureIgnoreCase) ==
                0)
            {
                result = string.Empty;
            }

            return result;
        }

        /// <summary>
        /// For a missing row from the "Wua" data provider, the uninstallable flag is taken from
        /// IsDeployable; for every other row it is the IsUninstallable field. Both are rendered as
        /// "1" or "0".
        /// </summary>
        private string GetIsUninstallable(MetadataRow resultItem)
        {
            if (!GetIsInstalled(resultItem) && GetFieldValue(resultItem, MetadataRowFieldName.DataProviderType, string.Empty) ==
                "Wua")
            {
                var canDeploy = GetFieldValue(resultItem, MetadataRowFieldName.IsDeployable, false);
                return canDeploy ? "1" : "0";
            }

            var canUninstall = GetFieldValue(resultItem, MetadataRowFieldName.IsUninstallable, false);
            return canUninstall ? "1" : "0";
        }

        /// <summary>
        /// Maps the Windows Update category of the row to a numeric string; an unknown or absent
        /// category GUID yields an empty string, while a known category whose name is not listed
        /// falls back to "7".
        /// </summary>
        private string GetUpdateType(MetadataRow row)
        {
            var updateTypeValue = string.Empty;
            var updateCategoryGuid = GetFieldValue(row, MetadataRowFieldName.UpdateCategoryGuid, Guid.Empty);
            var wuCategory = WindowsUpdateCategory.GetByGuid(updateCategoryGuid);
            if (wuCategory != null)
            {
                switch (wuCategory.Name)
                {
                    case "SecurityUpdates":
                        updateTypeValue = "5";
                        break;
                    case "CriticalUpdates":
                        updateTypeValue = "6";
                        break;
                    case "Updates":
                        updateTypeValue = "7";
                        break;
                    case "UpdateRollups":
                        updateTypeValue = "8";
                        break;
                    case "ServicePacks":
                        updateTypeValue = "9";
                        break;
                }

                if (string.IsNullOrEmpty(updateTypeValue))
                {
                    updateTypeValue = "7"; // Updates by default
                }
            }

            return updateTypeValue;
        }

        /// <summary>
        /// Normalises the severity to one of four capitalised names, matched after trimming and
        /// lower-casing, so " IMPORTANT " becomes "Important". Empty or whitespace input yields an
        /// empty string.
        /// </summary>
        private string GetSeverity(MetadataRow row)
        {
            var severity = string.Empty;
            var value = GetFieldValue(row, MetadataRowFieldName.Severity, string.Empty);
            if (!string.IsNullOrWhiteSpace(value))
            {
                switch (value.ToLowerInvariant().Trim())
                {
                    case "critical":
                        severity = "Critical";
                        break;
                    case "important":
                        severity = "Important";
                        break;
                    case "moderate":
                        severity = "Moderate";
                        break;
                    case "low":
                        severity = "Low";
                        break;
                    default:
                        // An unknown severity from a ThirdParty data provider is reported as Moderate
                        var dataProviderType = GetDataProviderType(row);
                        // For any other provider the unknown value is dropped, leaving an empty
                        // severity, and a warning is logged.
                        if (dataProviderType == "ThirdParty")
                        {
                            severity = "Moderate";
                        }
                        else
                        {
                            _logger.Warn("Unknown severity: \"" + value + "\"");
                        }

                        break;
                }
            }

            return severity;
        }

        /// <summary>
        /// Reads the provider type directly instead of through GetFieldValue, so a missing or
        /// non-string value yields null without a type warning.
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
        /// Returns the field value when it exists, is not null and is of type T; otherwise returns
        /// defaultValue, and a present value of the wrong type also logs a warning naming the row
        /// source and both types.
        /// </summary>
        private T GetFieldValue<T>(MetadataRow row, string fieldName, T defaultValue)
        {
            var result = defaultValue;
            if (row.Fields.ContainsKey(fieldName) && (row.Fields[fieldName] != null))
            {
                if (row.Fields[fieldName] is T)
                {
                    result = (T)row.Fields[fieldName];
                }
                else
                {
                    _logger.Warn(
                        $"{row.Source} contains field \"{fieldName}\" ({row.Fields[fieldName].GetType().Name}) which doesn't have the expected type {typeof(T).Name}");
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the scan document for the local machine only: one host with its name and an IPv4
        /// address, empty hotfix lists and all four result categories flagged as collected. Fill
        /// and error methods depend on that single host at index 0.
        /// </summary>
        private Model.Rmm.StartScan.Data GetStartScanRmmDataSkeleton(StartScanResult startScanResult)
        {
            _logger.Debug("Enter >>> PME.Adapter.RmmAdapter.GetStartScanRmmDataSkeleton()");
            // The executing assembly version is used for both the product and the engine version.
            var data = new Model.Rmm.StartScan.Data()
            {
                ProductVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                Engine = "PME",
                EngineVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                Scan = new Model.Rmm.StartScan.Scan()
                {
                    IPsToScan = "127.0.0.1",
                    CreatedOn = DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss tt", CultureInfo.InvariantCulture),
                    Hosts =
                        new List<Host>
                        {
                            new Host
                            {
                                // CreatedOn is the local time now, while the host start and end
                                // times come from the scan result; all use the invariant
                                // MM/dd/yyyy hh:mm:ss tt 12-hour format with AM or PM.
                                Hostname = Environment.MachineName,
                                Ip = GetLocalIpAddress(),
                                StartTime = startScanResult?.StartTime?
                                                .ToString("MM/dd/yyyy hh:mm:ss tt", CultureInfo.InvariantCulture) ?? string.Empty,
                                EndTime = startScanResult?.EndTime?
                                              .ToString("MM/dd/yyyy hh:mm:ss tt", CultureInfo.InvariantCulture) ?? string.Empty,
                                Hotfixes = new List<Product>(),
                                Alerts = new Alerts
                                {
                                    MissingHotfixes = new List<Product>()
                                },
                                CategoriesOfResults = new List<CategoryOfResults>()
                                {
                                    new CategoryOfResults()
                                    {
                                        // Each category is marked collected with 1 regardless of
                                        // what the scan returned, including service-pack
                                        // categories.
                                        ResultsCategoryName = ScanResultsCollectionName.InstalledPatches.ToString(),
                                        WasCollected = 1
                                    },
                                    new CategoryOfResults()
                                    {
                                        ResultsCategoryName = ScanResultsCollectionName.InstalledServicePacks.ToString(),
                                        WasCollected = 1
                                    },
                                    new CategoryOfResults()
                                    {
                                        ResultsCategoryName = ScanResultsCollectionName.MissingPatches.ToString(),
                                        WasCollected = 1
                                    },
                                    new CategoryOfResults()
                                    {
                                        ResultsCategoryName = ScanResultsCollectionName.MissingServicePacks.ToString(),
                                        WasCollected = 1
                                    }
                                }
                            }
                        }
                }
            };
            _logger.Debug("Exit  <<< PME.Adapter.RmmAdapter.GetStartScanRmmDataSkeleton()");

            return data;
        }

        /// <summary>
        /// The action document starts with an empty general status that the error or fill method
        /// then sets.
        /// </summary>
        private Model.Rmm.StartAction.Results GetStartActionRmmDataSkeleton()
        {
            _logger.Debug("Enter >>> PME.Adapter.RmmAdapter.GetStartActionRmmDataSkeleton()");

            var data = new Model.Rmm.StartAction.Results
            {
                GeneralStatus = new GeneralStatus()
            };
            _logger.Debug("Exit  <<< PME.Adapter.RmmAdapter.GetStartActionRmmDataSkeleton()");

            return data;
        }

        /// <summary>
        /// Returns the data folder under the common application data directory, creating it when it
        /// does not exist; it is called every time a file name is built, so the folder is always
        /// ready before a write.
        /// </summary>
        private string GetOutputFilePath()
        {
            _logger.Debug("Enter >>> PME.Adapter.RmmAdapter.GetOutputFilePath()");

            var commonApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string outputFilePath = Path.Combine(commonApplicationData, "MspPlatform", "PME", "data");

            if (!Directory.Exists(outputFilePath))
            {
                _logger.Debug($"Creating directory \"{outputFilePath}\"...");
                Directory.CreateDirectory(outputFilePath);
            }

            _logger.Debug($"Exit  <<< PME.Adapter.RmmAdapter.GetOutputFilePath(), returns \"{outputFilePath}\"");

            return outputFilePath;
        }

        /// <summary>
        /// Builds a name from the method, the local time in yyyyMMddHHmmss and the given id, for
        /// example "Pme.StartScan_&lt;yyyyMMddHHmmss&gt;_42.xml" for id 42. Two calls with the same
        /// method and id in the same second get the same name.
        /// </summary>
        private string GenerateOutputFileName(string methodName, string uniqueId)
        {
            _logger.Debug("Enter >>> PME.Adapter.RmmAdapter.GenerateOutputFileName()");
            var result = Path.Combine(GetOutputFilePath(), $"{methodName}_{DateTime.Now:yyyyMMddHHmmss}_{uniqueId}.xml");
            _logger.Debug($"Exit  <<< PME.Adapter.RmmAdapter.GenerateOutputFileName(), returns \"{result}\"");

            return result;
        }

        /// <summary>
        /// Returns an empty string when the parameter is missing or empty, which makes callers
        /// generate a name; otherwise a name that does not start with a drive root is placed in the
        /// data folder.
        /// </summary>
        private string GetOutputFileNameFromParams(JsonRpc20Request request)
        {
            _logger.Debug("Enter >>> PME.Adapter.RmmAdapter.GetOutputFileNameFromParams()");

            var outputFileName = string.Empty;
            var requestParams = request.GetParams();
            if (requestParams.ContainsKey("outputFileName"))
            {
                outputFileName = requestParams["outputFileName"];

                // Checks if the name is absolute or relative
                if (!string.IsNullOrEmpty(outputFileName) && !Regex.Match(outputFileName, @"^\w\:\\").Success)
                {
                    outputFileName = Path.Combine(GetOutputFilePath(), outputFileName);
                }
            }

            _logger.Debug($"Exit  <<< PME.Adapter.RmmAdapter.GetOutputFileNameFromParams(), returns \"{outputFileName}\"");

            return outputFileName;
        }

        /// <summary>
        /// Resolves the local host name and keeps the last IPv4 address in the returned list,
        /// skipping IPv6 entries; the result is an empty string when there is no IPv4 address.
        /// </summary>
        private string GetLocalIpAddress()
        {
            var ip = string.Empty;
            _logger.Debug("Enter >>> PME.Adapter.RmmAdapter.GetLocalIpAddress()");

            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var address in host.AddressList)
            {
                if (address.AddressFamily == AddressFamily.InterNetwork)
                {
                    ip = address.ToString();
                }
            }

            _logger.Debug($"Exit  <<< PME.Adapter.RmmAdapter.GetLocalIpAddress(), returns \"{ip}\"");

            return ip;
        }
        #endregion
    }
}
