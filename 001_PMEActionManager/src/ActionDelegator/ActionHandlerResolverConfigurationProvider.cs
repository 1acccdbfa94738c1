/*
 * Loads the action handler resolver's XML configuration, preferring an
 * ActionHandlerResolverConfiguration.xml file beside the executing assembly and otherwise using a
 * resource embedded in that assembly. GetConfiguration parses whichever stream is chosen and
 * throws when neither exists; it logs and then rethrows parse failures. Subclasses can replace the
 * fallback by overriding GetDefaultConfiguration.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using MspPlatform.Contracts.Logging;
using PME.Contracts.ActionManager.ActionDelegator;
using PME.Core.Logging;

namespace PME.ActionManager.ActionDelegator
{
    public class ActionHandlerResolverConfigurationProvider : IActionHandlerResolverConfigurationProvider
    {
        private const string ClassName = "ActionHandlerResolverConfigurationProvider";
        protected readonly IMspLog _logger;

        public ActionHandlerResolverConfigurationProvider(IMspLogT<MspLogTypePmeActionManager> logger)
        {
            _logger = logger;
        }
        
        public XDocument GetConfiguration()
        {
            // The stream is disposed after parsing; XDocument.Load reads it fully, so the returned
            // document does not depend on it.
            using (var stream = this.GetPreferredConfigurationStream())
            {
                if (stream == null)
                {
                    throw new ArgumentNullException("stream");
                }
                try
                {
                    using (var streamReader = new StreamReader(stream))
                    {
                        return XDocument.Load(streamReader);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error("ActionHandlerResolverConfigurationProvider.GetConfiguration => read configuration failed.", ex);
                    throw;
                }
            }
        }

        private Stream GetConfigurationFromFile()
        {
            // Looks in the directory of the assembly file, not in the process working directory.
            var fileName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ActionHandlerResolverConfiguration.xml");
            if (File.Exists(fileName))
            {
                _logger.Info("ActionHandlerResolverConfigurationProvider.GetConfigurationFromFile => loading resolver configuration from file: " + fileName);
                var text = File.ReadAllText(fileName);
                var memoryStream = new MemoryStream();
                // The writer is flushed but not disposed, since disposing it would close the
                // memory stream; the position is then reset so parsing starts at the beginning.
                var writer = new StreamWriter(memoryStream);
                writer.Write(text);
                writer.Flush();
                memoryStream.Position = 0;
                return memoryStream;
            }
            return null;
        }

        protected virtual Stream GetDefaultConfiguration()
        {
            // Returns null when the assembly has no resource with this exact name, which makes
            // GetConfiguration throw.
            return System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("PME.ActionManager.ActionDelegator.ActionHandlerResolverConfiguration.xml");
        }

        private Stream GetPreferredConfigurationStream()
        {
            var stream = this.GetConfigurationFromFile();
            if (stream == null)
            {
                //Maybe still process with a default configuration.
                stream = this.GetDefaultConfiguration();
            }
            return stream;
        }
    }
}
