/*
 * Supplies a Deflate decoder to the coder decompression base and reports how much compressed input
 * that decoder has consumed.
 */
using Xceed.Compression.Coder;
using Xceed.Compression.SevenZip.Cpp.Compress.NCompress.NDeflate.NDecoder;

namespace Xceed.Compression
{
  public class ManagedDeflateDecompressorUnsafe : CoderDecompressor
  {
    public ManagedDeflateDecompressorUnsafe()
      : this( -1L, -1L )
    {
    }

    public ManagedDeflateDecompressorUnsafe( long compressedSize, long uncompressedSize )
      : base( compressedSize, uncompressedSize )
    {
    }

    ~ManagedDeflateDecompressorUnsafe()
    {
      Dispose( false );
    }

    protected override object CreateDecoder()
    {
      m_decoder = new CDeflateDecompressor();
      return m_decoder;
    }

    protected override long GetProcessedSize()
    {
      // Relies on m_decoder being set by CreateDecoder, so it is valid only once the base has
      // created the decoder.
      return ( ( long )m_decoder.GetInputProcessedSize() );
    }


    private CDeflateDecompressor m_decoder;
  }  // Class ManagedDeflateDecompressorUnsafe
}  // Namespace Xceed.Compression
