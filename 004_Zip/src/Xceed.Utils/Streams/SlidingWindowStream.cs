/*
 * Read copies from a buffer holding the inner stream's bytes from m_windowStart for m_count bytes,
 * calling FillWindow when the reader reaches its end. FillWindow first calls Slide, which drops
 * bytes lying more than WindowSize behind the position once another WindowSize has built up,
 * unless LockWindow holds it. When more is asked than fits, the buffer grows. m_discardFrom marks
 * how far bytes were already handed to the discarded-data stream, so flushes and slides do not
 * write bytes before it again.
 */
using System;
using System.IO;

namespace Xceed.Utils.Streams
{
  // Reads an inner stream once, forward only, and keeps a window of the bytes last read so that
  // the reader can move back (or peek forward) within it. Positions are marked with objects
  // from AddRelativePosition(). The bytes that leave the window, and those flushed with
  // FlushWindowToDiscardedDataStream(), are written to DiscardedDataStream when it is set.
  internal class SlidingWindowStream : Stream, IPassThroughStream, ITransientStream
  {
    /// <summary>
    /// 1 MB: once the window slides it keeps this many bytes behind the position, and the buffer
    /// starts at twice this size.
    /// </summary>
    private const int WindowSize = 1 << 20;

    public SlidingWindowStream( Stream innerStream )
    {
      if( innerStream == null )
        throw new ArgumentNullException( "innerStream" );

      m_innerStream = innerStream;
      m_buffer = new byte[ WindowSize * 2 ];
    }

    #region Public properties

    public Stream InnerStream
    {
      get
      {
        return m_innerStream;
      }
    }

    public bool Transient
    {
      get
      {
        return m_transient;
      }
      set
      {
        m_transient = value;
      }
    }

    public Stream DiscardedDataStream
    {
      get
      {
        return m_discardedDataStream;
      }
      set
      {
        m_discardedDataStream = value;
        // Only bytes at or after the current position go to the new stream; earlier bytes still in
        // the window are not written.
        m_discardFrom = m_position;
      }
    }

    public override bool CanRead
    {
      get
      {
        return ( m_innerStream != null );
      }
    }

    public override bool CanSeek
    {
      get
      {
        return false;
      }
    }

    public override bool CanWrite
    {
      get
      {
        return false;
      }
    }

    public override long Length
    {
      get
      {
        throw new NotSupportedException( "The sliding window stream does not know its length." );
      }
    }

    public override long Position
    {
      get
      {
        return m_position;
      }
      set
      {
        this.SeekFromCurrentPosition( value - m_position );
      }
    }

    #endregion

    #region Relative positions

    public object AddRelativePosition()
    {
      return this.AddRelativePosition( 0 );
    }

    public object AddRelativePosition( long offset )
    {
      // A mark is only an absolute stream position. The stream records nothing, so
      // RemoveRelativePosition has nothing to do and marks do not stop the window from sliding
      // past them.
      return new RelativePosition( m_position + offset );
    }

    public long GetRelativePosition( object relativePosition )
    {
      // Positive once the stream has moved past the mark: a mark at 100 read at position 150 gives
      // 50.
      return m_position - ( ( RelativePosition )relativePosition ).Position;
    }

    public void RemoveRelativePosition( object relativePosition )
    {
    }

    public void SeekFromCurrentPosition( object relativePosition )
    {
      this.SeekFromCurrentPosition( ( ( RelativePosition )relativePosition ).Position - m_position );
    }

    /// <summary>
    /// Moving back works only within the window. Moving forward past the buffered bytes reads more,
    /// at most WindowSize per fill. Example: window start 0, 1000 bytes buffered, position 900,
    /// offset 300: target 1200 needs one FillWindow(200).
    /// </summary>
    public void SeekFromCurrentPosition( long offset )
    {
      long target = m_position + offset;

      if( target < m_windowStart )
        throw new ArgumentOutOfRangeException( "offset", offset, "The position is no longer in the sliding window." );

      while( target > m_windowStart + m_count )
      {
        if( this.FillWindow( ( int )Math.Min( target - m_windowStart - m_count, WindowSize ) ) == 0 )
          throw new ArgumentOutOfRangeException( "offset", offset, "The position is past the end of the stream." );
      }

      m_position = target;
    }

    public void LockWindow()
    {
      // Locks nest. While any lock is held, Slide keeps every byte, so the buffer grows instead of
      // dropping data.
      m_lockCount++;
    }

    public void UnlockWindow()
    {
      m_lockCount--;
    }

