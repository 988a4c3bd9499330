/*
 * Represents a folder on disk and routes every disk operation through an IIOHandler, falling back
 * to DiskFile.DefaultIOHandler when none is stored. The path constructor validates and normalizes
 * the name, then caches an IDirectoryInfo. Most getters refresh that info before reading it so
 * they see the current disk state, while setters first demand that the folder exists. Child files
 * and folders come from the virtual Create*Instance methods, which pass on the same stored
 * handler, so a whole tree of items shares one IO source. m_isRoot is recomputed by
 * SetDirectoryInfo whenever the cached info is replaced.
 */
using System;
using System.IO;
using Xceed.FileSystem.IO;
using Xceed.Utils.Exceptions;
using Xceed.Utils.Strings;

namespace Xceed.FileSystem
{
  // The folder side of DiskFile: a folder on disk, reached through the same IIOHandler.
  public class DiskFolder : AbstractFolder
  {
    #region Private Members

    /// <summary>
    /// Last path segment, or the whole full path when the folder is a root.
    /// </summary>
    private string m_name;
    private string m_fullName;
    /// <summary>
    /// Cached directory info; always replaced through SetDirectoryInfo so the root flag stays in
    /// step with it.
    /// </summary>
    private IDirectoryInfo m_info;
    /// <summary>
    /// May be null; the IOHandler property then supplies the default handler at each use.
    /// </summary>
    private IIOHandler m_ioHandler;

    #endregion

    #region Constructors

    public DiskFolder( string folderName )
      : this( FileSystemEvents.Empty, null, folderName )
    {
    }

    public DiskFolder( FileSystemEvents events, object userData, string folderName )
      : this( events, userData, folderName, null )
    {
    }

    /// <summary>
    /// A null ioHandler is kept as null in m_ioHandler, so items created from this one also resolve
    /// the default handler when they use it.
    /// </summary>
    protected internal DiskFolder( FileSystemEvents events, object userData, string folderName, IIOHandler ioHandler )
    {
      if( folderName == null )
        throw new ArgumentNullException( "folderName" );

      m_ioHandler = ioHandler;
      // The local is rebound to the effective handler so the loop below can use it even when null
      // was passed; the field keeps the caller's value.
      ioHandler = this.IOHandler;

      var session = events.CreateSession( this, userData );

      var path = ioHandler.Path;
      // Each attempt restarts from oldFolderName, which OnPathException may replace through its
      // ref argument before a retry.
      string oldFolderName = folderName;
      bool retry;
      do
      {
        retry = false;
        folderName = oldFolderName;
        try
        {
          folderName = path.Trim( folderName );

          if( folderName.Length == 0 )
            throw new ArgumentException( "The folder name is empty or contains only whitespace.", "folderName" );

          int index;
          if( ( index = folderName.IndexOfAny( InvalidChars ) ) != -1 )
          {
            var exception = new InvalidCharacterInPathException( folderName, index, InvalidChars, this );
            ThrowException.ThrowArgumentException( "The folder name contains invalid characters.", "folderName", exception );
          }

          // Alternate separators are unified first so the trailing-separator trim below, which
          // strips only the main separator, sees every separator.
          folderName = folderName.Replace( Xceed.Utils.Paths.Path.AltDirectorySeparatorChar, Xceed.Utils.Paths.Path.DirectorySeparatorChar );

          try
          {
            // After GetFullPath, a name such as C:\Data\ whose root C:\ is 3 characters long loses
            // its trailing separator and becomes C:\Data, while C:\ itself stays unchanged.
            folderName = path.GetFullPath( folderName );
          }
          catch( Exception ex )
          {
            ThrowException.ThrowArgumentException( "'" + folderName + "': The folder name is invalid.", "folderName", ex );
          }

          // Only a root keeps its trailing separator.
          if( folderName.Length > StringCheck.ReplaceNull( path.GetPathRoot( folderName ) ).Length )
            folderName = folderName.TrimEnd( Xceed.Utils.Paths.Path.DirectorySeparatorChar );

          try
          {
            // A PathTooLongException becomes a FileSystemIOException, which the outer catch then
            // offers to the session like any other failure.
            this.SetDirectoryInfo( ioHandler.NewDirectoryInfo( folderName ) );
          }
          catch( PathTooLongException ex )
          {
            throw new FileSystemIOException( "Unable to set DirectoryInfo for folder : " + folderName, null, ex );
          }

          m_fullName = folderName;
          // A root has no file-name part, so its whole path serves as its name; m_isRoot was just
          // set by SetDirectoryInfo.
          m_name = m_isRoot ? folderName : path.GetFileName( folderName );
        }
        catch( Exception ex )
        {
          // Any failure in the attempt, including the argument errors above, goes to the session;
          // only a Retry answer loops again, anything else rethrows the original exception.
          retry = ( session.OnPathException( ex, this.GetType(), ref oldFolderName ) == ItemExceptionAction.Retry );

          if( !retry )
            throw;
        }
      } while( retry );
    }

