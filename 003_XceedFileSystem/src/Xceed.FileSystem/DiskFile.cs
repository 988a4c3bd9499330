/*
 * Represents a file on disk within the abstract file system. The file is reached through an
 * IFileInfo that comes from an IIOHandler, either one passed to the instance or the process-wide
 * default. Attributes, timestamps and size are cached in fields, each paired with a "knows" flag.
 * These are filled when the file exists, reread lazily after a refresh clears the flags, and
 * written to disk when the file exists; otherwise they are kept so that file creation can apply
 * them. The main constructor normalizes and validates the path inside a retry loop driven by the
 * events session's path-exception handler, and DefaultDiskItemPathExceptionHandler is a ready-made
 * handler for that loop. Same-volume moves use a direct rename and fall back to the base
 * implementation otherwise.
 */
using System;
using System.IO;
using Xceed.FileSystem.IO;
using Xceed.Utils.Exceptions;
using Xceed.Utils.Paths;
using Xceed.Utils.Strings;

namespace Xceed.FileSystem
{
  public class DiskFile : AbstractFile
  {
    #region Private Members

    private string m_name;
    private string m_fullName;
    private System.IO.FileAttributes m_attributes;
    /// <summary>
    /// Each m_knows flag says whether its paired value is current; while false, the matching getter
    /// refreshes m_info and rereads the value from disk.
    /// </summary>
    private bool m_knowsAttributes;
    private System.DateTime m_creationTime;
    private bool m_knowsCreationTime;
    private System.DateTime m_lastWriteTime;
    private bool m_knowsLastWriteTime;
    private System.DateTime m_lastAccessTime;
    private bool m_knowsLastAccessTime;
    private long m_size;
    private bool m_knowsSize;
    /// <summary>
    /// Assigned only through SetFileInfo, which also reloads or invalidates every cached value.
    /// </summary>
    private IFileInfo m_info;
    /// <summary>
    /// May be null; the IOHandler property then resolves DefaultIOHandler on every access, so a
    /// later change to the default also affects such instances.
    /// </summary>
    private IIOHandler m_ioHandler;

    #endregion

    #region Class Members

    /// <summary>
    /// Null means the built-in default is returned: FileShare.Read for reading and FileShare.None
    /// for writing.
    /// </summary>
    private static FileShare? mg_defaultReadFileShare;
    private static FileShare? mg_defaultWriteFileShare;
    /// <summary>
    /// Null means the DotNetIOHandler singleton is used.
    /// </summary>
    private static IIOHandler mg_defaultIOHandler;

    #endregion

    #region Class Properties

    public static FileShare DefaultAutomaticReadDiskFileShare
    {
      get
      {
        return mg_defaultReadFileShare ?? FileShare.Read;
      }
      set
      {
        mg_defaultReadFileShare = value;
      }
    }

    public static FileShare DefaultAutomaticWriteDiskFileShare
    {
      get
      {
        return mg_defaultWriteFileShare ?? FileShare.None;
      }
      set
      {
        mg_defaultWriteFileShare = value;
      }
    }

    public static IIOHandler DefaultIOHandler
    {
      get
      {
        return mg_defaultIOHandler ?? Xceed.FileSystem.IO.DotNetIOHandler.Instance;
      }
      set
      {
        mg_defaultIOHandler = value;
      }
    }

    #endregion

    #region Constructors

    public DiskFile( string fileName )
      : this( FileSystemEvents.Empty, null, fileName )
    {
    }

    public DiskFile( FileSystemEvents events, object userData, string fileName )
      : this( events, userData, fileName, null )
    {
    }

