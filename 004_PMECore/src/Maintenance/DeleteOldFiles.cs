namespace PME.Core.Maintenance
{
    using System;
    using System.IO;
    using System.IO.Abstractions;

    using MspPlatform.Contracts.Logging;

    /// <summary>
    /// Deletes old files (based on non modification time) in a given directory
    /// </summary>
    public class DeleteOldFiles
    {
        /// <summary>
        /// Configuration data for <see cref="DeleteOldFiles"/> task.
        /// </summary>
        private readonly DeleteOldFilesConfiguration _deleteOldFilesConfiguration;

        /// <summary>
        /// Logging instance.
        /// </summary>
        private readonly IMspLog _logger;
        /// <summary>
        /// File system abstraction, so the enumeration and deletion can run against a substitute in
        /// tests.
        /// </summary>
        private readonly IFileSystem _fileSystem;

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="logger">Instance used for logging.</param>
        /// <param name="configuration">Configuration data.</param>
        public DeleteOldFiles(DeleteOldFilesConfiguration configuration, IMspLog logger, IFileSystem fileSystem)
        {
            _deleteOldFilesConfiguration = configuration;
            _logger = logger;
            _fileSystem = fileSystem;
        }

        /// <summary>
        /// Maintenance main function.
        /// </summary>
        public void Execute()
        {
            // Returns an empty string when the path is rejected, and then nothing is deleted.
            var path = ExpandPath(_deleteOldFilesConfiguration.Path);

            if (!string.IsNullOrEmpty(path) && _fileSystem.Directory.Exists(path))
            {
                _logger.Debug(
                    $"Deleting files in {path}\\{_deleteOldFilesConfiguration.SearchPattern} which are older than {_deleteOldFilesConfiguration.NumberOfDays} days...");
                // Files whose last write is before this point are removed. For example,
                // NumberOfDays 30 deletes files last written more than 30 days ago. Local time is
                // used on both sides of the comparison.
                var minimumDateTime = DateTime.Now.AddDays(-_deleteOldFilesConfiguration.NumberOfDays);

                var directory = _fileSystem.DirectoryInfo.FromDirectoryName(path);
                // Only the top level is searched here. Subfolders are handled separately below, so
                // that the same pattern is applied in each folder.
                var files = directory.GetFiles(_deleteOldFilesConfiguration.SearchPattern);
                RemoveOlderFiles(files, minimumDateTime);

                if (_deleteOldFilesConfiguration.IncludeSubfolders)
                {
                    // AllDirectories already returns every nested level, so each subfolder's own
                    // files are searched with TopDirectoryOnly. This keeps any file from being
                    // visited twice.
                    foreach (var subDirectory in directory.GetDirectories("*", SearchOption.AllDirectories))
                    {
                        files = subDirectory.GetFiles(_deleteOldFilesConfiguration.SearchPattern);
                        RemoveOlderFiles(files, minimumDateTime);
                    }
                }
            }
        }

        /// <summary>
        /// A failure on one file is logged and the loop moves on, so a locked or read-only file
        /// does not stop the rest of the cleanup.
        /// </summary>
        private void RemoveOlderFiles(IFileInfo[] files, DateTime minimumLastWriteDateTime)
        {
            foreach (var file in files)
            {
                try
                {
                    if (file.LastWriteTime < minimumLastWriteDateTime)
                    {
                        file.Delete();
                        _logger.Info("File " + file.FullName + " deleted.");
                    }
                }
                catch (Exception e)
                {
                    _logger.Warn($"Error when checking/deleting file {file}: {e.Message}", e);
                }
            }
        }

        /// <summary>
        /// Returns a path inside one of the allowed roots, or an empty string if the path is
        /// rejected. The ".." check runs before alias expansion, so an expanded alias can never
        /// climb out of its root. A null path throws here.
        /// </summary>
        private string ExpandPath(string path)
        {
            // disallow ".." to prevent PME from deleting anything outside of PME/RMM Agent dirs
            if (path.Contains(".."))
            {
                _logger.Warn("Ignoring path '" + path + "', because it contains parent directory navigation");
                return String.Empty;
            }

            // this dictionary maps aliases to configured absolute paths
            var allowedPaths = new System.Collections.Generic.Dictionary<string, string>
                                   {
                                       {
                                           "%MspProgramData%",
                                           Path.Combine(
                                               Environment.GetFolderPath(
                                                   Environment.SpecialFolder.CommonApplicationData),
                                               "MspPlatform")
                                       },
                                       {
                                           "%RmmAgent%",
                                           Path.Combine(
                                               Environment.GetFolderPath(
                                                   Environment.SpecialFolder.ProgramFilesX86),
                                               "Advanced Monitoring Agent")
                                       },
                                   };

            // 1. replace alias with appropriate absolute path, if given path starts with alias
            foreach (var alias in allowedPaths.Keys)
            {
                // The trailing backslash is required, so the bare alias is not accepted. A prefix
                // of a longer name, such as "%RmmAgentX%", is not accepted either. A rooted
                // remainder would replace the alias root in Path.Combine, so it is not accepted.
                if (path.StartsWith(alias + "\\", StringComparison.InvariantCultureIgnoreCase)
                    && !Path.IsPathRooted(path.Substring(alias.Length + 1)))
                {
                    return Path.Combine(allowedPaths[alias], path.Substring(alias.Length + 1));
                }
            }

            // 2. if path is within PME or Agent dir, return path unmodified
            foreach (var allowedPath in allowedPaths.Values)
            {
                // The backslash suffix means the root folder itself, and siblings such as
                // "MspPlatform2", do not match. Only strict subpaths are allowed.
                if (path.StartsWith(allowedPath + "\\", StringComparison.InvariantCultureIgnoreCase))
                {
                    return path;
                }
            }

            // 3. if path is not explicitly allowed, ignore it.

            _logger.Warn("Ignoring not allowed path \"" + path + "\"");
            return String.Empty;
        }
    }
}