    /// <summary>
    /// Builds an item from existing directory info, as when listing children, taking its name and
    /// full name as given without the checks the path constructor makes.
    /// </summary>
    protected internal DiskFolder( IDirectoryInfo info, IIOHandler ioHandler )
    {
      if( info == null )
        throw new ArgumentNullException( "info" );

      m_ioHandler = ioHandler;

      m_fullName = info.FullName;
      m_name = info.Name;
      this.SetDirectoryInfo( info );
    }

    #endregion

    #region Wrappers

    /// <summary>
    /// Resolved on each access, so a null m_ioHandler follows whatever DiskFile.DefaultIOHandler
    /// holds at that moment.
    /// </summary>
    protected IIOHandler IOHandler
    {
      get
      {
        return m_ioHandler ?? DiskFile.DefaultIOHandler;
      }
    }

    internal Xceed.FileSystem.IO.IPathDelegate Path
    {
      get
      {
        return this.IOHandler.Path;
      }
    }

    /// <summary>
    /// Reads the cached info without refreshing it first.
    /// </summary>
    public ReparsePointTags ReparsePointTags
    {
      get
      {
        return m_info.ReparsePointTags;
      }
    }

    /// <summary>
    /// Overridable so derived disk types can report their own item types.
    /// </summary>
    protected virtual Type FileType
    {
      get
      {
        return typeof( DiskFile );
      }
    }

    protected virtual Type FolderType
    {
      get
      {
        return typeof( DiskFolder );
      }
    }

    /// <summary>
    /// Passes m_ioHandler rather than IOHandler so that a null handler stays null in the new item
    /// as well.
    /// </summary>
    protected virtual DiskFile CreateFileInstance( FileSystemEvents events, object userData, string fileName )
    {
      return new DiskFile( events, userData, fileName, m_ioHandler );
    }

    protected virtual DiskFile CreateFileInstance( IFileInfo fileInfo )
    {
      return new DiskFile( fileInfo, m_ioHandler );
    }

    protected virtual DiskFolder CreateFolderInstance( FileSystemEvents events, object userData, string folderName )
    {
      return new DiskFolder( events, userData, folderName, m_ioHandler );
    }

    protected virtual DiskFolder CreateFolderInstance( IDirectoryInfo directoryInfo )
    {
      return new DiskFolder( directoryInfo, m_ioHandler );
    }

    #endregion

    #region AbstractFolder Overrides

    protected override string DoName
    {
      get
      {
        return m_name;
      }

      // Renaming to the current name does nothing. An existing folder is moved inside its parent,
      // and an IOException there is reported as ItemAlreadyExistsException; a missing folder only
      // gets new stored names. Either way a fresh directory info is built for the new path.
      set
      {
        if( value == this.Name )
          return;

        // A separator is added unless the parent already ends with one, so with a full name
        // C:\Old, renaming to New gives C:\New.
        string parentDir = StringCheck.ReplaceNull( this.Path.GetDirectoryName( m_fullName ) );
        if( !parentDir.EndsWith( Xceed.Utils.Paths.Path.DirectorySeparatorString ) )
          parentDir += Xceed.Utils.Paths.Path.DirectorySeparatorString;

        m_info.Refresh();
        if( m_info.Exists )
        {
          try
          {
            m_info.MoveTo( parentDir + value );
          }
          catch( IOException )
          {
            throw new ItemAlreadyExistsException( this );
          }
        }

        m_fullName = parentDir + value;
        m_name = value;
        this.SetDirectoryInfo( this.IOHandler.NewDirectoryInfo( m_fullName ) );
      }
    }

    protected override string DoFullName
    {
      get
      {
        return m_fullName;
      }
    }

    protected override FileAttributes DoAttributes
    {
      // A missing folder reports just FileAttributes.Directory instead of failing.
      get
      {
        m_info.Refresh();
        return m_info.Exists ? m_info.Attributes : FileAttributes.Directory;
      }

      // Directory is always ORed in, so a caller cannot clear it.
      set
      {
        this.EnsureExists();
        m_info.Attributes = value | FileAttributes.Directory;
      }
    }

    /// <summary>
    /// As with the other dates, a missing folder reads as DateTime.MinValue, and setting a date on
    /// one throws ItemDoesNotExistException.
    /// </summary>
    protected override DateTime DoCreationDateTime
    {
      get
      {
        m_info.Refresh();
        return m_info.Exists ? m_info.CreationTime : DateTime.MinValue;
      }

      set
      {
        this.EnsureExists();
        m_info.CreationTime = value;
      }
    }

    protected override DateTime DoLastWriteDateTime
    {
      get
      {
        m_info.Refresh();
        return m_info.Exists ? m_info.LastWriteTime : DateTime.MinValue;
      }

      set
      {
        this.EnsureExists();
        m_info.LastWriteTime = value;
      }
    }

    protected override DateTime DoLastAccessDateTime
    {
      get
      {
        m_info.Refresh();
        return m_info.Exists ? m_info.LastAccessTime : DateTime.MinValue;
      }

      set
      {
        this.EnsureExists();
        m_info.LastAccessTime = value;
      }
    }

    protected override AbstractFolder DoParentFolder
    {
      get
      {
        // Parent is null for a root, which makes this property null there.
        IDirectoryInfo parent = m_info.Parent;

        return ( parent == null ) ? null : this.CreateFolderInstance( parent );
      }
    }