    /// <summary>
    /// Validates and normalizes fileName into a full path, then binds the file info. Any failure in
    /// the loop goes to the session's path-exception handler, which can correct the name and
    /// request a retry.
    /// </summary>
    protected internal DiskFile( FileSystemEvents events, object userData, string fileName, IIOHandler ioHandler )
    {
      if( fileName == null )
        throw new ArgumentNullException( "fileName" );

      // The possibly-null handler is stored first so that the IOHandler property can supply the
      // fallback; the local variable is then reused for the rest of the constructor.
      m_ioHandler = ioHandler;
      ioHandler = this.IOHandler;

      // These are the defaults until a file info proves otherwise; DoCreate later applies only
      // timestamps that differ from MinValue.
      m_attributes = System.IO.FileAttributes.Normal;
      m_creationTime = System.DateTime.MinValue;
      m_lastWriteTime = System.DateTime.MinValue;
      m_lastAccessTime = System.DateTime.MinValue;

      var session = events.CreateSession( this, userData );

      var path = ioHandler.Path;
      // Each retry restarts from oldFileName, which the exception handler receives by ref and may
      // replace with a corrected name.
      string oldFileName = fileName;
      bool retry;
      do
      {
        retry = false;
        fileName = oldFileName;
        try
        {
          // Cleanup the path.
          fileName = path.Trim( fileName );

          if( fileName.Length == 0 )
            throw new ArgumentException( "The file name is empty or contains only whitespace.", "fileName" );

          int index;
          if( ( index = fileName.IndexOfAny( InvalidChars ) ) != -1 )
          {
            var exception = new InvalidCharacterInPathException( fileName, index, InvalidChars, this );
            ThrowException.ThrowArgumentException( "The file name contains invalid characters.", "fileName", exception );
          }

          // Alternate separators are unified before GetFullPath so the stored full name uses a
          // single separator style.
          fileName = fileName.Replace( Xceed.Utils.Paths.Path.AltDirectorySeparatorChar, Xceed.Utils.Paths.Path.DirectorySeparatorChar );

          // Allow invalid path and/or filename here as user can use the PathExceptionHandler to handle exceptions.
          try
          {
            fileName = path.GetFullPath( fileName );
          }
          catch( Exception ex ) // Invalid path or with invalid chars (examples: '|', ':' or '*')
          {
            ThrowException.ThrowArgumentException( "'" + fileName + "': The filename is invalid.", "filename", ex );
          }

          m_fullName = fileName;
          m_name = path.GetFileName( fileName );

          // GetFileName returns an empty name when the path ends in a separator (for example
          // "C:\data\"), so such a path names a folder, not a file.
          if( string.IsNullOrEmpty( m_name ) )
            throw new ItemIsFolderException( m_fullName, this );

          // Allow invalid path and/or filename here as user can use the PathExceptionHandler to handle exceptions.
          try
          {
            var info = ioHandler.NewFileInfo( m_fullName );
            this.SetFileInfo( info );
          }
          catch( PathTooLongException ex )
          {
            throw new FileSystemIOException( "Unable to set FileInfo for file : " + m_fullName, null, ex );
          }
        }
        catch( Exception ex )
        {
          // Validation errors thrown above land here as well, so a handler can fix an empty,
          // invalid or unresolvable name; anything other than Retry rethrows the original
          // exception.
          retry = ( session.OnPathException( ex, this.GetType(), ref oldFileName ) == ItemExceptionAction.Retry );

          if( !retry )
            throw;
        }
      } while( retry );
    }

    /// <summary>
    /// Wraps an already resolved file info without validation or event session; name and full name
    /// are taken from the info as they are.
    /// </summary>
    protected internal DiskFile( IFileInfo info, IIOHandler ioHandler )
    {
      if( info == null )
        throw new ArgumentNullException( "info" );

      m_ioHandler = ioHandler;

      m_fullName = info.FullName;
      m_name = info.Name;
      this.SetFileInfo( info );
    }

    #endregion

    #region Wrappers

