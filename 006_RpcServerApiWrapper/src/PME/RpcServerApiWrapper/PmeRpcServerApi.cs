/*
 * Dispatches JSON-RPC 2.0 requests for patch management to the scan, action, setup and
 * administration services it is given, and shapes each reply. Execute logs component versions and
 * runs maintenance first, unless the request is itself Pme.Maintenance. It then switches on the
 * method name. Any exception inside the switch becomes a ServerError response, and every response
 * then passes through the adapter. Proxy, proxy cache, SIS and probe settings share one
 * read-modify-write pattern: the full administration configuration is read with GetConfiguration,
 * one or two fields are rebuilt, and all fields are written back with SetConfiguration. Scan
 * results without errors are also forwarded to Perun when the configuration and a feature flag
 * allow it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Text;
using System.Text.RegularExpressions;
using MspPlatform.Contracts.FileCacheServiceAgent;
using MspPlatform.Contracts.Logging;
using MspPlatform.Contracts.Rpc;
using MspPlatform.Perun.PerunClient.Model;
using Newtonsoft.Json;
using PME.Contracts.ActionManager;
using PME.Contracts.Common;
using PME.Contracts.Ncentral;
using PME.Contracts.QueryManager;
using PME.Core.Configuration;
using PME.Core.Logging;
using PME.Core.PatchPrerequisites;
using PME.Core.PmeGlobalConfiguration;
using PME.Core.Wua;
using PME.QueryManager.Utilities;
using PME.RpcServerApiWrapper.Model;

namespace PME.RpcServerApiWrapper
{
    /// <summary>
    /// Implements IRpcServerApi. Every collaborator is injected through the constructor and held in
    /// a readonly field, so the instance keeps no mutable state of its own.
    /// </summary>
    internal class PmeRpcServerApi : IRpcServerApi
    {
        private readonly IMspLog _logger;
        private readonly PME.Contracts.QueryManager.IProgram _queryManager;
        private readonly PME.Contracts.ActionManager.IProgram _actionManager;
        private readonly IAdapter _adapter;
        private readonly IWuaServiceWrapper _wuaServiceWrapper;
        private readonly IPmeSetupWrapper _pmeSetupWrapper;
        private readonly IAdministration _administration;
        private readonly IMaintenanceRunner _maintenance;
        private readonly IPatchPrerequisiteWrapper _ppWrapper;
        private readonly MspPlatform.Perun.PerunClient.Model.IPerunClient _perunClient;
        private readonly IPmeConfigProvider _pmeConfigProvider;
        private readonly IPmeGlobalConfigurationRepositoryProvider _pmeGlobalConfigurationRepositoryProvider;
        private readonly IApplianceConfigProvider _applianceConfigProvider;
        /// <summary>
        /// Fixed class name used as a log prefix in some messages; unlike GetType().FullName it
        /// does not change for a subclass.
        /// </summary>
        private const string FullClassName = "PME.RpcServerApiWrapper.PmeRpcServerApi";
        /// <summary>
        /// Lower-case detection method values matched in ProcessPmeParameters after
        /// ToLowerInvariant; any other non-empty value maps to Online.
        /// </summary>
        private const string NCentralDetectionMode_Offline = "offline";
        private const string NCentralDetectionMode_Hybrid = "hybrid";

        /// <summary>
        /// Stores the injected services as they are. No argument is checked for null, so a null
        /// dependency fails only when a method that uses it runs.
        /// </summary>
        public PmeRpcServerApi(
            IMspLogT<MspLogTypePmeRpcServerApi> logger,
            PME.Contracts.QueryManager.IProgram queryManager,
            PME.Contracts.ActionManager.IProgram actionManager,
            IAdapter adapter,
            IWuaServiceWrapper wuaServiceWrapper,
            IPmeSetupWrapper pmeSetupWrapper,
            IAdministration administration,
            IMaintenanceRunner maintenance,
            IPatchPrerequisiteWrapper ppWrapper, 
            MspPlatform.Perun.PerunClient.Model.IPerunClient perunClient,
            IPmeConfigProvider pmeConfigProvider,
            IPmeGlobalConfigurationRepositoryProvider pmeGlobalConfigurationRepositoryProvider,
            IApplianceConfigProvider applianceConfigProvider)
        {
            _logger = logger;
            _queryManager = queryManager;
            _actionManager = actionManager;
            _adapter = adapter;
            _wuaServiceWrapper = wuaServiceWrapper;
            _pmeSetupWrapper = pmeSetupWrapper;
            _administration = administration;
            _maintenance = maintenance;
            _ppWrapper = ppWrapper;
            _perunClient = perunClient;
            _pmeConfigProvider = pmeConfigProvider;
            _pmeGlobalConfigurationRepositoryProvider = pmeGlobalConfigurationRepositoryProvider;
            _applianceConfigProvider = applianceConfigProvider;
        }

        public JsonRpc20Response Execute(JsonRpc20Request request)
        {
            _logger.Debug($"Enter >>> {GetType().FullName}.Execute(\"{request.Id}\", \"{request.Method}\")");
            // Runs on every request; LogComponentVersions catches its own failures while building
            // the line, so version lookup cannot stop the dispatch.
            LogComponentVersions();

            // Default response with a null result; cases that set only response.Result keep this
            // object and its Id.
            var response = new JsonRpc20Response(request.Id, null);

            // Every other method runs maintenance with false before dispatch, while
            // Pme.Maintenance skips this call and runs it once with true below. The call sits
            // outside the try, so an exception from it leaves Execute without a JSON-RPC error
            // response.
            if (request.Method != "Pme.Maintenance")
            {
                _maintenance.Execute(false);
            }

            try
            {
                // A C# string switch compares ordinally, so method names must match exactly,
                // including case; an unlisted name falls to default.
                switch (request.Method)
                {
                    case "Pme.Ping":
                        response = new JsonRpc20Response(request.Id, "OK");
                        break;

                    case "Pme.Version":
                        // Read fresh from configuration on every call, so a saved version change
                        // shows up at once.
                        var version = _pmeConfigProvider.ReadConfiguration().Version.ToString();
                        response = new JsonRpc20Response(request.Id, version);
                        break;

                    case "Pme.GetLatestVersion":
                        response = new JsonRpc20Response(request.Id, GetLatestVersion());
                        break;

                    case "Pme.Maintenance":
                        _maintenance.Execute(true);
                        response = new JsonRpc20Response(request.Id, "OK");
                        break;

                    // The Microsoft Update service is enabled before parameters are parsed; a
                    // failure in either step is logged and rethrown as InvalidOperationException,
                    // which the outer catch turns into a ServerError response.
                    case "Pme.StartScan":
                        StartScanParameters scanParameters;
                        try
                        {
                            _wuaServiceWrapper.EnableMicrosoftUpdateService();

                            // Params are converted to an object dictionary so ConvertToObject can
                            // map them onto StartScanParameters; the dump runs only after mapping
                            // succeeded.
                            var kvParameters = request.GetParams().ToDictionary(x => x.Key, x => (object)x.Value);
                            scanParameters = kvParameters.ConvertToObject<StartScanParameters>();
                            kvParameters.Dump(_logger, GetType().FullName + ".StartScan => parameters:");
                        }
                        catch (Exception e)
                        {
                            string message =
                                $"Couldn't map request parameters to scan parameters in method [{request.Method}] ({request.Params.GetType()}. {e}";
                            _logger.Error($"{FullClassName}.Execute => {message}");
                            throw new InvalidOperationException(message);
                        }
                        // The scan runs outside the mapping try, so its own exceptions go straight
                        // to the outer catch. The Perun submission after it catches and logs its
                        // errors, so it does not change the response.
                        var scanResult = _queryManager.StartScan(scanParameters);
                        response.Result = scanResult;
                        SumbitScanResultToPerun(scanResult);                        
                        break;
                        
                    case "Pme.StopAllScans":
                        // Built directly from the raw Params rather than from GetParams.
                        var stopAllScansParameters = new StopAllScansParameters(request.Params);
                        response.Result = _queryManager.StopAllScans(stopAllScansParameters);
                        break;

                    case "Pme.PreDownload":
                        // Pre-download, install and uninstall share StartActions and differ only
                        // in the ActionType stamped on each guid; each first enables the Microsoft
                        // Update service.
                        _wuaServiceWrapper.EnableMicrosoftUpdateService();
                        response = StartActions(ActionType.PreDownload, request, response);
                        break;

                    case "Pme.Install":
                        _wuaServiceWrapper.EnableMicrosoftUpdateService();
                        response = StartActions(ActionType.Installation, request, response);
                        break;

                    case "Pme.Uninstall":
                        _wuaServiceWrapper.EnableMicrosoftUpdateService();
                        response = StartActions(ActionType.Uninstallation, request, response);
                        break;

                    case "Pme.StopAllRemediationActions":
                        response.Result = _actionManager.StopAllActions();
                        break;

                    // Scans are stopped before actions; if stopping scans throws, actions are not
                    // stopped and the outer catch returns a ServerError.
                    case "Pme.StopAllScansAndRemediationActions":
                        var result = new StopAllScansAndActionsResult();
                        result.StopAllScansResult = _queryManager.StopAllScans(new StopAllScansParameters(request.Params));
                        result.StopAllActionsResult = _actionManager.StopAllActions();
                        response.Result = result;
                        break;

                    // A missing key becomes an empty string, while the credential arguments are
                    // null, so SetProxyServer keeps the stored user and password.
                    case "Pme.SetProxyServer":
                        var parameters = request.GetParams();
                        string proxyHostIp = parameters.ContainsKey("proxyHostIP") ? parameters["proxyHostIP"] : string.Empty;
                        string proxyPort = parameters.ContainsKey("proxyPort") ? parameters["proxyPort"] : string.Empty;
                        SetProxyServer(proxyHostIp, proxyPort, null, null);
                        response = new JsonRpc20Response(request.Id, "OK");
                        break;

                    // Host and port are passed as null so the stored values survive; only the
                    // credentials change.
                    case "Pme.SetProxyCredentials":
                        parameters = request.GetParams();
                        string proxyUser = parameters.ContainsKey("proxyUser") ? parameters["proxyUser"] : string.Empty;
                        string proxyPassword = parameters.ContainsKey("proxyPassword") ? parameters["proxyPassword"] : string.Empty;
                        SetProxyServer(null, null, proxyUser, proxyPassword);
                        response = new JsonRpc20Response(request.Id, "OK");
                        break;

                    // Empty strings, not null, override every part, which makes SetProxyServer
                    // clear the stored proxy entirely.
                    case "Pme.SetNoProxy":
                        SetProxyServer(string.Empty, string.Empty, string.Empty, string.Empty);
                        response = new JsonRpc20Response(request.Id, "OK");
                        break;

                    // A missing ip or port becomes an empty string. When both are empty,
                    // SetProxyCacheService clears the setting, the same as
                    // Pme.SetNoProxyCacheService.
                    case "Pme.SetProxyCacheService":
                        parameters = request.GetParams();
                        string ip = parameters.ContainsKey("ip") ? parameters["ip"] : string.Empty;
                        string port = parameters.ContainsKey("port") ? parameters["port"] : string.Empty;
                        string applianceId = parameters.ContainsKey("applianceId") ? parameters["applianceId"] : string.Empty;
                        SetProxyCacheService(ip, port, applianceId);
                        response = new JsonRpc20Response(request.Id, "OK");
                        break;

                    case "Pme.SetNoProxyCacheService":
                        SetProxyCacheService(string.Empty, string.Empty, string.Empty);
                        response = new JsonRpc20Response(request.Id, "OK");
                        break;

                    // A missing or empty sisServerUrl leaves the stored URL unchanged, because
                    // SetSISServerUrl ignores empty input; the reply is OK either way.
                    case "Pme.SetSISServerUrl":
                        parameters = request.GetParams();
                        string sisServerUrl = parameters.ContainsKey("sisServerUrl") ? parameters["sisServerUrl"] : string.Empty;
                        SetSISServerUrl(sisServerUrl);
                        response = new JsonRpc20Response(request.Id, "OK");
                        break;


                    // Applies probe settings, then PME settings, from one profile; if
                    // ProcessProbeParameters throws, ProcessPmeParameters does not run. The break
                    // inside the try leaves the switch with the response's Result still null.
                    // Mapping or processing failures are rethrown as InvalidOperationException.
                    case "Pme.SetPatchProfile":
                        {
                            try
                            {
                                var kvParameters = request.GetParams().ToDictionary(x => x.Key, x => (object)x.Value);
                                var profile = kvParameters.ConvertToObject<PatchProfile>();

                                ProcessProbeParameters(profile);
                                ProcessPmeParameters(profile);
                                
                                break;
                            }
                            catch (Exception e)
                            {
                                string message =
                                    $"Couldn't map request parameters to appropriate object in method [{request.Method}] ({request.Params.GetType()}. {e}";
                                _logger.Error($"{FullClassName}.Execute => {message}");
                                throw new InvalidOperationException(message);
                            }
                        }
                    case "Pme.GetLatestPatchPrerequisite":
                    
                        // The prerequisite is returned as a string dictionary with keys KBNumber,
                        // Version and InstallAttempts, the last converted with ToString.
                        var latestPatchPrerequisite = _ppWrapper.GetPatchPrerequisite();
                        _logger.Debug($"{FullClassName}.Execute => last patch prerequisite: {latestPatchPrerequisite.Version} ({latestPatchPrerequisite.KBNumber}), " +
                            $"install attempts: {latestPatchPrerequisite.InstallAttempts}");

                        Dictionary<string, string> dict = new Dictionary<string, string>();
                        dict.Add("KBNumber", latestPatchPrerequisite.KBNumber);
                        dict.Add("Version", latestPatchPrerequisite.Version);
                        dict.Add("InstallAttempts", latestPatchPrerequisite.InstallAttempts.ToString());

                        response = new JsonRpc20Response(request.Id, dict);                        
                        break;

                    default:
                        _logger.Warn($"Unknown method \"{request.Method}\"");
                        // Unknown methods produce a MethodNotFound error with the method name as
                        // data; no exception is thrown, so the outer catch is not involved.
                        response = new JsonRpc20Response(request.Id, new JsonRpc20Error(JsonRpc20ErrorCode.MethodNotFound, "The method does not exist / is not available.", request.Method));
                        break;
                }
            }
            catch (Exception e)
            {
                // Any exception from the handlers replaces the response with a ServerError
                // carrying the message and the full exception text, discarding any result already
                // set.
                _logger.Error($"Error when processing request {request.Id}, method {request.Method}", e);
                response = new JsonRpc20Response(request.Id, new JsonRpc20Error(JsonRpc20ErrorCode.ServerError, e.Message, e.ToString()));
            }

            // Every response, including errors, goes through the adapter before it is returned; an
            // exception there is not caught here.
            response = AdaptResponse(request, response);

            _logger.Debug($"Exit  <<< {GetType().FullName}.Execute(\"{request.Id}\", \"{request.Method}\")");
            return response;
        }

        /// <summary>
        /// Sends a scan result to Perun only when it is non-null with no errors, the local
        /// configuration has Perun set to On, and the global feature flag is enabled; every other
        /// case is logged and skipped. Any exception is logged and swallowed, so Perun problems
        /// never alter the RPC response.
        /// </summary>
        private void SumbitScanResultToPerun(StartScanResult scanResult)
        {
            try
            {
                // A null Errors collection counts as no errors.
                if (scanResult != null && (scanResult.Errors == null || !scanResult.Errors.Any()))
                {
                    // Configuration is read through a new PmeConfigProvider here rather than the
                    // injected _pmeConfigProvider.
                    var pmeConfig = (new PmeConfigProvider(_logger)).ReadConfiguration();
                    // The global feature flag is consulted only after the local Perun option is
                    // On.
                    if (pmeConfig.Perun == PerunMode.On)
                    {
                        if (_pmeGlobalConfigurationRepositoryProvider.GetData().IsFeatureEnabled(PmeGlobalConfiguration.SendPatchMetadatToPerunFeature, pmeConfig))
                        {
                            _logger.Info($"{GetType().FullName}.Execute => submitting result of patch scan to Perun");                            
                            // Scan data is converted to Perun patch metadata and sent together
                            // with the configuration's Id, Profile, Region, Version and the
                            // detected host application.
                            IList<PerunPatchMetadata> data = new PME.Adapter.PerunAdapter(_logger).Adapt(scanResult.Data);
                            
                            _perunClient.SendPatchMetadata(data, pmeConfig.Id, pmeConfig.Profile, pmeConfig.Region,
                                pmeConfig.Version.ToString(), GetHostApplication());
                        }
                        else
                        {
                            _logger.Info($"{GetType().FullName}.Execute => submitting to Perun is not enabled (feature flag check)");
                        }                        
                    }
                    else
                    {
                        _logger.Info($"{FullClassName}.Execute => submitting to Perun is not enabled (Perun configuration option check [{pmeConfig.Perun}])");
                    }
                }
                else
                {
                    _logger.Info($"{GetType().FullName}.Execute => result of patch scan wasn't submitted to Perun - result is empty or contains errors");
                }
            }
            catch (Exception exc)
            {
                _logger.Error($"{GetType().FullName}.Execute => error when submitting result of patch scan to Perun: {exc.Message}", exc);
            }
        }

        /// <summary>
        /// Builds StartActionsParameters from the request and starts one action of the given type
        /// per guid. Either 'guid' or 'PatchGuidList' must be present; otherwise a new
        /// InvalidParams response is returned instead of the one passed in. When both are present,
        /// 'guid' wins.
        /// </summary>
        private JsonRpc20Response StartActions(ActionType actionType, JsonRpc20Request request, JsonRpc20Response response)
        {
            var requestParameters = request.GetParams();

            if (!requestParameters.ContainsKey("guid") && !requestParameters.ContainsKey("PatchGuidList"))
            {
                _logger.Error($"Error when processing request {request.Id}, method {request.Method} - The \"guid\" parameter is missing");
                return new JsonRpc20Response(request.Id, new JsonRpc20Error(JsonRpc20ErrorCode.InvalidParams, "The \"guid\" or \"PatchGuidList\" parameter is missing", $"The \"{request.Method}\" method requires that params property contains list of Guids, e.g.: \"params\": [ \"guid=Guid1,Guid2\"]"));
            }

            var kvParameters = request.GetParams().ToDictionary(x => x.Key, x => (object)x.Value);
            var parameters = kvParameters.ConvertToObject<StartActionsParameters>();

            string[] guids;
            if (requestParameters.ContainsKey("guid"))
            {
                // Guids are split on commas and neither trimmed nor validated: 'a, b' gives 'a'
                // and ' b', and an empty value gives one empty guid.
                guids = requestParameters["guid"].Split(',');
            }
            else if (requestParameters.ContainsKey("PatchGuidList"))
            {
                guids = requestParameters["PatchGuidList"].Split(',');
            }
            else
            {
                // Not reached after the earlier check, but C# requires guids to be definitely
                // assigned on every path.
                guids = new string[0];
            }

            // Only an absent key falls back to the configured default; a key that is present is
            // not replaced here, whatever its value.
            if (!requestParameters.ContainsKey("InstallationTimeoutInMinutes"))
            {
                parameters.InstallationTimeoutInMinutes = _pmeConfigProvider.ReadConfiguration().DefaultInstallationTimeoutInMinutes;
                _logger.Info($"PME.RpcServerApiWrapper.PmeRpcServerApi.StartActions => Set 'InstallationTimeoutInMinutes' " +
                    $"by config file to {parameters.InstallationTimeoutInMinutes}");
            }
            
            // Overwrites any Actions the mapping may have filled; actions follow the order of the
            // guid list.
            parameters.Actions = guids.Select(guid => new PME.Contracts.ActionManager.Action { ActionType = actionType, Guid = guid }).ToList();

            // Mutates and returns the response passed in, so its Id is kept.
            response.Result = _actionManager.StartActions(parameters);
            return response;
        }

        /// <summary>
        /// Pass-through to the setup wrapper, used by Pme.GetLatestVersion.
        /// </summary>
        internal GetLatestVersionResult GetLatestVersion()
        {
            return _pmeSetupWrapper.GetLatestVersion();
        }

        /// <summary>
        /// The adapter may return a different response object, which replaces the one Execute
        /// built.
        /// </summary>
        private JsonRpc20Response AdaptResponse(JsonRpc20Request request, JsonRpc20Response response)
        {
            _logger.Debug($"Enter >>> {GetType().FullName}.AdaptResponse()");
            response = _adapter.AdaptResponse(request, response);
            _logger.Debug($"Exit  <<< {GetType().FullName}.AdaptResponse()");
            return response;
        }

        // when ip is null, port is null, userName is null and password is null
        // then changes will not happen and current config's stay...
        private void SetProxyServer(string proxyHostIp, string proxyPort, string proxyUser, string proxyPassword)
        {
            // Beyond the note above, a null argument keeps the matching stored part while an empty
            // string clears it; the password is masked in both log lines.
            _logger.Debug($"Enter >>> {GetType().FullName}.SetProxyServer(proxyHostIp: {proxyHostIp}, proxyPort: {proxyPort}, proxyUser: {proxyUser}, proxyPassword: *****)");
            string cacheBasePath;
            ulong cacheMaxSize;
            int cacheExpiryPeriod;
            string updateServerUrl;
            string sisServerUrl;
            string proxyUsernameAndPassword;
            string sisCredentialsPassthroughEnabled;
            string proxyCacheServiceAgent;
            bool patchManagementEnabled;
            int patchManagementTimeout;

            // All ten settings are read because SetConfiguration takes the full set; everything
            // except updateServerUrl is written back unchanged.
            _administration.GetConfiguration(out cacheBasePath, out cacheMaxSize, out cacheExpiryPeriod, 
                out updateServerUrl, out sisServerUrl, out proxyUsernameAndPassword, out sisCredentialsPassthroughEnabled, 
                out proxyCacheServiceAgent, out patchManagementEnabled, out patchManagementTimeout);

            string currentProxyHostIp;
            string currentProxyPort;
            string currentProxyUser;
            string currentProxyPassword;
            // The proxy is held in updateServerUrl as 'user:password@host:port', and ParseProxy
            // splits it into those four parts.
            ParseProxy(updateServerUrl, out currentProxyHostIp, out currentProxyPort, out currentProxyUser, out currentProxyPassword);

            string newProxyHostIp = proxyHostIp ?? currentProxyHostIp;
            string newProxyPort = proxyPort ?? currentProxyPort;
            string newProxyUser = proxyUser ?? currentProxyUser;
            string newProxyPassword = proxyPassword ?? currentProxyPassword;

            // If every part ends up empty, the stored proxy string is cleared. Otherwise it is
            // rebuilt even with empty parts: host 'proxy', port '8080' and no credentials give
            // ':@proxy:8080', which ParseProxy splits back into the same parts.
            if (string.IsNullOrEmpty(newProxyHostIp) && string.IsNullOrEmpty(newProxyPort) && string.IsNullOrEmpty(newProxyUser) && string.IsNullOrEmpty(newProxyPassword))
            {
                updateServerUrl = string.Empty;
            }
            else
            {
                updateServerUrl = newProxyUser + ":" + newProxyPassword + "@" + newProxyHostIp + ":" + newProxyPort;
            }

            string errorMessage;
            // Writes back every setting read above, with only updateServerUrl replaced.
            _administration.SetConfiguration(cacheBasePath, cacheMaxSize, cacheExpiryPeriod, updateServerUrl, sisServerUrl, 
                proxyUsernameAndPassword, sisCredentialsPassthroughEnabled, proxyCacheServiceAgent, patchManagementEnabled, 
                patchManagementTimeout, out errorMessage);

            _logger.Debug($"Exit  <<< {GetType().FullName}.SetProxyServer(proxyHostIp: {proxyHostIp}, proxyPort: {proxyPort}, proxyUser: {proxyUser}, proxyPassword: *****)");
        }

        /// <summary>
        /// Splits 'user:password@host:port' into its parts, each defaulting to empty. For example,
        /// 'u:secret@proxy:8080' gives user 'u', password 'secret', host 'proxy' and port '8080'.
        /// Without '@' the whole string is host and port, and without a colon in that part the port
        /// is empty.
        /// </summary>
        internal void ParseProxy(string proxy, out string proxyHostIp, out string proxyPort, out string proxyUser, out string proxyPassword)
        {
            proxyHostIp = string.Empty;
            proxyPort = string.Empty;
            proxyUser = string.Empty;
            proxyPassword = string.Empty;

            if (!string.IsNullOrEmpty(proxy))
            {
                // Credentials end at the first '@', so any later '@' stays in the host part.
                int indexOfAt = proxy.IndexOf("@", StringComparison.InvariantCulture);
                var proxyUserAndPassword = indexOfAt >= 0 ? proxy.Substring(0, indexOfAt) : string.Empty;
                var proxyHostAndPort = indexOfAt >= 0 ? proxy.Substring(indexOfAt + 1) : proxy;

                // The last colon separates host from port, so the port is whatever follows the
                // final colon.
                int indexOfColon = proxyHostAndPort.LastIndexOf(":", StringComparison.InvariantCulture);
                proxyHostIp = indexOfColon >= 0 ? proxyHostAndPort.Substring(0, indexOfColon) : proxyHostAndPort;
                proxyPort = indexOfColon >= 0 ? proxyHostAndPort.Substring(indexOfColon + 1) : string.Empty;

                // Splitting on the last colon keeps any earlier colon in the user part: 'a:b:c'
                // gives user 'a:b' and password 'c'.
                indexOfColon = proxyUserAndPassword.LastIndexOf(":", StringComparison.InvariantCulture);
                proxyUser = indexOfColon >= 0 ? proxyUserAndPassword.Substring(0, indexOfColon) : proxyUserAndPassword;
                proxyPassword = indexOfColon >= 0 ? proxyUserAndPassword.Substring(indexOfColon + 1) : string.Empty;
            }
        }

        /// <summary>
        /// Rewrites the proxyCacheServiceAgent setting as 'ip:port@applianceId', or clears it when
        /// both ip and port are empty; all other settings are written back as read.
        /// </summary>
        private void SetProxyCacheService(string ip, string port, string applianceId)
        {
            _logger.Debug($"Enter >>> {GetType().FullName}.SetProxyCacheService(ip: {ip}, port: {port}, applianceId: {applianceId})");
            string cacheBasePath;
            ulong cacheMaxSize;
            int cacheExpiryPeriod;
            string updateServerUrl;
            string sisServerUrl;
            string proxyUsernameAndPassword;
            string sisCredentialsPassthroughEnabled;
            string proxyCacheServiceAgent;
            bool patchManagementEnabled;
            int patchManagementTimeout;

            _administration.GetConfiguration(out cacheBasePath, out cacheMaxSize, out cacheExpiryPeriod, 
                out updateServerUrl, out sisServerUrl, out proxyUsernameAndPassword, out sisCredentialsPassthroughEnabled, 
                out proxyCacheServiceAgent, out patchManagementEnabled, out patchManagementTimeout);

            IPAddress currentIp;
            int currentPort;
            string currentApplianceId;
            // The parsed ip and port are used only for arguments passed as null, which Execute
            // never does; the appliance id always comes from the argument.
            ParseProxyFileCacheServiceAgentConfiguration(proxyCacheServiceAgent, out currentIp, out currentPort, out currentApplianceId);

            // Both empty clears the entry. If only one is empty the entry is still built, so ip
            // 'cache' with empty port and appliance id gives 'cache:@'.
            if (string.IsNullOrEmpty(ip) && string.IsNullOrEmpty(port))
            {
                proxyCacheServiceAgent = string.Empty;
            }
            else
            {
                string newIp = ip ?? currentIp.ToString();
                string newPort = port ?? currentPort.ToString();
                // For example, ip 'cachehost', port '15000' and applianceId 'A1' give
                // 'cachehost:15000@A1'.
                proxyCacheServiceAgent = newIp + ":" + newPort + "@" + applianceId;
            }

            string errorMessage;
            _administration.SetConfiguration(cacheBasePath, cacheMaxSize, cacheExpiryPeriod, updateServerUrl, sisServerUrl, 
                proxyUsernameAndPassword, sisCredentialsPassthroughEnabled, proxyCacheServiceAgent, patchManagementEnabled, 
                patchManagementTimeout, out errorMessage);
            _logger.Debug($"Exit  <<< {GetType().FullName}.SetProxyCacheService(ip: {ip}, port: {port}, applianceId: {applianceId})");
        }

        private void ParseProxyFileCacheServiceAgentConfiguration(string proxyFileCacheServiceAgentConfiguration, out IPAddress ip, out int port, out string probeApplianceId)
        {
            // default values...
            ip = null;
            port = 15000;
            probeApplianceId = string.Empty;

            if (!string.IsNullOrEmpty(proxyFileCacheServiceAgentConfiguration))
            {
                // The regex is unanchored, so Match takes the first run of letters, digits,
                // underscores or dots as the host. IPAddress.TryParse leaves ip null when that
                // host is not a literal address.
                var match = Regex.Match(proxyFileCacheServiceAgentConfiguration,
                    @"(?<host>[\d\w.]+)(\:(?<port>\d*))?(@(?<applianceId>.*))?");

                if (match.Success)
                {
                    IPAddress.TryParse(match.Groups["host"].Value, out ip);

                    // TryParse sets port to 0 on failure, so an empty or non-numeric port group is
                    // reset to 15000 here.
                    if (!int.TryParse(match.Groups["port"].Value, out port))
                    {
                        port = 15000;
                    }

                    // Empty when there is no '@' part, since an unmatched group's Value is an
                    // empty string.
                    probeApplianceId = match.Groups["applianceId"].Value;
                }
            }
        }

        // when sisServerUrl is null or empty then changes will not happen and current config stays...
        private void SetSISServerUrl(string sisServerUrl)
        {
            _logger.Debug($"Enter >>> {GetType().FullName}.SetSISServerUrl(sisServerUrl: {sisServerUrl})");
            if (!string.IsNullOrEmpty(sisServerUrl))
            {
                string cacheBasePath;
                ulong cacheMaxSize;
                int cacheExpiryPeriod;
                string updateServerUrl;
                string currentSisServerUrl;
                string proxyUsernameAndPassword;
                string sisCredentialsPassthroughEnabled;
                string proxyCacheServiceAgent;
                bool patchManagementEnabled;
                int patchManagementTimeout;

                // The stored URL is read into currentSisServerUrl and discarded; the new
                // sisServerUrl is written with everything else as read.
                _administration.GetConfiguration(out cacheBasePath, out cacheMaxSize, out cacheExpiryPeriod, 
                    out updateServerUrl, out currentSisServerUrl, out proxyUsernameAndPassword, out sisCredentialsPassthroughEnabled, 
                    out proxyCacheServiceAgent, out patchManagementEnabled, out patchManagementTimeout);

                string errorMessage;
                _administration.SetConfiguration(cacheBasePath, cacheMaxSize, cacheExpiryPeriod, updateServerUrl, sisServerUrl, 
                    proxyUsernameAndPassword, sisCredentialsPassthroughEnabled, proxyCacheServiceAgent, patchManagementEnabled, 
                    patchManagementTimeout, out errorMessage);
            }
            _logger.Debug($"Exit  <<< {GetType().FullName}.SetSISServerUrl(sisServerUrl: {sisServerUrl})");
        }

        /// <summary>
        /// Maps profile flags onto the administration's patch management fields and writes the
        /// configuration only when either field differs from the stored value.
        /// </summary>
        private void ProcessProbeParameters(PatchProfile profile)
        {
            _logger.Debug($"Enter >>> {GetType().FullName}.ProcessProbeParameters");
            string cacheBasePath;
            ulong cacheMaxSize;
            int cacheExpiryPeriod;
            string updateServerUrl;
            string sisServerUrl;
            string proxyUsernameAndPassword;
            string sisCredentialsPassthroughEnabled;
            string proxyCacheServiceAgent;
            bool currentPatchManagementEnabled;
            int currentPatchManagementTimeout;

            _administration.GetConfiguration(out cacheBasePath, out cacheMaxSize, out cacheExpiryPeriod,
                out updateServerUrl, out sisServerUrl, out proxyUsernameAndPassword, out sisCredentialsPassthroughEnabled,
                out proxyCacheServiceAgent, out currentPatchManagementEnabled, out currentPatchManagementTimeout);

            // Enabled is true unless the profile turns patch management on without allowing proxy
            // cache bypass; the timeout is the bypass timeout only when patch management is on.
            // E.g. PatchManagementEnabled true, CanBypassProxyCache false and timeout 30 give
            // false and 30, while PatchManagementEnabled false gives true and 0.
            var patchManagementEnabled = !profile.PatchManagementEnabled || profile.CanBypassProxyCache;
            var patchManagementTimeout = profile.PatchManagementEnabled ? profile.BypassProxyCacheServiceTimeoutSeconds : 0;

            if ((currentPatchManagementEnabled != patchManagementEnabled) || 
                (currentPatchManagementTimeout != patchManagementTimeout))
            {
                string errorMessage;
                _administration.SetConfiguration(cacheBasePath, cacheMaxSize, cacheExpiryPeriod, updateServerUrl, sisServerUrl,
                    proxyUsernameAndPassword, sisCredentialsPassthroughEnabled, proxyCacheServiceAgent, patchManagementEnabled,
                    patchManagementTimeout, out errorMessage);

                // A SetConfiguration error is only logged, not thrown, so Pme.SetPatchProfile
                // still goes on to ProcessPmeParameters.
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    _logger.Error($"ProcessProbeParameters => error in SetConfiguration: {errorMessage}");
                }
            }
            _logger.Debug($"Exit  <<< {GetType().FullName}.ProcessProbeParameters");
        }

        /// <summary>
        /// Maps the profile's DetectionMethod to a DetectionMode and saves the PME configuration
        /// only when the mode changes; a null or empty DetectionMethod leaves the configuration
        /// untouched.
        /// </summary>
        private void ProcessPmeParameters(PatchProfile profile)
        {
            _logger.Debug($"Enter >>> {GetType().FullName}.ProcessPmeParameters");
            if (!string.IsNullOrEmpty(profile.DetectionMethod))
            {
                DetectionMode detectionMode;
                // Matching ignores case through ToLowerInvariant: 'Offline' gives Offline,
                // 'HYBRID' gives Hybrid, and any other text gives Online.
                switch (profile.DetectionMethod.ToLowerInvariant())
                {
                    case NCentralDetectionMode_Offline:
                        detectionMode = DetectionMode.Offline;
                        break;
                    case NCentralDetectionMode_Hybrid:
                        detectionMode = DetectionMode.Hybrid;
                        break;
                    default:
                        detectionMode = DetectionMode.Online;
                        break;
                }

                // Read, modify, save: every other configuration field is saved back as it was
                // read.
                var pmeConfig = _pmeConfigProvider.ReadConfiguration();
                if (pmeConfig.DetectionMode != detectionMode)
                {
                    _logger.Info($"{FullClassName}.ProcessPmeParameters => Switching 'OfflineScan' configuration to: {detectionMode}");
                    pmeConfig.DetectionMode = detectionMode;
                    _pmeConfigProvider.SaveConfiguration(pmeConfig);
                }
            }
            _logger.Debug($"Exit  <<< {GetType().FullName}.ProcessPmeParameters");
        }

        /// <summary>
        /// Builds one info line with the PME version and the file versions of the request handler
        /// agent, the file cache service agent and wuaueng.dll. An exception stops appending where
        /// it occurred and is swallowed, and whatever was appended so far is still logged.
        /// </summary>
        private void LogComponentVersions()
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                PmeConfig pmeConfig = _pmeConfigProvider.ReadConfiguration();
                sb.Append($"PME {pmeConfig.Version}, ");

                // These relative paths resolve against the process's current directory.
                sb.Append("Request Handler Agent " + GetFileVersion(Path.Combine("..\\RequestHandlerAgent", "RequestHandlerAgent.exe")) + ", ");

                sb.Append("File Cache Service Agent " + GetFileVersion(Path.Combine("..\\FileCacheServiceAgent", "FileCacheServiceAgent.exe")) + ", ");

                // SysNative lets a 32-bit process on 64-bit Windows reach the real System32 folder
                // instead of the redirected one; where the path does not exist, GetFileVersion
                // returns '???'.
                sb.Append("WUA " + GetFileVersion(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"SysNative", "wuaueng.dll")));
            }
            catch
            {
            }

            _logger.Info(sb.ToString());
        }

        /// <summary>
        /// Formats the product version parts as 'major.minor.build.private'. When the file cannot
        /// be read it logs at info level and returns '???'.
        /// </summary>
        private string GetFileVersion(string fileName)
        {
            try
            {
                FileVersionInfo fileVersionInformation = FileVersionInfo.GetVersionInfo(fileName);
                return $"{fileVersionInformation.ProductMajorPart}.{fileVersionInformation.ProductMinorPart}.{fileVersionInformation.ProductBuildPart}.{fileVersionInformation.ProductPrivatePart}";
            }
            catch (Exception e)
            {
                _logger.Info("Error when getting version of file " + fileName, e);
                return "???";
            }
        }

        /// <summary>
        /// Names the host agent by probing known executables in order: winagent.exe under Program
        /// Files gives 'RMM', then agent.exe in the bin folder of the N-central working directory
        /// gives 'N-central', otherwise 'Unknown'.
        /// </summary>
        private string GetHostApplication()
        {
            // On 64-bit Windows the x86 Program Files folder is checked; otherwise the plain
            // Program Files folder is used.
            var pathToRmm = Path.Combine(Environment.GetFolderPath(Environment.Is64BitOperatingSystem ? Environment.SpecialFolder.ProgramFilesX86 : Environment.SpecialFolder.ProgramFiles),
                "Advanced Monitoring Agent", "winagent.exe");

            if (File.Exists(pathToRmm))
            {
                return "RMM";
            }

            if (File.Exists(Path.Combine(_applianceConfigProvider.GetNcentralWorkingDir(), "bin", "agent.exe")))
            {
                return "N-central";
            }

            return "Unknown";
        }
    }
}