    protected override AbstractFolder DoRootFolder
    {
      get
      {
        return this.CreateFolderInstance( m_info.Root );
      }
    }

    protected override bool DoExists
    {
      get
      {
        m_info.Refresh();
        return m_info.Exists;
      }
    }

    /// <summary>
    /// Batch updates are not offered: callers get null.
    /// </summary>
    protected override IBatchUpdateable BatchUpdateable
    {
      get
      {
        return null;
      }
    }

    protected override void DoRefresh( FileSystemEventsSession session )
    {
      m_info.Refresh();
    }

    /// <summary>
    /// An existing folder is refused with ItemAlreadyExistsException; any failure from Create is
    /// wrapped in a FileSystemException naming this item.
    /// </summary>
    protected internal override void DoCreate( FileSystemEventsSession session )
    {
      m_info.Refresh();
      if( m_info.Exists )
        throw new ItemAlreadyExistsException( this );

      try
      {
        m_info.Create();
      }
      catch( Exception ex )
      {
        throw new FileSystemException( "The physical folder represented by the item could not be created.", this, ex );
      }
    }

    /// <summary>
    /// Existence is checked first, then a folder with the ReadOnly attribute is refused before any
    /// delete is tried; other delete failures are wrapped.
    /// </summary>
    protected internal override void DoDelete( FileSystemEventsSession session )
    {
      this.EnsureExists();

      if( ( m_info.Attributes & FileAttributes.ReadOnly ) == FileAttributes.ReadOnly )
        throw new ItemIsReadOnlyException( this );

      try
      {
        m_info.Delete();
      }
      catch( Exception ex )
      {
        throw new FileSystemException( "The folder could not be deleted.", this, ex );
      }
    }

    /// <summary>
    /// Folders come first, then files: with 2 folders and 3 files the array has 5 entries, folders
    /// at 0 and 1 and files at 2 to 4. Only an IOException from the listing is wrapped.
    /// </summary>
    protected override FileSystemItem[] DoGetChildItems( FileSystemEventsSession session )
    {
      IDirectoryInfo[] folders;
      IFileInfo[] files;

      try
      {
        folders = m_info.GetDirectories();
        files = m_info.GetFiles();
      }
      catch( IOException ex )
      {
        throw new FileSystemException( "The list of child items could not be retrieved from the folder.", this, ex );
      }

      FileSystemItem[] children = new FileSystemItem[ folders.Length + files.Length ];

      for( int i = 0; i < folders.Length; i++ )
        children[ i ] = this.CreateFolderInstance( folders[ i ] );

      for( int i = 0; i < files.Length; i++ )
        children[ folders.Length + i ] = this.CreateFileInstance( files[ i ] );

      return children;
    }

    /// <summary>
    /// Goes through the validating path constructor with the session's events and user data, so a
    /// bad child name reaches the same path-exception handling.
    /// </summary>
    protected override AbstractFile DoGetFile( FileSystemEventsSession session, string fileName )
    {
      return this.CreateFileInstance( session.Events, session.UserData, this.Path.Combine( m_fullName, fileName ) );
    }

    protected override AbstractFolder DoGetFolder( FileSystemEventsSession session, string folderName )
    {
      return this.CreateFolderInstance( session.Events, session.UserData, this.Path.Combine( m_fullName, folderName ) );
    }

    /// <summary>
    /// Only DiskFolder targets can match, and full names are compared with ordinal, case-sensitive
    /// string equality.
    /// </summary>
    public override bool IsSameAs( FileSystemItem target )
    {
      if( target == null )
        return false;

      return ( target is DiskFolder && m_fullName == target.FullName );
    }

    /// <summary>
    /// Alternate separators are normalized first. A leading double separator skips the early return
    /// and falls through to the root check.
    /// </summary>
    protected override bool IsPathRooted( string path )
    {
      path = path.Replace( Xceed.Utils.Paths.Path.AltDirectorySeparatorChar, Xceed.Utils.Paths.Path.DirectorySeparatorChar );

      // A path that starts with one separator is relative to the root folder.
      if( path.StartsWith( Xceed.Utils.Paths.Path.DirectorySeparatorString )
        && !path.StartsWith( Xceed.Utils.Paths.Path.DirectorySeparatorString + Xceed.Utils.Paths.Path.DirectorySeparatorString ) )
        return false;

      // Rooted means the path delegate finds a non-empty root; a null root counts as empty.
      return StringCheck.ReplaceNull( this.Path.GetPathRoot( path ) ).Length != 0;
    }

    #endregion

    /// <summary>
    /// Refreshes first because the cached info keeps the existence state from its last read.
    /// </summary>
    private void EnsureExists()
    {
      m_info.Refresh();
      if( !m_info.Exists )
        throw new ItemDoesNotExistException( this );
    }

    /// <summary>
    /// A folder counts as a root exactly when its info has no parent.
    /// </summary>
    private void SetDirectoryInfo( IDirectoryInfo info )
    {
      m_info = info;
      m_isRoot = ( info.Parent == null );
    }
  }
}