    public void FlushWindowToDiscardedDataStream( object relativePosition )
    {
      // Starts at the latest of the mark, the window start and m_discardFrom, so bytes already
      // dropped or already written are skipped. Example: mark 100, window start 0, m_discardFrom
      // 150, position 400 writes 250 bytes from 150.
      long start = Math.Max( Math.Max( ( ( RelativePosition )relativePosition ).Position, m_windowStart ), m_discardFrom );

      if( ( m_discardedDataStream != null ) && ( start < m_position ) )
        m_discardedDataStream.Write( m_buffer, ( int )( start - m_windowStart ), ( int )( m_position - start ) );

      m_discardFrom = Math.Max( m_discardFrom, m_position );
    }

    #endregion

    #region Stream implementation

    /// <summary>
    /// Returns fewer than count only when the inner stream has ended; 0 means nothing is left.
    /// </summary>
    public override int Read( byte[] buffer, int offset, int count )
    {
      int total = 0;

      while( count > 0 )
      {
        long available = m_windowStart + m_count - m_position;

        if( available == 0 )
        {
          if( this.FillWindow( count ) == 0 )
            break;

          continue;
        }

        int read = ( int )Math.Min( available, count );
        Buffer.BlockCopy( m_buffer, ( int )( m_position - m_windowStart ), buffer, offset, read );
        m_position += read;
        offset += read;
        count -= read;
        total += read;
      }

      return total;
    }

    public override void Write( byte[] buffer, int offset, int count )
    {
      throw new NotSupportedException( "The sliding window stream is read-only." );
    }

    public override long Seek( long offset, SeekOrigin origin )
    {
      // Both supported origins become a move relative to the position, so they share its window
      // limits.
      if( origin == SeekOrigin.Current )
        this.SeekFromCurrentPosition( offset );
      else if( origin == SeekOrigin.Begin )
        this.SeekFromCurrentPosition( offset - m_position );
      else
        throw new NotSupportedException( "The sliding window stream does not know its length." );

      return m_position;
    }

    public override void SetLength( long value )
    {
      throw new NotSupportedException( "The sliding window stream is read-only." );
    }

    public override void Flush()
    {
    }

    protected override void Dispose( bool disposing )
    {
      try
      {
        // A transient stream leaves its inner stream open; the inner reference is cleared even if
        // Close throws, which makes CanRead false.
        if( disposing && ( m_innerStream != null ) && !m_transient )
          m_innerStream.Close();
      }
      finally
      {
        m_innerStream = null;
        base.Dispose( disposing );
      }
    }

    #endregion

    #region Private methods

    // Reads up to count more bytes from the inner stream at the end of the window.
    private int FillWindow( int count )
    {
      // Sliding first frees room at the buffer's end before growth is considered.
      this.Slide();

      if( m_count + count > m_buffer.Length )
      {
        // Growth at least doubles the buffer, and copies only the m_count bytes in use.
        byte[] buffer = new byte[ Math.Max( m_buffer.Length * 2, m_count + count ) ];
        Buffer.BlockCopy( m_buffer, 0, buffer, 0, m_count );
        m_buffer = buffer;
      }

      // Asks for at least count and, room allowing, at least 8192 bytes, so small reads do not
      // each reach the inner stream. Example: count 10 with ample room asks for 8192.
      int read = m_innerStream.Read( m_buffer, m_count, Math.Max( count, Math.Min( 8192, m_buffer.Length - m_count ) ) );
      m_count += read;

      return read;
    }

    // Discards the bytes that are more than WindowSize behind the current position.
    private void Slide()
    {
      // Example: window start 0, position 2.5 MB: discard is 1.5 MB, at least WindowSize, so 1.5
      // MB are dropped and the 1 MB behind the position is kept. At position 1.8 MB discard is 0.8
      // MB and nothing moves.
      long discard = m_position - WindowSize - m_windowStart;

      if( ( m_lockCount > 0 ) || ( discard < WindowSize ) )
        return;

      if( m_discardedDataStream != null )
      {
        // Only the dropped bytes not already flushed are written out.
        long start = Math.Max( m_windowStart, m_discardFrom );

        if( start < m_windowStart + discard )
          m_discardedDataStream.Write( m_buffer, ( int )( start - m_windowStart ), ( int )( m_windowStart + discard - start ) );
      }

      // The kept bytes, including any read ahead of the position, move to the front of the buffer.
      Buffer.BlockCopy( m_buffer, ( int )discard, m_buffer, 0, ( int )( m_count - discard ) );
      m_count -= ( int )discard;
      m_windowStart += discard;
    }

    #endregion

    #region Private fields

    private Stream m_innerStream;
    private bool m_transient;
    private Stream m_discardedDataStream;
    private long m_discardFrom;
    private byte[] m_buffer;
    private int m_count;
    private long m_windowStart;
    private long m_position;
    private int m_lockCount;

    #endregion

    private class RelativePosition
    {
      public RelativePosition( long position )
      {
        this.Position = position;
      }

      public long Position;
    }
  }
}
