/*
 * Subclasses supply only three names: the repository id, the file inside the archive and the XML
 * root. GetData downloads the archive to the temp folder, opens it, finds the file and passes its
 * stream to ExtractMetadataFromStream, which a subclass may override to parse the file another
 * way. The download must succeed before the archive is opened, and nothing is cached between
 * calls.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Xml.Serialization;
using MspPlatform.Common.Utility;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;
using PME.Contracts.Common;

namespace PME.Core.RepositoryProviders
{
    /// <summary>
    /// Reads one file of a metadata repository. The repository (a zip archive) is fetched by its id
    /// through the file cache service on every GetData; its file InnerFileName is read as a list of
    /// T under the root XmlRoot. A repository that cannot be fetched throws
    /// Pme003FileCacheServiceAgentCannotDownloadFromSisException; a missing inner file throws
    /// FileNotFoundException.
    /// </summary>
    public abstract class AbstractRepositoryProvider<T> : IRepositoryProvider<T>
    {
        private const string FullClassName = "PME.Core.RepositoryProviders.AbstractRepositoryProvider";
        protected readonly IMspLog _logger;
        protected readonly IDownloadUtility _downloadUtility;
        protected readonly IFileIoUtility _fileIoUtility;

        protected AbstractRepositoryProvider(IMspLog logger, IDownloadUtility downloadUtility, IFileIoUtility fileIoUtility)
        {
            _logger = logger;
            _downloadUtility = downloadUtility;
            _fileIoUtility = fileIoUtility;
        }

        protected abstract string RepositoryGuid { get; }

        protected abstract string InnerFileName { get; }

        protected abstract string XmlRoot { get; }

        public virtual IEnumerable<T> GetData()
        {
            _logger.Debug($"Enter >>> {FullClassName}.GetData(), repository {RepositoryGuid}, file {InnerFileName}");
            // The download writes into the temp folder, so the folder has to exist first;
            // CreateDirectory does nothing when it is already there.
            Directory.CreateDirectory(Constants.TempFullPath);
            // The local name comes from the repository id alone, so each repository always lands
            // on the same file (for example temp\<DailyMetadata id>.zip), and every call writes
            // that same path again.
            var localPath = Path.Combine(Constants.TempFullPath, RepositoryGuid + ".zip");
            var status = _downloadUtility.DownloadByUUID(RepositoryGuid, localPath);
            // Any status other than Success stops here, before the archive is opened.
            if (status != DownloadStatus.Success)
            {
                _logger.Error($"{FullClassName}.GetData => repository {RepositoryGuid} couldn't be downloaded, status: {status}");
                throw new Pme003FileCacheServiceAgentCannotDownloadFromSisException();
            }

            using (var archive = ZipFile.OpenRead(localPath))
            {
                // GetEntry matches the entry's full path inside the zip, so InnerFileName must
                // include any folder the entry sits in.
                var entry = archive.GetEntry(InnerFileName)
                    ?? throw new FileNotFoundException($"Repository {RepositoryGuid} holds no file {InnerFileName}", InnerFileName);
                using (var stream = entry.Open())
                {
                    // The list is fully built while the stream is still open, so it stays usable
                    // after the stream and archive are disposed.
                    var result = ExtractMetadataFromStream(stream, XmlRoot);
                    _logger.Debug($"Exit  <<< {FullClassName}.GetData(), repository {RepositoryGuid}, file {InnerFileName}");
                    return result;
                }
            }
        }

        protected virtual IEnumerable<T> ExtractMetadataFromStream(Stream stream, string xmlRoot)
        {
            // The serializer is looked up by list type and root name. When the document's root
            // element does not match xmlRoot, Deserialize throws InvalidOperationException.
            return (List<T>)XmlSerializerStore.Get(typeof(List<T>), new XmlRootAttribute(xmlRoot)).Deserialize(stream);
        }
    }
}
