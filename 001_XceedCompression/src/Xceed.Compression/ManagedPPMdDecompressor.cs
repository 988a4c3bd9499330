/*
 * Decodes a zip PPMd item in three steps. OnDecoding reads the two header bytes into the model
 * order, allocator size and restoration method. CreateDecoder then builds a Model from those
 * fields and sets it up for decoding, so it must run after OnDecoding. GetProcessedSize asks that
 * same Model how much input it has used.
 */
using System;
using Xceed.Compression.Coder;
using Xceed.Compression.PPMd;

namespace Xceed.Compression
{
  // Reads PPMd variant I revision 1 as zip stores it: the two header bytes that
  // ManagedPPMdCompressor.WritePPMdZipHeader writes, then what the model encoded.
  internal class ManagedPPMdDecompressor : CoderDecompressor
  {
    public ManagedPPMdDecompressor()
      : base( -1L, -1L )
    {
      Licenser.VerifyLicense( FeatureID.PPMd );
    }

    protected override long OnDecoding()
    {
      Byte[] header = new Byte[ 2 ];
      Read( InputStream, header, 0, 2 );

      // The order is the low nibble of the first byte plus 1. The allocator size is the first
      // byte's high nibble joined below the second byte's low nibble, plus 1. The method is the
      // second byte's high nibble. Example: bytes 0x35, 0x21 give order 6, allocator size (3 | 1
      // << 4) + 1 = 20 and method 2.
      m_modelOrder = ( Byte )( ( header[ 0 ] & 0x0F ) + 1 );
      m_allocatorSize = ( ( header[ 0 ] >> 4 ) | ( ( header[ 1 ] & 0x0F ) << 4 ) ) + 1;
      m_method = ( ModelRestorationMethod )( header[ 1 ] >> 4 );

      return 2;
    }

    protected override object CreateDecoder()
    {
      m_model = new Model( m_allocatorSize );
      m_model.InitializeDecode( m_modelOrder, m_method );
      return m_model;
    }

    protected override long GetProcessedSize()
    {
      return m_model.GetInputProcessedSize();
    }

    private Model m_model;
    private int m_allocatorSize;
    private Byte m_modelOrder;
    private ModelRestorationMethod m_method;
  }
}
