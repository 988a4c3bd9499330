using System;
using System.IO;
using Xceed.Utils.Exceptions;

namespace Xceed.Compression.Coder
{
  // Runs a coder under the push API of Decompressor. The input is kept until endOfData, or until the
  // known compressed size is reached; the coder then decodes it at once and endOfData is set. `remaining`
  // counts the last bytes given that follow the compressed stream (all of them once the stream has ended).
  // With no known size, the coder also tries what is kept each time it grew by PartialStep: when it ends
  // (its end marker) without reading past the bytes kept, the stream has ended there, so a reader of
  // streamed data need not step back over all the data that follows.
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

      bool partial = !endOfData && ( m_compressedSize < 0 );

      if( partial ? ( inputStream.Length - m_triedLength < PartialStep ) : ( !endOfData && ( inputStream.Length < m_compressedSize ) ) )
        return 0;

      inputStream.Position = 0;
      long headerSize = OnDecoding();
      long inSize = ( m_compressedSize < 0 ) ? -1 : m_compressedSize - headerSize;
      long available = inputStream.Length - headerSize;
      int sourceSize = ( int )( ( inSize < 0 ) ? available : Math.Min( inSize, available ) );
      MemoryStream source = partial ? new PartialInputStream( inputStream.GetBuffer(), ( int )headerSize, sourceSize ) : new MemoryStream( inputStream.GetBuffer(), ( int )headerSize, sourceSize, false );
      MemoryStream output = new MemoryStream();

      try
      {
        ( ( IDecoder )Decoder ).Code( source, output, inSize, m_uncompressedSize );
      }
      catch( Exception exception )
      {
        // The coder needs more than what is kept so far.
        if( partial )
        {
          m_triedLength = inputStream.Length;
          return 0;
        }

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

    // The bytes kept when the end is not known: reading past them throws.
    private class PartialInputStream : MemoryStream
    {
      public PartialInputStream( Byte[] buffer, int index, int count )
        : base( buffer, index, count, false )
      {
      }

      public override int Read( Byte[] buffer, int offset, int count )
      {
        if( ( count > 0 ) && ( Position >= Length ) )
          throw new EndOfStreamException();

        return base.Read( buffer, offset, count );
      }

      public override int ReadByte()
      {
        if( Position >= Length )
          throw new EndOfStreamException();

        return base.ReadByte();
      }
    }

    private const int PartialStep = 0x80000;

    private long m_compressedSize;
    private long m_uncompressedSize;
    private CoderInputStream m_inputStream;
    private object m_decoder;
    private bool m_decoded;
    private long m_triedLength;
  }
}
