/*
 * Configures a Deflate encoder for the shared coder base. CreateCoder supplies the encoder, and
 * OnCoding pushes the chosen compression level into it before data is coded.
 */
using System;
using Xceed.Compression.Coder;
using Xceed.Compression.SevenZip.Cpp.Compress.NCompress.NDeflate.NEncoder;

namespace Xceed.Compression
{
  public class ManagedDeflateCompressorUnsafe : CoderCompressor
  {
    public ManagedDeflateCompressorUnsafe()
      : this( ( CompressionLevel )3 )
    {
    }

    public ManagedDeflateCompressorUnsafe( CompressionLevel compressionLevel )
  	{
      m_compressionLevel = compressionLevel;
  	}

    protected override object CreateCoder()
    {
      return new CEncoder();
    }

    protected override void OnCoding()
    {
      CoderOutputStream coderOutputStream = OutputStream;	// makes sure the OutputStream is created
      CEncoder coderEncoder = ( CEncoder ) Encoder;

      // One property ID, 15, is sent with the level as its value; the count argument is p.Length,
      // so both arrays must stay the same length.
      UInt32[] p = new UInt32[] { 15 };
      UInt32[] d = new UInt32[] { ( UInt32 ) m_compressionLevel };

      coderEncoder.SetCoderProperties( p, d, ( UInt32 ) p.Length );
    }

    private CompressionLevel m_compressionLevel;
  }  // Class ManagedDeflateCompressorUnsafe
}  // Namespace Xceed.Compression
