/*
 * Produces a SHA-256 fingerprint of an object's public properties as an uppercase hex string.
 * ComputeHash collects the public instance properties declared directly on the object's runtime
 * type, minus any excluded names, into a name-to-value dictionary. ConvertToByteArray serializes
 * that dictionary with BinaryFormatter, and ComputeHashFromByteArray hashes the bytes.
 * Serialization runs under a static lock shared by every instance. A null object gives null, and a
 * failed step is logged and the final result is null.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Security.Cryptography;
using System.Runtime.Serialization.Formatters.Binary;
using MspPlatform.Contracts.Logging;

namespace PME.Core.Utilities
{
    public class Hasher
    {
        private static readonly object _lockObj = new object();
        private readonly IMspLog _logger;
        private const string ClassName = "Hasher";

        public Hasher(IMspLog logger)
        {
            _logger = logger;
        }

        public string ComputeHash(object obj)
        {
            return ComputeHash(obj, null);
        }

        public string ComputeHash(object obj, string[] excludeFields)
        {
            if (obj == null)
            {
                return null;
            }

            // DeclaredOnly leaves out properties inherited from base classes, so two objects that
            // differ only in base-class properties get the same hash.
            var bindingFlags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly;
            var properties = obj.GetType().GetProperties(bindingFlags);
            if (excludeFields != null && excludeFields.Any())
            {
                // Exclusion matches property names exactly and case-sensitively.
                properties = properties.Where(p => !excludeFields.Contains(p.Name)).ToArray();
            }

            // Values are read before the try block, so an exception thrown by a property getter
            // reaches the caller instead of producing null.
            var dict = properties.ToDictionary(x => x.Name, x => x.GetValue(obj, null));

            try
            {
                var byteArray = ConvertToByteArray(dict);
                // If serialization failed and returned null, hashing the null array throws inside
                // ComputeHashFromByteArray, which logs it and returns null.
                return ComputeHashFromByteArray(byteArray);
            }
            catch (Exception ex)
            {
                _logger.Error($"Hasher.ComputeHash => couldn't compute hash {ex.ToString()}");
                return null;
            }
        }

        private byte[] ConvertToByteArray(object obj)
        {
            var stream = new MemoryStream();
            var bf = new BinaryFormatter();
            try
            {
                // There is a bug in Serializer. https://support.microsoft.com/en-us/help/3016935/fix-an-issue-of-reflection-typeloadexception-exception-when-running
                lock (_lockObj)
                {
                    // The lock is static, so only one serialization runs at a time across all
                    // Hasher instances and threads.
                    bf.Serialize(stream, obj);
                }
                return stream.ToArray();
            }
            catch (Exception ex)
            {
                _logger.Error($"Hasher.ConvertToByteArray => couldn't serialize object {ex.ToString()}");
                return null;
            }
            finally
            {
                stream.Close();
            }
        }

        private string ComputeHashFromByteArray(byte[] bytesObj)
        {
            var sha256 = new SHA256CryptoServiceProvider();
            try
            {
                var hash = sha256.ComputeHash(bytesObj);
                var sb = new StringBuilder();
                foreach (byte b in hash)
                {
                    // X2 writes each byte as two uppercase hex digits, so the 32-byte SHA-256
                    // digest becomes a 64-character string.
                    sb.Append(b.ToString("X2"));
                }

                return sb.ToString();
            }
            catch (Exception ex)
            {
                _logger.Error($"Hasher.ComputeHashFromByteArray => couldn't compute hash {ex.ToString()}");
                return null;
            }
            finally
            {
                sha256.Dispose();
            }
        }
    }
}
