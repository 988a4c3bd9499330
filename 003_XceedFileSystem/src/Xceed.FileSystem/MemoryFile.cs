/*
 * Exposes a file stored in memory under a virtual root as an AbstractFile. An instance keeps only
 * its root handler and its path relative to that root. Every member looks up the MemoryFileHandler
 * again through m_root.GetFile(m_fileName), so contents, timestamps and existence live in the
 * handlers. Every MemoryFile naming the same path therefore sees the same state. Streams and byte
 * arrays come from the handler, and failures thrown by handlers are converted by PrepareException.
 */
namespace Xceed.FileSystem
{
  using System;
  using System.ComponentModel;
  using System.IO;

  using Xceed.Utils.Exceptions;
  using Xceed.Utils.Paths;
  using Path = Xceed.Utils.Paths.Path;

  public class MemoryFile : AbstractFile
  {
    #region Private fields

    private MemoryRootHandler m_root;
    /// <summary>
    /// Path below the root, found by cutting the root's full name off the front of the handler's
    /// full name. For example, a root full name "M:\" and a handler full name "M:\docs\a.txt" leave
    /// "docs\a.txt". DoFullName joins the two back together.
    /// </summary>
    private string m_fileName;

    #endregion

    #region Public constructors

    public MemoryFile()
    {
      // Creates a new root of its own, so this file shares no tree with other instances; the
      // handler supplies a generated name.
      m_root = new MemoryRootHandler();
      MemoryFileHandler handler = m_root.GetFile();
      m_fileName = handler.Name;
    }

    public MemoryFile( string fullName )
    {
      if( fullName == null )
      {
        throw new ArgumentNullException( "fullName" );
      }

      if( fullName.Length == 0 )
      {
        throw new ArgumentException( "The memory file name cannot be empty.", "fullName" );
      }

      fullName = fullName.Replace( Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar );

      // GetRoot receives the path by reference and may rewrite it, and the file is then looked up
      // from what remains within that root.
      m_root = MemoryRootHandler.GetRoot( ref fullName );
      MemoryFileHandler handler = m_root.GetFile( fullName );
      m_fileName = handler.FullName.Substring( m_root.FullName.Length );
    }

    public MemoryFile( string rootName, string fullName )
    {
      if( rootName == null )
      {
        throw new ArgumentNullException( "rootName" );
      }

      if( fullName == null )
      {
        throw new ArgumentNullException( "fullName" );
      }

      if( rootName.Length == 0 )
      {
        throw new ArgumentException( "The virtual memory drive name cannot be empty.", "rootName" );
      }

      if( fullName.Length == 0 )
      {
        throw new ArgumentException( "The memory file name cannot be empty.", "fullName" );
      }

      fullName = fullName.Replace( Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar );

      // Here the root is chosen by name, and fullName is looked up inside it.
      m_root = MemoryRootHandler.GetRoot( rootName );
      MemoryFileHandler handler = m_root.GetFile( fullName );
      m_fileName = handler.FullName.Substring( m_root.FullName.Length );
    }

    /// <summary>
    /// Wraps an existing handler, as MemoryFolder does when it lists children or resolves a file
    /// name.
    /// </summary>
    internal MemoryFile( MemoryFileHandler handler )
    {
      m_root = handler.Root;
      m_fileName = handler.FullName.Substring( m_root.FullName.Length );
    }

    #endregion

    #region Protected methods

    protected override string DoName
    {
      get
      {
        return m_root.GetFile( m_fileName ).Name;
      }

      set
      {
        MemoryFileHandler handler = m_root.GetFile( m_fileName );

        try
        {
          // Renaming goes through the handler, which throws ItemAlreadyExistsException when the
          // name is taken.
          handler.Name = value;
        }
        catch( ItemAlreadyExistsException )
        {
          // If this file exists, the clash is real and is rethrown. If it does not, this instance
          // is simply repointed at the parent's entry with the new name.
          if( handler.Exists )
            throw;

          handler = handler.Parent.GetFile( value );
        }

        // Recomputed in both cases, because the handler may now sit at a different path.
        m_fileName = handler.FullName.Substring( m_root.FullName.Length );
      }
    }

