/*
 * Copies bytes from one stream to another in buffer-sized chunks, reporting each chunk to an
 * optional callback.
 */
using System;
using System.IO;

namespace Xceed.Utils.Streams
{
  internal static class StreamCopy
  {
    public delegate void OnBytesWritten( long bytesWritten );

    // Copies count bytes (or up to the end of the source when count is -1).
    public static void Copy( Stream source, Stream destination, long count )
    {
      StreamCopy.Copy( source, destination, count, new byte[ 81920 ], null );
    }

    /// <summary>
    /// Any negative count copies to the end, 0 copies nothing, and a positive count the source
    /// cannot supply throws EndOfStreamException after writing what was read. The callback gets
    /// each chunk's size, not a running total. Example: 100000 bytes through 81920-byte buffer
    /// reads 81920, then at most 18080.
    /// </summary>
    public static void Copy( Stream source, Stream destination, long count, byte[] buffer, OnBytesWritten callback )
    {
      if( source == null )
        throw new ArgumentNullException( "source" );

      if( destination == null )
        throw new ArgumentNullException( "destination" );

      while( count != 0 )
      {
        int size = ( count < 0 || count > buffer.Length ) ? buffer.Length : ( int )count;
        int read = source.Read( buffer, 0, size );

        if( read == 0 )
        {
          if( count < 0 )
            return;

          throw new EndOfStreamException( "Premature end of stream reached." );
        }

        destination.Write( buffer, 0, read );

        if( count > 0 )
          count -= read;

        if( callback != null )
          callback( read );
      }
    }
  }
}
