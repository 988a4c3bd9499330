// Stand-in for 7-Zip's Deflate coders (NCompress::NDeflate::NEncoder::CEncoder and
// NDecoder::CDeflateDecompressor), outside code of which no source came with the first commit:
// only the members Xceed.Compression calls, handing on to System.IO.Compression's DeflateStream.
using System;
using System.IO;
using System.IO.Compression;
using Xceed.Compression.Coder;

namespace Xceed.Compression.SevenZip.Cpp.Compress.NCompress.NDeflate.NEncoder
{
  internal class CEncoder : IEncoder
  {
    public void SetCoderProperties( UInt32[] propIDs, UInt32[] properties, UInt32 numProperties )
    {
      for( UInt32 i = 0; i < numProperties; i++ )
      {
        if( propIDs[ i ] == kLevel )
          m_level = ( int )properties[ i ];
      }
    }

    public void Encode( Stream outStream, Byte[] buffer, Int32 offset, Int32 count, Boolean endOfData )
    {
      if( m_stream == null )
        m_stream = new DeflateStream( outStream, new ZLibCompressionOptions() { CompressionLevel = m_level }, true );

      m_stream.Write( buffer, offset, count );
      m_written |= ( count > 0 );

      if( endOfData )
      {
        m_stream.Dispose();

        // DeflateStream writes nothing when given nothing: 7-Zip's encoder writes an empty final block.
        if( !m_written )
          outStream.Write( new Byte[] { 0x03, 0x00 }, 0, 2 );
      }
    }

    private const UInt32 kLevel = 15;

    private int m_level;
    private bool m_written;
    private DeflateStream m_stream;
  }
}

namespace Xceed.Compression.SevenZip.Cpp.Compress.NCompress.NDeflate.NDecoder
{
  internal class CDeflateDecompressor : IDecoder
  {
    public void Code( Stream inStream, Stream outStream, Int64 inSize, Int64 outSize )
    {
      // DeflateStream reads ahead (and its CopyTo drains its input); with no known size it is fed
      // a byte at a time and read with Read, so that it stops exactly at the end of the compressed data.
      using( DeflateStream stream = new DeflateStream( ( inSize < 0 ) ? new ByteByByteStream( inStream ) : inStream, CompressionMode.Decompress, true ) )
      {
        Byte[] buffer = new Byte[ 81920 ];
        int read;

        while( ( read = stream.Read( buffer, 0, buffer.Length ) ) > 0 )
          outStream.Write( buffer, 0, read );

        m_processedSize = ( UInt64 )inStream.Position;
      }
    }

    public UInt64 GetInputProcessedSize()
    {
      return m_processedSize;
    }

    private UInt64 m_processedSize;

    private class ByteByByteStream : Stream
    {
      public ByteByByteStream( Stream stream )
      {
        m_stream = stream;
      }

      public override int Read( byte[] buffer, int offset, int count )
      {
        return m_stream.Read( buffer, offset, Math.Min( count, 1 ) );
      }

      public override bool CanRead { get { return true; } }
      public override bool CanSeek { get { return false; } }
      public override bool CanWrite { get { return false; } }
      public override long Length { get { throw new NotSupportedException(); } }
      public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
      public override void Flush() { }
      public override long Seek( long offset, SeekOrigin origin ) { throw new NotSupportedException(); }
      public override void SetLength( long value ) { throw new NotSupportedException(); }
      public override void Write( byte[] buffer, int offset, int count ) { throw new NotSupportedException(); }

      private Stream m_stream;
    }
  }
}
