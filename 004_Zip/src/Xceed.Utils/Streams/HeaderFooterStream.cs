using System;
using System.IO;

using Xceed.Utils.Exceptions;

//<summary>Stream manipulation classes for the generic Zip compression/decompression engine.</summary>
namespace Xceed.Utils.Streams
{

  //<summary>Stream that holds back a reserved footer at the end of the inner stream while reading.</summary>
  internal class HeaderFooterStream : Stream
  {

    #region Private variables declaration

    private bool m_disposed;

    private Stream m_innerStream;

    private int m_reservedFooter;

    private byte[] m_bufferedFooter;
    private int m_bufferedFooterSize;

    private bool m_transient;

    private bool m_endOfStream;

    #endregion

    /// <summary>
    /// -1 reserves no footer; any length of 0 or less leaves reads unchanged.
    /// </summary>
    public HeaderFooterStream( Stream innerStream ) : this(innerStream, -1, false )
    {
    }

    public HeaderFooterStream( Stream innerStream, int reservedFooterLength, bool loadFooter )
  {

      /////
      //Parameters validation.
      /////
      if( null == innerStream )
        throw new ArgumentNullException("innerStream");

      m_innerStream = innerStream;
      if( reservedFooterLength > 0 )
      {
        this.ReservedFooter = reservedFooterLength;

        // The first reservedFooterLength bytes are read ahead. The next Read hands them out as
        // data while later bytes take over as footer. A shorter stream throws.
        if( loadFooter == true )
        {
          int offset = 0;
          int remaining = reservedFooterLength;

          while( remaining > 0 )
          {
            int readThisTime = m_innerStream.Read( m_bufferedFooter, offset, remaining );
            if( readThisTime == 0 )
            {
              break;
            }

            offset += readThisTime;
            remaining -= readThisTime;
          }

          if( remaining > 0 )
            throw new IOException( "There is not enough data in the stream to fill the footer." );

          m_bufferedFooterSize = reservedFooterLength;
        }
      }
  }

    #region Public properties implementation

    public override bool CanRead
    {
      get
      {
        this.CheckIfDisposed();
        return m_innerStream.CanRead;
      }
    }

    public override bool CanSeek
    {
      get
      {
        this.CheckIfDisposed();
        return m_innerStream.CanSeek;
      }
    }

    public override bool CanWrite
    {
      get
      {
        this.CheckIfDisposed();
        return m_innerStream.CanWrite;
      }
    }

    public override long Length
    {
      get
      {
        this.CheckIfDisposed();
        return m_innerStream.Length;
      }
    }

    public override long Position
    {
      get
      {
        this.CheckIfDisposed();
        return m_innerStream.Position;
      }
      set
      {
        this.CheckIfDisposed();
        m_innerStream.Position = value;
      }
    }

    public Stream InnerStream
    {
      get
      {
        this.CheckIfDisposed();
        return m_innerStream;
      }
    }

    public int ReservedFooter
    {
      get
      {
        this.CheckIfDisposed();
        return m_reservedFooter;
      }
      set
      {
        this.CheckIfDisposed();

        if( value < 0 )
          ThrowException.ThrowArgumentOutOfRangeException( "ReservedFooter", value, "The reserved footer size must be greater than zero." );

        // Once footer bytes are buffered, the size is fixed, since the buffer holds exactly that
        // many.
        if( m_bufferedFooterSize != 0 )
          throw new NotSupportedException( "An attempt was made to set the reserved footer twice." );

        m_reservedFooter = value;
        m_bufferedFooter = new byte[value];
      }
    }

    public bool Transient
    {
      get
      {
        this.CheckIfDisposed();
        return m_transient;
      }
      set
      {
        this.CheckIfDisposed();
        m_transient = value;
      }
    }
    #endregion

    #region Public methods implementation

    public override void Flush()
    {
      this.CheckIfDisposed();
      m_innerStream.Flush();
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
      this.CheckIfDisposed();
      return m_innerStream.Seek(offset, origin);
    }

    public override void SetLength(long value)
    {
      this.CheckIfDisposed();
      m_innerStream.SetLength(value);
    }
    #endregion

    #region Public read/write methods

