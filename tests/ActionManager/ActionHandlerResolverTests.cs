/*
 * Checks how the action-handler resolver picks a handler for an action from its action type and
 * its cached metadata. The first test uses the container's registered configuration and compares
 * the class names of the handlers returned, including cases that match nothing and give null. The
 * second builds a resolver on a one-mapping XML configuration to show that a bool metadata field
 * is matched by its text.
 */
using System.Xml.Linq;
using MspPlatform.Contracts.Logging;
using PME.ActionManager.ActionDelegator;
using PME.Contracts.ActionManager;
using PME.Contracts.ActionManager.ActionDelegator;
using PME.Contracts.CachedMetadataProvider;
using PME.Core.Logging;
using Xunit;

namespace PME.Tests.ActionManager
{
    public class ActionHandlerResolverTests
    {
        /// <summary>
        /// Builds an action and its cached metadata with the same GUID, varying only the action
        /// type and the data provider type.
        /// </summary>
        private static ActionWithMetadata Item(ActionType actionType, string dataProviderType) => new ActionWithMetadata
        {
            Action = new Action { Guid = "a1", ActionType = actionType },
            CachedMetadata = new CachedMetadata { Guid = "a1", DataProviderType = dataProviderType }
        };

        [Fact]
        public void Resolve_PicksTheHandlerOfTheEmbeddedConfiguration_ByActionTypeAndDataProviderType_OrNull()
        {
            using (var container = ActionManagerContainer.Create())
            {
                var resolver = container.Resolve<IActionHandlerResolver>();
                // Gives the handler's class name, or null when no mapping matches.
                string HandlerOf(ActionType actionType, string dataProviderType) =>
                    resolver.Resolve(Item(actionType, dataProviderType))?.GetType().Name;

                Assert.Equal("WuaInstallerActionHandler", HandlerOf(ActionType.Installation, "Wua"));
                // WindowsLanguagePack installs through the same handler as Wua but uninstalls
                // through its own, so a mapping depends on both keys.
                Assert.Equal("WuaInstallerActionHandler", HandlerOf(ActionType.Installation, "WindowsLanguagePack"));
                Assert.Equal("ThirdPartyInstallerActionHandler", HandlerOf(ActionType.Installation, "ThirdParty"));
                Assert.Equal("FeatureUpdateActionHandler", HandlerOf(ActionType.Installation, "WuaFeatureUpdate"));
                Assert.Equal("MseDefinitionUpdateActionHandler", HandlerOf(ActionType.Installation, "EndpointProtectionDefinitionUpdate"));
                Assert.Equal("DefenderDefinitionUpdateActionHandler", HandlerOf(ActionType.Installation, "DefenderDefinitionUpdate"));
                Assert.Equal("UninstallActionHandler", HandlerOf(ActionType.Uninstallation, "Wmi"));
                Assert.Equal("LanguagePackUninstallHandler", HandlerOf(ActionType.Uninstallation, "WindowsLanguagePack"));
                Assert.Equal("ThirdPartyUninstallerActionHandler", HandlerOf(ActionType.Uninstallation, "ThirdParty"));
                Assert.Equal("WuaPreDownloadActionHandler", HandlerOf(ActionType.PreDownload, "DefenderDefinitionUpdate"));
                Assert.Equal("PreDownloadActionHandler", HandlerOf(ActionType.PreDownload, "WuaFeatureUpdate"));
                // A FILE action resolves with no data provider type at all.
                Assert.Equal("FileBasedInstallerActionHandler", HandlerOf(ActionType.FILE, null));

                // One handler object per action type and value, so the delegator batches such actions.
                Assert.Same(resolver.Resolve(Item(ActionType.Installation, "Wua")), resolver.Resolve(Item(ActionType.Installation, "Wua")));

                // No match gives null rather than an exception; "wua" shows the provider type is
                // compared case-sensitively.
                Assert.Null(HandlerOf(ActionType.Installation, "NoSuchProvider"));
                Assert.Null(HandlerOf(ActionType.Installation, "wua"));
                // DriverUpdate has no uninstallation mapping, and InstallAndUninstall has none for
                // Wua.
                Assert.Null(HandlerOf(ActionType.Uninstallation, "DriverUpdate"));
                Assert.Null(HandlerOf(ActionType.InstallAndUninstall, "Wua"));
            }
        }

        [Fact]
        public void Resolve_MatchesAValueTypedMetadataFieldByItsText()
        {
            using (var container = ActionManagerContainer.Create())
            {
                // The mapping needs ActionType Uninstallation and IsInstalled with the text True,
                // which is the text a true bool gives.
                var resolver = new ActionHandlerResolver(container.Resolve<IMspLogT<MspLogTypePmeActionManager>>(), new Configuration(
                    "<ActionHandlerResolver><UninstallActionHandler type='PME.ActionManager.ActionHandlers.UninstallHandler.UninstallActionHandler, PME.ActionManager'>" +
                    "<Mapping><ActionType>Uninstallation</ActionType><IsInstalled>True</IsInstalled></Mapping></UninstallActionHandler></ActionHandlerResolver>"), container);
                var installed = Item(ActionType.Uninstallation, "Wua");
                installed.CachedMetadata.IsInstalled = true;

                Assert.Equal("UninstallActionHandler", resolver.Resolve(installed)?.GetType().Name);
                // Without IsInstalled set, the mapping doesn't match and no handler is returned.
                Assert.Null(resolver.Resolve(Item(ActionType.Uninstallation, "Wua")));
            }
        }

        /// <summary>
        /// Feeds the resolver a fixed configuration in place of the container's provider; each
        /// GetConfiguration call parses the XML anew.
        /// </summary>
        private sealed class Configuration : IActionHandlerResolverConfigurationProvider
        {
            private readonly string _xml;

            public Configuration(string xml)
            {
                _xml = xml;
            }

            public XDocument GetConfiguration() => XDocument.Parse(_xml);
        }
    }
}
