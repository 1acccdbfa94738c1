/*
 * Generic configuration provider built on the platform's AbstractConfigProvider that only sets the
 * storage location: the config directory under the PME data location.
 */
using System.IO;
using MspPlatform.Common.Configuration;
using MspPlatform.Contracts.Logging;

namespace PME.Core.Configuration
{
    public class ConfigurationProvider<T>: AbstractConfigProvider<T>
    {
        protected override string StorePath => Path.Combine(Constants.PmeDataLocation, Constants.ConfigDir);

        public ConfigurationProvider(IMspLog logger) : base(logger)
        {
        }
    }
}
