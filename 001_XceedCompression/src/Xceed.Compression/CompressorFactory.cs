/*
 * Lets callers get LZMA compressors without naming the concrete class. Every overload builds a new
 * ManagedLzmaCompressorUnsafe, whose constructor checks the LZMA license, so any call can throw a
 * license exception.
 */
using Xceed.Compression;
using Xceed.Compression.LZMA;

namespace Xceed.Compression
{
  public static class CompressorFactory
  {
    /// <summary>
    /// Equivalent to the Normal level with a properties-only header.
    /// </summary>
    public static Compressor CreateLzmaCompressor()
    {
      return ( new ManagedLzmaCompressorUnsafe() );
    }

    public static Compressor CreateLzmaCompressor( CompressionLevel compressionLevel )
    {
      return ( new ManagedLzmaCompressorUnsafe( compressionLevel ) );
    }

    public static Compressor CreateLzmaCompressor( CompressionLevel compressionLevel, LZMAHeaderType headerType )
    {
      return ( new ManagedLzmaCompressorUnsafe( compressionLevel, headerType ) );
    }

    public static Compressor CreateLzmaCompressor( LZMAOptions options, LZMAHeaderType headerType )
    {
      return ( new ManagedLzmaCompressorUnsafe( options, headerType ) );
    }
  }
}
