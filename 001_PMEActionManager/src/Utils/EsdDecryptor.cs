using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using MspPlatform.Contracts.Logging;
using PME.Core.Logging;
using PME.QueryManager.Aggregators.FeatureUpdatesAggregator;

namespace PME.ActionManager.Utils
{
    /// <summary>
    /// Decrypts a feature update's ESD file in place. The encrypted region is the one the
    /// integrity table covers: from the end of the header to the end of the lookup table. It is
    /// AES-CBC encrypted without padding, in whole 16-byte blocks (a shorter tail stays clear), with
    /// the release's key (base64) and the 16 bytes of the ESD GUID as IV. The integrity table holds
    /// the SHA-1 of each chunk of the clear region, so a file that already matches it is not
    /// encrypted, and a decrypted file must match it.
    /// </summary>
    public class EsdDecryptor
    {
        private const string FullClassName = "PME.ActionManager.Utils.EsdDecryptor";
        /// <summary>
        /// A multiple of the AES block size, so every read decrypts whole blocks.
        /// </summary>
        private const int BufferSize = 1024 * 1024;
        private readonly IMspLog _logger;
        private readonly FeatureUpdatesEsdFileKeyRepositoryProvider _esdFileKeyRepositoryProvider;

        public EsdDecryptor(IMspLogT<MspLogTypePmeActionManager> logger, FeatureUpdatesEsdFileKeyRepositoryProvider esdFileKeyRepositoryProvider)
        {
            _logger = logger;
            _esdFileKeyRepositoryProvider = esdFileKeyRepositoryProvider;
        }

        /// <summary>
        /// Decrypts the ESD file with the key of the release id, unless it is already clear. Throws
        /// when the file has no integrity table, when no key is known for the release, or when the
        /// decrypted file doesn't match the integrity table (wrong key or damaged file).
        /// </summary>
        public void Decrypt(string esdFile, string releaseId)
        {
            _logger.Debug($"Enter >>> {FullClassName}.Decrypt()");

            using (var esdFileStream = new FileStream(esdFile, FileMode.Open, FileAccess.ReadWrite))
            {
                var header = EsdHeaderParser.Parse(esdFileStream);
                if (header.EsdIntegrityInfoMetadata.OffsetInEsd <= 0)
                {
                    throw new InvalidDataException($"ESD file [{esdFile}] has no integrity table");
                }

                var integrityInfo = EsdIntegrityInfoParser.Parse(esdFileStream, header.EsdIntegrityInfoMetadata.OffsetInEsd);
                long start = EsdFileStructures.EsdHeader.ByteSize;
                long end = header.EsdLookupTableMetadata.OffsetInEsd + (long)header.EsdLookupTableMetadata.SizeInEsd;

                if (MatchesIntegrityTable(esdFileStream, integrityInfo, start, end))
                {
                    _logger.Info($"{FullClassName}.Decrypt => ESD file [{esdFile}] is not encrypted, nothing to decrypt");
                    return;
                }

                _logger.Info($"{FullClassName}.Decrypt => decrypting ESD file [{esdFile}] with the key of release [{releaseId}]");
                DecryptRegion(esdFileStream, Convert.FromBase64String(GetKey(releaseId)), header.EsdGuid.ToByteArray(), start, end);

                if (!MatchesIntegrityTable(esdFileStream, integrityInfo, start, end))
                {
                    throw new InvalidDataException($"Decrypted ESD file [{esdFile}] doesn't match its integrity table (wrong key for release [{releaseId}] or damaged file)");
                }
            }

            _logger.Debug($"Exit  <<< {FullClassName}.Decrypt()");
        }

        private string GetKey(string releaseId)
        {
            var esdFileKey = _esdFileKeyRepositoryProvider.GetData()
                .FirstOrDefault(k => string.Equals(k.ReleaseId, releaseId, StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrEmpty(esdFileKey?.Key))
            {
                throw new InvalidOperationException($"No ESD file key is known for release [{releaseId}]");
            }

            return esdFileKey.Key;
        }

        /// <summary>
        /// True when the table has one SHA-1 per chunk of the region and every chunk matches it;
        /// the last chunk may be shorter.
        /// </summary>
        private static bool MatchesIntegrityTable(FileStream esdFileStream, EsdFileStructures.EsdIntegrityInfo integrityInfo, long start, long end)
        {
            long chunkSize = integrityInfo.InfoHeader.PartLength;
            if (chunkSize == 0 || integrityInfo.HashArray.Length != (end - start + chunkSize - 1) / chunkSize)
            {
                return false;
            }

            var buffer = new byte[chunkSize];
            esdFileStream.Position = start;
            using (var sha1 = SHA1.Create())
            {
                foreach (var expectedHash in integrityInfo.HashArray)
                {
                    var length = (int)Math.Min(chunkSize, end - esdFileStream.Position);
                    ReadFully(esdFileStream, buffer, length);
                    if (!sha1.ComputeHash(buffer, 0, length).SequenceEqual(expectedHash))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        private static void DecryptRegion(FileStream esdFileStream, byte[] key, byte[] iv, long start, long end)
        {
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.None;
                aes.Key = key;
                aes.IV = iv;

                using (var decryptor = aes.CreateDecryptor())
                {
                    var buffer = new byte[BufferSize];
                    var output = new byte[BufferSize];
                    var encryptedEnd = start + (end - start) / 16 * 16;
                    for (var position = start; position < encryptedEnd; position += BufferSize)
                    {
                        var length = (int)Math.Min(BufferSize, encryptedEnd - position);
                        esdFileStream.Position = position;
                        ReadFully(esdFileStream, buffer, length);
                        // Without padding every whole block comes out at once; the chaining
                        // carries over to the next call.
                        decryptor.TransformBlock(buffer, 0, length, output, 0);
                        esdFileStream.Position = position;
                        esdFileStream.Write(output, 0, length);
                    }
                }
            }
        }

        private static void ReadFully(Stream stream, byte[] buffer, int length)
        {
            var read = 0;
            while (read < length)
            {
                var count = stream.Read(buffer, read, length - read);
                if (count == 0)
                {
                    throw new EndOfStreamException("ESD file ends inside its integrity region");
                }
                read += count;
            }
        }
    }
}
