/*
 * Hosts the PME JSON-RPC entry point behind a remoting boundary. Execute takes a JSON string,
 * deserializes it into a JsonRpc20Request, passes it to a PmeRpcServerApi resolved from a shared
 * Castle Windsor container, and serializes the response back to JSON. The container is static and
 * reference-counted: InitContainer builds it on first use and counts each user, and
 * ReleaseContainer, called from Execute's finally block, disposes it when the count returns to
 * zero. Before dispatching, Execute makes sure the archive and persistence folders exist. Stop
 * reuses Execute with a fixed stop-all request.
 */
using System;
using System.IO;
using System.Net;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using PME.ActionManager;
using PME.ActionManager.ActionDelegator;
using PME.ActionManager.ActionHandlers.DefenderDefinitionUpdateActionHandler;
using PME.ActionManager.ActionHandlers.FeatureUpdateActionHandler;
using PME.ActionManager.ActionHandlers.FeatureUpdateActionHandler.Util;
using PME.ActionManager.ActionHandlers.MseDefinitionUpdateActionHandler;
using PME.ActionManager.Utils;
using PME.Adapter;
using PME.Contracts.ActionManager.ActionDelegator;
using PME.Contracts.Common;
using PME.Contracts.Ncentral;
using PME.Contracts.Wmi;
using PME.Core.ActionPersistanceProvider;
using PME.Core.CachedMetadataProvider;
using PME.Core.Configuration;
using PME.Core.FeatureUpdateUtils;
using PME.Core.Logging;
using PME.Core.Maintenance;
using PME.Core.Ncentral;
using PME.Core.PatchPrerequisites;
using PME.Core.PersistenceProviders.InstallationInfoPersistenceProvider;
using PME.Core.PmeGlobalConfiguration;
using PME.Core.PmeSetup;
using PME.Core.ProcessWrapper;
using PME.Core.RepositoryProviders.OomTroubleMakerPatternProvider;
using PME.Core.ThirdParty;
using PME.Core.Troubleshooting;
using PME.Core.Wmi;
using PME.Core.Wua;
using PME.Core.WsusProductsLookup;
using PME.QueryManager;
using PME.QueryManager.Aggregators;
using PME.QueryManager.Aggregators.FeatureUpdatesAggregator;
using PME.QueryManager.Aggregators.WuaFeatureUpdatesAggregator;
using PME.QueryManager.Cve;
using PME.QueryManager.DataProviders;
using PME.QueryManager.DataProviders.CumulativeUpdatesDataProvider;
using PME.QueryManager.DataProviders.SecurityOnlyUpdatesProvider;
using PME.QueryManager.DataProviders.ThirdPartyDataProvider;
using PME.QueryManager.Filters;
using PME.QueryManager.Filters.PatchDirectivesFilter;
using PME.QueryManager.Filters.SupersededSecurityOnlyUpdatesFilter;
using PME.QueryManager.RepositoryProviders;
using PME.QueryManager.WorkflowConfiguration;
using PME.QueryManager.WuaOffline;
using System.IO.Abstractions;
using FileCacheServiceAgent.Administration.Client;
using FileCacheServiceAgent.Interface.Client;
using MspPlatform.Common.Utility;
using MspPlatform.Common.RegistryTools;
using MspPlatform.Contracts.Common.RegistryTools;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.ExtProcess;
using MspPlatform.Contracts.FileCacheServiceAgent;
using MspPlatform.Contracts.Logging;
using MspPlatform.Contracts.Rpc;
using MspPlatform.ExtProcessWrapper;
using MspPlatform.Logging;
using MspPlatform.Perun.PerunClient;
using MspPlatform.Perun.PerunClient.Model;
using Newtonsoft.Json;
using Constants = PME.Core.Constants;
using PME.Contracts.QueryManager;
using PME.Contracts.QueryManager.Aggregators;
using PME.Contracts.QueryManager.DataProviders;
using PME.Contracts.QueryManager.DataProviders.ThirdPartyDataProvider;
using PME.Contracts.QueryManager.Filters;
using PME.Contracts.QueryManager.Filters.SupersededSecurityOnlyUpdatesFilter;
using PME.Contracts.QueryManager.WorkflowConfiguration;
using PME.Core;
using PME.Core.PatchPrerequisites.Objects;
namespace PME.RpcServerApiWrapper
{
/// <summary>
/// Derives from MarshalByRefObject so callers in another application domain get a proxy and the
/// calls run here; instances hold no state of their own, because the container and its counter are
/// static and shared by every instance.
/// </summary>
public class PmeRpcServerApiWrapper : MarshalByRefObject, IRpcServerApiWrapper
{
/// <summary>
/// WARNING: It seems that this locking mechanism does not work in case of appdomains.
/// </summary>
static readonly object _containerLock = "containerLock";
/// <summary>
/// Null whenever no call is in progress, because ReleaseContainer disposes and clears it when the
/// last user leaves; the next call then rebuilds it from scratch.
/// </summary>
static IWindsorContainer _container;
/// <summary>
/// Number of calls currently holding the container, read and changed only under _containerLock.
/// Example: two overlapping calls take it from 0 to 1 to 2; the first to finish brings it to 1 and
/// the container survives; the second brings it to 0 and disposes it.
/// </summary>
static int _numberOfContainerUsers = 0;

/// <summary>
/// Initializes PmeRpcServerApi. Returns already initialized if container exists.
/// </summary>
/// <returns></returns>
private static PmeRpcServerApi InitContainer()
{
// Sets the process-wide protocols for outgoing ServicePointManager connections to TLS 1.1 and 1.2;
// the assignment replaces any earlier value rather than adding to it, and it runs on every call,
// outside the lock.
ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

// Creation, registration, the counter increment and the resolve all happen under one lock, so a
// concurrent ReleaseContainer cannot dispose the container between building it and resolving from
// it.
lock (_containerLock)
{
// Registration runs only when no container exists, so each new container receives the component
// set once and later callers reuse it.
if (_container == null)
{
// Components registered without LifestyleTransient use Windsor's default singleton lifestyle, so
// one instance is shared by all concurrent calls until the container is disposed; transient ones
// are created anew for each resolve.
_container = new WindsorContainer();

//API object must be always singleton
_container.Register(Component.For<PmeRpcServerApi>());

// QueryManager - API method handling scans in PME
_container.Register(Component.For<IAdapter>().ImplementedBy<PME.Adapter.Adapter>().LifestyleTransient());
// This unqualified IProgram and the fully qualified ActionManager IProgram below are separate
// services, so the scan program and the installation program are registered side by side.
_container.Register(Component.For<IProgram>().ImplementedBy<PME.QueryManager.Program>().LifestyleTransient());

// ActionManager - API method handling patch installations in PME
_container.Register(Component.For<PME.Contracts.ActionManager.IProgram>().ImplementedBy<PME.ActionManager.Program>().LifestyleTransient());

// Prepare objects to be able to resolve Command_Workflow
_container.Register(Component.For<IWorkflowConfigurationProvider>().ImplementedBy<WorkflowConfigurationProvider>().LifestyleTransient());
_container.Register(Component.For<IDataProvidersManager>().ImplementedBy<DataProvidersManager>().LifestyleTransient());
_container.Register(Component.For<IAggregatorsManager>().ImplementedBy<AggregatorsManager>().LifestyleTransient());
_container.Register(Component.For<IFiltersManager>().ImplementedBy<FiltersManager>().LifestyleTransient());

// Util objects
_container.Register(Component.For<IOsUtility>().ImplementedBy<OsUtility>());
_container.Register(Component.For<IDownloadUtility>().ImplementedBy<DownloadUtility>());
_container.Register(Component.For<IRegistryUtility>().ImplementedBy<RegistryUtility>());
_container.Register(Component.For<IRegistryEntryUtils>().ImplementedBy<RegistryEntryUtils>());
_container.Register(Component.For<IWsusProductsLookup>().ImplementedBy<WsusProductsLookup>());
_container.Register(Component.For<IUpdateService>().ImplementedBy<UpdateService>());
_container.Register(Component.For<ISendService>().ImplementedBy<SendService>());
_container.Register(Component.For<IAdministration>().ImplementedBy<Administration>());
_container.Register(Component.For<IServiceUtility>().ImplementedBy<MspPlatform.Common.Utility.ServiceUtility>());
_container.Register(Component.For<IWuaServiceWrapper>().ImplementedBy<WuaServiceWrapper>());
_container.Register(Component.For<IPmeSetupWrapper>().ImplementedBy<PmeSetupWrapper>());
_container.Register(Component.For<IProcessWrapper>().ImplementedBy<ProcessWrapper>());
_container.Register(Component.For<IFileIoUtility>().ImplementedBy<FileIoUtility>());
_container.Register(Component.For<IDismUtility>().ImplementedBy<DismUtility>());
// ExtProcess and the WMI searcher proxy are transient, so each component that depends on them gets
// its own instance instead of a shared singleton like the utilities above.
_container.Register(Component.For<IExtProcess>().ImplementedBy<ExtProcess>().LifestyleTransient());
_container.Register(Component.For<IManagementObjectSearcherProxy>().ImplementedBy<ManagementObjectSearcherProxy>().LifestyleTransient());
_container.Register(Component.For<ISecurityOnlyUpdatePatternProvider>().ImplementedBy<SecurityOnlyUpdatePatternProvider>().LifestyleTransient());
_container.Register(Component.For<ISecurityOnlyUpdatesRepositoryProvider>().ImplementedBy<SecurityOnlyUpdatesRepositoryProvider>().LifestyleTransient());
_container.Register(Component.For<ISecurityOnlyUpdateForDotNetPatternProvider>().ImplementedBy<SecurityOnlyUpdateForDotNetPatternProvider>().LifestyleTransient());
_container.Register(Component.For<IDotNetFrameworkRepositoryProvider>().ImplementedBy<DotNetFrameworkRepositoryProvider>().LifestyleTransient());
_container.Register(Component.For<IDotNetDetector>().ImplementedBy<DotNetDetector>().LifestyleTransient());
_container.Register(Component.For<ISupersedingSecurityUpdatesRepositoryProvider>().ImplementedBy<SupersedingSecurityUpdatesRepositoryProvider>().LifestyleTransient());
_container.Register(Component.For<IPreviewRollupForDotNetPatternProvider>().ImplementedBy<PreviewRollupForDotNetPatternProvider>().LifestyleTransient());
_container.Register(Component.For<IPreviewRollupPatternRepositoryProvider>().ImplementedBy<PreviewRollupPatternRepositoryProvider>().LifestyleTransient());
_container.Register(Component.For<IThirdPartyPatchWrapper>().ImplementedBy<ThirdPartyPatchWrapper>().LifestyleTransient());
_container.Register(Component.For<IPatchPrerequisiteWrapper>().ImplementedBy<PatchPrerequisiteWrapper>().LifestyleTransient());
_container.Register(Component.For<IPatchPrerequisitePersistenceWrapper>().ImplementedBy<PatchPrerequisitePersistenceWrapper>().LifestyleTransient());
_container.Register(Component.For<IWindowsUpdateClientDetector>().ImplementedBy<WindowsUpdateClientDetector>().LifestyleTransient());
_container.Register(Component.For<IOomTroubleMakerPatternProvider>().ImplementedBy<OomTroubleMakerPatternProvider>().LifestyleTransient());
_container.Register(Component.For<IFilterPatchDirectiveProvider>().ImplementedBy<FilterPatchDirectiveProvider>().LifestyleTransient());
// Unlike most neighbouring providers, these two feature-update metadata providers have no
// lifestyle set, so each is a singleton for the container's lifetime.
_container.Register(Component.For<IFeatureUpdatesMetadataRepositoryProvider>().ImplementedBy<FeatureUpdatesMetadataRepositoryProvider>());
_container.Register(Component.For<IFuGenericMetadataRepositoryProvider>().ImplementedBy<FuGenericMetadataRepositoryProvider>());
_container.Register(Component.For<IInstallationInfoPersistenceProvider>().ImplementedBy<InstallationInfoPersistenceProvider>().LifestyleTransient());
_container.Register(Component.For<ISsuRepositoryProvider>().ImplementedBy<SsuRepositoryProvider>().LifestyleTransient());
_container.Register(Component.For<IPmeConfigProvider>().ImplementedBy<PmeConfigProvider>().LifestyleTransient());
_container.Register(Component.For<IPmeGlobalConfigurationRepositoryProvider>().ImplementedBy<PmeGlobalConfigurationRepositoryProvider>().LifestyleTransient());

//Logging.
_container.Register(Component.For<IMspLogT<MspLogTypeDownloadUtility>>().ImplementedBy<MspLogT<MspLogTypeDownloadUtility>>());
// Each log type gets its own closed generic registration, so a component asking for IMspLogT of a
// given type receives the matching MspLogT singleton.
_container.Register(Component.For<IMspLogT<MspLogTypeExtProcess>>().ImplementedBy<MspLogT<MspLogTypeExtProcess>>());
_container.Register(Component.For<IMspLogT<MspLogTypePmeAdapter>>().ImplementedBy<MspLogT<MspLogTypePmeAdapter>>());
_container.Register(Component.For<IMspLogT<MspLogTypePmeQueryManager>>().ImplementedBy<MspLogT<MspLogTypePmeQueryManager>>());
_container.Register(Component.For<IMspLogT<MspLogTypePmeQueryManagerWorkflowConfiguration>>().ImplementedBy<MspLogT<MspLogTypePmeQueryManagerWorkflowConfiguration>>());
_container.Register(Component.For<IMspLogT<MspLogTypePmeRpcServerApi>>().ImplementedBy<MspLogT<MspLogTypePmeRpcServerApi>>());
_container.Register(Component.For<IMspLogT<MspLogTypeRegistryUtility>>().ImplementedBy<MspLogT<MspLogTypeRegistryUtility>>());
_container.Register(Component.For<IMspLogT<MspLogTypePmeActionManager>>().ImplementedBy<MspLogT<MspLogTypePmeActionManager>>());
_container.Register(Component.For<IMspLogT<MspLogTypePmeCore>>().ImplementedBy<MspLogT<MspLogTypePmeCore>>());
_container.Register(Component.For<IMspLogT<MspLogTypePmeMaintenance>>().ImplementedBy<MspLogT<MspLogTypePmeMaintenance>>());
_container.Register(Component.For<IMspLogT<MspLogTypePerun>>().ImplementedBy<MspLogT<MspLogTypePerun>>());
_container.Register(Component.For<IMspLog>().ImplementedBy<MspLogT<MspLogTypeBase>>());

// Resolving ActionManager
_container.Register(Component.For<IActionHandlerResolverConfigurationProvider>().ImplementedBy<ActionHandlerResolverConfigurationProvider>());
_container.Register(Component.For<IActionHandlerResolver>().ImplementedBy<ActionHandlerResolver>());
_container.Register(Component.For<IActionDelegator>().ImplementedBy<ActionDelegator>().LifestyleTransient());
_container.Register(Component.For<ICachedMetadataProvider>().ImplementedBy<CachedMetadataProvider>().LifestyleTransient());
_container.Register(Component.For<IActionPersistenceProvider>().ImplementedBy<ActionPersistenceProvider>().LifestyleTransient());
// Registered as concrete classes with no interface, so dependents must request these class types
// directly.
_container.Register(Component.For<FeatureUpdatesEsdFileKeyRepositoryProvider>().LifestyleTransient());
_container.Register(Component.For<EsdDecryptor>().LifestyleTransient());
_container.Register(Component.For<IFeatureUpdateWorkflowProvider>().ImplementedBy<FeatureUpdateWorkflowProvider>().LifestyleTransient());
_container.Register(Component.For<IFileSystem>().ImplementedBy<FileSystem>());
_container.Register(Component.For<ICleanupTaskRegistrator>().ImplementedBy<CleanupTaskRegistrator>());
_container.Register(Component.For<IDefenderDefinitionUpdateInstaller>().ImplementedBy<DefenderDefinitionUpdateInstaller>());
_container.Register(Component.For<IMseDefinitionUpdateInstaller>().ImplementedBy<MseDefinitionUpdateInstaller>());
_container.Register(Component.For<IFeatureUpdateInstallationFlagProvider>().ImplementedBy<FeatureUpdateInstallationFlagProvider>());
_container.Register(Component.For<ICumulativeUpdatesRepositoryProvider>().ImplementedBy<CumulativeUpdatesRepositoryProvider>());

// CVE Support
_container.Register(Component.For<ICveRepositoryProvider>().ImplementedBy<CveRepositoryProvider>());
_container.Register(Component.For<ICveManager>().ImplementedBy<CveManager>());

_container.Register(Component.For<IWuaProxy>().ImplementedBy<WuaProxy>().LifestyleTransient());
_container.Register(Component.For<IMaintenanceRunner>().ImplementedBy<MaintenanceRunner>());
_container.Register(Component.For<IPerunClient>().ImplementedBy<PerunClient>());
// Generic repository interfaces are registered once per type argument; the WuaOfflineMetadataRow
// and PatchPrerequisite closings each map to their own provider.
_container.Register(Component.For<IRepositoryProvider<WuaOfflineMetadataRow>>().ImplementedBy<WuaOfflineMetadataRepositoryProvider>());
_container.Register(Component.For<IWuaOfflineEngine>().ImplementedBy<WuaOfflineEngine>());
_container.Register(Component.For<IApplianceConfigProvider>().ImplementedBy<ApplianceConfigProvider>());

_container.Register(Component.For<IPmeTroubleshooter>().ImplementedBy<PmeTroubleshooter>());

_container.Register(Component.For<IRepositoryProvider<PatchPrerequisite>>().ImplementedBy<PatchPrerequisiteMetadataRepositoryProvider>());
_container.Register(Component.For<IFeatureUpdatesPatternRepositoryProvider>().ImplementedBy<FeatureUpdatesPatternRepositoryProvider>().LifestyleTransient());


// Registers the container as an instance of itself so that components can take IWindsorContainer
// as a dependency.
_container.Register(Component.For<IWindsorContainer>().Instance(_container));
}

// Register another user of the container.
_numberOfContainerUsers++;

// Resolves the singleton API object, so concurrent callers sharing one container receive the same
// PmeRpcServerApi instance.
return _container.Resolve<PmeRpcServerApi>();
}
}

/// <summary>
/// Must be paired with exactly one earlier InitContainer call, as Execute does in its finally
/// block; the counter alone decides when the container goes away.
/// </summary>
private static void ReleaseContainer()
{
lock (_containerLock)
{
_numberOfContainerUsers--;
if (_numberOfContainerUsers == 0 && _container != null)
{
// Disposing releases the singletons and the components the container tracks; clearing the field
// makes the next InitContainer build and register a new container.
_container.Dispose();
_container = null;
}
}
}

/// <summary>
/// API method invoked by client.
/// </summary>
/// <param name="request"></param>
/// <returns></returns>
public string Execute(string request)
{
// Acquired before the try, so the finally block releases only a container that was actually taken.
IRpcServerApi api = InitContainer();
JsonRpc20Response response;
try
{
// Runs on every call, so folders removed while the service was idle are recreated before the
// request is handled.
EnsurePMEDirectoriesExist();

// Malformed JSON throws here; the finally block still releases the container, and the exception
// reaches the caller with no response string.
JsonRpc20Request jsonRpcRequest = JsonConvert.DeserializeObject<JsonRpc20Request>(request);
// The JsonRpc20Response is kept so it can be serialized after the container has been released.
response = api.Execute(jsonRpcRequest);
}
finally
{
// Runs whether the request succeeds or throws, which keeps the user count balanced with
// InitContainer.
ReleaseContainer();
}

// Serialization happens after release, so it relies only on the response object, which is already
// complete.
return JsonConvert.SerializeObject(response);
}

/// <summary>
/// Both folders sit under the same data root; Directory.CreateDirectory also creates that root and
/// any other missing parent folders.
/// </summary>
private void EnsurePMEDirectoriesExist()
{
EnsureDirectoryExists(Path.Combine(Constants.PmeDataLocation, Constants.ArchivesDir));
EnsureDirectoryExists(Path.Combine(Constants.PmeDataLocation, Constants.PersistenceDir));
}

/// <summary>
/// Any failure to create the folder is swallowed, so the call goes on even if the directory is
/// still missing, and any later file access there raises its own error.
/// </summary>
private void EnsureDirectoryExists(string directory)
{
if (!Directory.Exists(directory))
{
try
{
Directory.CreateDirectory(directory);
}
catch { }
}
}

/// <summary>
/// This is used only in MSP 9.0, stop method does not exist and the plugin calls this one.
/// Meant for stopping running actions in this case
/// </summary>
public void Stop()
{
// Builds the stop-all request by hand with empty StopAllScansParameters, so it follows the same
// path as a client's JSON request.
var jsonRequest = new JsonRpc20Request(
"Pme.StopAllScansAndRemediationActions",
new StopAllScansParameters());
var request = JsonConvert.SerializeObject(jsonRequest);
// Going through Execute gives the stop request the same container, counter and directory setup as
// normal calls; the returned response string is discarded.
Execute(request);
}

/// <summary>
/// Returning null gives this remoting object an infinite lease, so the proxy held by the client
/// does not expire while it is idle.
/// </summary>
public override Object InitializeLifetimeService()
{
return null;
}
}
}