    public override int Read(byte[] buffer, int offset, int count)
    {
      this.CheckIfDisposed();

      // ReadToEnd() should not try reading from the stream after
      // it has returned "0 bytes read" once, because the footer
      // has already been read.
      if( m_endOfStream == true )
        return 0;

      // We have no reserved footer. This is a lot simpler than having one.
      int totalRead = 0;
      if( m_reservedFooter == 0 )
      {
        totalRead = m_innerStream.Read( buffer, offset, count );
      }
      else
      {
        /////
        // We want to leave at least the reserved footer at the end of the buffer so we
        // can identify the footer after the call.
        //
        byte[] newbuf = buffer;
        // When reading straight into the caller's buffer, the bytes past the returned count are
        // overwritten with the held-back footer.
        int newOffset = offset;
        int newCount = count;
        bool ownBuffer = false;
        // A count no larger than the footer leaves no room to hold it back. Example: footer 4,
        // count 3 gives a 7-byte buffer: 4 buffered plus 3 read, the last 4 are kept and the first
        // 3 are returned.
        if( count <= m_reservedFooter )
        {
          newbuf = new byte[m_reservedFooter + count];
          newOffset = 0;
          newCount = m_reservedFooter + count;
          ownBuffer = true;
        }

        /////
        // if we have a buffered footer, copy off from it.
        //
        if( m_bufferedFooterSize > 0 )
        {
          // The footer held back last time is plain data now that more bytes follow, so it goes
          // first.
          Array.Copy( m_bufferedFooter, 0, newbuf, newOffset, m_bufferedFooterSize );
          newOffset += m_bufferedFooterSize;
          newCount -= m_bufferedFooterSize;
        }

        /////
        //Now read as much as we can misc 0 bytes from the inner stream.
        //
        totalRead = m_bufferedFooterSize;
        // The buffered size is 0 or the full footer. So after the first read totalRead already
        // reaches the footer size, and the shortage error below can only come from a first read
        // without a loaded footer.
        while( newCount > 0 )
        {
          int readThisTime = m_innerStream.Read( newbuf, newOffset, newCount );
          if( readThisTime == 0 )
          {
            break;
          }

          // Keep count of the total we've read.
          totalRead += readThisTime;
          newOffset += readThisTime;
          newCount -= readThisTime;
        }

        // We didn't read more than the footer size.
        if( totalRead < m_reservedFooter )
          throw new IOException( "There is not enough data in the stream." );

        /////
        // Store a new footer
        //
        Array.Copy( newbuf, newOffset - m_reservedFooter, m_bufferedFooter, 0, m_reservedFooter );
        // Example: footer 4, count 10, 4 bytes buffered. 6 more are read, the last 4 of those 10
        // become the new footer, and 6 are returned.
        m_bufferedFooterSize = m_reservedFooter;

        /////
        //Adjust bytes read if footer present.
        //
        totalRead -= m_reservedFooter;

        /////
        //if newbuf was an allocated buffer, copy off the bytes we asked for into the caller's buffer.
        //
        if( ownBuffer == true )
        {
          Array.Copy( newbuf, 0, buffer, offset, totalRead );
        }
      }

      // This works because the assymetric compressor won't call Read() on the stream again
      // until it has processed all the bytes it got back the last time. ReadToEnd() calls this and
      // checks it for 0 bytes read and then moves to the next volume. This is unreliable because
      // we may have a footer left in the bufferedFooter.
      if( totalRead == 0 )
        m_endOfStream = true;

      return totalRead;
    }

    public override void Write( byte[] buffer, int offset, int count )
    {
      this.CheckIfDisposed();
      m_innerStream.Write( buffer, offset, count );
    }

    /// <summary>
    /// Copies ReservedFooter bytes to buffer at index and returns that count. After reads have
    /// returned 0, these are the last ReservedFooter bytes of the inner stream.
    /// </summary>
    public int GetFooter( byte[] buffer, int index )
    {
      this.CheckIfDisposed();
      if ( buffer == null )
        throw new ArgumentNullException( "buffer" );
      if ( index < 0 )
        ThrowException.ThrowArgumentOutOfRangeException( "index", index, "The index cannot be less than zero." );
      if ( ( buffer.Length - index ) < this.ReservedFooter )
        throw new ArgumentException( "The buffer cannot hold all the buffered footer.", "buffer" );

      if( this.ReservedFooter > 0 )
      {
        Array.Copy( m_bufferedFooter, 0, buffer, index, this.ReservedFooter );
      }

      return this.ReservedFooter;
    }

    #endregion

    #region Dispose related stuff

    /// <summary>
    /// Passes false, so the inner stream, which may already be finalized, is never closed from
    /// here.
    /// </summary>
    ~HeaderFooterStream()
    {
      Dispose(false);
    }

    protected override void Dispose(bool disposing)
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
        throw new ObjectDisposedException( "TransientStream", "Cannot access a stream once it has been closed." );
      }

      // Also rejects use once the inner stream reference has been dropped.
      if( m_innerStream == null )
      {
        throw new InvalidOperationException( "An attempt was made to dispose of a non-initialized FormattedChecksumStream." );
      }
    }
    #endregion
  }//end class
}//end namespace
