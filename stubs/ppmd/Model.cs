// Stand-in for the PPMd variant I revision 1 model (Dmitry Shkarin's PPMd, as zip stores it), outside
// code of which no source came with the first commit: the members Xceed.Compression calls, encoding and
// decoding through SharpCompress's PpmdStream (variant I1), which takes the two zip header bytes as its properties.
using System;
using System.IO;
using SharpCompress.Compressors.PPMd;
using Xceed.Compression.Coder;

namespace Xceed.Compression.PPMd
{
  public enum ModelRestorationMethod : byte
  {
    Restart = 0,
    CutOff = 1,
    Freeze = 2
  }

  internal class Model : IDecoder, IDisposable
  {
    public Model( int allocatorSize )
    {
      m_allocatorSize = allocatorSize;
    }

    public void InitializeEncode( Byte modelOrder, ModelRestorationMethod method )
    {
      MemoryStream header = new MemoryStream( 2 );
      ManagedPPMdCompressor.WritePPMdZipHeader( header, m_allocatorSize, modelOrder, method );
      m_properties = new PpmdProperties( header.ToArray() );
    }

    public void InitializeDecode( Byte modelOrder, ModelRestorationMethod method )
    {
      InitializeEncode( modelOrder, method );
    }

    // Encodes the bytes given into output; endOfData writes the end marker.
    public void Encode( Stream output, Byte[] buffer, Int32 offset, Int32 count, Boolean endOfData )
    {
      if( m_encoder == null )
      {
        m_sink = new MemoryStream();
        m_encoder = new PpmdStream( m_properties, m_sink, true );
      }

      m_encoder.Write( buffer, offset, count );

      if( endOfData )
        m_encoder.Dispose();

      m_sink.WriteTo( output );
      m_sink.SetLength( 0 );
    }

    // Decodes inStream up to the end marker.
    public void Code( Stream inStream, Stream outStream, Int64 inSize, Int64 outSize )
    {
      PpmdStream decoder = new PpmdStream( m_properties, inStream, false );
      Byte[] buffer = new Byte[ 81920 ];
      int read;

      while( ( read = decoder.Read( buffer, 0, buffer.Length ) ) > 0 )
        outStream.Write( buffer, 0, read );

      m_processedSize = inStream.Position;
    }

    public long GetInputProcessedSize()
    {
      return m_processedSize;
    }

    public void Dispose()
    {
      m_encoder = null;
      m_sink = null;
    }

    private int m_allocatorSize;
    private PpmdProperties m_properties;
    private PpmdStream m_encoder;
    private MemoryStream m_sink;
    private long m_processedSize;
  }
}
