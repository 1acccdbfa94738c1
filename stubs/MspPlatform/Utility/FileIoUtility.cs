// Replacement of the maker's file utility (MspPlatform.Common.Utility.FileIoUtility): real SHA-1
// and SHA-256 file hashes, and real Authenticode checks in place of Windows' WinVerifyTrust, for
// signatures embedded in PE files (exe, dll) and cabinets (cab, msu): the PKCS#7 signature must
// verify, the file's Authenticode hash must match the signed one, and the signer's certificate
// must chain to a root the machine trusts (under Mono: its certificate stores, e.g.
// /usr/share/.mono/certs, or ~/.config/.mono/certs for the current user's Root store). Revocation
// is not checked (the machine is offline) and time stamps are not honoured, so the signer's
// certificate must be valid now. Unsigned files, other formats, catalogue-signed files and data
// appended after the signature all count as untrusted. Reads no settings; nothing turns the checks
// off.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;

namespace MspPlatform.Common.Utility
{
    public class FileIoUtility : IFileIoUtility
    {
        /// <summary>
        /// The company whose signature VerifyCompanyTrust requires (the assemblies' AssemblyCompany).
        /// </summary>
        private const string CompanyName = "ValteMex MSP UK Ltd.";

        private const string SpcIndirectDataOid = "1.3.6.1.4.1.311.2.1.4";
        private const string CodeSigningOid = "1.3.6.1.5.5.7.3.3";

        private readonly IMspLog _logger;

        public FileIoUtility(IMspLog logger)
        {
            _logger = logger;
        }