    /// <summary>
    /// Intended as a path-exception handler for disk files and folders. It rewrites the failed path
    /// and sets Retry only for a NotSupportedException or an InvalidCharacterInPathException found
    /// as the inner exception of an ArgumentException.
    /// </summary>
    public static void DefaultDiskItemPathExceptionHandler( object sender, PathExceptionEventArgs e )
    {
      var diskFile = sender as DiskFile;
      var diskFolder = sender as DiskFolder;

      // Senders that are neither DiskFile nor DiskFolder are left untouched.
      if( diskFile != null || diskFolder != null )
      {
        var path = ( diskFile != null ) ? diskFile.Path : diskFolder.Path;

        // Saved so the catch below can restore the arguments if rewriting the path throws.
        var initialPath = e.Path;
        var action = e.Action;

        try
        {
          string failedPath = e.Path;
          var exception = e.Exception;
          // The constructor reports path problems as ArgumentExceptions, so the inner exception
          // carries the actual cause.
          if( exception is ArgumentException )
          {
            exception = exception.InnerException;

            if( exception is NotSupportedException )
            {
              // For example, "C:\a:b" keeps its root "C:\" and becomes "C:\a_b", so the drive
              // colon survives.
              if( path.IsPathRooted( failedPath ) )
              {
                // Keep the root and replace ':' with an underscore in the rest of the path.
                string root = path.GetPathRoot( failedPath );
                string underscoredPath = failedPath.Replace( ':', '_' );
                e.Path = root + underscoredPath.Substring( root.Length );
              }
              else
              {
                // Replace ':' with an underscore.
                e.Path = failedPath.Replace( ':', '_' );
              }

              e.Action = ItemExceptionAction.Retry;
              return;
            }

            // Neither Path nor Action is changed here, so the constructor rethrows unless some
            // other handler requested a retry.
            if( exception is PathTooLongException || exception is ArgumentException )
            {
              // The length of the path exceeds the allowed maximum or the path is null (ex: "abcdefghijklmnopqr\".
              // Exit here : the user must handle this case.
            }
            else
            {
              var invalidCharException = exception as InvalidCharacterInPathException;
              if( invalidCharException != null )
              {
                // Send path with invalid char replaced with an underscore (ex: "C:\a*b" will be "C:\a_b").
                e.Path = failedPath.Replace( invalidCharException.InvalidChar, '_' );

                e.Action = ItemExceptionAction.Retry;
                return;
              }
            }
          }
        }
        catch( Exception )
        {
          e.Action = action;
          e.Path = initialPath;
        }
      }
    }

    protected IIOHandler IOHandler
    {
      get
      {
        return m_ioHandler ?? DefaultIOHandler;
      }
    }

    internal Xceed.FileSystem.IO.IPathDelegate Path
    {
      get
      {
        return this.IOHandler.Path;
      }
    }

    #endregion

    #region AbstractFile Overrides

    protected override string DoName
    {
      get
      {
        return m_name;
      }

      // Renames the file in its current folder when it exists on disk; otherwise only the stored
      // name and path change.
      set
      {
        if( value == this.Name )
          return;

        string parentDir = string.Empty;
        try
        {
          // GetDirectoryName can return null (for a root path), which becomes an empty string
          // here.
          parentDir = StringCheck.ReplaceNull( this.Path.GetDirectoryName( m_fullName ) );
        }
        catch( PathTooLongException ex )
        {
          throw new FileSystemIOException( "The parent's full name is too long for file : " + m_fullName, null, ex );
        }
        // For example, "C:\data\a.txt" renamed to "b.txt" gives the parent "C:\data\" and the new
        // path "C:\data\b.txt".
        if( !parentDir.EndsWith( Xceed.Utils.Paths.Path.DirectorySeparatorString ) )
          parentDir += Xceed.Utils.Paths.Path.DirectorySeparatorString;

        m_info.Refresh();
        if( m_info.Exists )
        {
          try
          {
            m_info.MoveTo( parentDir + value );
          }
          catch( FileNotFoundException )
          {
          }
          catch( IOException )
          {
            throw new ItemAlreadyExistsException( this );
          }
        }

        m_fullName = parentDir + value;
        m_name = value;

        try
        {
          // The new info reloads every cached value from the new path, or clears the flags if
          // nothing exists there.
          this.SetFileInfo( this.IOHandler.NewFileInfo( m_fullName ) );
        }
        catch( PathTooLongException ex )
        {
          throw new FileSystemIOException( "Unable to set FileInfo for file : " + this.FullName, null, ex );
        }
      }
    }

    protected override string DoFullName
    {
      get
      {
        return m_fullName;
      }
    }

