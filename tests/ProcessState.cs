using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using PME.Core;
using Xunit;

namespace PME.Tests
{
    /// <summary>
    /// Tests that change environment variables or the PME data folder run one at a time.
    /// </summary>
    [CollectionDefinition("ProcessState", DisableParallelization = true)]
    public class ProcessStateCollection
    {
    }

    /// <summary>
    /// One test's machine: a temp folder with its own file cache and repository source (named by
    /// PME_CACHE_AGENT_SETTINGS), PME_* variables set for the test, and files of the PME data
    /// folder kept aside. Dispose puts everything back and deletes what the test made (PME data
    /// folders only when they are new and left empty).
    /// </summary>
    internal sealed class ProcessStateScope : IDisposable
    {
        public static readonly string PlatformFolder = Path.GetDirectoryName(Constants.PmeDataLocation);

        private readonly Dictionary<string, string> _savedVariables = new Dictionary<string, string>();
        private readonly Dictionary<string, byte[]> _savedFiles = new Dictionary<string, byte[]>();
        private readonly List<string> _newFolders = new List<string>();

        public ProcessStateScope()
        {
            // Deepest first, so Dispose removes them in this order.
            foreach (var folder in new[]
            {
                Constants.TempFullPath, Path.Combine(Constants.PmeDataLocation, Constants.ConfigDir),
                Path.Combine(Constants.PmeDataLocation, Constants.ArchivesDir), Constants.PmeDataLocation,
                PlatformFolder
            })
            {
                if (!Directory.Exists(folder))
                {
                    _newFolders.Add(folder);
                }
            }
            Folder = Path.Combine(Path.GetTempPath(), "PME.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(RepositoryFolder);
            var settings = Path.Combine(Folder, "CacheAgentSettings.xml");
            new XDocument(new XElement("FileCacheServiceAgentSettings",
                new XElement("cacheBasePath", Path.Combine(Folder, "Cache")),
                new XElement("sisServerUrl", RepositoryFolder))).Save(settings);
            Set("PME_CACHE_AGENT_SETTINGS", settings);
        }

        public string Folder { get; }

        public string RepositoryFolder => Path.Combine(Folder, "Repository");

        /// <summary>
        /// Sets the variable until Dispose.
        /// </summary>
        public void Set(string name, string value)
        {
            if (!_savedVariables.ContainsKey(name))
            {
                _savedVariables[name] = Environment.GetEnvironmentVariable(name);
            }
            Environment.SetEnvironmentVariable(name, value);
        }

        /// <summary>
        /// Serves a repository zip holding one file, under its id, from the repository source.
        /// </summary>
        public void AddRepository(string id, string innerFileName, string content)
        {
            AddRepository(id, new Dictionary<string, string> { [innerFileName] = content });
        }

        /// <summary>
        /// Serves a repository zip holding the files (name and content), under its id.
        /// </summary>
        public void AddRepository(string id, Dictionary<string, string> files)
        {
            using (var zip = new ZipArchive(File.Create(Path.Combine(RepositoryFolder, id)), ZipArchiveMode.Create))
            {
                foreach (var file in files)
                {
                    using (var writer = new StreamWriter(zip.CreateEntry(file.Key).Open()))
                    {
                        writer.Write(file.Value);
                    }
                }
            }
            // The providers copy the repository to the PME temp folder.
            KeepFile(Path.Combine(Constants.TempFullPath, id + ".zip"));
        }

        /// <summary>
        /// Puts the file back as it is now (or deletes it when it is missing now) on Dispose.
        /// </summary>
        public void KeepFile(string path)
        {
            if (!_savedFiles.ContainsKey(path))
            {
                _savedFiles[path] = File.Exists(path) ? File.ReadAllBytes(path) : null;
            }
        }

        public void Dispose()
        {
            foreach (var variable in _savedVariables)
            {
                Environment.SetEnvironmentVariable(variable.Key, variable.Value);
            }
            foreach (var file in _savedFiles)
            {
                if (file.Value != null)
                {
                    File.WriteAllBytes(file.Key, file.Value);
                }
                else if (File.Exists(file.Key))
                {
                    File.Delete(file.Key);
                }
            }
            foreach (var folder in _newFolders)
            {
                if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
                {
                    Directory.Delete(folder);
                }
            }
            Directory.Delete(Folder, true);
            var testsFolder = Path.GetDirectoryName(Folder);
            if (!Directory.EnumerateFileSystemEntries(testsFolder).Any())
            {
                Directory.Delete(testsFolder);
            }
        }
    }
}
