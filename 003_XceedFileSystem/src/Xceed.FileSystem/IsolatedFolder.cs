/*
 * Presents a folder inside the current user's domain-scoped isolated storage as an AbstractFolder.
 * Each instance holds only a normalized path string that starts and ends with the directory
 * separator. Nothing about the folder is cached, so existence checks, listing, creation and
 * deletion all query the one store shared through mg_domainStore. Listing and existence checks
 * strip the leading separator before querying the store. Parent and child items are built by
 * string concatenation and System.IO.Path parsing. Attributes and timestamps are reported as
 * unsupported.
 */
namespace Xceed.FileSystem
{
  using System;
  using System.IO;
  using System.IO.IsolatedStorage;

  using Xceed.Utils.Paths;
  using Xceed.Utils.Strings;
  using Path = Xceed.Utils.Paths.Path;

  public class IsolatedFolder : AbstractFolder
  {
    #region Statics

    /// <summary>
    /// Obtained once when the type is initialized and shared by every IsolatedFolder, so all
    /// instances read and write the same store.
    /// </summary>
    internal static IsolatedStorageFile mg_domainStore
      = IsolatedStorageFile.GetUserStoreForDomain();

    #endregion

    #region Private Fields
    private string m_name = string.Empty;
    /// <summary>
    /// Begins and ends with the separator once the constructor has run. DoGetFile, DoGetFolder and
    /// DoGetChildItems rely on that trailing separator when they append a child name.
    /// </summary>
    private string m_fullName = string.Empty;

    #endregion

    #region Public Constructors

    public IsolatedFolder( string folderName )
    {
      if( folderName == null )
      {
        throw new ArgumentNullException( "folderName" );
      }

      // Trailing whitespace is trimmed before the invalid-character check, so "docs " and "docs"
      // name the same folder.
      folderName = folderName.TrimEnd();

      if( folderName.IndexOfAny( this.InvalidChars ) != -1 )
      {
        throw new ArgumentException( "The folder name contains invalid characters.", "folderName" );
      }

      // The next three steps give every path one leading and one trailing separator. For example,
      // with '\' as the separator, "docs/sub" becomes "\docs\sub\", and an empty string becomes
      // "\" alone, which the test below treats as the root.
      folderName = folderName.Replace( Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar );
      folderName = folderName.StartsWith( Path.DirectorySeparatorString ) ? folderName : Path.DirectorySeparatorString + folderName;
      folderName = folderName.EndsWith( Path.DirectorySeparatorString ) ? folderName : folderName + Path.DirectorySeparatorString;

      m_fullName = folderName;

      if( m_fullName == Path.DirectorySeparatorString )
      {
        m_name = string.Empty;
        m_isRoot = true;
      }
      else
      {
        // Name is the last path segment. The trailing separator is trimmed first so GetFileName
        // does not return an empty string; "\docs\sub\" gives "sub".
        m_name = StringCheck.ReplaceNull( System.IO.Path.GetFileName( m_fullName.TrimEnd( Path.DirectorySeparatorChar ) ) );
      }
    }
    #endregion

    #region IsolatedFolder MUST IMPLEMENT Protected Methods

    protected override FileSystemItem[] DoGetChildItems( FileSystemEventsSession session )
    {
      try
      {
        IsolatedStorageFile store = IsolatedFolder.mg_domainStore;
        FileSystemItem[] children;

        // The store takes paths relative to its own root, so the leading separator is dropped and
        // a wildcard appended; "\docs\" queries "docs\*". The returned names are bare, which is
        // why they are appended to FullName below.
        string[] fileNames = store.GetFileNames( this.FullName.TrimStart( Path.DirectorySeparatorChar ) + "*" );
        string[] folderNames = store.GetDirectoryNames( this.FullName.TrimStart( Path.DirectorySeparatorChar ) + "*" );

        // Folders fill the front of the array and files follow them, starting at offset
        // folderNames.Length.
        children = new FileSystemItem[ folderNames.Length + fileNames.Length ];

        for( int nIndex = 0; nIndex < folderNames.Length; nIndex++ )
        {
          children[ nIndex ] = new IsolatedFolder( this.FullName + folderNames[ nIndex ] );
        }

        for( int nIndex = 0; nIndex < fileNames.Length; nIndex++ )
        {
          children[ folderNames.Length + nIndex ] = new IsolatedFile( this.FullName + fileNames[ nIndex ] );
        }

        return children;
      }
      catch( IsolatedStorageException caught )
      {
        throw new FileSystemException( "The list of child items could not be retrieved from the folder.", this, caught );
      }
    }