    protected override System.IO.FileAttributes DoAttributes
    {
      get
      {
        // If the file is missing or vanishes, the flag stays false and the last cached value
        // (Normal by default) is returned; the next call tries the disk again.
        if( !m_knowsAttributes )
        {
          m_info.Refresh();
          if( m_info.Exists )
          {
            try
            {
              m_attributes = m_info.Attributes;
              m_knowsAttributes = true;
            }
            catch( FileNotFoundException )
            {
            }
          }
        }

        return m_attributes;
      }

      set
      {
        // The value is written through only when the file exists, but it is always cached, so
        // DoCreate can apply it once the file is created.
        m_info.Refresh();
        if( m_info.Exists )
        {
          try
          {
            m_info.Attributes = value;
          }
          catch( FileNotFoundException )
          {
          }
        }

        m_attributes = value;
        m_knowsAttributes = true;
      }
    }

    protected override System.DateTime DoCreationDateTime
    {
      get
      {
        // Same lazy pattern as the attributes getter: MinValue is returned while the file does not
        // exist.
        if( !m_knowsCreationTime )
        {
          m_info.Refresh();
          if( m_info.Exists )
          {
            try
            {
              m_creationTime = m_info.CreationTime;
              m_knowsCreationTime = true;
            }
            catch( FileNotFoundException )
            {
            }
          }
        }

        return m_creationTime;
      }

      set
      {
        // A value set before the file exists is cached, and DoCreate applies it because it differs
        // from MinValue.
        m_info.Refresh();
        if( m_info.Exists )
        {
          try
          {
            m_info.CreationTime = value;
          }
          catch( FileNotFoundException )
          {
          }
        }

        m_creationTime = value;
        m_knowsCreationTime = true;
      }
    }

    protected override System.DateTime DoLastWriteDateTime
    {
      get
      {
        // Lazy read, following the same pattern as the creation time.
        if( !m_knowsLastWriteTime )
        {
          m_info.Refresh();
          if( m_info.Exists )
          {
            try
            {
              m_lastWriteTime = m_info.LastWriteTime;
              m_knowsLastWriteTime = true;
            }
            catch( FileNotFoundException )
            {
            }
          }
        }

        return m_lastWriteTime;
      }

      set
      {
        // The value is written through when the file exists and cached either way.
        m_info.Refresh();
        if( m_info.Exists )
        {
          try
          {
            m_info.LastWriteTime = value;
          }
          catch( FileNotFoundException )
          {
          }
        }

        m_lastWriteTime = value;
        m_knowsLastWriteTime = true;
      }
    }

    protected override System.DateTime DoLastAccessDateTime
    {
      get
      {
        // Lazy read, following the same pattern as the creation time.
        if( !m_knowsLastAccessTime )
        {
          m_info.Refresh();
          if( m_info.Exists )
          {
            try
            {
              m_lastAccessTime = m_info.LastAccessTime;
              m_knowsLastAccessTime = true;
            }
            catch( FileNotFoundException )
            {
            }
          }
        }

        return m_lastAccessTime;
      }

      set
      {
        // The value is written through when the file exists and cached either way.
        m_info.Refresh();
        if( m_info.Exists )
        {
          try
          {
            m_info.LastAccessTime = value;
          }
          catch( FileNotFoundException )
          {
          }
        }

        m_lastAccessTime = value;
        m_knowsLastAccessTime = true;
      }
    }

    protected override AbstractFolder DoParentFolder
    {
      get
      {
        // Each call builds a new DiskFolder that shares this file's handler, which may be null and
        // so defaults.
        return this.CreateFolderInstance( m_info.Directory );
      }
    }

    protected override AbstractFolder DoRootFolder
    {
      get
      {
        return this.CreateFolderInstance( m_info.Directory.Root );
      }
    }

    protected override bool DoExists
    {
      get
      {
        // No refresh here, so the result reflects the info's last known state.
        return m_info.Exists;
      }
    }

