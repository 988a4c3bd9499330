/*
 * Exposes a folder in an in-memory tree as an AbstractFolder. Like MemoryFile, an instance keeps
 * only its root handler and its path relative to that root. It looks up the MemoryFolderHandler
 * again on each access, so several instances naming one path share state. An empty relative path
 * means the root folder. Children are listed or looked up through the handler and wrapped as
 * MemoryFile or MemoryFolder, and handler failures are converted by PrepareException.
 */
namespace Xceed.FileSystem
{
  using System;
  using System.ComponentModel;
  using System.IO;

  using Xceed.Utils.Paths;
  using Xceed.Utils.Exceptions;
  using Path = Xceed.Utils.Paths.Path;

  public class MemoryFolder : AbstractFolder
  {
    #region Private fields

    private MemoryRootHandler m_root;
    /// <summary>
    /// Path below the root, found by cutting the root's full name off the handler's full name; it
    /// is empty for the root itself.
    /// </summary>
    private string m_folderName;

    #endregion

    #region Public constructors

    public MemoryFolder()
    {
      // A parameterless folder gets a new root of its own and is that root.
      m_root = new MemoryRootHandler();
      m_folderName = string.Empty;
      m_isRoot = true;
    }

    public MemoryFolder( string fullName )
    {
      if( fullName == null )
      {
        throw new ArgumentNullException( "fullName" );
      }

      if( fullName.Length == 0 )
      {
        throw new ArgumentException( "The memory folder name cannot be empty.", "fullName" );
      }

      fullName = fullName.Replace( Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar );

      // GetRoot may rewrite fullName by reference. When nothing remains, the path named the root
      // itself and no folder lookup is made.
      m_root = MemoryRootHandler.GetRoot( ref fullName );
      if( fullName.Length == 0 )
      {
        m_folderName = string.Empty;
      }
      else
      {
        MemoryFolderHandler handler = m_root.GetFolder( fullName );
        m_folderName = handler.FullName.Substring( m_root.FullName.Length );
      }

      m_isRoot = ( m_folderName.Length == 0 );
    }

    public MemoryFolder( string rootName, string fullPath )
    {
      if( rootName == null )
      {
        throw new ArgumentNullException( "rootName" );
      }

      if( fullPath == null )
      {
        throw new ArgumentNullException( "fullPath" );
      }

      if( rootName.Length == 0 )
      {
        throw new ArgumentException( "The virtual memory drive name cannot be empty.", "rootName" );
      }

      fullPath = fullPath.Replace( Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar );

      // Unlike rootName, fullPath may be empty. Whether the result is the root is then decided
      // from the handler's full name.
      m_root = MemoryRootHandler.GetRoot( rootName );
      MemoryFolderHandler handler = m_root.GetFolder( fullPath );
      m_folderName = handler.FullName.Substring( m_root.FullName.Length );
      m_isRoot = ( m_folderName.Length == 0 );
    }

    internal MemoryFolder( MemoryFolderHandler handler )
    {
      m_root = handler.Root;
      m_folderName = handler.FullName.Substring( m_root.FullName.Length );
      m_isRoot = ( m_folderName.Length == 0 );
    }

    #endregion

    #region Protected methods

    protected override string DoName
    {
      get
      {
        return m_root.GetFolder( m_folderName ).Name;
      }

      set
      {
        MemoryFolderHandler handler = m_root.GetFolder( m_folderName );

        try
        {
          handler.Name = value;
        }
        catch( ItemAlreadyExistsException )
        {
          // Only an existing folder makes the name clash an error.
          if( handler.Exists )
            throw;

          // ok, we're trying to convert a memory folder FullName into an actual memory folder

          handler = handler.Parent.GetFolder( value );
        }

        // Recomputed because the handler may now sit at a different path.
        m_folderName = handler.FullName.Substring( m_root.FullName.Length );
      }
    }

    protected override string DoFullName
    {
      get
      {
        return m_root.FullName + m_folderName;
      }
    }

    protected override FileAttributes DoAttributes
    {
      get
      {
        // The Directory flag is always added on read, whatever the handler stores.
        return m_root.GetFolder( m_folderName ).Attributes | FileAttributes.Directory;
      }

      set
      {
        m_root.GetFolder( m_folderName ).Attributes = value;
      }
    }