    protected override string DoFullName
    {
      get
      {
        return m_root.FullName + m_fileName;
      }
    }

        protected override long DoSize
        {
            get
            {
                // Unlike the other getters, size is refused for a missing file. An existing file
                // with no stream reports 0.
                MemoryFileHandler handler = m_root.GetFile( m_fileName );

                if( !handler.Exists )
                    throw new ItemDoesNotExistException( this );

                return handler.Size;
            }
        }

    protected override FileAttributes DoAttributes
    {
      get
      {
        return m_root.GetFile( m_fileName ).Attributes;
      }

      set
      {
        MemoryFileHandler handler = m_root.GetFile( m_fileName );

        if( !handler.Exists )
        {
          // A value set on a file that does not exist yet is marked as known.
          // MemoryFileHandler.Create then keeps the preset times instead of stamping the current
          // time, and clears all these flags again.
          handler.KnowsAttributes = true;
        }

        handler.Attributes = value;
      }
    }

    protected override DateTime DoCreationDateTime
    {
      get
      {
        return m_root.GetFile( m_fileName ).CreationDateTime;
      }

      set
      {
        MemoryFileHandler handler = m_root.GetFile( m_fileName );

        if( !handler.Exists )
        {
          // Same preset rule as for attributes: the value survives a later Create.
          handler.KnowsCreationTime = true;
        }

        handler.CreationDateTime = value;
      }
    }

    protected override DateTime DoLastWriteDateTime
    {
      get
      {
        return m_root.GetFile( m_fileName ).LastWriteDateTime;
      }

      set
      {
        MemoryFileHandler handler = m_root.GetFile( m_fileName );

        if( !handler.Exists )
        {
          // Same preset rule: a last-write time set before Create is kept by it.
          handler.KnowsLastWriteTime = true;
        }

        handler.LastWriteDateTime = value;
      }
    }

    protected override DateTime DoLastAccessDateTime
    {
      get
      {
        return m_root.GetFile( m_fileName ).LastAccessDateTime;
      }

      set
      {
        MemoryFileHandler handler = m_root.GetFile( m_fileName );

        if( !handler.Exists )
        {
          // Same preset rule: a last-access time set before Create is kept by it.
          handler.KnowsLastAccessTime = true;
        }

        handler.LastAccessDateTime = value;
      }
    }

    protected override AbstractFolder DoParentFolder
    {
      get
      {
        // The parent comes from the handler tree, not from parsing the path.
        return new MemoryFolder( m_root.GetFile( m_fileName ).Parent );
      }
    }

    protected override AbstractFolder DoRootFolder
    {
      get
      {
        return new MemoryFolder( m_root );
      }
    }

    protected override bool DoExists
    {
      get
      {
        return m_root.GetFile( m_fileName ).Exists;
      }
    }

    protected override IBatchUpdateable BatchUpdateable
    {
      get
      {
        return null; // no batch update support
      }
    }

    protected internal override void DoCreate( FileSystemEventsSession session )
    {
      MemoryFileHandler handler = m_root.GetFile( m_fileName );

      // The file must not exist and its parent folder must. Handler errors go through
      // PrepareException.
      if( handler.Exists )
      {
        throw new ItemAlreadyExistsException( this );
      }

      if( !handler.Parent.Exists )
      {
        throw new FileSystemInternalException( "An unexpected attempt was made to create an item in a folder that does not exist.",
                                               this );
      }

      try
      {
        handler.Create();
      }
      catch( Exception caught )
      {
        throw PrepareException( caught );
      }
    }

    protected internal override void DoDelete( FileSystemEventsSession session )
    {
      MemoryFileHandler handler = m_root.GetFile( m_fileName );

      if( !handler.Exists )
      {
        throw new ItemDoesNotExistException( this );
      }

      // Read-only files are refused before the handler is asked to delete.
      if( ( handler.Attributes & FileAttributes.ReadOnly ) == FileAttributes.ReadOnly )
      {
        throw new ItemIsReadOnlyException( this );
      }

      try
      {
        handler.Delete();
      }
      catch( Exception caught )
      {
        throw PrepareException( caught );
      }
    }