    protected override string DoName
    {
      get
      {
        return m_name;
      }

      set
      {
        if( value == this.Name )
        {
          return;
        }

        // An existing folder is renamed by creating the sibling folder, moving each item returned
        // by GetItems(false) into it, and then deleting this one. Delete runs only after the
        // contents have moved out.
        if( this.Exists )
        {
          IsolatedFolder newFolder = new IsolatedFolder( this.ParentFolder.FullName + value );
          newFolder.Create();

          foreach( FileSystemItem item in this.GetItems( false ) )
          {
            item.MoveTo( newFolder, true );
          }

          this.Delete();

          m_fullName = newFolder.FullName;
          m_name = newFolder.Name;
        }
        else
        {
          // A folder that does not exist yet only has its path rewritten, with the trailing
          // separator added to keep the FullName rule.
          m_fullName = this.ParentFolder.FullName + value + Path.DirectorySeparatorString;
          m_name = value;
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

    /// <summary>
    /// Because this returns false, DoAttributes is not meant to be reached, and its accessors throw
    /// if it is. The creation, last-write and last-access dates below follow the same pairing.
    /// </summary>
    protected override bool DoHasAttributes
    {
      get
      {
        return false;
      }
    }

    protected override FileAttributes DoAttributes
    {
      get
      {
        throw new FileSystemInternalException( "DoAttributes should never be called since DoHasAttributes returns false." );
      }
      set
      {
        throw new FileSystemInternalException( "DoAttributes should never be called since DoHasAttributes returns false." );
      }
    }

    protected override bool DoHasCreationDateTime
    {
      get
      {
        return false;
      }
    }

    protected override DateTime DoCreationDateTime
    {
      get
      {
        throw new FileSystemInternalException( "DoCreationDateTime should never be called since DoHasCreationDateTime returns false." );
      }
      set
      {
        throw new FileSystemInternalException( "DoCreationDateTime should never be called since DoHasCreationDateTime returns false." );
      }
    }

    protected override bool DoHasLastWriteDateTime
    {
      get
      {
        return false;
      }
    }

    protected override DateTime DoLastWriteDateTime
    {
      get
      {
        throw new FileSystemInternalException( "DoLastWriteDateTime should never be called since DoHasLastWriteDateTime returns false." );
      }
      set
      {
        throw new FileSystemInternalException( "DoLastWriteDateTime should never be called since DoHasLastWriteDateTime returns false." );
      }
    }

    protected override bool DoHasLastAccessDateTime
    {
      get
      {
        return false;
      }
    }

    protected override DateTime DoLastAccessDateTime
    {
      get
      {
        throw new FileSystemInternalException( "DoLastAccessDateTime should never be called since DoHasLastAccessDateTime returns false." );
      }
      set
      {
        throw new FileSystemInternalException( "DoLastAccessDateTime should never be called since DoHasLastAccessDateTime returns false." );
      }
    }

    protected override AbstractFolder DoParentFolder
    {
      get
      {
        // Example: "\docs\sub\" trims to "\docs\sub", whose directory name is "\docs", and that
        // gives the folder "\docs\". The root "\" trims to an empty string and falls through to
        // return null.
        string fullName = this.FullName.TrimEnd( Path.DirectorySeparatorChar );

        if( fullName.Length != 0 )
        {
          string parentFullName = string.Empty;

          try
          {
            parentFullName = StringCheck.ReplaceNull( System.IO.Path.GetDirectoryName( fullName ) );
          }
          catch( PathTooLongException caught )
          {
            throw new FileSystemIOException( "The parent folder's full name is too long for folder : " + this.FullName,
                                             null, caught );
          }

          if( ( parentFullName != null ) && ( parentFullName.Length != 0 ) )
          {
            return new IsolatedFolder( parentFullName );
          }
        }

        return null;
      }
    }

    protected override AbstractFolder DoRootFolder
    {
      get
      {
        // An empty name normalizes to the lone separator, which the constructor marks as root.
        return new IsolatedFolder( string.Empty );
      }
    }


    protected override bool DoExists
    {
      get
      {
        // The root always exists and is never looked up in the store.
        if( this.IsRoot )
          return true;

        try
        {
          string folderName = this.FullName.TrimEnd( Path.DirectorySeparatorChar );
          // The exact trimmed name is queried without a wildcard, so a non-empty result means the
          // directory exists. Store errors are reported as absence.
          return ( IsolatedFolder.mg_domainStore.GetDirectoryNames( folderName.TrimStart( Path.DirectorySeparatorChar ) ).Length != 0 );
        }
        catch( DirectoryNotFoundException )
        {
          return false;
        }
        catch( IsolatedStorageException )
        {
          return false;
        }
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
      // An existing folder or a missing parent is rejected here, before the store is touched.
      if( this.Exists )
      {
        throw new ItemAlreadyExistsException( this );
      }

      if( ( this.ParentFolder != null ) && ( !this.ParentFolder.Exists ) )
      {
        throw new FileSystemInternalException( "An unexpected attempt was made to create an item in a folder that does not exist.", this );
      }

      try
      {
        // The trailing separator is removed before the store call.
        string folderName = this.FullName.TrimEnd( Path.DirectorySeparatorChar );
        IsolatedFolder.mg_domainStore.CreateDirectory( folderName );
      }
      catch( IsolatedStorageException caught )
      {
        throw new FileSystemException( "The physical folder represented by the item could not be created.", this, caught );
      }
    }

    protected override void DoRefresh( FileSystemEventsSession session )
    {
      // Nothing is cached, so refreshing only confirms that the folder is still there.
      if( !this.Exists )
      {
        throw new ItemDoesNotExistException( this );
      }
    }

    protected override AbstractFile DoGetFile( FileSystemEventsSession session, string fileName )
    {
      // No existence check is made; the returned item may name a file that has not been created.
      return new IsolatedFile( this.FullName + fileName );
    }

    protected override AbstractFolder DoGetFolder( FileSystemEventsSession session, string folderName )
    {
      return new IsolatedFolder( this.FullName + folderName );
    }

    #endregion

    public override bool IsSameAs( FileSystemItem target )
    {
      if( target == null )
      {
        return false;
      }

      // Full names are compared with ordinal, case-sensitive string equality, and only against
      // other IsolatedFolder items.
      return ( target is IsolatedFolder ) && ( this.FullName == target.FullName );
    }

    protected override bool IsPathRooted( string path )
    {
      // Every path is treated as relative to this folder.
      return false;
    }

    protected internal override void DoDelete( FileSystemEventsSession session )
    {
      if( !this.Exists )
      {
        throw new ItemDoesNotExistException( this );
      }

      try
      {
        string folderName = this.FullName.TrimEnd( Path.DirectorySeparatorChar );
        IsolatedFolder.mg_domainStore.DeleteDirectory( folderName );
      }
      catch( IsolatedStorageException caught )
      {
        throw new FileSystemException( "The physical folder represented by the item could not be deleted.", this, caught );
      }
    }
  }
}