        public string ComputeFileHashSha1(string path)
        {
            try
            {
                using (var sha1 = SHA1.Create())
                using (var stream = File.OpenRead(path))
                {
                    return ToHex(sha1.ComputeHash(stream));
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                _logger.Error($"FileIoUtility.ComputeFileHashSha1 => cannot read [{path}]: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// The file's SHA-256 must equal sha256 (hex), or else esha256, the alternative form of the
        /// same checksum, given as hex or as Base64; letter case doesn't matter for hex.
        /// </summary>
        public bool VerifyFileChecksums(string path, string sha256, string esha256)
        {
            byte[] hash;
            try
            {
                using (var sha = SHA256.Create())
                using (var stream = File.OpenRead(path))
                {
                    hash = sha.ComputeHash(stream);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                _logger.Error($"FileIoUtility.VerifyFileChecksums => cannot read [{path}]: {e.Message}");
                return false;
            }

            var hex = ToHex(hash);
            var matches = string.Equals(hex, sha256?.Trim(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(hex, esha256?.Trim(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(Convert.ToBase64String(hash), esha256?.Trim(), StringComparison.Ordinal);
            if (!matches)
            {
                _logger.Warn($"FileIoUtility.VerifyFileChecksums => [{path}] has SHA-256 {hex}, expected {sha256} / {esha256}");
            }
            return matches;
        }

        public bool VerifyWinTrust(string path) => GetTrustedSigner(path) != null;

        /// <summary>
        /// Besides a trusted signature, the signer's certificate must name the company as its
        /// organisation (O) or common name (CN).
        /// </summary>
        public bool VerifyCompanyTrust(string assemblyPath)
        {
            var signer = GetTrustedSigner(assemblyPath);
            if (signer == null)
            {
                return false;
            }
            var names = signer.SubjectName.Decode(X500DistinguishedNameFlags.UseNewLines)
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(n => n.Trim())
                .Where(n => n.StartsWith("O=", StringComparison.Ordinal) || n.StartsWith("CN=", StringComparison.Ordinal))
                .Select(n => n.Substring(n.IndexOf('=') + 1).Trim('"', ' ').TrimEnd('.'));
            if (names.Any(n => string.Equals(n, CompanyName.TrimEnd('.'), StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }
            _logger.Warn($"FileIoUtility.VerifyCompanyTrust => [{assemblyPath}] is signed by [{signer.Subject}], not by {CompanyName}");
            return false;
        }

        /// <summary>
        /// The signer's certificate when the file's Authenticode signature verifies and chains to a
        /// trusted root; otherwise null (the reason is logged).
        /// </summary>
        private X509Certificate2 GetTrustedSigner(string path)
        {
            try
            {
                using (var stream = File.OpenRead(path))
                {
                    var layout = SignedLayout.Read(stream);
                    if (layout == null)
                    {
                        _logger.Warn($"FileIoUtility => [{path}] carries no embedded Authenticode signature that can be checked");
                        return null;
                    }

                    var cms = new SignedCms();
                    cms.Decode(layout.Pkcs7);
                    if (cms.ContentInfo.ContentType.Value != SpcIndirectDataOid || cms.SignerInfos.Count != 1)
                    {
                        _logger.Warn($"FileIoUtility => [{path}] has a signature that is not Authenticode");
                        return null;
                    }
                    // The signature over the signed attributes and the digest of the signed content.
                    cms.CheckSignature(true);

                    var signedDigest = ReadSignedDigest(cms.ContentInfo.Content);
                    var actualDigest = layout.ComputeHash(stream, signedDigest.Length);
                    if (actualDigest == null || !actualDigest.SequenceEqual(signedDigest))
                    {
                        _logger.Warn($"FileIoUtility => [{path}] has been changed since it was signed");
                        return null;
                    }

                    var signer = cms.SignerInfos[0].Certificate;
                    if (!IsTrustedCodeSigner(signer, cms.Certificates, out var reason))
                    {
                        _logger.Warn($"FileIoUtility => [{path}] is signed by [{signer?.Subject}], which is not trusted: {reason}");
                        return null;
                    }
                    return signer;
                }
            }
            catch (Exception e)
            {
                // Whatever stops the check (unreadable file, malformed signature) leaves the file untrusted.
                _logger.Warn($"FileIoUtility => cannot verify the signature of [{path}]: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// The certificate may sign code (no key usage list, or one with code signing) and chains to
        /// a trusted root, with the signature's own certificates as intermediates.
        /// </summary>
        private static bool IsTrustedCodeSigner(X509Certificate2 signer, X509Certificate2Collection extra, out string reason)
        {
            if (signer == null)
            {
                reason = "no signer certificate";
                return false;
            }
            var usage = signer.Extensions.OfType<X509EnhancedKeyUsageExtension>().FirstOrDefault();
            if (usage != null && usage.EnhancedKeyUsages.Cast<Oid>().All(o => o.Value != CodeSigningOid))
            {
                reason = "not a code signing certificate";
                return false;
            }
            using (var chain = new X509Chain())
            {
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.ChainPolicy.ExtraStore.AddRange(extra);
                if (chain.Build(signer))
                {
                    reason = null;
                    return true;
                }
                reason = string.Join(", ", chain.ChainStatus.Select(s => s.Status));
                return false;
            }
        }

        /// <summary>
        /// The file digest from the SpcIndirectDataContent: SEQUENCE { data SEQUENCE,
        /// DigestInfo SEQUENCE { AlgorithmIdentifier SEQUENCE, digest OCTET STRING } }.
        /// </summary>
        private static byte[] ReadSignedDigest(byte[] content)
        {
            var position = 0;
            var outer = Der.Read(content, ref position, 0x30);
            position = outer.Start;
            var data = Der.Read(content, ref position, 0x30);
            position = data.End;
            var digestInfo = Der.Read(content, ref position, 0x30);
            position = digestInfo.Start;
            var algorithm = Der.Read(content, ref position, 0x30);
            position = algorithm.End;
            var digest = Der.Read(content, ref position, 0x04);
            return content.Skip(digest.Start).Take(digest.End - digest.Start).ToArray();
        }

        private static string ToHex(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();

        /// <summary>
        /// Just enough DER to walk the SpcIndirectDataContent: one element's tag and bounds.
        /// </summary>
        private struct Der
        {
            public int Start;
            public int End;

            public static Der Read(byte[] data, ref int position, byte expectedTag)
            {
                if (position + 2 > data.Length || data[position] != expectedTag)
                {
                    throw new FormatException("unexpected signed content");
                }
                position++;
                int length = data[position++];
                if (length >= 0x80)
                {
                    var count = length & 0x7f;
                    if (count == 0 || count > 3 || position + count > data.Length)
                    {
                        throw new FormatException("unexpected signed content");
                    }
                    length = 0;
                    for (var i = 0; i < count; i++)
                    {
                        length = (length << 8) | data[position++];
                    }
                }
                if (position + length > data.Length)
                {
                    throw new FormatException("unexpected signed content");
                }
                var element = new Der { Start = position, End = position + length };
                position = element.End;
                return element;
            }
        }

        /// <summary>
        /// Where a signed file keeps its PKCS#7 signature and which parts of it the signed
        /// Authenticode hash covers. The signature must be the last thing in the file (nothing is
        /// appended after it).
        /// </summary>
        private class SignedLayout
        {
            private readonly List<KeyValuePair<long, long>> _hashedRanges = new List<KeyValuePair<long, long>>();

            public byte[] Pkcs7 { get; private set; }

            /// <summary>
            /// The layout of a signed PE (exe, dll) or cabinet (cab, msu) file; null for another
            /// format or an unsigned file.
            /// </summary>
            public static SignedLayout Read(FileStream stream)
            {
                var reader = new BinaryReader(stream);
                if (stream.Length < 0x40)
                {
                    return null;
                }
                var magic = reader.ReadUInt32();
                return (magic & 0xFFFF) == 0x5A4D ? ReadPe(stream, reader)
                    : magic == 0x4643534D ? ReadCab(stream, reader)
                    : null;
            }

            /// <summary>
            /// PE: the certificate table (its entry is data directory 4) holds a WIN_CERTIFICATE of
            /// type 2 with the signature. The hash covers the whole file but the checksum, the
            /// certificate table entry and the certificate table.
            /// </summary>
            private static SignedLayout ReadPe(FileStream stream, BinaryReader reader)
            {
                stream.Position = 0x3C;
                long peOffset = reader.ReadUInt32();
                if (peOffset + 24 + 2 > stream.Length)
                {
                    return null;
                }
                stream.Position = peOffset;
                if (reader.ReadUInt32() != 0x00004550)
                {
                    return null;
                }
                var optionalHeader = peOffset + 24;
                stream.Position = optionalHeader;
                var magic = reader.ReadUInt16();
                if (magic != 0x10B && magic != 0x20B)
                {
                    return null;
                }
                var checksum = optionalHeader + 64;
                var tableEntry = optionalHeader + (magic == 0x20B ? 112 : 96) + 4 * 8;
                if (tableEntry + 8 > stream.Length)
                {
                    return null;
                }
                stream.Position = tableEntry;
                long table = reader.ReadUInt32();
                long tableSize = reader.ReadUInt32();
                if (tableSize < 8 || table < tableEntry + 8 || table + tableSize != stream.Length)
                {
                    return null;
                }
                stream.Position = table;
                long length = reader.ReadUInt32();
                reader.ReadUInt16();
                var type = reader.ReadUInt16();
                if (type != 2 || length <= 8 || length > tableSize)
                {
                    return null;
                }
                var layout = new SignedLayout { Pkcs7 = reader.ReadBytes((int)length - 8) };
                layout.Hash(0, checksum);
                layout.Hash(checksum + 4, tableEntry);
                layout.Hash(tableEntry + 8, table);
                return layout;
            }

            /// <summary>
            /// Cabinet: a header reserve of 20 bytes (flag 4) holds 0x00100000, the signature's
            /// offset and length. The hash covers the header but its reserved1 field, cbCFHeader and
            /// the reserve, then the rest of the cabinet up to the signature.
            /// </summary>
            private static SignedLayout ReadCab(FileStream stream, BinaryReader reader)
            {
                stream.Position = 30;
                var flags = reader.ReadUInt16();
                stream.Position = 36;
                var reserveSize = reader.ReadUInt16();
                if ((flags & 4) == 0 || reserveSize != 20)
                {
                    return null;
                }
                stream.Position = 40;
                var marker = reader.ReadUInt32();
                long signature = reader.ReadUInt32();
                long signatureSize = reader.ReadUInt32();
                if (marker != 0x00100000 || signatureSize == 0 || signature < 60 || signature + signatureSize != stream.Length)
                {
                    return null;
                }
                stream.Position = signature;
                var blob = reader.ReadBytes((int)signatureSize);
                var position = 0;
                var der = Der.Read(blob, ref position, 0x30);
                var layout = new SignedLayout { Pkcs7 = blob.Take(der.End).ToArray() };
                layout.Hash(0, 4);
                layout.Hash(8, 36);
                layout.Hash(38, 40);
                layout.Hash(60, signature);
                return layout;
            }

            /// <summary>
            /// The Authenticode hash of the file. The algorithm follows the signed digest's length;
            /// null for a length that names none of SHA-1, SHA-256, SHA-384, SHA-512.
            /// </summary>
            public byte[] ComputeHash(FileStream stream, int digestLength)
            {
                using (var algorithm = digestLength == 20 ? SHA1.Create()
                    : digestLength == 32 ? SHA256.Create()
                    : digestLength == 48 ? SHA384.Create()
                    : digestLength == 64 ? (HashAlgorithm)SHA512.Create()
                    : null)
                {
                    if (algorithm == null)
                    {
                        return null;
                    }
                    var buffer = new byte[81920];
                    foreach (var range in _hashedRanges)
                    {
                        stream.Position = range.Key;
                        while (stream.Position < range.Value)
                        {
                            var read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, range.Value - stream.Position));
                            if (read <= 0)
                            {
                                throw new IOException("unexpected end of file");
                            }
                            algorithm.TransformBlock(buffer, 0, read, null, 0);
                        }
                    }
                    algorithm.TransformFinalBlock(new byte[0], 0, 0);
                    return algorithm.Hash;
                }
            }

            private void Hash(long from, long to) => _hashedRanges.Add(new KeyValuePair<long, long>(from, to));
        }
    }
}
