using System;
using System.IO;

namespace Xceed.Utils.Streams
{
  // Looks for byte patterns in a stream. When a pattern is found, the stream is left
  // positioned just after it.
  internal class StreamSearcher
  {
    public StreamSearcher( Stream stream )
    {
      if( stream == null )
        throw new ArgumentNullException( "stream" );

      m_stream = stream;
    }

    // Searches forward from the current position.
    public bool Find( byte[] pattern )
    {
      if( ( pattern == null ) || ( pattern.Length == 0 ) )
        throw new ArgumentException( "The pattern cannot be empty.", "pattern" );

      byte[] window = new byte[ pattern.Length ];
      long read = 0;
      int value;

      while( ( value = m_stream.ReadByte() ) != -1 )
      {
        // Ring of the last pattern.Length bytes. After read bytes, the oldest one is at index read
        // % length: length 4 and read 6 puts it at 2.
        window[ read % window.Length ] = ( byte )value;
        read++;

        if( read >= pattern.Length )
        {
          int i = 0;
          // Starting at read % length compares the bytes oldest first, in stream order.
          while( ( i < pattern.Length ) && ( window[ ( read + i ) % window.Length ] == pattern[ i ] ) )
            i++;

          if( i == pattern.Length )
            return true;
        }
      }

      return false;
    }

    // Searches forward for any of the 4-byte little-endian signatures.
    public bool Find( out int signatureIndex, params uint[] signatures )
    {
      uint current = 0;
      long read = 0;
      int value;

      while( ( value = m_stream.ReadByte() ) != -1 )
      {
        // Each new byte enters at the top, so after four bytes current holds them as a
        // little-endian value: bytes 01 02 03 04 give 0x04030201.
        current = ( current >> 8 ) | ( ( uint )value << 24 );
        read++;

        if( read >= 4 )
        {
          // Tested after every byte from the fourth on, so a match is found at any alignment and
          // the stream is left just past it.
          signatureIndex = Array.IndexOf( signatures, current );

          if( signatureIndex >= 0 )
            return true;
        }
      }

      signatureIndex = -1;
      return false;
    }

    public bool ReverseFind( uint signature )
    {
      return this.ReverseFind( signature, false );
    }

    // Searches backward from the current position. A limited search goes no further back
    // than an end of central directory record with its largest comment and a Zip64 locator.
    public bool ReverseFind( uint signature, bool limited )
    {
      long end = m_stream.Position;
      // Example: starting at 100000, the limit is 100000 - 65535 - 22 - 20 = 34423.
      long limit = limited ? Math.Max( 0, end - 0xFFFF - 22 - 20 ) : 0;
      byte[] buffer = new byte[ 8192 ];

      while( end - limit >= 4 )
      {
        long start = Math.Max( limit, end - buffer.Length );
        int size = ( int )( end - start );

        m_stream.Seek( start, SeekOrigin.Begin );

        int total = 0;
        while( total < size )
        {
          int read = m_stream.Read( buffer, total, size - total );
          if( read == 0 )
            throw new EndOfStreamException( "Premature end of stream reached." );

          total += read;
        }

        // Each block is scanned from its end, so the match nearest the starting position wins.
        for( int i = size - 4; i >= 0; i-- )
        {
          if( BitConverter.ToUInt32( buffer, i ) == signature )
          {
            m_stream.Seek( start + i + 4, SeekOrigin.Begin );
            return true;
          }
        }

        // Keep three bytes of overlap so a signature across two blocks is found.
        end = start + 3;
        if( start == limit )
          break;
      }

      return false;
    }

    private Stream m_stream;
  }
}
