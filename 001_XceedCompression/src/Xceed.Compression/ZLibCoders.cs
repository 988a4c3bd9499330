using System;
using Xceed.Compression.CompressionEngine.Managed;

namespace Xceed.Compression
{
  // Raw Deflate (method 8) and Deflate64 (method 9) compression through XDeflate.
  internal class ZLibCompressor : Compressor
  {
    public ZLibCompressor( CompressionMethod method, CompressionLevel level )
    {
      // Negative window bits: raw data, no zlib header or Adler-32 trailer.
      ReturnCode result = XDeflate.DeflateInit( m_stream, ( int )level, ( int )method, method == CompressionMethod.Deflated64 ? -16 : -15, 8,
        CompressionStrategy.Z_DEFAULT_STRATEGY );

      if( result != ReturnCode.Z_OK )
        throw new CompressionException( "The compression engine could not be initialized (" + result + ")." );
    }

    public override int Compress( byte[] buffer, int offset, int count, bool endOfData, out byte[] compressed )
    {
      m_stream.next_in = buffer;
      m_stream.next_in_index = ( uint )offset;
      m_stream.avail_in = ( uint )count;

      compressed = new byte[ count / 2 + 1024 ];
      int used = 0;

      while( true )
      {
        if( used == compressed.Length )
          Array.Resize( ref compressed, compressed.Length * 2 );

        m_stream.next_out = compressed;
        m_stream.next_out_index = ( uint )used;
        m_stream.avail_out = ( uint )( compressed.Length - used );

        ReturnCode result = XDeflate.deflate( m_stream, endOfData ? FlushValue.Z_FINISH : FlushValue.Z_NO_FLUSH );
        used = ( int )m_stream.next_out_index;

        if( result == ReturnCode.Z_STREAM_END )
        {
          XDeflate.deflateEnd( m_stream );
          break;
        }

        if( result != ReturnCode.Z_OK && result != ReturnCode.Z_BUF_ERROR )
          throw new CompressionException( "The compression engine failed: " + m_stream.msg );

        // Without Z_FINISH, deflate stops with output room left only once it has taken all the input.
        if( !endOfData && m_stream.avail_out != 0 )
          break;
      }

      return used;
    }

    private z_stream_s m_stream = new z_stream_s();
  }

  internal class ZLibDecompressor : Decompressor
  {
    public ZLibDecompressor( CompressionMethod method )
    {
      XInflate.inflateInit( m_stream, ( int )method );
    }

    public override int Decompress( byte[] buffer, int offset, int count, ref bool endOfData, out byte[] decompressed, out int remaining )
    {
      // Raw inflate decodes a code only once it holds as many bits as the longest code could take, so at
      // the end of the input it gets one dummy byte of lookahead, which must come back unused.
      int dummy = endOfData ? 1 : 0;
      if( endOfData )
      {
        byte[] input = new byte[ count + 1 ];
        Array.Copy( buffer, offset, input, 0, count );
        buffer = input;
        offset = 0;
      }

      m_stream.next_in = buffer;
      m_stream.next_in_index = ( uint )offset;
      m_stream.avail_in = ( uint )( count + dummy );

      decompressed = new byte[ count * 4 + 1024 ];
      int used = 0;
      ReturnCode result;

      do
      {
        if( used == decompressed.Length )
          Array.Resize( ref decompressed, decompressed.Length * 2 );

        m_stream.next_out = decompressed;
        m_stream.next_out_index = ( uint )used;
        m_stream.avail_out = ( uint )( decompressed.Length - used );

        result = XInflate.inflate( m_stream, endOfData ? FlushValue.Z_FINISH : FlushValue.Z_NO_FLUSH );
        used = ( int )m_stream.next_out_index;

        if( result != ReturnCode.Z_OK && result != ReturnCode.Z_BUF_ERROR && result != ReturnCode.Z_STREAM_END )
          throw new CompressionException( "The compressed data is invalid: " + m_stream.msg + "." );

        // The output is full: inflate may have more to give.
      } while( result != ReturnCode.Z_STREAM_END && m_stream.avail_out == 0 );

      if( result == ReturnCode.Z_STREAM_END ? m_stream.avail_in < dummy : endOfData )
        throw new CompressionException( "The compressed data ends unexpectedly." );

      endOfData = ( result == ReturnCode.Z_STREAM_END );
      remaining = ( int )m_stream.avail_in - dummy;
      return used;
    }

    private z_stream_s m_stream = new z_stream_s();
  }
}
