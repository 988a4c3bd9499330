/*
 * Hands out new LZMA decompressors, and each construction checks the LZMA license.
 */
using Xceed.Compression;
using Xceed.Compression.LZMA;

namespace Xceed.Compression
{
  public static class DecompressorFactory
  {
    /// <summary>
    /// Passes -1 for both sizes and expects a properties-only header, the same defaults as the
    /// parameterless constructor.
    /// </summary>
    public static Decompressor CreateLzmaDecompressor()
    {
      return ( new ManagedLzmaDecompressorUnsafe() );
    }

    public static Decompressor CreateLzmaDecompressor( LZMAHeaderType headerType )
    {
      return ( new ManagedLzmaDecompressorUnsafe( headerType ) );
    }

    public static Decompressor CreateLzmaDecompressor( long compressedSize, long uncompressedSize, LZMAHeaderType headerType )
    {
      return ( new ManagedLzmaDecompressorUnsafe( compressedSize, uncompressedSize, headerType ) );
    }
  }
}