    protected override long DoSize
    {
      get
      {
        // Unlike the other cached getters, Size throws when the file is missing instead of
        // returning a default.
        if( !m_knowsSize )
        {
          m_info.Refresh();
          if( !m_info.Exists )
            throw new ItemDoesNotExistException( this );

          try
          {
            m_size = m_info.Length;
            m_knowsSize = true;
          }
          catch( FileNotFoundException ex )
          {
            throw new ItemDoesNotExistException( this, ex );
          }
        }

        return m_size;
      }
    }

    protected override IBatchUpdateable BatchUpdateable
    {
      get
      {
        return null;
      }
    }

    #endregion

    public ReparsePointTags ReparsePointTags
    {
      get
      {
        return m_info.ReparsePointTags;
      }
    }

    public bool IsReparseTagNameSurrogate()
    {
      // True when the name-surrogate bit is set in the tags of the file info.
      return ( ReparsePointTags & ReparsePointTags.ReparseTagNameSurrogate ) != 0;
    }

    protected override void DoRefresh( FileSystemEventsSession session )
    {
      // Only the flags are cleared; the cached values stay until a getter rereads them.
      m_info.Refresh();
      m_knowsAttributes = false;
      m_knowsCreationTime = false;
      m_knowsLastWriteTime = false;
      m_knowsLastAccessTime = false;
      m_knowsSize = false;
    }

    internal protected override void DoDelete( FileSystemEventsSession session )
    {
      m_info.Refresh();
      if( !m_info.Exists )
        throw new ItemDoesNotExistException( this );

      // A read-only file is refused up front, before any delete is attempted.
      if( ( m_info.Attributes & System.IO.FileAttributes.ReadOnly ) == System.IO.FileAttributes.ReadOnly )
        throw new ItemIsReadOnlyException( this );

      try
      {
        m_info.Delete();
      }
      catch( Exception ex )
      {
        // Any failure of the delete is reported as the file being in use, with the original
        // exception kept as the inner exception.
        throw new FileSystemException( "The file could not be deleted because it is currently in use.", this, ex );
      }

      // After deletion the timestamps and attributes are marked known at their defaults, so
      // getters do not touch the disk; the size stays unknown, so Size throws
      // ItemDoesNotExistException.
      m_creationTime = System.DateTime.MinValue;
      m_knowsCreationTime = true;
      m_lastAccessTime = System.DateTime.MinValue;
      m_knowsLastAccessTime = true;
      m_lastWriteTime = System.DateTime.MinValue;
      m_knowsLastWriteTime = true;
      m_attributes = System.IO.FileAttributes.Normal;
      m_knowsAttributes = true;
      m_size = 0;
      m_knowsSize = false;
    }

    protected override System.IO.Stream DoOpenRead( FileSystemEventsSession session, System.IO.FileShare share, System.IO.FileOptions fileOptions )
    {
      m_info.Refresh();
      if( !m_info.Exists )
        throw new ItemDoesNotExistException( this );

      // Streams are opened with a 64 KiB buffer.
      int bufferSize = 65536;

      try
      {
        return m_info.Open( System.IO.FileMode.Open, System.IO.FileAccess.Read, share, bufferSize, fileOptions );
      }
      catch( IOException ex )
      {
        throw new FileSystemIOException( "The file item could not be opened for reading.", this, ex );
      }
    }

    protected override System.IO.Stream DoOpenWrite( FileSystemEventsSession session, bool overwrite, System.IO.FileShare share, System.IO.FileOptions fileOptions )
    {
      m_info.Refresh();
      if( !m_info.Exists )
        throw new ItemDoesNotExistException( this );

      if( ( m_info.Attributes & System.IO.FileAttributes.ReadOnly ) == System.IO.FileAttributes.ReadOnly )
        throw new ItemIsReadOnlyException( this );

      int bufferSize = 65536;

      System.IO.Stream stream;
      try
      {
        // The size is invalidated before opening because writing changes the length.
        m_knowsSize = false;

        if( overwrite )
        {
          // FileMode.Create truncates the existing content.
          stream = m_info.Open( System.IO.FileMode.Create, System.IO.FileAccess.Write, share, bufferSize, fileOptions );
        }
        else
        {
          // Without overwrite the stream is positioned at the end so writes append; a stream that
          // cannot seek is closed and reopened in FileMode.Append.
          var candidateStream = m_info.Open( System.IO.FileMode.Open, System.IO.FileAccess.Write, share, bufferSize, fileOptions );

          try
          {
            // We need to check if the stream supports seeking, some may not...
            candidateStream.Seek( 0, System.IO.SeekOrigin.End );
            stream = candidateStream;
          }
          catch
          {
            candidateStream.Close();
            stream = m_info.Open( System.IO.FileMode.Append, System.IO.FileAccess.Write, share );
          }
        }
      }
      catch( IOException ex )
      {
        throw new FileSystemIOException( "The file item could not be opened for writing.", this, ex );
      }

      return stream;
    }