    protected override void DoRefresh( FileSystemEventsSession session )
    {
      // not implemented
    }

    #endregion

    #region AbstractFile implemented abstract Methods

    public override bool IsSameAs( FileSystemItem target )
    {
      // Only other MemoryFile items can match, by ordinal full-name equality.
      if( ( target == null ) || ( !( target is MemoryFile ) ) )
      {
        return false;
      }

      return this.FullName == target.FullName;
    }

    protected override bool IsPathRooted( string path )
    {
      // Alternate separators are normalized first so the StartsWith test sees one form.
      path = path.Replace( Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar );

      // if the path starts with a '\', the drive is relative to the memory file
      if( path.StartsWith( Path.DirectorySeparatorString ) )
      {
        return false;
      }

      string rootFullName = string.Empty;

      try
      {
        // On Windows, "C:\x" yields "C:\" and counts as rooted. "docs\a.txt" yields an empty root
        // and is resolved relative to this file.
        rootFullName = System.IO.Path.GetPathRoot( path );
      }
      catch( PathTooLongException caught )
      {
        throw new FileSystemIOException( "The root's full name is too long for item : " + path, null, caught );
      }

      return ( ( rootFullName != null ) && ( rootFullName.Length > 0 ) );
    }

    protected override Stream DoOpenRead( FileSystemEventsSession session, FileShare share, FileOptions fileOptions )
    {
      MemoryFileHandler handler = m_root.GetFile( m_fileName );

      if( !handler.Exists )
      {
        throw new ItemDoesNotExistException( this );
      }

      try
      {
        // The handler allows one reader at a time and no reader while a writer is open. Its
        // NotSupportedException becomes FileSystemNotSupportedException here.
        return handler.OpenRead( share );
      }
      catch( Exception caught )
      {
        throw PrepareException( caught );
      }
    }

    protected override Stream DoOpenWrite( FileSystemEventsSession session, bool overwrite, FileShare share, FileOptions fileOptions )
    {
      MemoryFileHandler handler = m_root.GetFile( m_fileName );

      if( !handler.Exists )
      {
        throw new ItemDoesNotExistException( this );
      }

            // Writing also requires the read-only attribute to be clear.
            if( (handler.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
      {
        throw new ItemIsReadOnlyException( this );
      }

      try
      {
        // With overwrite true the contents start empty; otherwise writing appends at the end.
        return handler.OpenWrite( overwrite, share );
      }
      catch( Exception caught )
      {
        throw PrepareException( caught );
      }
    }
    #endregion

    #region Public methods not in FileSystemItem

    /// <summary>
    /// Returns null when the file does not exist; otherwise MemoryStream.ToArray supplies a copy of
    /// the contents.
    /// </summary>
    public byte[] ToArray()
    {
      byte[] bytes = null;

      MemoryFileHandler handler = m_root.GetFile( m_fileName );

      if( handler.Exists )
      {
        bytes = handler.ToArray();
      }

      return bytes;
    }

    /// <summary>
    /// The order matters. A FileSystemException passes through with this item attached if it had
    /// none. A NotSupportedException is wrapped. Exceptions that ExceptionFilter deems public are
    /// returned unchanged, and everything else becomes FileSystemInternalException.
    /// </summary>
    private Exception PrepareException( Exception except )
    {
      FileSystemException commonException = except as FileSystemException;
      if( commonException != null )
      {
        if( commonException.Item == null )
          commonException.Item = this;
        return commonException;
      }

      if( except is NotSupportedException )
        return new FileSystemNotSupportedException( this, except );

      if( ExceptionFilter.IsPublicException( except ) )
        return except;

      return new FileSystemInternalException( this, except );
    }
    #endregion
  }
}
