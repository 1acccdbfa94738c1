/*
 * Checks EsdDecryptor on a small ESD file built in memory: encrypted with the key of its release,
 * with no key known for the release, and with the wrong key. Per-release keys are put in a
 * repository file through the process-state scope, the decryptor comes from the container and
 * decrypts the file in place, and the result is compared with the clear bytes. The encryption
 * helper applies AES-CBC without padding over the resource region, with the ESD GUID as IV.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using PME.ActionManager.Utils;
using PME.Core.RepositoryProviders;
using Xunit;

namespace PME.Tests.ActionManager
{
    [Collection("ProcessState")]
    public class EsdDecryptorTests
    {
        /// <summary>
        /// The region starts right after the 208-byte header and ends at 358, 150 bytes in all; its
        /// last 50 are the lookup table.
        /// </summary>
        private const int Start = 208;
        private const int LookupOffset = 308;
        private const int End = 358;
        private const int ChunkSize = 64;

        /// <summary>
        /// A clear ESD file: the header, 150 bytes of resources and lookup table, then the
        /// integrity table with the SHA-1 of each 64-byte chunk of them.
        /// </summary>
        private static byte[] ClearFile(Guid esdGuid)
        {
            var region = Enumerable.Range(0, End - Start).Select(i => (byte)(i * 7 + 3)).ToArray();
            // 150 bytes give chunks of 64, 64 and 22, the last shorter because Take stops at the
            // end.
            var chunks = Enumerable.Range(0, 3).Select(i => region.Skip(i * ChunkSize).Take(ChunkSize).ToArray()).ToArray();
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            using (var sha1 = SHA1.Create())
            {
                // The lookup size is 50 with 0x02 in the option byte, and the integrity table
                // starts where the region ends.
                writer.Write(EsdByteArrayParsersTests.Header(esdGuid, 0x0200_0000_0000_0000 | (End - LookupOffset), LookupOffset, End));
                writer.Write(region);
                // Table size 72: a 12-byte header of size, count and chunk length, then a 20-byte
                // SHA-1 per chunk.
                writer.Write(12u + 20u * 3);
                writer.Write(3u);
                writer.Write((uint)ChunkSize);
                foreach (var chunk in chunks)
                {
                    writer.Write(sha1.ComputeHash(chunk));
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Encrypts the whole 16-byte blocks of the region (AES-CBC, no padding, the ESD GUID as IV).
        /// </summary>
        private static byte[] Encrypt(byte[] file, byte[] key, Guid esdGuid)
        {
            var encrypted = (byte[])file.Clone();
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.None;
                using (var encryptor = aes.CreateEncryptor(key, esdGuid.ToByteArray()))
                {
                    // 150 / 16 * 16 = 144, so the last 6 bytes of the region stay clear.
                    var length = (End - Start) / 16 * 16;
                    encryptor.TransformBlock(file, Start, length, encrypted, Start);
                }
            }
            return encrypted;
        }

        [Fact]
        public void Decrypt_DecryptsWithTheKeyOfTheRelease_FailsOnTheWrongKey_AndLeavesAClearFileAlone()
        {
            using (var scope = new ProcessStateScope())
            using (var container = ActionManagerContainer.Create())
            {
                // A new GUID, and so a new IV, on each run.
                var esdGuid = Guid.NewGuid();
                var key = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray();
                var wrongKey = Enumerable.Range(0, 32).Select(i => (byte)(255 - i)).ToArray();
                // Release 2004 gets the key used to encrypt, 20H2 the other one, and 1909 none.
                scope.AddRepository(RepositoryGuids.SemiAnnualMetadata, "FeatureUpdates.xml",
                    $"<AnniversaryUpdates><EsdFileKey><ReleaseId>2004</ReleaseId><Key>{Convert.ToBase64String(key)}</Key></EsdFileKey>" +
                    $"<EsdFileKey><ReleaseId>20H2</ReleaseId><Key>{Convert.ToBase64String(wrongKey)}</Key></EsdFileKey></AnniversaryUpdates>");
                var clear = ClearFile(esdGuid);
                var file = Path.Combine(scope.Folder, "install.esd");
                var decryptor = container.Resolve<EsdDecryptor>();

                File.WriteAllBytes(file, Encrypt(clear, key, esdGuid));
                // The file is decrypted in place, which is why it is read back from disk.
                decryptor.Decrypt(file, "2004");
                Assert.Equal(clear, File.ReadAllBytes(file));

                // No key is known for this release, so the clear file is not even tried.
                decryptor.Decrypt(file, "1909");
                Assert.Equal(clear, File.ReadAllBytes(file));

                // Encrypted again, since the previous decrypt left the file clear.
                File.WriteAllBytes(file, Encrypt(clear, key, esdGuid));
                // The key held for 20H2 isn't the one used to encrypt, and Decrypt throws
                // InvalidDataException.
                Assert.Throws<InvalidDataException>(() => decryptor.Decrypt(file, "20H2"));
            }
        }
    }
}
