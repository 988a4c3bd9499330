/*
 * Turns forward seeks on a forward-only stream into reads whose bytes are dropped, and rejects any
 * seek backward or from the end.
 */
using System;
using System.IO;

namespace Xceed.Utils.Streams
{
  // A PositionedStream over a non-seekable stream that also seeks forward, by reading and dropping bytes.
  internal class ForwardSeekableStream : PositionedStream
  {
    public ForwardSeekableStream( Stream inner )
      : base( inner )
    {
    }

    public override long Position
    {
      get
      {
        return base.Position;
      }
      set
      {
        // Assigning Position goes through Seek, so it has the same forward-only limits.
        this.Seek( value, SeekOrigin.Begin );
      }
    }

    /// <summary>
    /// Example: at position 100, Seek(20000, Current) targets 20100 and reads 8192, 8192, then 3616
    /// bytes. Reaching the end first throws EndOfStreamException with the bytes already consumed,
    /// and seeking to the current position reads nothing.
    /// </summary>
    public override long Seek( long offset, SeekOrigin origin )
    {
      if( origin == SeekOrigin.End )
        throw new NotSupportedException( "Cannot seek from the end of a non-seekable stream." );

      if( origin == SeekOrigin.Current )
        offset += this.Position;

      if( offset < this.Position )
        throw new NotSupportedException( "Cannot seek backward in a non-seekable stream." );

      byte[] buffer = new byte[ 8192 ];
      while( this.Position < offset )
      {
        if( this.Read( buffer, 0, ( int )Math.Min( buffer.Length, offset - this.Position ) ) == 0 )
          throw new EndOfStreamException( "Cannot seek beyond the end of the stream." );
      }

      return this.Position;
    }
  }
}