    internal protected override void DoCreate( FileSystemEventsSession session )
    {
      m_info.Refresh();
      if( m_info.Exists )
        throw new ItemAlreadyExistsException( this );

      bool fileCreated = false;

      try
      {
        // An empty file is created and its handle closed at once so that timestamps and attributes
        // can be set on it.
        m_info.Create().Close();
        fileCreated = true;

        // Timestamps cached before the file existed are applied now; MinValue means none was
        // given.
        if( m_creationTime != System.DateTime.MinValue )
        {
          m_info.CreationTime = m_creationTime;
          m_knowsCreationTime = true;
        }

        if( m_lastWriteTime != System.DateTime.MinValue )
        {
          m_info.LastWriteTime = m_lastWriteTime;
          m_knowsLastWriteTime = true;
        }

        if( m_lastAccessTime != System.DateTime.MinValue )
        {
          m_info.LastAccessTime = m_lastAccessTime;
          m_knowsLastAccessTime = true;
        }

        try
        {
          // Attributes are always applied, Normal unless changed; if they are rejected, the flag
          // stays false so they are reread from disk.
          m_info.Attributes = m_attributes;
          m_knowsAttributes = true;
        }
        catch( ArgumentException )
        {
          m_knowsAttributes = false;
        }

        m_size = 0;
        m_knowsSize = true;
      }
      catch( Exception ex )
      {
        // If the file was already created when a later step failed, it is deleted again, and
        // cleanup errors are swallowed so the original exception is the one reported.
        try
        {
          if( fileCreated )
          {
            m_info.Delete();
          }
        }
        catch
        {
        }

        throw new FileSystemException( "The physical file represented by the item could not be created.", this, ex );
      }
    }

    protected override System.IO.Stream DoCreateWrite( FileSystemEventsSession session, System.IO.FileShare share, System.IO.FileOptions fileOptions )
    {
      m_info.Refresh();
      // This only creates new files; an existing file must be opened with DoOpenWrite.
      if( m_info.Exists )
        throw new ItemAlreadyExistsException( this );

      int bufferSize = 65536;

      try
      {
        m_knowsSize = false;

        return m_info.Open( System.IO.FileMode.Create, System.IO.FileAccess.Write, share, bufferSize, fileOptions );
      }
      catch( IOException ex )
      {
        throw new FileSystemIOException( "The file item could not be created and opened for writing.", this, ex );
      }
    }

    public override bool IsSameAs( FileSystemItem target )
    {
      if( target == null )
        return false;

      // Compare the file name instead of comparing items (as we want to be able to compare 'ReferenceFile'
      // or 'IsoFile' with DiskFile which does not accept IReferenceFile/IIsoFile as target in its IsSameAs()
      // method).
      return ( target is DiskFile && this.m_fullName == target.FullName );
    }

    protected override bool IsPathRooted( string path )
    {
      // Alternate separators are unified first so that the separator checks below see a single
      // style.
      path = path.Replace( Xceed.Utils.Paths.Path.AltDirectorySeparatorChar, Xceed.Utils.Paths.Path.DirectorySeparatorChar );

      // This test must be first because we don't want to allow only one separator at the begining of the path.
      if( path.StartsWith( Xceed.Utils.Paths.Path.DirectorySeparatorString )
        && !path.StartsWith( Xceed.Utils.Paths.Path.DirectorySeparatorString + Xceed.Utils.Paths.Path.DirectorySeparatorString ) )
        return false;

      try
      {
        // A path counts as rooted when GetPathRoot yields a non-empty root, for example "C:\x" or
        // "\\server\share\x", but not "x\y".
        return StringCheck.ReplaceNull( this.Path.GetPathRoot( path ) ).Length != 0;
      }
      catch( PathTooLongException ex )
      {
        throw new FileSystemIOException( "The root path is too long for path : " + path, null, ex );
      }
    }

