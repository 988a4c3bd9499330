/*
 * Names the numbers written into zip header fields: the compression method code, the general
 * purpose bit flags, the version field, and internal and DOS external attributes, each enum's
 * underlying type giving its field width. IZipHeaderManager hands out a header binary writer cache
 * and a transient data cache.
 */
using System;

namespace Xceed.Zip
{
  // The compression method field of the zip headers. The values are the ones of
  // Xceed.Compression.CompressionMethod, which the code casts to and from.
  internal enum ZipCompressionMethod : ushort
  {
    Stored = 0,
    Deflated = 8,
    Deflated64 = 9,
    BZip2 = 12,
    LZMA = 14,
    BWT = 21,
    PPMd = 98,
    WinZipAES = 99,
    Unknown = 0xffff
  }

  [Flags]
  internal enum ZipGeneralBitFlags : ushort
  {
    Encrypted = 0x0001,
    /// <summary>
    /// The level takes bits 0x0006 together: Normal is zero, so a HasFlag test on it always
    /// succeeds, and Lowest is Max and Low combined, so compare the masked value rather than test
    /// single flags.
    /// </summary>
    NormalCompLevel = 0x0000,
    MaxCompLevel = 0x0002,
    LowCompLevel = 0x0004,
    LowestCompLevel = 0x0006,
    DescriptorHeader = 0x0008,
    LanguageEncoding = 0x0800
  }

  internal enum ZipVersionField : ushort
  {
    VerRecent = 20,
    VerDeflate64 = 21,
    VerZip64 = 45,
    VerBZip2 = 46,
    VerLanguageEncoding = 63
  }

  [Flags]
  internal enum ZipInternalFlags : ushort
  {
    None = 0x0000,
    TextFile = 0x0001
  }

  [Flags]
  internal enum ZipDOSAttributes : uint
  {
    Normal = 0x0000,
    ReadOnly = 0x0001,
    Hidden = 0x0002,
    System = 0x0004,
    Directory = 0x0010,
    Archive = 0x0020,
    Compressed = 0x0800
  }

  internal interface IZipHeaderManager
  {
    ZipHeaderBinaryWriterCache ZipHeaderBinaryWriterCache { get; }

    TransientDataCache TransientDataCache { get; }
  }
}
