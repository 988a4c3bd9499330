/*
 * Wraps a stream and raises an event for each buffer that passes through it. ReadingFromStream
 * fires after each inner read, with the bytes actually read. WritingToStream fires before each
 * inner write, with the bytes about to be written. Both events share one DataNotifyStreamArgs,
 * which carries the caller's user data and points at the live buffer only while a handler runs.
 * PreventRead and PreventWrite switch a direction off for good, and the Can properties and the
 * read and write methods check this. Disposing closes the inner stream unless Transient is set,
 * then raises ClosingStream.
 */
using System;
using System.IO;

using Xceed.Utils.Exceptions;

namespace Xceed.Utils.Streams
{
  internal class NotifyStream : Stream, IPassThroughStream, ITransientStream
  {
    #region Private variables declaration

    /// <summary>
    /// Once set by PreventRead or PreventWrite, these flags are never cleared, so a blocked
    /// direction stays blocked for the life of the stream.
    /// </summary>
    private bool m_preventRead; //default to false
    private bool m_preventWrite; //default to false
    private bool m_disposed; //default to false

    private Stream m_innerStream;
    /// <summary>
    /// Created once in the constructor and reused for every event, so handlers must not keep it or
    /// its buffer past their own call.
    /// </summary>
    private DataNotifyStreamArgs m_notifyStreamArgs;

    private bool m_transient;

    #endregion

    public NotifyStream( Stream inner, Object userData )
    {
      if( inner == null )
        throw new ArgumentNullException( "inner" );

      m_innerStream = inner;
      m_notifyStreamArgs = new DataNotifyStreamArgs( userData );
    }

    public void PreventRead()
    {
      m_preventRead = true;
    }

    #region Public properties implementation
    public override bool CanRead
    {
      get
      {
        this.CheckIfDisposed();
        return ( m_preventRead == false && m_innerStream.CanRead );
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

    public void PreventWrite()
    {
      m_preventWrite = true;
    }

    public override bool CanWrite
    {
      get
      {
        this.CheckIfDisposed();
        return ( m_preventWrite == false && m_innerStream.CanWrite );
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

    public override long Seek( long offset, SeekOrigin origin )
    {
      this.CheckIfDisposed();
      return m_innerStream.Seek( offset, origin );
    }

    public override void SetLength( long value )
    {
      this.CheckIfDisposed();
      m_innerStream.SetLength( value );
    }
    #endregion

    #region Public read/write methods

    public override int Read( byte[] buffer, int offset, int count )
    {
      this.CheckIfDisposed();

      // Goes through CanRead, so a read is refused both after PreventRead and when the inner
      // stream cannot read.
      if( this.CanRead == false )
      {
        throw new NotSupportedException( "The NotifyStream object does not support reading." );
      }

      int bytesRead = m_innerStream.Read( buffer, offset, count );
      // The event sees only bytesRead bytes, so a read at the end of the inner stream still raises
      // it, with a count of zero.
      this.OnReadingFromStream( buffer, offset, bytesRead );

      return bytesRead;
    }

    public override void Write( byte[] buffer, int offset, int count )
    {
      this.CheckIfDisposed();

      if( this.CanWrite == false )
      {
        throw new NotSupportedException( "The NotifyStream object does not support writing." );
      }

      // Argument validation
      if( buffer == null )
        throw new ArgumentNullException( "buffer" );

      if( offset < 0 )
      {
        ThrowException.ThrowArgumentOutOfRangeException( "offset", offset,
          "The offset cannot be less than zero." );
      }

      if( count < 0 )
      {
        ThrowException.ThrowArgumentOutOfRangeException( "count", count,
          "The count cannot be less than zero." );
      }

      // Checked before the event, so handlers never see a range that runs past the buffer; for
      // example, a 10-byte buffer with offset 4 allows at most 6 bytes.
      if( count > ( buffer.Length - offset ) )
      {
        ThrowException.ThrowArgumentOutOfRangeException( "count", count,
          "The count exceeds the buffer's remaining length after offset." );
      }

      // Raised before the inner write, so handlers see the data even if the inner write then
      // fails.
      this.OnWritingToStream( buffer, offset, count );

      m_innerStream.Write( buffer, offset, count );
    }

    #endregion

    #region Event and delegates implementation
    public event ReadingFromStreamEventHandler ReadingFromStream;

    public event WritingToStreamEventHandler WritingToStream;

    public event ClosingStreamEventHandler ClosingStream;
    #endregion

    #region Dispose related stuff

    ~NotifyStream()
    {
      Dispose(false);
    }

    /// <summary>
    /// The nested finally blocks make ClosingStream fire even if closing the inner stream throws,
    /// and the outer one marks the stream disposed whatever happens. A finalizer call (disposing
    /// false) neither closes the inner stream nor raises the event.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if ( m_disposed == false )
      {
        try
        {
          // First, check to see if we need to do anything.
          if( disposing == true )
          {
            try
            {
              if( m_transient == false )
              {
                m_innerStream.Close();
              }
            }
            finally
            {
              this.OnClosingStream();
            }
          }
        }
        finally
        {
          m_innerStream = null;
          m_disposed = true;
        }
      }
    }

    private void CheckIfDisposed()
    {
      if( m_disposed == true )
      {
        throw new ObjectDisposedException( "NotifyStream", "Cannot access a stream once it has been closed." );
      }
    }

    #endregion

    #region OnXxxXxx handlers

    protected virtual void OnReadingFromStream( byte[] buffer, int offset, int count )
    {
      ReadingFromStreamEventHandler handler = ReadingFromStream;
      if( handler != null )
      {
        // The args point at the caller's buffer only for the handler call, and ResetBuffer then
        // clears them, so a handler that needs the bytes later must copy them.
        m_notifyStreamArgs.SetBuffer( buffer, offset, count );
        handler( this, m_notifyStreamArgs );
        m_notifyStreamArgs.ResetBuffer();
      }

    }

    protected virtual void OnWritingToStream( byte[] buffer, int offset, int count )
    {
      WritingToStreamEventHandler handler = WritingToStream;
      if( handler != null )
      {
        m_notifyStreamArgs.SetBuffer( buffer, offset, count );
        handler( this, m_notifyStreamArgs );
        m_notifyStreamArgs.ResetBuffer();
      }
    }

    protected virtual void OnClosingStream()
    {
      ClosingStreamEventHandler handler = ClosingStream;
      if( handler != null )
      {
        // Passes the shared args without setting a buffer. After any completed read or write
        // event, Buffer is null and Offset and Count are zero, so only UserData is of use here.
        handler( this, m_notifyStreamArgs );
      }
    }

    #endregion OnXxxXxx handlers
  }//end class
}//end namespace