    // http://blogs.msdn.com/oldnewthing/archive/2010/02/08/9959955.aspx states that renaming
    // a file is guarateed to be atomic only if it occurs on the same volume.
    protected override void DoMoveTo( FileSystemEventsSession session, FileSystemItem destination, bool replaceExistingFiles )
    {
      // A direct rename is tried only when the destination is a DiskFile on the same root that
      // does not exist yet; in every other case, or if the rename fails, the base implementation
      // performs the move.
      bool bFileMoved = false;

      // Is the destination also a DiskFile instance that exists on the disk?
      string destName = null;
      DiskFile diskFile = destination as DiskFile;
      if( diskFile != null )
        destName = diskFile.FullName;

      // Same volume?
      if( ( destName != null ) && ( this.RootFolder.IsSameAs( destination.RootFolder ) ) && ( !destination.Exists ) )
      {
        // The missing parent folder is created inside a sub-operation, and EndSubOperation is
        // paired in finally even if creation throws.
        if( !destination.ParentFolder.Exists )
        {
          session.Events.BeginSubOperation();
          try
          {
            destination.ParentFolder.Create();
          }
          finally
          {
            session.Events.EndSubOperation();
          }
        }

        try
        {
          // Progress is reported as 0 and then the full size, because a rename completes in a
          // single step.
          session.OnBytesProcessed( 0 );
          m_info.MoveTo( destName );
          bFileMoved = true;
          session.OnBytesProcessed( this.Size );
        }
        catch
        {
          // Buiseness as usual:
          // Use core method to perform the operation which should result
          // in the expected behaviour as described by the inheritance
          // tree.
        }
      }

      if( !bFileMoved )
      {
        base.DoMoveTo( session, destination, replaceExistingFiles );
      }
    }

    protected override FileShare GetAutomaticReadFileShare()
    {
      return DefaultAutomaticReadDiskFileShare;
    }

    /// <summary>
    /// Both factory methods are virtual so derived types can return their own folder type; each
    /// passes along this file's handler.
    /// </summary>
    protected virtual DiskFolder CreateFolderInstance( FileSystemEvents events, object userData, string folderName )
    {
      return new DiskFolder( events, userData, folderName, m_ioHandler );
    }

    protected virtual DiskFolder CreateFolderInstance( IDirectoryInfo directoryInfo )
    {
      return new DiskFolder( directoryInfo, m_ioHandler );
    }

    protected override FileShare GetAutomaticWriteFileShare()
    {
      return DefaultAutomaticWriteDiskFileShare;
    }

    protected override void DoGetMetadata( FileSystemEventsSession session, FileSystemItem targetItem, ref DateTime? creationDateTime, ref DateTime? lastWriteDateTime, ref DateTime? lastAccessDateTime, ref System.IO.FileAttributes? attributes, ref object extraMetadata )
    {
      DateTime minDateTime = DateTime.MinValue;

      // All four values are reread together whenever any one of them is unknown.
      if( !m_knowsCreationTime || !m_knowsLastWriteTime || !m_knowsLastAccessTime || !m_knowsAttributes )
      {
        bool exists = false;

        m_info.Refresh();
        if( exists = m_info.Exists )
        {
          try
          {
            m_creationTime = m_info.CreationTime;
            m_lastWriteTime = m_info.LastWriteTime;
            m_lastAccessTime = m_info.LastAccessTime;
            m_attributes = m_info.Attributes;

            m_knowsCreationTime = true;
            m_knowsLastWriteTime = true;
            m_knowsLastAccessTime = true;
            m_knowsAttributes = true;
          }
          catch( FileNotFoundException )
          {
            exists = false;
          }
        }

        // For a missing file the cache is reset to its defaults and marked unknown, so every
        // output below becomes null.
        if( !exists )
        {
          m_creationTime = minDateTime;
          m_lastWriteTime = minDateTime;
          m_lastAccessTime = minDateTime;
          m_attributes = System.IO.FileAttributes.Normal;

          m_knowsCreationTime = false;
          m_knowsLastWriteTime = false;
          m_knowsLastAccessTime = false;
          m_knowsAttributes = false;
        }
      }

      // A null output means the value is unknown, not that it is the default.
      if( m_knowsCreationTime )
        creationDateTime = m_creationTime;
      else
        creationDateTime = null;

      if( m_knowsLastWriteTime )
        lastWriteDateTime = m_lastWriteTime;
      else
        lastWriteDateTime = null;

      if( m_knowsLastAccessTime )
        lastAccessDateTime = m_lastAccessTime;
      else
        lastAccessDateTime = null;

      if( m_knowsAttributes )
        attributes = m_attributes;
      else
        attributes = null;
    }

