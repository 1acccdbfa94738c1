/*
 * Builds a Castle Windsor container holding the services that the PME.Core and PME.QueryManager
 * tests resolve. Each Create call returns a new, independent container, so registrations and
 * singleton instances are never shared between tests. Services registered without a lifestyle get
 * Windsor's default singleton, one per container. The ones marked LifestyleTransient are built
 * anew on every resolve.
 */
using System.IO.Abstractions;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using FileCacheServiceAgent.Interface.Client;
using MspPlatform.Common.RegistryTools;
using MspPlatform.Common.Utility;
using MspPlatform.Contracts.Common.RegistryTools;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.ExtProcess;
using MspPlatform.Contracts.FileCacheServiceAgent;
using MspPlatform.Contracts.Logging;
using MspPlatform.ExtProcessWrapper;
using MspPlatform.Logging;
using PME.Contracts.Common;
using PME.Contracts.QueryManager.Filters.SupersededSecurityOnlyUpdatesFilter;
using PME.Core.Configuration;
using PME.Core.Logging;
using PME.Core.PatchPrerequisites;
using PME.Core.PatchPrerequisites.Objects;
using PME.Core.RepositoryProviders.OomTroubleMakerPatternProvider;
using PME.Core.WsusProductsLookup;
using PME.Core.Wua;
using PME.QueryManager.Aggregators.WuaFeatureUpdatesAggregator;
using PME.QueryManager.DataProviders.SecurityOnlyUpdatesProvider;
using PME.QueryManager.Filters.SupersededSecurityOnlyUpdatesFilter;
using PME.QueryManager.RepositoryProviders;
using PME.QueryManager.WuaOffline;

namespace PME.Tests
{
    /// <summary>
    /// The container of PmeRpcServerApiWrapper (006), with the registrations of the PME.Core and
    /// PME.QueryManager parts these tests use, copied as they are there.
    /// </summary>
    internal static class PmeContainer
    {
        /// <summary>
        /// Tests that wrap the returned container in using dispose it, which releases the
        /// components it created.
        /// </summary>
        public static WindsorContainer Create()
        {
            var container = new WindsorContainer();
            // No lifestyle is given, so Windsor's default singleton applies and every resolve
            // within this container returns the same OsUtility.
            container.Register(Component.For<IOsUtility>().ImplementedBy<OsUtility>());
            container.Register(Component.For<IDownloadUtility>().ImplementedBy<DownloadUtility>());
            container.Register(Component.For<IRegistryUtility>().ImplementedBy<RegistryUtility>());
            container.Register(Component.For<IRegistryEntryUtils>().ImplementedBy<RegistryEntryUtils>());
            container.Register(Component.For<IWsusProductsLookup>().ImplementedBy<WsusProductsLookup>());
            container.Register(Component.For<IUpdateService>().ImplementedBy<UpdateService>());
            container.Register(Component.For<IServiceUtility>().ImplementedBy<ServiceUtility>());
            container.Register(Component.For<IWuaServiceWrapper>().ImplementedBy<WuaServiceWrapper>());
            container.Register(Component.For<IFileIoUtility>().ImplementedBy<FileIoUtility>());
            // Transient, so each resolve gets its own ExtProcess instead of sharing one process
            // wrapper.
            container.Register(Component.For<IExtProcess>().ImplementedBy<ExtProcess>().LifestyleTransient());
            container.Register(Component.For<ISecurityOnlyUpdatePatternProvider>().ImplementedBy<SecurityOnlyUpdatePatternProvider>().LifestyleTransient());
            container.Register(Component.For<ISecurityOnlyUpdatesRepositoryProvider>().ImplementedBy<SecurityOnlyUpdatesRepositoryProvider>().LifestyleTransient());
            container.Register(Component.For<ISecurityOnlyUpdateForDotNetPatternProvider>().ImplementedBy<SecurityOnlyUpdateForDotNetPatternProvider>().LifestyleTransient());
            container.Register(Component.For<IDotNetFrameworkRepositoryProvider>().ImplementedBy<DotNetFrameworkRepositoryProvider>().LifestyleTransient());
            container.Register(Component.For<IDotNetDetector>().ImplementedBy<DotNetDetector>().LifestyleTransient());
            container.Register(Component.For<ISupersedingSecurityUpdatesRepositoryProvider>().ImplementedBy<SupersedingSecurityUpdatesRepositoryProvider>().LifestyleTransient());
            container.Register(Component.For<IPreviewRollupForDotNetPatternProvider>().ImplementedBy<PreviewRollupForDotNetPatternProvider>().LifestyleTransient());
            container.Register(Component.For<IPreviewRollupPatternRepositoryProvider>().ImplementedBy<PreviewRollupPatternRepositoryProvider>().LifestyleTransient());
            container.Register(Component.For<IOomTroubleMakerPatternProvider>().ImplementedBy<OomTroubleMakerPatternProvider>().LifestyleTransient());
            container.Register(Component.For<IPmeConfigProvider>().ImplementedBy<PmeConfigProvider>().LifestyleTransient());
            // IFileSystem from System.IO.Abstractions is mapped to FileSystem, which works on the
            // real disk.
            container.Register(Component.For<IFileSystem>().ImplementedBy<FileSystem>());
            container.Register(Component.For<IWuaProxy>().ImplementedBy<WuaProxy>().LifestyleTransient());
            // The generic repository provider interface is registered once per row type, so
            // resolving IRepositoryProvider<PatchPrerequisite> yields
            // PatchPrerequisiteMetadataRepositoryProvider.
            container.Register(Component.For<IRepositoryProvider<WuaOfflineMetadataRow>>().ImplementedBy<WuaOfflineMetadataRepositoryProvider>());
            container.Register(Component.For<IWuaOfflineEngine>().ImplementedBy<WuaOfflineEngine>());
            container.Register(Component.For<IRepositoryProvider<PatchPrerequisite>>().ImplementedBy<PatchPrerequisiteMetadataRepositoryProvider>());
            container.Register(Component.For<IFeatureUpdatesPatternRepositoryProvider>().ImplementedBy<FeatureUpdatesPatternRepositoryProvider>().LifestyleTransient());

            // Each log category is a separate closed generic service, so a component asking for
            // IMspLogT of a given type gets a logger of that category. Plain IMspLog maps to the
            // base category.
            container.Register(Component.For<IMspLogT<MspLogTypeDownloadUtility>>().ImplementedBy<MspLogT<MspLogTypeDownloadUtility>>());
            container.Register(Component.For<IMspLogT<MspLogTypeExtProcess>>().ImplementedBy<MspLogT<MspLogTypeExtProcess>>());
            container.Register(Component.For<IMspLogT<MspLogTypePmeQueryManager>>().ImplementedBy<MspLogT<MspLogTypePmeQueryManager>>());
            container.Register(Component.For<IMspLogT<MspLogTypePmeQueryManagerWorkflowConfiguration>>().ImplementedBy<MspLogT<MspLogTypePmeQueryManagerWorkflowConfiguration>>());
            container.Register(Component.For<IMspLogT<MspLogTypePmeMaintenance>>().ImplementedBy<MspLogT<MspLogTypePmeMaintenance>>());
            container.Register(Component.For<IMspLog>().ImplementedBy<MspLogT<MspLogTypeBase>>());

            // Registered as a ready instance, so Windsor does not build it, and resolving
            // IWindsorContainer returns this same container.
            container.Register(Component.For<IWindsorContainer>().Instance(container));
            return container;
        }
    }
}
