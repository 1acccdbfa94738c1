/*
 * Chooses an adapter for each JSON-RPC request and passes the response to it. GetInternalAdapter
 * reads the ClientAdapter and ClientAdapterType parameters. An N-central name or legacy type gives
 * an NCentralAdapter. Any other type name is loaded by reflection once its assembly passes a
 * company trust check. With neither parameter set, it falls back to RmmAdapter. A new adapter is
 * built on every call.
 */
using System;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;
using MspPlatform.Contracts.Rpc;
using PME.Contracts.Common;
using PME.Core.ActionPersistanceProvider;
using PME.Core.Logging;

namespace PME.Adapter
{
    /// <summary>
    /// The adapter will delegate its functionality to the concrete adapter that is specified in the PME request.
    /// When no concrete adapter is specified in the request, it is using the RmmAdapter.
    /// </summary>
    public class Adapter : IAdapter
    {
        private readonly IMspLog _logger;
        private readonly IActionPersistenceProvider _actionPersistanceProvider;
        private readonly IFileIoUtility _fileIoUtility;
        private readonly IPmeTroubleshooter _pmeTroubleshooter;

        public Adapter(IMspLogT<MspLogTypePmeAdapter> logger, IActionPersistenceProvider actionPersistanceProvider,
            IFileIoUtility fileIoUtility, IPmeTroubleshooter pmeTroubleshooter)
        {
            _logger = logger;
            _actionPersistanceProvider = actionPersistanceProvider;
            _fileIoUtility = fileIoUtility;
            _pmeTroubleshooter = pmeTroubleshooter;
        }

        public JsonRpc20Response AdaptResponse(JsonRpc20Request request, JsonRpc20Response response)
        {
            var adapter = GetInternalAdapter(request);
            // A null adapter means the type could not be resolved or failed the trust check, so
            // the response is returned unchanged.
            if (adapter == null)
            {
                return response;
            }
            return adapter.AdaptResponse(request, response);
        }

        internal IAdapter GetInternalAdapter(JsonRpc20Request request)
        {
            var requestParams = request.GetParams();
            var clientAdapterName = string.Empty;
            var clientAdapterType = string.Empty;

            // The null-conditional calls leave both values empty when the request carries no
            // params.
            requestParams?.TryGetValue(Constants.ClientAdapterKey, out clientAdapterName);
            requestParams?.TryGetValue(Constants.ClientAdapterTypeKey, out clientAdapterType);

            // Both comparisons ignore case. Because the legacy type string is caught here, it
            // never reaches the reflection path below.
            if (string.Compare(clientAdapterName, Constants.NcentralAdapterName, true) == 0
                || string.Compare(clientAdapterType, Constants.NcentralLegacyAdapterType, true) == 0)
            {
                return new NCentralAdapter(_logger, _pmeTroubleshooter);
            }
            if (!string.IsNullOrEmpty(clientAdapterType))
            {
                var clientAdapterTypeName = requestParams[Constants.ClientAdapterTypeKey];
                // Type.GetType returns null when the type cannot be found, and it needs an
                // assembly-qualified name for types outside this assembly.
                var type = Type.GetType(clientAdapterTypeName);
                _logger.Debug($"Adapter.AdaptResponse => type: {type}");

                if (type == null || !_fileIoUtility.VerifyCompanyTrust(type.Assembly.Location))
                {
                    _logger.Error($"The assembly containing type \"{clientAdapterTypeName}\" doesn't have valid digital signature!");
                    return null;
                }

                IAdapter adapter;
                // Only the N-central type gets the troubleshooter. Other types are built with the
                // logger alone, and CreateInstance throws if the type has no matching constructor.
                if (clientAdapterTypeName.StartsWith("PME.Adapter.NCentralAdapter,", StringComparison.InvariantCultureIgnoreCase))
                {
                    adapter = (IAdapter)Activator.CreateInstance(type, _logger, _pmeTroubleshooter);
                }
                else
                {
                    adapter = (IAdapter)Activator.CreateInstance(type, _logger);
                }

                return adapter;
            }

            // Logs the parameter count, or "null" when the request has no params.
            _logger.DebugFormat("Adapter.AdaptResponse => using default Adapter. Params: {0}", requestParams == null ? "null" : requestParams.Count.ToString());
            return new RmmAdapter(_logger, _actionPersistanceProvider);
        }
    }
}