    protected override DateTime DoCreationDateTime
    {
      get
      {
        return m_root.GetFolder( m_folderName ).CreationDateTime;
      }

      set
      {
        m_root.GetFolder( m_folderName ).CreationDateTime = value;
      }
    }

    protected override DateTime DoLastWriteDateTime
    {
      get
      {
        return m_root.GetFolder( m_folderName ).LastWriteDateTime;
      }

      set
      {
        m_root.GetFolder( m_folderName ).LastWriteDateTime = value;
      }
    }

    protected override DateTime DoLastAccessDateTime
    {
      get
      {
        return m_root.GetFolder( m_folderName ).LastAccessDateTime;
      }

      set
      {
        m_root.GetFolder( m_folderName ).LastAccessDateTime = value;
      }
    }

    protected override AbstractFolder DoParentFolder
    {
      get
      {
        MemoryFolderHandler handler = m_root.GetFolder( m_folderName );

        // A handler without a parent yields a null parent folder.
        if( handler.Parent == null )
        {
          return null;
        }

        return new MemoryFolder( handler.Parent );
      }
    }

    protected override AbstractFolder DoRootFolder
    {
      get
      {
        if( this.IsRoot )
        {
          // The root returns itself instead of a new wrapper.
          return this;
        }

        return new MemoryFolder( m_root );
      }
    }

    protected override bool DoExists
    {
      get
      {
        return m_root.GetFolder( m_folderName ).Exists;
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
      MemoryFolderHandler handler = m_root.GetFolder( m_folderName );

      // The folder must not exist, and its parent must exist unless there is no parent. The root,
      // with no parent, skips that second check.
      if( handler.Exists )
      {
        throw new ItemAlreadyExistsException( this );
      }

      if( ( handler.Parent != null ) && ( !handler.Parent.Exists ) )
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
      MemoryFolderHandler handler = m_root.GetFolder( m_folderName );

      if( !handler.Exists )
      {
        throw new ItemDoesNotExistException( this );
      }

      // Read-only folders are refused before the handler is asked to delete.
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

    public override bool IsSameAs( FileSystemItem target )
    {
      if( ( target == null ) || ( !( target is MemoryFolder ) ) )
      {
        return false;
      }

      // Only other MemoryFolder items can match, by ordinal full-name equality.
      return this.FullName == target.FullName;
    }

    protected override bool IsPathRooted( string path )
    {
      path = path.Replace( Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar );

      // if the path starts with a '\', the drive is relative to the memory folder
      if( path.StartsWith( Path.DirectorySeparatorString ) )
      {
        return false;
      }

      string rootFullName = string.Empty;

      try
      {
        // On Windows, "C:\x" has root "C:\" and counts as rooted, while "docs" has none and is
        // resolved relative to this folder.
        rootFullName = System.IO.Path.GetPathRoot( path );
      }
      catch( PathTooLongException caught )
      {
        throw new FileSystemIOException( "The root's full name is too long for item : " + path, null, caught );
      }

      return ( ( rootFullName != null ) && ( rootFullName.Length > 0 ) );
    }

    protected override FileSystemItem[] DoGetChildItems( FileSystemEventsSession session )
    {
      // The handler's child order is kept. Each child becomes a MemoryFile when its handler is a
      // MemoryFileHandler and a MemoryFolder otherwise.
      MemoryHandler[] handlers = m_root.GetFolder( m_folderName ).GetChildItems();
      FileSystemItem[] children = new FileSystemItem[ handlers.Length ];

      for( int i = 0; i < handlers.Length; i++ )
      {
        if( handlers[ i ] is MemoryFileHandler )
        {
          children[ i ] = new MemoryFile( handlers[ i ] as MemoryFileHandler );
        }
        else
        {
          children[ i ] = new MemoryFolder( handlers[ i ] as MemoryFolderHandler );
        }
      }
      return children;
    }

    protected override AbstractFile DoGetFile( FileSystemEventsSession session, string name )
    {
      // The name is resolved under this folder's handler; no existence check is made here.
      return new MemoryFile( m_root.GetFolder( m_folderName ).GetFile( name ) );
    }

    protected override AbstractFolder DoGetFolder( FileSystemEventsSession session, string name )
    {
      return new MemoryFolder( m_root.GetFolder( m_folderName ).GetFolder( name ) );
    }

    #region Private methods

    /// <summary>
    /// Same conversion order as in MemoryFile, with this folder attached as the item.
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
