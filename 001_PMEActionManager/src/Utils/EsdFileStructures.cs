using System;

namespace PME.ActionManager.Utils
{
    public class EsdFileStructures
    {
        public EsdFileStructures()
        {
        }
        #region File Structures

        /// <summary>
        /// Base for structures parsed from a fixed-length byte block; GetByteSize reports how many
        /// bytes one instance covers.
        /// </summary>
        public abstract class ByteSized
        {
            public abstract int GetByteSize();
        }

        public class EsdHeader : ByteSized
        {
            /// <summary>
            /// Fixed on-disk size of the header in bytes; EsdHeaderParser reads exactly this many
            /// bytes before parsing.
            /// </summary>
            public static readonly int ByteSize = 208;

            /// <summary>
            /// ProperyOrder gives the position of each field in the byte stream, so the attribute
            /// values must follow the on-disk layout and not the declaration order.
            /// </summary>
            [EsdByteArrayParsers.ProperyOrder(0)]
            public byte[] MagicNumber { get; set; } // ESD part check sum (Should always be WLPACK\x00\x00 or WLPACK\x00\x01, where \x means the binary value).

            [EsdByteArrayParsers.ProperyOrder(1)]
            public uint EsdHeaderLength { get; set; } // ESD header length

            [EsdByteArrayParsers.ProperyOrder(2)]
            public uint EsdVersion { get; set; } // ESD version

            [EsdByteArrayParsers.ProperyOrder(3)]
            public EsdHeaderOpts EsdOpts { get; set; } // ESD flags

            [EsdByteArrayParsers.ProperyOrder(4)]
            public uint PartLength { get; set; } // The size of a part (big enough to hold an entire Install.esd bundle).

            [EsdByteArrayParsers.ProperyOrder(5)]
            public Guid EsdGuid { get; set; } // The GUID of the ESD.

            [EsdByteArrayParsers.ProperyOrder(6)]
            public ushort PartNumber { get; set; } // The part number within the ESD.

            [EsdByteArrayParsers.ProperyOrder(7)]
            public ushort TotalParts { get; set; } // The total number of parts in this ESD.

            [EsdByteArrayParsers.ProperyOrder(8)]
            public uint EsdImageCount { get; set; } // The total number of images in the entire ESD.

            [EsdByteArrayParsers.ProperyOrder(9)]
            public ResourcesMetadata EsdLookupTableMetadata { get; set; } // The lookup table resource for the ESD.

            [EsdByteArrayParsers.ProperyOrder(10)]
            public ResourcesMetadata EsdXmlMetadata { get; set; } // The XML resource for the ESD.

            [EsdByteArrayParsers.ProperyOrder(11)]
            public ResourcesMetadata EsdBootMetadata { get; set; } // The boot metadata resource for the ESD (if any).

            [EsdByteArrayParsers.ProperyOrder(12)]
            public uint EsdBootIndex { get; set; } // The 1-based index of the bootable image within the ESD (or 0 if no bootable image).

            [EsdByteArrayParsers.ProperyOrder(13)]
            public ResourcesMetadata EsdIntegrityInfoMetadata { get; set; } // The integrity table resource for the ESD.

            [EsdByteArrayParsers.ProperyOrder(14)]
            public byte[] UnusedBytes { get; set; }
            
            public EsdHeader()
            {
                // Preallocated so the parser knows how many bytes these array fields take: 8 for
                // the magic number and 60 for the trailing padding.
                MagicNumber = new byte[8];
                UnusedBytes = new byte[60];
            }

            public override int GetByteSize()
            {
                return ByteSize;
            }
        }

        public class ResourcesMetadata : ByteSized
        {
            /// <summary>
            /// Only the low 56 bits of SizeInEsdWithOpts hold the size; the top byte holds the Opts
            /// flags.
            /// </summary>
            private const long SizeModifier = 72057594037927935L; // 2^56-1

