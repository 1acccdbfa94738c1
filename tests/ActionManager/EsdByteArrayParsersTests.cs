/*
 * Checks that EsdByteArrayParsers fills the ESD header and the integrity-table header from raw
 * bytes, field by field in file order. Header writes a complete 208-byte header with BinaryWriter,
 * which is little-endian, placing the lookup table and the integrity table where its arguments
 * say. EsdDecryptorTests reuses it to build whole files.
 */
using System;
using System.IO;
using System.Linq;
using PME.ActionManager.Utils;
using Xunit;
using static PME.ActionManager.Utils.EsdFileStructures;

namespace PME.Tests.ActionManager
{
    public class EsdByteArrayParsersTests
    {
        /// <summary>
        /// The eight leading bytes the parser must return unchanged as MagicNumber.
        /// </summary>
        private static readonly byte[] Magic = { (byte)'W', (byte)'L', (byte)'P', (byte)'A', (byte)'C', (byte)'K', 0, 1 };

        /// <summary>
        /// The 208 bytes of an ESD header as the file holds them (little-endian), with the lookup
        /// table and the integrity table where the arguments say.
        /// </summary>
        internal static byte[] Header(Guid esdGuid, ulong lookupSizeWithOpts, long lookupOffset, long integrityOffset)
        {
            // The writes add up to 208: 48 bytes up to the image count, three 24-byte resource
            // entries, a 4-byte boot index, one more resource entry and 60 padding bytes.
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(Magic);
                writer.Write(208u);
                writer.Write(0x10d00u);
                writer.Write((uint)(EsdHeaderOpts.EsdResourcesOnly | EsdHeaderOpts.EsdCompressLzms));
                writer.Write(0x8000u);
                writer.Write(esdGuid.ToByteArray());
                writer.Write((ushort)1);
                writer.Write((ushort)2);
                writer.Write(3u);
                // Each resource entry is 24 bytes: the size with its option bits, the offset and
                // the original size.
                void Resource(ulong sizeWithOpts, long offset, ulong originalSize)
                {
                    writer.Write(sizeWithOpts);
                    writer.Write(offset);
                    writer.Write(originalSize);
                }
                // Only this entry takes its size and offset from the arguments, so callers can
                // place the lookup table.
                Resource(lookupSizeWithOpts, lookupOffset, 0x5000);
                Resource(0x0000_0000_0000_0300, 0x7000, 0x600);
                Resource(0, 0, 0);
                writer.Write(4u);
                Resource(0x0000_0000_0000_0040, integrityOffset, 0x40);
                writer.Write(Enumerable.Repeat((byte)0xEE, 60).ToArray());
                return stream.ToArray();
            }
        }

        [Fact]
        public void ParseClassFromByteArray_ReadsTheHeaderAndTheIntegrityTableHeader_FieldByFieldInTheirOrder()
        {
            var esdGuid = Guid.Parse("0f1e2d3c-4b5a-6978-8796-a5b4c3d2e1f0");

            // The size 0x0600_0000_0000_1234 has 0x06 in its top byte, which must come back as the
            // Opts flags while SizeInEsd keeps only 0x1234; the offset above 32 bits checks a full
            // 64-bit read.
            var header = EsdByteArrayParsers.ParseClassFromByteArray<EsdHeader>(
                Header(esdGuid, 0x0600_0000_0000_1234, 0x3000_0000_0001, 0x6000));

            Assert.Equal(Magic, header.MagicNumber);
            Assert.Equal(208u, header.EsdHeaderLength);
            Assert.Equal(0x10d00u, header.EsdVersion);
            Assert.Equal(EsdHeaderOpts.EsdResourcesOnly | EsdHeaderOpts.EsdCompressLzms, header.EsdOpts);
            Assert.Equal(0x8000u, header.PartLength);
            Assert.Equal(esdGuid, header.EsdGuid);
            Assert.Equal(1, header.PartNumber);
            Assert.Equal(2, header.TotalParts);
            Assert.Equal(3u, header.EsdImageCount);
            // The flags are the top byte of the size, read again after it.
            Assert.Equal(0x1234ul, header.EsdLookupTableMetadata.SizeInEsd);
            Assert.Equal(ResourceHeaderOpts.Metadata | ResourceHeaderOpts.Compressed, header.EsdLookupTableMetadata.Opts);
            Assert.Equal(0x3000_0000_0001, header.EsdLookupTableMetadata.OffsetInEsd);
            Assert.Equal(0x5000ul, header.EsdLookupTableMetadata.OriginalSize);
            Assert.Equal(0x7000, header.EsdXmlMetadata.OffsetInEsd);
            Assert.Equal(0x600ul, header.EsdXmlMetadata.OriginalSize);
            Assert.Equal(4u, header.EsdBootIndex);
            Assert.Equal(0x6000, header.EsdIntegrityInfoMetadata.OffsetInEsd);
            Assert.Equal(Enumerable.Repeat((byte)0xEE, 60), header.UnusedBytes);

            // Twelve little-endian bytes: 0x60 as the size, 4 as the count, and 00 00 10 00 as the
            // part length, read back as 0x100000.
            var integrity = EsdByteArrayParsers.ParseClassFromByteArray<EsdIntegrityInfoHeader>(
                new byte[] { 0x60, 0, 0, 0, 4, 0, 0, 0, 0, 0, 0x10, 0 });

            Assert.Equal(0x60u, integrity.IntegrityInfoSize);
            Assert.Equal(4u, integrity.IntegrityInfoCount);
            Assert.Equal(0x100000u, integrity.PartLength);
        }
    }
}
