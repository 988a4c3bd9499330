/*
 * Wraps one file stream of a possibly multi-file storage and moves to the next file through the
 * ISpannedStorage. That happens when writing reaches the split size, when a write throws
 * IOException while spanning is allowed, or when reading runs out before the last disk. Reads keep
 * a running offset of bytes consumed on earlier files, so Position and Length continue across
 * files. A lock can cap how many bytes reads return. Writes may be split across files unless
 * AllowBreak is false, which WriteNoBreak sets for one write.
 */
using System;
using System.IO;
using Xceed.FileSystem;
using Xceed.Utils.Paths;
using Xceed.Utils.Streams;

namespace Xceed.Utils.Storage
{
  internal class StorageStream : Stream, ISpannedStream, IPassThroughStream, ITransientStream
  {
    #region Constructors

    public StorageStream( FileSystemEventsSession session, ISpannedStorage storage,
      Stream stream, bool writing )
    {
      if( storage == null )
        throw new ArgumentNullException( "storage" );
      if( stream == null )
        throw new ArgumentNullException( "stream" );

      m_allowBreak = true;
      m_position = -1;
      m_innerStream = stream;
      m_session = session;
      m_storage = storage;
      m_writing = writing;

      // A non-seekable write target does not report Position, so written bytes are counted in
      // m_position instead; -1 means ask the inner stream.
      if( ( m_writing == true ) && ( m_innerStream.CanSeek == false ) )
        m_position = 0;

      m_allowSpanning = storage.AllowSpanning;
      m_splitSize = storage.SplitSize;
    }

    #endregion Constructors

