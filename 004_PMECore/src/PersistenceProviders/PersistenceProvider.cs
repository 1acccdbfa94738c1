/*
 * Generic provider for persisted PME state; it only fixes the store directory to the persistence
 * folder under the PME data location.
 */
using System;
using System.IO;
using MspPlatform.Common.Configuration;
using MspPlatform.Contracts.Logging;

namespace PME.Core.PersistenceProviders
{
    public class PersistenceProvider<T> : AbstractConfigProvider<T>
    {
        protected override string StorePath => Path.Combine(Constants.PmeDataLocation, Constants.PersistenceDir);

        public PersistenceProvider(IMspLog logger) : base(logger)
        {
        }

        public PersistenceProvider(IMspLog logger, String identifier) : base(logger, identifier)
        {
        }
    }
}
