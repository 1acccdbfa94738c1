/*
 * Reads an integrity table at the given offset: a 12-byte header, then IntegrityInfoCount hashes
 * of 20 bytes each. For a count of 3 that is 12 + 60 = 72 bytes. Near the end of the stream,
 * ReadBytes returns shorter arrays rather than throwing.
 */
using System.IO;

namespace PME.ActionManager.Utils
{
    public static class EsdIntegrityInfoParser
    {
        public static EsdFileStructures.EsdIntegrityInfo Parse(FileStream esdFileStream, long offset)
        {
            esdFileStream.Position = offset;
            var binaryReader = new BinaryReader(esdFileStream);
            var infoHeader = EsdByteArrayParsers.ParseClassFromByteArray<EsdFileStructures.EsdIntegrityInfoHeader>(
                binaryReader.ReadBytes(EsdFileStructures.EsdIntegrityInfoHeader.ByteSize));

            var hashArray = new byte[infoHeader.IntegrityInfoCount][];
            for (var i = 0; i < hashArray.Length; i++)
            {
                hashArray[i] = binaryReader.ReadBytes(20); // SHA-1 hash size is 20
            }
            return new EsdFileStructures.EsdIntegrityInfo(infoHeader, hashArray);
        }
    }
}