    protected override void DoSetMetadata( FileSystemEventsSession session, FileSystemItem sourceItem, System.DateTime? creationDateTime, System.DateTime? lastWriteDateTime, System.DateTime? lastAccessDateTime, System.IO.FileAttributes? attributes, object extraMetadata )
    {
      DateTime minDateTime = DateTime.MinValue;

      // MinValue is treated as "not provided" for every timestamp, so it is neither written to
      // disk nor cached.
      if( creationDateTime != null && creationDateTime.Equals( minDateTime ) )
        creationDateTime = null;

      if( lastWriteDateTime != null && lastWriteDateTime.Equals( minDateTime ) )
        lastWriteDateTime = null;

      if( lastAccessDateTime != null && lastAccessDateTime.Equals( minDateTime ) )
        lastAccessDateTime = null;

      if( m_info.Exists )
      {
        try
        {
          if( creationDateTime.HasValue )
            m_info.CreationTime = creationDateTime.Value;

          if( lastWriteDateTime.HasValue )
            m_info.LastWriteTime = lastWriteDateTime.Value;

          if( lastAccessDateTime.HasValue )
            m_info.LastAccessTime = lastAccessDateTime.Value;

          if( attributes.HasValue )
            m_info.Attributes = attributes.Value;
        }
        catch( FileNotFoundException )
        {
        }
      }

      // Given values are cached even when the file does not exist, so DoCreate can apply the
      // timestamps later.
      if( creationDateTime.HasValue )
      {
        m_creationTime = (DateTime)creationDateTime;
        m_knowsCreationTime = true;
      }

      if( lastWriteDateTime.HasValue )
      {
        m_lastWriteTime = (DateTime)lastWriteDateTime;
        m_knowsLastWriteTime = true;
      }

      if( lastAccessDateTime.HasValue )
      {
        m_lastAccessTime = (DateTime)lastAccessDateTime;
        m_knowsLastAccessTime = true;
      }

      if( attributes.HasValue )
      {
        m_attributes = (System.IO.FileAttributes)attributes;
        m_knowsAttributes = true;
      }
    }

    /// <summary>
    /// For an existing file all five values are loaded eagerly. For a missing file only the flags
    /// are cleared: the cached values stay, so timestamps set earlier are still applied by
    /// DoCreate.
    /// </summary>
    private void SetFileInfo( IFileInfo info )
    {
      m_info = info;

      if( m_info.Exists )
      {
        m_attributes = m_info.Attributes;
        m_knowsAttributes = true;

        m_creationTime = m_info.CreationTime;
        m_knowsCreationTime = true;

        m_lastAccessTime = m_info.LastAccessTime;
        m_knowsLastAccessTime = true;

        m_lastWriteTime = m_info.LastWriteTime;
        m_knowsLastWriteTime = true;

        m_size = m_info.Length;
        m_knowsSize = true;
      }
      else
      {
        m_knowsAttributes = false;
        m_knowsCreationTime = false;
        m_knowsLastAccessTime = false;
        m_knowsLastWriteTime = false;
        m_knowsSize = false;
      }
    }
  }
}
