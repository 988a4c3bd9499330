/*
 * Wraps a non-seekable stream and keeps a logical position that starts at a given value and grows
 * by every byte read or written, so callers can ask for the Position of a stream that otherwise
 * cannot report one. Seeking, setting the position or length, and reading Length all throw
 * NotSupportedException. Transient decides whether disposing also closes the inner stream.
 */
using System;
using System.IO;

namespace Xceed.Utils.Streams
{
  internal class PositionedStream : Stream, IPassThroughStream, ITransientStream
  {

    #region Private variables declaration

    private bool m_disposed; // = false.

    private Stream m_innerStream;
    /// <summary>
    /// Starts at the constructor's value, not necessarily zero; for example, a start of 100
    /// followed by a 30-byte write and a 20-byte read gives 150.
    /// </summary>
    private long m_position;
    private bool m_transient; // = false

    #endregion

    public PositionedStream( Stream stream, long position )
      : this( stream, position, false )
    {
    }
    public PositionedStream( Stream stream, long position, bool transient )
    {

      //////
      // Parameters validation.
      //
      if( null == stream )
        throw new ArgumentNullException( "stream" );

      if( position < 0 )
        throw new ArgumentOutOfRangeException( "position", position, "The starting position cannot be less than zero." );

      // A seekable inner stream is rejected, except Stream.Null, which is seekable yet accepted.
      if( stream.CanSeek == true && stream.Equals( System.IO.Stream.Null ) == false )
        throw new ArgumentException( "The inner stream cannot be seekable.", "stream" );

      m_innerStream = stream;
      m_position = position;
      m_transient = transient;
    }
    public PositionedStream( Stream stream ) : this(stream, 0, false ) 
    {
    }
    public PositionedStream( Stream stream, bool transient) : this(stream, 0, transient)
    {
    }

    #region Public properties implementation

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

    public override bool CanSeek
    {
      get
      {
        return ( false );
      }
    }

    public override bool CanRead
    {
      get
      {
        return m_innerStream.CanRead;
      }
    }

    public override bool CanWrite
    {
      get
      {
        return m_innerStream.CanWrite;
      }
    }

    public Stream InnerStream
    {
      get
      {
        return m_innerStream;
      }
    }

    public override long Length
    {
      get
      {
        throw new NotSupportedException( "Cannot get the length of a non-seekable stream." );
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
        throw new NotSupportedException( "Cannot change the position of a non-seekable stream." );
      }
    }

    #endregion

    #region Public methods implementation

    public override void Flush()
    {
      m_innerStream.Flush();
    }

    #endregion

    #region Public read/write methods

    public override int Read( byte[] buffer, int offset, int count )
    {
      int bytesRead = 0;

      try
      {
        bytesRead = m_innerStream.Read( buffer, offset, count );
        return bytesRead;
      }
      finally
      {
        // Runs in finally, but bytesRead is still zero if the inner Read throws, so a failed read
        // leaves the position unchanged.
        m_position += bytesRead;
      }
    }

    public override int ReadByte()
    {
      int value = m_innerStream.ReadByte();

      // -1 marks the end of the inner stream, so no byte is counted.
      if( value != -1 )
      {
        m_position += 1;
      }

      return value;
    }

    public override long Seek( long offset, SeekOrigin origin )
    {
      throw new NotSupportedException( "Cannot change the position of a non-seekable stream." );
    }

    public override void SetLength( long value )
    {
      throw new NotSupportedException( "Cannot set the length of this stream." );
    }

    public override void Write( byte[] buffer, int offset, int count )
    {
      m_innerStream.Write( buffer, offset, count );
      // The full count is added once the inner Write returns; if the inner Write throws, this line
      // is never reached.
      m_position += count;
    }

    public override void WriteByte( byte value )
    {
      m_innerStream.WriteByte( value );
      m_position += 1;
    }

    #endregion

    /// <summary>
    /// A call with disposing false only drops the reference. The inner stream is closed only on an
    /// explicit dispose of a non-transient wrapper, and later calls do nothing.
    /// </summary>
    protected override void Dispose( bool disposing )
    {
      if ( m_disposed == false )
      {
        /////
        // if we're disposing an owned, non-transient stream.
        //
        if( ( disposing == true ) && ( m_transient == false ) )
        {
          m_innerStream.Close();
        }
        
        m_innerStream = null;
        m_disposed = true;
      }
    }

    private void CheckIfDisposed()
    {
      if( m_disposed == true )
      {
        throw new ObjectDisposedException( "PositionedStream", "Cannot access a stream once it has been closed." );
      }
    }
  }
}
