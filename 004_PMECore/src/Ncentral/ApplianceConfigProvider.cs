/*
 * Loads the agent's appliance configuration from an XML file under the agent's install directory,
 * which is found through the registry. GetNcentralWorkingDir reads the WorkingDir registry value
 * and returns its parent directory, or a fixed Program Files path when the value is absent.
 * GetConfig combines that directory with config\ApplianceConfig.xml and deserializes the file. It
 * returns null when the file is missing or cannot be parsed.
 */
using MspPlatform.Contracts.Common.RegistryTools;
using MspPlatform.Contracts.Logging;
using PME.Contracts.Ncentral;
using System;
using System.IO;
using System.Xml.Serialization;

namespace PME.Core.Ncentral
{
    public class ApplianceConfigProvider : IApplianceConfigProvider
    {
        private static string ClassName = "ApplianceConfigProvider";
        private readonly IMspLog _logger;
        private readonly IRegistryEntryUtils _registryEntryUtils;

        public ApplianceConfigProvider(IMspLog logger, IRegistryEntryUtils registryEntryUtils)
        {
            _logger = logger;
            _registryEntryUtils = registryEntryUtils;
        }

        public ApplianceConfig GetConfig()
        {
            string configFilePath = Path.Combine(GetNcentralWorkingDir(), "config", "ApplianceConfig.xml");

            if (File.Exists(configFilePath))
            {
                try
                {
                    // Opened for reading only, sharing writes, so the agent may hold the file open
                    // for writing meanwhile.
                    using (var fileStream = new FileStream(configFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        var serializer = new XmlSerializer(typeof(ApplianceConfig));
                        var config = serializer.Deserialize(fileStream) as ApplianceConfig;
                        fileStream.Close();

                        return config;
                    }
                }
                catch (Exception e)
                {
                    // Parse and access errors are logged and fall through to the null return
                    // below.
                    _logger.Error($"{ClassName}.GetConfig => couldn't deserialize config file [{configFilePath}]. {e}");
                }
            }

            return null;
        }

        public string GetNcentralWorkingDir()
        {
            RegistryEntry registryEntry = new RegistryEntry(RegistryEntryHive.LocalMachine,
                                                            "SOFTWARE\\Branovik Technologies\\Windows Agent",
                                                            "WorkingDir");

            var dataFolder = _registryEntryUtils.GetData(registryEntry, true) as string;

            // The registry value is read as a data folder inside the install directory, so its
            // parent is what gets returned.
            if (dataFolder != null)
            {
                var nAgentInstallDir = Directory.GetParent(dataFolder).FullName;
                _logger.Debug($"{ClassName}.GetNcentralWorkingDir => found N-central Agent configuration in registry. WorkingDir='{nAgentInstallDir}'");
                return nAgentInstallDir; // install dir is a level higher, at C:\Program Files (x86)\N-able Technologies\Windows Agent
            }

            // Used when the value is missing or not a string: on a 64-bit OS the Program Files
            // (x86) folder is chosen, otherwise Program Files.
            return Environment.Is64BitOperatingSystem
                ? "C:\\Program Files (x86)\\Branovik Technologies\\Windows Agent"
                : "C:\\Program Files\\Branovik Technologies\\Windows Agent";
        }
    }
}
