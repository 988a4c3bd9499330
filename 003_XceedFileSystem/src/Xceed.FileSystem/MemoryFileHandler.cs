/*
 * Holds the contents and state of one in-memory file in a MemoryStream, on top of the naming,
 * parent and timestamp support of MemoryHandler. Create and Delete switch the existence flag,
 * contents and timestamps, and report the change to the parent folder handler. Opening hands out
 * wrapper streams while counting readers and writers. The wrappers' ClosingStream event lowers
 * those counts and updates the access and write times.
 */
namespace Xceed.FileSystem
{
  using System;
  using System.IO;

  using Xceed.Utils.Streams;

  internal class MemoryFileHandler : MemoryHandler
  {
    public MemoryFileHandler( MemoryFolderHandler parent, string name )
      : base( parent, name )
    {
    }

    public MemoryFileHandler( MemoryFolderHandler parent )
      : base( parent, string.Empty )
    {
      // Generated names use the object's hash code; a hash of 12345 gives "MF12345.dat".
      ForceName( "MF" + this.GetHashCode() + ".dat" );
    }

    ~MemoryFileHandler()
    {
      // Releases the buffered contents if the handler is collected while it still holds a stream.
      if( m_stream != null )
      {
        m_stream.SetLength( 0 );
        m_stream.Close();
        m_stream = null;
      }
    }

    public override string FullName
    {
      get
      {
        return this.Parent.FullName + this.Name;
      }
    }

    public override FileAttributes Attributes
    {
      get
      {
        return base.Attributes;
      }
      set
      {
        // LAMESPEC : a memory file cannot be set read-only while it is opened for writing
        if( ( ( value & FileAttributes.ReadOnly ) == FileAttributes.ReadOnly ) && ( m_writeRef > 0 ) )
        {
          throw new FileSystemException( "A MemoryFile cannot be set read-only while it is opened for writing" );
        }

        base.Attributes = value;
      }
    }

    public long Size
    {
      get
      {
        // A file never created, or already deleted, has no stream and reports 0.
        if( m_stream == null )
        {
          return 0;
        }

        return m_stream.Length;
      }
    }

    public override void Create()
    {
      m_exists = true;
      m_stream = new MemoryStream();

      DateTime now = DateTime.Now;

      // Times preset while the file did not exist, as flagged by the Knows* properties, are kept.
      // Otherwise all three times start at the same moment.
      if( !KnowsCreationTime )
      {
        this.CreationDateTime = now;
      }

      if( !KnowsLastAccessTime )
      {
        this.LastAccessDateTime = now;
      }

      if( !KnowsLastWriteTime )
      {
        this.LastWriteDateTime = now;
      }

      // The flags are cleared so that later sets behave as they do on an existing file.
      KnowsAttributes = false;
      KnowsCreationTime = false;
      KnowsLastAccessTime = false;
      KnowsLastWriteTime = false;

      MemoryFolderHandler parent = this.Parent;

      if( parent != null )
      {
        parent.ChildFileCreated( this );
      }
    }

    public override void Delete()
    {
      m_exists = false;
      // Times are reset to DateTime.MinValue, and the stream is emptied and closed.
      this.CreationDateTime = DateTime.MinValue;
      this.LastAccessDateTime = DateTime.MinValue;
      this.LastWriteDateTime = DateTime.MinValue;

      if( m_stream != null )
      {
        m_stream.SetLength( 0 );
        m_stream.Close();
        m_stream = null;
      }

      MemoryFolderHandler parent = this.Parent;

      if( parent != null )
      {
        parent.ChildFileDeleted( this );
      }
    }

    public Stream OpenRead( FileShare share )
    {
      // Only one stream may be open at a time. A reader is refused while a writer or another
      // reader is open, and OpenWrite applies the mirror rule.
      if( m_writeRef > 0 )
      {
        throw new NotSupportedException( "Cannot read and write from a MemoryFile." );
      }

      if( m_readRef > 0 )
      {
        throw new NotSupportedException( "Cannot open a MemoryFile for reading more than once at a time." );
      }

      // Each read starts from the beginning of the shared stream.
      m_stream.Seek( 0, SeekOrigin.Begin );

      MemoryHandlerStream handled = new MemoryHandlerStream( m_stream, true, false );
      ++m_readRef;

      handled.ClosingStream += OnClosingStream;

      return handled;
    }

    public Stream OpenWrite( bool overwrite, FileShare share )
    {
      if( m_readRef > 0 )
      {
        throw new NotSupportedException( "Cannot read and write from a MemoryFile." );
      }

      if( m_writeRef > 0 )
      {
        throw new NotSupportedException( "Cannot open a MemoryFile for writing more than once at a time." );
      }

      // Overwrite replaces the buffer with an empty one; otherwise the position moves to the end
      // so writes append.
      if( overwrite )
      {
        m_stream.Close();
        m_stream = new MemoryStream();
      }
      else
      {
        m_stream.Seek( 0, SeekOrigin.End );
      }

      MemoryHandlerStream handled = new MemoryHandlerStream( m_stream, false, true );
      ++m_writeRef;

      handled.ClosingStream += OnClosingStream;

      return handled;
    }

    public byte[] ToArray()
    {
      byte[] bytes = null;

      if( m_stream != null )
      {
        bytes = m_stream.ToArray();
      }

      return bytes;
    }

    private void OnClosingStream( object sender, EventArgs args )
    {
      DateTime now = DateTime.Now;

      // Readers and writers are never open together, so a positive read count means the closing
      // stream is the reader. When the reader closes, only LastAccessDateTime changes; when the
      // writer closes, both times change.
      if( m_readRef > 0 )
      {
        --m_readRef;
        if( m_readRef <= 0 )
        {
          this.LastAccessDateTime = now;
        }
      }
      else
      {
        --m_writeRef;
        if( m_writeRef <= 0 )
        {
          this.LastAccessDateTime = now;
          this.LastWriteDateTime = now;
        }
      }
    }

    #region Private fields

    private MemoryStream m_stream;
    private int m_readRef = 0;
    private int m_writeRef = 0;

    #endregion
  }
}
