/*
 * Runs a patch scan by calling each configured data provider in priority order and merging their
 * output into one StartScanResult. GetData first fixes the detection mode in a shared
 * DataProviderContext, then gives that context to each provider. A failure in one provider becomes
 * a ScanError and the loop moves on to the next provider. Each provider's raw objects are turned
 * into MetadataRow field dictionaries by MapFields, using the field list the workflow
 * configuration gives for that provider's name. Third-party provider failures are left out of the
 * errors when the caller's parameters turn third-party patching off.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using MspPlatform.Common.Configuration;
using MspPlatform.Contracts.Logging;
using PME.Contracts.Common;
using PME.Contracts.QueryManager;
using PME.Contracts.QueryManager.DataProviders;
using PME.Contracts.QueryManager.WorkflowConfiguration;
using PME.Core.Configuration;
using PME.Core.Logging;
using PME.Core.PmeGlobalConfiguration;
using PME.QueryManager.Utilities;

namespace PME.QueryManager.DataProviders
{
    public class DataProvidersManager : IDataProvidersManager
    {
        private readonly IMspLog _logger;
        private readonly IWorkflowConfigurationProvider _workflowConfigurationProvider;
        private readonly IPmeConfigProvider _pmeConfigProvider;
        private readonly IPmeGlobalConfigurationRepositoryProvider _pmeGlobalConfigurationRepositoryProvider;

        private const string ClassName = nameof(DataProvidersManager);

        public DataProvidersManager(
            IMspLogT<MspLogTypePmeQueryManager> logger, 
            IWorkflowConfigurationProvider workflowConfigurationProvider,
            IPmeConfigProvider pmeConfigProvider,
            IPmeGlobalConfigurationRepositoryProvider pmeGlobalConfigurationRepositoryProvider)
        {
            _logger = logger;
            _workflowConfigurationProvider = workflowConfigurationProvider;
            _pmeConfigProvider = pmeConfigProvider;
            _pmeGlobalConfigurationRepositoryProvider = pmeGlobalConfigurationRepositoryProvider;
        }

        /// <summary>
        /// Returns partial data instead of throwing. Errors from any provider are recorded and the
        /// loop continues, so later providers still run after an earlier one fails.
        /// </summary>
        public StartScanResult GetData(System.Threading.CancellationToken cancellationToken, Dictionary<string, object> parameters)
        {
            _logger.Trace($"{nameof(DataProvidersManager)}.{nameof(GetData)} " +
                          $"=============================================================================================");
            _logger.Trace($"{nameof(DataProvidersManager)}.{nameof(GetData)} " +
                          $"===============================>>>>> Start scan <<<<<========================================");

            var context = new DataProviderContext(cancellationToken);

            // The mode is set once, before the loop, so every provider reads the same value from
            // the shared context.
            context.DetectionMode = GetDetectionMode();

            _logger.Trace($"{ClassName}.{nameof(GetData)} => Patch Detection Mode = {context.DetectionMode}");

            // Data and Errors are taken from the context, while Warnings and Messages are new
            // lists that only this method fills.
            var result = new StartScanResult
            {
                StartTime = DateTime.Now,
                Data = context.Data,
                Errors = context.Errors,
                Warnings = new List<ScanError>(),
                Messages = new List<string>(),
            };

            // Providers are sorted by ascending Priority, so a provider with Priority 1 runs
            // before one with Priority 5.
            foreach (var dataProvider in _workflowConfigurationProvider.GetDataProviders(parameters).OrderBy(x => x.Priority))
            {
                // Cancellation is only checked between providers, not while one is running. The
                // early return leaves EndTime unset.
                if (context.CancellationToken.IsCancellationRequested)
                {
                    _logger.Warn($"{nameof(DataProvidersManager)}.{nameof(GetData)} => cancellation requested. Returning data.");
                    return result;
                }

                _logger.Info($"{nameof(DataProvidersManager)}.{nameof(GetData)} => Gathering data by data provider " +
                             $"***** [{dataProvider.Name}] *****");

                DataProviderResult providerResult = null;
                var stopwatch = new Stopwatch();
                stopwatch.Start();

                try
                {
                    providerResult = dataProvider.GetResult(context);
                    // Warnings and messages are only copied when GetResult returns normally; a
                    // provider that throws contributes none.
                    FillWarningsFromDataProviderResult(result, providerResult, dataProvider.Name);
                    FillMessagesFromDataProviderResult(result, providerResult);
                }
                catch (OperationCanceledException ex)
                {
                    _logger.Warn($"{nameof(DataProvidersManager)}.{nameof(GetData)} => Getting data from [{dataProvider.Name}] was canceled");
                    // A cancelled provider is always recorded as an error, even for the
                    // third-party provider with patching disabled, because only the two later
                    // catch blocks check for suppression.
                    result.Errors.Add(new ScanError
                    {
                        Timestamp = DateTime.UtcNow,
                        Text = $"Error in {dataProvider.Name}: {ex.Message}",
                        Context = dataProvider.Name
                    });
                }
                catch (PmeException ex)
                {
                    _logger.Error($"{ClassName}.{nameof(GetData)} => Exception when getting data " +
                                  $"from [{dataProvider.Name}], ex: {ex}", ex);

                    // A suppressed failure is still logged as an error above; it is only left out
                    // of result.Errors.
                    if(ThirdPartyDataProviderErrorHasToBeSuppressed(parameters, dataProvider))
                    {
                        _logger.Warn("IsThirdPartyPatchingEnabled => false. Suppressing Errors thrown by ThirdPartyDataProvider.");
                    }
                    else
                    {
                        result.Errors.Add(new ScanError
                        {
                            Timestamp = DateTime.UtcNow,
                            Text = $"[{ex.PmeCode}] {ex.Message}",
                            Context = dataProvider.Name
                        });
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error($"{ClassName}.{nameof(GetData)} => Exception when getting data " +
                                  $"from [{dataProvider.Name}], ex: {ex}", ex);

                    if (ThirdPartyDataProviderErrorHasToBeSuppressed(parameters, dataProvider))
                    {
                        _logger.Warn("IsThirdPartyPatchingEnabled => false. Suppressing Errors thrown by ThirdPartyDataProvider.");
                    }
                    else
                    {
                        result.Errors.Add(new ScanError
                        {
                            Timestamp = DateTime.UtcNow,
                            Text = $"[PME900] Error in {dataProvider.Name}: {ex.Message}",
                            Context = dataProvider.Name
                        });
                    }
                }
                finally
                {
                    stopwatch.Stop();
                }

                // After a caught exception providerResult is still null. These defaults let the
                // Count() log call and MapFields run safely, adding zero rows for that provider.
                if (providerResult == null)
                {
                    providerResult = new DataProviderResult();
                }

                if (providerResult.Data == null)
                {
                    providerResult.Data = Enumerable.Empty<object>();
                }

                if (providerResult.Warnings == null)
                {
                    providerResult.Warnings = Enumerable.Empty<string>();
                }

                _logger.Trace($"{ClassName}.{nameof(GetData)} => Gathering data by data provider " +
                              $"[{dataProvider.Name}] finished, " +
                              $"found {providerResult.Data.Count()} items. " +
                              $"Time elapsed: {stopwatch.Elapsed:hh\\:mm\\:ss}");

                // Rows are mapped with the provider's own Name, which selects the field
                // configuration and becomes each row's Source.
                result.Data.AddRange(MapFields(dataProvider.Name, providerResult.Data, parameters));

                _logger.Trace($"{nameof(DataProvidersManager)}.{nameof(GetData)} => ----------");
            }

            result.EndTime = DateTime.Now;

            _logger.Trace($"{ClassName}.{nameof(GetData)} ==========>>>>> Gathering data finished. Found {result.Data.Count()} items. <<<<<==========");

            return result;
        }

        /// <summary>
        /// True only when the provider is the ThirdPartyDataProvider type and the parameter holds a
        /// boxed bool false. A string "false" or a missing key does not suppress.
        /// </summary>
        static bool ThirdPartyDataProviderErrorHasToBeSuppressed(Dictionary<string, object> parameters, IDataProvider dataProvider)
        {
            return
                parameters != null &&
                dataProvider is PME.QueryManager.DataProviders.ThirdPartyDataProvider.ThirdPartyDataProvider &&
                parameters.ContainsKey("IsThirdPartyPatchingEnabled") &&
                parameters["IsThirdPartyPatchingEnabled"].Equals(false);
        }

        private DetectionMode GetDetectionMode()
        {
            PmeConfig pmeConfiguration = _pmeConfigProvider.ReadConfiguration();

            // The global ForcedHybridScan feature overrides the locally configured mode. When it
            // is enabled, the result is Hybrid whatever PmeConfig.DetectionMode says.
            return _pmeGlobalConfigurationRepositoryProvider.GetData().IsFeatureEnabled(PmeGlobalConfiguration.ForcedHybridScan, pmeConfiguration)
                ? DetectionMode.Hybrid
                : pmeConfiguration.DetectionMode;
        }

        /// <summary>
        /// Builds one MetadataRow per record. Each configured field either takes its StaticValue or
        /// reads a public property named by the field's Source from the record's runtime type. For
        /// example, a field with Name "Title" and Source "Title" applied to a WmiMetadataRow stores
        /// that row's computed Title under the key "Title".
        /// </summary>
        private IEnumerable<MetadataRow> MapFields(string dataProviderName, IEnumerable<object> dataProviderResult, Dictionary<string, object> parameters)
        {
            var list = new List<MetadataRow>();

            var dataProviderFields = _workflowConfigurationProvider.GetDataProviderFields(dataProviderName);

            // An empty field list only logs a warning. Each record still yields a row, with Source
            // set and an empty Fields dictionary.
            if (!dataProviderFields.Any())
            {
                _logger.Warn($"{nameof(DataProvidersManager)}.{nameof(MapFields)} => empty fields collection for data provider [{dataProviderName}]. Nothing can be mapped.");
            }

            var rowCounter = 0;
            var fieldCounter = 0;

            foreach (var recordObject in dataProviderResult)
            {
                try
                {
                    var t = recordObject.GetType();

                    var metadataRow = new MetadataRow();

                    metadataRow.Source = dataProviderName;
                    metadataRow.Fields = new Dictionary<string, object>();

                    fieldCounter = 0;

                    foreach (DataProviderConfigurationField fieldElement in dataProviderFields)
                    {
                        // A non-null StaticValue takes precedence, so the record's properties are
                        // never read for that field.
                        if (fieldElement.StaticValue != null)
                        {
                            metadataRow.Fields.Add(fieldElement.Name, fieldElement.StaticValue);
                            fieldCounter++;
                            continue;
                        }

                        // The property is looked up by exact name on the record's runtime type. A
                        // missing property leaves the field out of the row but still counts it.
                        var pi = t.GetProperty(fieldElement.Source);

                        if (pi != null)
                            metadataRow.Fields.Add(fieldElement.Name, pi.GetValue(recordObject));
                        else
                            _logger.Warn($"{nameof(DataProvidersManager)}.{nameof(MapFields)} => couldn't map field '{fieldElement.Name}/{fieldElement.Source}' of '{dataProviderName}'");

                        fieldCounter++;
                    }

                    // Fields.Add throws on a duplicate field Name. That exception is caught below,
                    // and the whole row is dropped rather than added.
                    list.Add(metadataRow);

                    rowCounter++;
                }
                catch (Exception ex)
                {
                    // rowCounter is the number of rows mapped successfully so far, and
                    // fieldCounter is the number of fields handled in the failing row.
                    _logger.Error($"{ClassName}.{nameof(MapFields)} => error in mapping fields [{rowCounter}/{fieldCounter}]", ex);
                }
            }

            return list;
        }

        /// <summary>
        /// Each provider warning string becomes a ScanError, with the provider name as its context.
        /// </summary>
        private void FillWarningsFromDataProviderResult(StartScanResult startScanResult, DataProviderResult providerResult, string dataProviderName)
        {
            if (providerResult.Warnings != null)
            {
                foreach (var warning in providerResult.Warnings)
                {
                    startScanResult.Warnings.Add(new ScanError
                    {
                        Timestamp = DateTime.UtcNow,
                        Text = warning,
                        Context = dataProviderName
                    });
                }
            }
        }

        private void FillMessagesFromDataProviderResult(StartScanResult startScanResult, DataProviderResult providerResult)
        {
            if (providerResult.Messages != null)
            {
                foreach (var message in providerResult.Messages)
                {
                    startScanResult.Messages.Add(message);
                }
            }
        }
    }
}
