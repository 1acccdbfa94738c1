/*
 * Looks up the latest version of the PME setup package. GetLatestVersion reads the global
 * configuration from its provider on each call, picks the newest setup entry from the AutoUpdate
 * section for the inherited PME config, and passes that entry to the inherited GetLatestVersion
 * overload under the label "PMESetup". Every constructor argument except the global configuration
 * provider goes to the base class.
 */
using MspPlatform.Contracts.Logging;
using PME.Contracts.Common;
using PME.Core.Configuration;
using MspPlatform.Contracts.FileCacheServiceAgent;
using PME.Core.Logging;
using MspPlatform.Contracts.Common.Utility;
using PME.Core.PmeGlobalConfiguration;

namespace PME.Core.PmeSetup
{
    public class PmeSetupWrapper : SetupWrapperBase, IPmeSetupWrapper
    {
        private readonly IPmeGlobalConfigurationRepositoryProvider _pmeGlobalConfigurationRepositoryProvider;

        public PmeSetupWrapper(
            IMspLogT<MspLogTypePmeCore> logger,
            IUpdateService updateService,
            IDownloadUtility downloadUtility,
            IPmeConfigProvider pmeConfigProvider,
            IPmeGlobalConfigurationRepositoryProvider pmeGlobalConfigurationRepositoryProvider,
            IFileIoUtility fileIoUtility
        ) : base(logger, updateService, downloadUtility, pmeConfigProvider, fileIoUtility)
        {
            _pmeGlobalConfigurationRepositoryProvider = pmeGlobalConfigurationRepositoryProvider;
        }

        /// <summary>
        /// Using cache service, get latest version from setup(pmeSetupGuid) update
        /// </summary>
        public GetLatestVersionResult GetLatestVersion()
        {
            var pmeGlobalConfiguration = this._pmeGlobalConfigurationRepositoryProvider.GetData();

            // Setup entries come from the AutoUpdate section here; the third-party wrapper makes
            // the same call on the ThirdPartyPatch section.
            var pmeSetupEntry = pmeGlobalConfiguration.GetLatestSetupEntry(pmeGlobalConfiguration.AutoUpdate, this._pmeConfig);

            return this.GetLatestVersion(pmeSetupEntry, "PMESetup");
        }
    }
}
