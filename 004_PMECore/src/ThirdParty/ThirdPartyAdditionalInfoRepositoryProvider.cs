/*
 * Stores a list of ThirdPartyAdditionalInfo records as XML in one fixed file under the PME data
 * persistence folder. LoadData deserializes that file when it exists. It falls back to an empty
 * sequence when the file is missing or reading fails. SaveData writes the given list over the
 * file. Both methods take one static lock, so every instance in the process takes turns on the
 * file, and both log errors instead of throwing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using MspPlatform.Contracts.Logging;
using System.IO;

namespace PME.Core.ThirdParty
{
    public class ThirdPartyAdditionalInfoRepositoryProvider
    {
        private readonly IMspLog _logger;
        private const string ClassName = "ThirdPartyAdditionalInfoRepositoryProvider";
        private const string _repositoryFileName = "ThirdPartyAdditionalInfo.xml";
        private readonly string _repositoryPath = Path.Combine(Constants.PmeDataLocation, Constants.PersistenceDir);

        private static readonly object _lockObj = new object();

        public ThirdPartyAdditionalInfoRepositoryProvider(IMspLog logger)
        {
            _logger = logger;
        }

        public IEnumerable<ThirdPartyAdditionalInfo> LoadData()
        {
            string filePath = Path.Combine(_repositoryPath, _repositoryFileName);
            lock (_lockObj)
            {
                try
                {
                    if (File.Exists(filePath))
                    {
                        // The existence check just above is not atomic with this open; if the file
                        // vanishes in between, the exception lands in the catch and an empty
                        // sequence is returned.
                        using (var fileStream = new FileStream(filePath, FileMode.Open))
                        {
                            var serializer = new XmlSerializer(typeof(List<ThirdPartyAdditionalInfo>));
                            return (List<ThirdPartyAdditionalInfo>)serializer.Deserialize(fileStream);
                        }
                    }
                    _logger.Debug(
                        $"{ClassName}.LoadData => file [{filePath}] doesn't exist, return empty data.");
                }
                catch (Exception exception)
                {
                    _logger.Error($"{ClassName}.LoadData => loading [{filePath}] failed", exception);
                }

                // Reached both for a missing file and after a caught error, so callers get the
                // same empty result and only the log tells the cases apart.
                return Enumerable.Empty<ThirdPartyAdditionalInfo>();
            }
        }

        public void SaveData(List<ThirdPartyAdditionalInfo> data)
        {
            string filePath = Path.Combine(_repositoryPath, _repositoryFileName);
            lock (_lockObj)
            {
                try
                {
                    // FileMode.Create truncates an existing file, so the saved list replaces the
                    // previous contents instead of being merged with them.
                    using (var fileStream = new FileStream(filePath, FileMode.Create))
                    {
                        var serializer = new XmlSerializer(typeof(List<ThirdPartyAdditionalInfo>));
                        serializer.Serialize(fileStream, data);
                    }
                }
                catch (Exception exception)
                {
                    _logger.Error($"{ClassName}.SaveData => saving [{filePath}] failed", exception);
                }
            }
        }
    }
}
