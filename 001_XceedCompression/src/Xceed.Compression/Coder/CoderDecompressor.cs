using System;
using System.IO;
using Xceed.Utils.Exceptions;

namespace Xceed.Compression.Coder
{
  // Runs a coder under the push API of Decompressor. The input is kept until endOfData, or until the
  // known compressed size is reached; the coder then decodes it at once and endOfData is set. `remaining`
  // counts the last bytes given that follow the compressed stream (all of them once the stream has ended).
  public abstract class CoderDecompressor : Decompressor, IDisposable
  {
    protected CoderDecompressor( long compressedSize, long uncompressedSize )
    {
      m_compressedSize = compressedSize;
      m_uncompressedSize = uncompressedSize;
    }

    protected abstract object CreateDecoder();

    // The number of compressed bytes the decoder has consumed.
    protected abstract long GetProcessedSize();

    // Called once, before decoding, with InputStream at the start of the data: reads any header
    // and returns the number of bytes read.
    protected virtual long OnDecoding()
    {
      return 0;
    }

    public override Int32 Decompress( Byte[] buffer, Int32 offset, Int32 count, ref Boolean endOfData, out Byte[] decompressed, out Int32 remaining )
    {
      decompressed = new Byte[ 0 ];
      remaining = 0;

      if( m_decoded )
      {
        remaining = count;
        endOfData = true;
        return 0;
      }

      CoderInputStream inputStream = InputStream;
      inputStream.Position = inputStream.Length;
      inputStream.Write( buffer, offset, count );

      if( !endOfData && ( ( m_compressedSize < 0 ) || ( inputStream.Length < m_compressedSize ) ) )
        return 0;

      inputStream.Position = 0;
      long headerSize = OnDecoding();
      long inSize = ( m_compressedSize < 0 ) ? -1 : m_compressedSize - headerSize;
      long available = inputStream.Length - headerSize;
      MemoryStream source = new MemoryStream( inputStream.GetBuffer(), ( int )headerSize, ( int )( ( inSize < 0 ) ? available : Math.Min( inSize, available ) ), false );
      MemoryStream output = new MemoryStream();

      try
      {
        ( ( IDecoder )Decoder ).Code( source, output, inSize, m_uncompressedSize );
      }
      catch( Exception exception )
      {
        if( ExceptionFilter.IsPublicException( exception ) )
          throw;

        throw new CompressionException( "The compressed data is invalid.", exception );
      }

      m_decoded = true;
      endOfData = true;
      remaining = ( int )( available - GetProcessedSize() );
      decompressed = output.ToArray();

      return decompressed.Length;
    }

    public void Dispose()
    {
      Dispose( true );
      GC.SuppressFinalize( this );
    }

    protected virtual void Dispose( bool disposing )
    {
      if( disposing && ( m_inputStream != null ) )
        m_inputStream.Dispose();

      m_inputStream = null;
    }

    protected int Read( CoderInputStream stream, Byte[] buffer, int offset, int count )
    {
      return stream.Read( buffer, offset, count );
    }

    protected CoderInputStream InputStream
    {
      get
      {
        if( m_inputStream == null )
          m_inputStream = new CoderInputStream();

        return m_inputStream;
      }
    }

    protected object Decoder
    {
      get
      {
        if( m_decoder == null )
          m_decoder = CreateDecoder();

        return m_decoder;
      }
    }

    private long m_compressedSize;
    private long m_uncompressedSize;
    private CoderInputStream m_inputStream;
    private object m_decoder;
    private bool m_decoded;
  }
}