            // This Structure matches MMI's RESHDR_DISK_SHORT
            [EsdByteArrayParsers.ProperyOrder(0)]
            public ulong SizeInEsdWithOpts { get; set; } // The part size in the esd, along with additional info.

            /// <summary>
            /// Opts is read from the top byte of the preceding 8-byte field, so the offset steps
            /// back one byte to overlap it instead of consuming a new byte.
            /// </summary>
            [EsdByteArrayParsers.ProperyOrder(1)]
            [EsdByteArrayParsers.BeforeOffsetModifier(-1)] // This modifier makes sure that the byte going after this property is not read.
            public ResourceHeaderOpts Opts { get; set; }

            [EsdByteArrayParsers.ProperyOrder(2)]
            public long OffsetInEsd { get; set; } // The offset at which the part resides within the esd.

            [EsdByteArrayParsers.ProperyOrder(3)]
            public ulong OriginalSize { get; set; } // The un-compressed size of the entire part.

            /// <summary>
            /// Masks off the flag byte. For example, 0x0400000000001000 yields 0x1000 (4096).
            /// </summary>
            public ulong SizeInEsd { get { return SizeInEsdWithOpts & SizeModifier; } }  // The size of the part in the esd.

            public override int GetByteSize()
            {
                // 7 bytes of size, 1 byte of flags, 8 bytes of offset and 8 bytes of original size
                // give 24.
                return 24;
            }
        }

        public class EsdIntegrityInfoHeader : ByteSized
        {
            /// <summary>
            /// Three 4-byte uints give 12 bytes; the hash entries follow directly after them.
            /// </summary>
            public static readonly int ByteSize = 12;

            [EsdByteArrayParsers.ProperyOrder(0)]
            public uint IntegrityInfoSize { get; set; } // The total size of this integrity table (including the header as well as all the hash chunks).

            [EsdByteArrayParsers.ProperyOrder(1)]
            public uint IntegrityInfoCount { get; set; } // The number of hash chunks.

            [EsdByteArrayParsers.ProperyOrder(2)]
            public uint PartLength { get; set; } // The part size that was provided to wimlib_create_wim_info().

            public override int GetByteSize()
            {
                return ByteSize;
            }
        }

        #endregion

        #region Virtual File Structures

        /// <summary>
        /// Header plus hash list assembled after parsing; it has no fixed byte layout of its own.
        /// </summary>
        public class EsdIntegrityInfo
        {
            public EsdIntegrityInfoHeader InfoHeader { get; private set; }
            public byte[][] HashArray { get; private set; }
            public EsdIntegrityInfo(EsdIntegrityInfoHeader infoHeader, byte[][] hashArray)
            {
                InfoHeader = infoHeader;
                HashArray = hashArray;
            }
        }

        #endregion

        #region Flags

        /// <summary>
        /// Flags to be used in EsdFileStructures.EsdHeader.EsdOpts.
        /// </summary>
        [Flags]
        public enum EsdHeaderOpts : uint
        {
            None = 0x00000000,
            EsdReserved = 0x00000001,
            EsdCompressed = 0x00000002,
            EsdReadOnly = 0x00000004,
            EsdSpanned = 0x00000008,
            EsdResourcesOnly = 0x00000010,
            EsdMetadataOnly = 0x00000020,
            EsdWriteInProgress = 0x00000040,
            EsdReparsePointFix = 0x00000080,
            EsdCompressReserved = 0x00010000,
            EsdCompressExpress = 0x00020000,
            EsdCompressLzx = 0x00040000,
            EsdCompressLzms = 0x00080000,
            EsdCompressExpress2 = 0x00200000,
        }

        /// <summary>
        /// Flags to be used in EsdFileStructures.ResourcesMetadata.Opts
        /// </summary>
        [Flags]
        public enum ResourceHeaderOpts : byte
        {
            Free = 0x01,
            Metadata = 0x02,
            Compressed = 0x04,
            Spanned = 0x08,
        }

        #endregion
    }
}