    #region Properties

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
        // Adds bytes read from earlier files; e.g. 1000 bytes consumed on disk 0 and position 20
        // on disk 1 give 1020.
        return checked( m_innerStream.Length + m_spanOffset );
      }
    }

    private long InnerPosition
    {
      get
      {
        this.CheckIfDisposed();

        if( m_position == -1 )
          return m_innerStream.Position;

        // When writing
        return m_position;
      }
      set
      {
        this.CheckIfDisposed();
        m_innerStream.Position = value;
      }
    }

    public override long Position
    {
      get
      {
        this.CheckIfDisposed();
        return checked( this.InnerPosition + m_spanOffset );
      }
      set
      {
        this.CheckIfDisposed();

        // Once reading has crossed into another file, an absolute position cannot be mapped onto
        // one inner stream, so setting Position is refused.
        if( m_spanOffset != 0 )
          throw new FileSystemIOException
            ( "Cannot seek within a file when reading a spanned zip file." );

        this.InnerPosition = value;
      }
    }

    #region InnerStream Property

    // Gives access to the wrapped stream.
    public Stream InnerStream
    {
      get
      {
        this.CheckIfDisposed();

        return m_innerStream;
      }
    }

    #endregion InnerStream Property

    #region Transient Property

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

    #endregion Transient Property

    #region AllowBreak Property

    public bool AllowBreak
    {
      get
      {
        this.CheckIfDisposed();
        return m_allowBreak;
      }
      set
      {
        this.CheckIfDisposed();
        m_allowBreak = value;
      }
    }

    #endregion AllowBreak Property

    #region Session Property

    public FileSystemEventsSession Session
    {
      get
      {
        return m_session;
      }
    }

    #endregion Session Property

    #region Storage Property

    public ISpannedStorage Storage
    {
      get
      {
        return ( m_storage );
      }
    }

    #endregion Storage Property

    #endregion Properties

    #region Public Methods

    #region Stream Members

    #region Flush Method

    public override void Flush()
    {
      this.CheckIfDisposed();
      m_innerStream.Flush();
    }

    #endregion Flush Method

    #region Seek Method

    public override long Seek( long offset, SeekOrigin origin )
    {
      this.CheckIfDisposed();
      return m_innerStream.Seek( offset, origin );
    }

    #endregion Seek Method

    #region SetLength Method

    public override void SetLength( long value )
    {
      this.CheckIfDisposed();
      m_innerStream.SetLength( value );
    }

    #endregion SetLength Method

    #region Read Method

    public override int Read( byte[] buffer, int offset, int count )
    {
      int nbRead;
      this.CheckIfDisposed();

      // e.g. after Lock(10), a Read for 64 bytes returns at most 10, and once 10 have been read
      // later reads return 0.
      if( m_locked )
      {
        if( m_lockCount == 0 )
          return 0;

        if( count > m_lockCount )
          count = ( int )m_lockCount;
      }

      nbRead = m_innerStream.Read( buffer, offset, count );

      // A zero-byte read moves on only when the storage knows its last disk number and it is above
      // 0; the read is then retried on the next file.
      if( ( nbRead == 0 ) && ( count > 0 ) &&
        m_storage.HaveLastDiskNumber && ( m_storage.LastDiskNumber > 0 ) )
      {
        this.ChangeDisk( checked( m_storage.CurrentDiskNumber + 1 ),
          DiskRequiredReason.Reading );

        return this.Read( buffer, offset, count );
      }

      if( m_locked )
        m_lockCount -= nbRead;

      return nbRead;
    }

    #endregion Read Method

    #region Write Method

    public override void Write( byte[] buffer, int offset, int count )
    {
      this.CheckIfDisposed();

      ulong splitSize = m_splitSize;
      ulong position = checked( ( ulong )this.InnerPosition );
      ulong end = checked( position + ( ulong )count );

      if( splitSize > 0 )
      {
        // Moves to the next file before writing when this one is exactly full, or when an
        // unbreakable write would cross the split size.
        if( ( position == splitSize ) ||
          ( m_allowBreak == false && end > splitSize ) )
        {
          this.ChangeDisk( checked( m_storage.CurrentDiskNumber + 1 ),
            DiskRequiredReason.SplitSizeReached );
        }

        // Change disk can also change the split size.

        splitSize = m_splitSize;
        position = checked( ( ulong )this.InnerPosition );
        end = checked( position + ( ulong )count );

        if( end > splitSize )
        {
          if( m_allowBreak == false )
            throw new FileSystemIOException
              ( "The split size (" + splitSize + ") is too small." );

          // e.g. split size 1000, position 900, count 250: 100 bytes go here, and the recursive
          // call changes file because its position equals the split size, then writes the other
          // 150.
          int actualCount = ( int )( splitSize - position );

          this.InternalWrite( buffer, offset, actualCount );
          this.Write
          (
            buffer,
            checked( offset + actualCount ),
            checked( count - actualCount )
          );

          return;
        }
      }

      this.InternalWrite( buffer, offset, count );
    }

    public void WriteNoBreak( byte[] buffer, int offset, int count )
    {
      this.WriteNoBreak( this, buffer, offset, count );
    }

    /// <summary>
    /// Lets a caller pass a stream that wraps this one, so its whole write path runs with breaking
    /// disabled; the flag is restored even if the write throws.
    /// </summary>
    public void WriteNoBreak( Stream outerStream, byte[] buffer, int offset, int count )
    {
      m_allowBreak = false;
      try
      {
        outerStream.Write( buffer, offset, count );
      }
      finally
      {
        m_allowBreak = true;
      }
    }

    private void InternalWrite( byte[] buffer, int offset, int count )
    {
      bool retry;

      long insertionPoint = this.InnerPosition;

      do
      {
        retry = false;

        try
        {
          m_innerStream.Write( buffer, offset, count );

          // Flushing after each write while spanning makes a full disk surface as an IOException
          // here, and the whole buffer is then retried on a new file.
          if( m_allowSpanning )
            m_innerStream.Flush();

          if( m_position != -1 )
            m_position += count;
        }
        catch( IOException )
        {
          if( !m_allowSpanning )
            throw;

          this.ChangeDisk( checked( m_storage.CurrentDiskNumber + 1 ),
            DiskRequiredReason.DiskFull );
          retry = true;

          insertionPoint = this.InnerPosition;
        }
      }
      while( retry == true );
    }
    #endregion Write Method

    #endregion Stream Members

    #region Other stuff

    #region DiskNumber Property

    public uint DiskNumber
    {
      get
      {
        this.CheckIfDisposed();
        return m_storage.CurrentDiskNumber;
      }
    }

    #endregion DiskNumber Property

    #region Lock Method

    public void Lock( long lockCount )
    {
      if( lockCount < 0 )
      {
        Xceed.Utils.Exceptions.ThrowException.ThrowArgumentOutOfRangeException
          ( "lockCount", lockCount, "The lock count cannot be less than zero." );
      }

      // Locking requires the storage to know its current disk number.
      if( m_storage.HaveCurrentDiskNumber == false )
        throw new InvalidOperationException
          ( "Cannot lock while current disk number is unknown." );

      m_locked = true;
      m_lockCount = lockCount;
    }

    #endregion Lock Method

    #region ChangeDisk Method

    public void ChangeDisk( uint diskNumber, DiskRequiredReason reason )
    {
      bool deleteStorageFile = false;

      // An empty file being written is deleted rather than kept, and the requested number drops by
      // one so its replacement takes the same number; e.g. leaving an empty disk 3 asks for 3
      // again instead of 4.
      if( m_writing && ( this.InnerPosition == 0 ) )
        deleteStorageFile = true;

      if( m_writing )
      {
        m_innerStream.Close();
      }
      else
      {
        // Bytes read on the file being left are added to the span offset before it closes.
        m_spanOffset += m_innerStream.Position;
        m_innerStream.Close();
      }

      m_innerStream = null;

      if( deleteStorageFile )
      {
        // Physically deletes the empty storage file on disk.

        m_storage.StorageFile.Delete();

        // Since we reached a new storage file, make sure we don't
        // request a storage file that is too far.
        diskNumber = checked( diskNumber - 1 );
      }

      m_storage.ChangeDisk( m_session, diskNumber, reason );
      // The new file may have a different split size, which is why Write reads m_splitSize again
      // after a disk change.
      m_splitSize = m_storage.SplitSize;

      if( m_writing )
      {
        m_innerStream = m_storage.OpenStorageFileForWriting();

        // The self-kept position restarts at 0 for the new file.
        if( m_position != -1 )
          m_position = 0;
      }
      else
      {
        m_innerStream = m_storage.OpenStorageFileForReading();
      }
    }

    #endregion ChangeDisk Method

    protected override void Dispose( bool disposing )
    {
      if( m_disposed == false )
      {
        // A transient stream leaves its inner stream open; either way the reference is dropped and
        // the stream is marked disposed, so members calling CheckIfDisposed then throw.
        if( disposing && ( m_innerStream != null ) && ( m_transient == false ) )
        {
          if( m_writing == true )
          {
            m_innerStream.Close();
          }
          else
          {
            m_innerStream.Close();
          }
        }

        m_innerStream = null;
        m_disposed = true;
      }
    }

    #endregion Other stuff

    #endregion Public Methods

    #region Private Methods

    private void CheckIfDisposed()
    {
      if( m_disposed == true )
      {
        throw new ObjectDisposedException( "TransientStream",
          "Cannot access a stream once it has been closed." );
      }
    }

    #endregion Private Methods

    #region Private Fields

    private bool m_disposed;

    private FileSystemEventsSession m_session;
    private ISpannedStorage m_storage;
    private Stream m_innerStream;
    private bool m_writing;

    private bool m_allowBreak;
    private ulong m_splitSize;
    private bool m_allowSpanning;
    private long m_position;
    private long m_spanOffset;
    private bool m_locked;
    private long m_lockCount;
    private bool m_transient;

    #endregion Private Fields
  }
}
