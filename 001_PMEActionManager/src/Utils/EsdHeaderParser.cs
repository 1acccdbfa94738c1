/*
 * Rewinds the stream to offset 0, reads the first 208 bytes (EsdHeader.ByteSize), and has
 * EsdByteArrayParsers turn them into an EsdHeader.
 */
using System.IO;

namespace PME.ActionManager.Utils
{
    #region Parsers

    public static class EsdHeaderParser
    {
        public static EsdFileStructures.EsdHeader Parse(FileStream esdFileStream)
        {
            esdFileStream.Position = 0;
            var binaryReader = new BinaryReader(esdFileStream);
            return EsdByteArrayParsers.ParseClassFromByteArray<EsdFileStructures.EsdHeader>(binaryReader.ReadBytes(EsdFileStructures.EsdHeader.ByteSize));
        }
    }
    #endregion
}
