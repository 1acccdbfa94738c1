/*
 * Builds the Castle Windsor container the action-manager tests resolve from: the base PmeContainer
 * plus the components the delegator, the handler resolver and the handlers need. Components
 * registered without a lifestyle take Windsor's default singleton lifestyle, so one instance is
 * shared per container, while those marked transient give a new instance on each Resolve. The
 * tests here each create and dispose their own container, so no singleton outlives a test.
 */
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using FileCacheServiceAgent.Administration.Client;
using MspPlatform.Common.Utility;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.FileCacheServiceAgent;
using MspPlatform.Contracts.Logging;
using MspPlatform.Logging;
using PME.ActionManager.ActionDelegator;
using PME.ActionManager.ActionHandlers.DefenderDefinitionUpdateActionHandler;
using PME.ActionManager.ActionHandlers.FeatureUpdateActionHandler;
using PME.ActionManager.ActionHandlers.FeatureUpdateActionHandler.Util;
using PME.ActionManager.ActionHandlers.MseDefinitionUpdateActionHandler;
using PME.ActionManager.Utils;
using PME.Contracts.ActionManager.ActionDelegator;
using PME.Contracts.QueryManager.DataProviders.ThirdPartyDataProvider;
using PME.Contracts.Wmi;
using PME.Core.ActionPersistanceProvider;
using PME.Core.CachedMetadataProvider;
using PME.Core.FeatureUpdateUtils;
using PME.Core.Logging;
using PME.Core.PatchPrerequisites;
using PME.Core.PmeGlobalConfiguration;
using PME.Core.ThirdParty;
using PME.Core.Wmi;
using PME.QueryManager.Aggregators.FeatureUpdatesAggregator;

namespace PME.Tests.ActionManager
{
    /// <summary>
    /// PmeContainer with the registrations of PmeRpcServerApiWrapper (006) that the action manager
    /// and its handlers resolve, copied as they are there.
    /// </summary>
    internal static class ActionManagerContainer
    {
        /// <summary>
        /// Registrations go onto the container PmeContainer.Create returns; Windsor wires
        /// dependencies at Resolve time, so their order here doesn't matter.
        /// </summary>
        public static WindsorContainer Create()
        {
            var container = PmeContainer.Create();
            container.Register(Component.For<IAdministration>().ImplementedBy<Administration>());
            container.Register(Component.For<IDismUtility>().ImplementedBy<DismUtility>());
            container.Register(Component.For<IManagementObjectSearcherProxy>().ImplementedBy<ManagementObjectSearcherProxy>().LifestyleTransient());
            container.Register(Component.For<IThirdPartyPatchWrapper>().ImplementedBy<ThirdPartyPatchWrapper>().LifestyleTransient());
            container.Register(Component.For<IPatchPrerequisiteWrapper>().ImplementedBy<PatchPrerequisiteWrapper>().LifestyleTransient());
            container.Register(Component.For<IPatchPrerequisitePersistenceWrapper>().ImplementedBy<PatchPrerequisitePersistenceWrapper>().LifestyleTransient());
            container.Register(Component.For<IWindowsUpdateClientDetector>().ImplementedBy<WindowsUpdateClientDetector>().LifestyleTransient());
            container.Register(Component.For<IPmeGlobalConfigurationRepositoryProvider>().ImplementedBy<PmeGlobalConfigurationRepositoryProvider>().LifestyleTransient());
            // A singleton here; the resolver test takes it from the container to build its own
            // resolver.
            container.Register(Component.For<IMspLogT<MspLogTypePmeActionManager>>().ImplementedBy<MspLogT<MspLogTypePmeActionManager>>());
            // The resolver's configuration comes from this provider; the resolver test bypasses it
            // by passing its own configuration object.
            container.Register(Component.For<IActionHandlerResolverConfigurationProvider>().ImplementedBy<ActionHandlerResolverConfigurationProvider>());
            // A singleton, so components in one container share one resolver and the handler
            // objects it hands out.
            container.Register(Component.For<IActionHandlerResolver>().ImplementedBy<ActionHandlerResolver>());
            // Transient, so each Resolve gets a fresh delegator over the shared singletons.
            container.Register(Component.For<IActionDelegator>().ImplementedBy<ActionDelegator>().LifestyleTransient());
            container.Register(Component.For<ICachedMetadataProvider>().ImplementedBy<CachedMetadataProvider>().LifestyleTransient());
            container.Register(Component.For<IActionPersistenceProvider>().ImplementedBy<ActionPersistenceProvider>().LifestyleTransient());
            // These two are registered as their own classes, so the decryptor is resolved by class
            // rather than by an interface.
            container.Register(Component.For<FeatureUpdatesEsdFileKeyRepositoryProvider>().LifestyleTransient());
            container.Register(Component.For<EsdDecryptor>().LifestyleTransient());
            container.Register(Component.For<IFeatureUpdateWorkflowProvider>().ImplementedBy<FeatureUpdateWorkflowProvider>().LifestyleTransient());
            container.Register(Component.For<ICleanupTaskRegistrator>().ImplementedBy<CleanupTaskRegistrator>());
            container.Register(Component.For<IDefenderDefinitionUpdateInstaller>().ImplementedBy<DefenderDefinitionUpdateInstaller>());
            container.Register(Component.For<IMseDefinitionUpdateInstaller>().ImplementedBy<MseDefinitionUpdateInstaller>());
            container.Register(Component.For<IFeatureUpdateInstallationFlagProvider>().ImplementedBy<FeatureUpdateInstallationFlagProvider>());
            return container;
        }
    }
}
