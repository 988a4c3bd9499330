/*
 * Turns path patterns and folder listings into file lists, and deletes files that match. Each path
 * is split into a parent folder and a file-name filter, and GetFiles expands the pair.
 * GetFolderContents hands each listed file to the subclass hook OnGetFolderContentItemFound to
 * build the returned items. CreateItemListFromPaths resolves folders on the local disk or relative
 * to a given parent, and RemoveFiles resolves them relative to a folder before deleting. A
 * separate keyed store keeps user data arrays per event name until it is cleared.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using Xceed.Utils.Exceptions;
using Xceed.FileSystem.Quick;

namespace Xceed.FileSystem.Quick
{
  [EditorBrowsable( EditorBrowsableState.Never )]
  public abstract class AbstractQuickAction
  {
    /// <summary>
    /// Keyed by event name and kept sorted; SortedList.Add throws on a duplicate or null name, so
    /// each name can be stored only once until ResetUserData clears the list.
    /// </summary>
    protected SortedList<string, object[]> m_userDataList = new SortedList<string, object[]>();

    /// <summary>
    /// The filters are combined into an OrFilter only when there are more than one, so a file
    /// matching any of them is listed. Zero or one filter goes straight to GetFiles.
    /// </summary>
    public AbstractQuickActionItem[] GetFolderContents( AbstractFolder folderToList, bool recursive, params string[] filters )
    {
      List<AbstractQuickActionItem> results = new List<AbstractQuickActionItem>();
      AbstractFile[] files = null;

      if( ( filters != null ) && ( filters.Length > 1 ) )
      {
        files = folderToList.GetFiles( recursive, new OrFilter( filters ) );
      }
      else
      {
        files = folderToList.GetFiles( recursive, filters );
      }

      foreach( AbstractFile item in files )
      {
        results.Add( OnGetFolderContentItemFound( item ) );
      }

      return results.ToArray();
    }

    /// <summary>
    /// Subclasses wrap each listed file in their own item type here, and GetFolderContents returns
    /// the results in listing order.
    /// </summary>
    protected abstract AbstractQuickActionItem OnGetFolderContentItemFound( FileSystemItem fileSystemItem );

    /// <summary>
    /// For example, "report.txt" with isFromLocalDisk true gives folder ".", which GetFullPath
    /// resolves to the current directory, and filter "report.txt". A path ending in a separator
    /// gives filter "*". Matches from all paths are appended in order with no duplicate removal,
    /// and notFilter, when set, goes to GetFiles along with the name filter.
    /// </summary>
    public List<FileSystemItem> CreateItemListFromPaths(
      AbstractFolder sourceParentFolder,
      bool isFromLocalDisk,
      string[] filePaths,
      bool recursive,
      Filter notFilter )
    {
      List<FileSystemItem> fileSystemItems = new List<FileSystemItem>();

      // Building the AbstractFolder objects
      foreach( string filePath in filePaths )
      {
        if( string.IsNullOrEmpty( filePath ) )
          throw new NullReferenceException( "A null or empty file path was detected" );

        string folderName = String.Empty;

        try
        {
          folderName = System.IO.Path.GetDirectoryName( filePath );
        }
        catch( System.IO.PathTooLongException p )
        {
          throw new FileSystemIOException( "The parent folder full name is too long for item : " + filePath, null, p );
        }

        string nameFilter = System.IO.Path.GetFileName( filePath );

        // A bare file name has no folder part, so on disk it means the current directory and
        // otherwise the root of sourceParentFolder.
        if( String.IsNullOrEmpty( folderName ) )
        {
          if( isFromLocalDisk == true )
            folderName = ".";
          else
            folderName = Xceed.Utils.Paths.Path.DirectorySeparatorString;
        }

        if( String.IsNullOrEmpty( nameFilter ) )
          nameFilter = "*";

        AbstractFolder folderContainingFiles = null;

        if( isFromLocalDisk == true )
        {
          try
          {
            folderContainingFiles = new DiskFolder( System.IO.Path.GetFullPath( folderName ) );
          }
          catch( System.IO.PathTooLongException p )
          {
            throw new FileSystemIOException( "The parent folder full name is too long for item : "
              + folderName, null, p );
          }
        }
        else
        {
          // A root separator maps to sourceParentFolder itself, and any other folder name is
          // resolved relative to it, so sourceParentFolder must be non-null here.
          if( ( folderName == Xceed.Utils.Paths.Path.DirectorySeparatorString )
            || ( folderName == Xceed.Utils.Paths.Path.AltDirectorySeparatorString ) )
          {
            folderContainingFiles = sourceParentFolder;
          }
          else
          {
            folderContainingFiles = sourceParentFolder.GetFolder( folderName );
          }
        }

        if( folderContainingFiles.Exists == false )
          throw new ApplicationException( "The source parent folder does not exist: " + folderName );

        AbstractFile[] files = null;

        if( notFilter != null )
        {
          files = folderContainingFiles.GetFiles( recursive, nameFilter, notFilter );
        }
        else
        {
          files = folderContainingFiles.GetFiles( recursive, nameFilter );
        }

        fileSystemItems.AddRange( files );
      }
      return fileSystemItems;
    }

    /// <summary>
    /// A null or empty array throws ArgumentNullException. For "a.txt" the parent is empty and
    /// becomes the separator, so matches come from folder itself. Any other parent gets a trailing
    /// alternate separator before GetFolder resolves it. A FileSystemException raised in the loop
    /// is rethrown as an ApplicationException naming folder.HostedFullName.
    /// </summary>
    public void RemoveFiles( AbstractFolder folder, bool recursive, params string[] filesToRemove )
    {
      try
      {
        if( ( filesToRemove == null ) || ( filesToRemove.Length == 0 ) )
          throw new ArgumentNullException( "filesToRemoveArray" );

        foreach( string fileToRemove in filesToRemove )
        {
          string parent = String.Empty;

          try
          {
            parent = System.IO.Path.GetDirectoryName( fileToRemove );
          }
          catch( System.IO.PathTooLongException p )
          {
            throw new FileSystemIOException( "The parent's full name is too long for item : " + fileToRemove, null, p );
          }

          string nameFilter = System.IO.Path.GetFileName( fileToRemove );

          if( String.IsNullOrEmpty( parent ) )
            parent = Xceed.Utils.Paths.Path.DirectorySeparatorString;

          if( !parent.EndsWith( Xceed.Utils.Paths.Path.DirectorySeparatorString ) &&
            !parent.EndsWith( Xceed.Utils.Paths.Path.AltDirectorySeparatorString ) )
          {
            parent += Xceed.Utils.Paths.Path.AltDirectorySeparatorString;
          }

          if( String.IsNullOrEmpty( nameFilter ) )
            nameFilter = "*";

          AbstractFolder zipFolder = null;
          if( ( parent != Xceed.Utils.Paths.Path.DirectorySeparatorString )
            && ( parent != Xceed.Utils.Paths.Path.AltDirectorySeparatorString ) )
          {
            zipFolder = folder.GetFolder( parent );
          }
          else
          {
            zipFolder = folder;
          }

          if( zipFolder.Exists == false )
            throw new Exception( "The folder does not exist : " + parent );

          AbstractFile[] filesToDelete = zipFolder.GetFiles( recursive, nameFilter );

          foreach( AbstractFile file in filesToDelete )
          {
            // Each file's existence is checked again just before deleting, and a listed file that
            // no longer exists is skipped.
            if( file.Exists == true )
              file.Delete();
          }
        }
      }
      catch( FileSystemException fse )
      {
        throw new ApplicationException( "An error occurred while removing files from " + folder.HostedFullName, fse );
      }
    }

    public void AddUserData( string eventName, object[] userData )
    {
      m_userDataList.Add( eventName, userData );
    }

    /// <summary>
    /// Returns null when nothing was stored under eventName.
    /// </summary>
    public object[] GetUserData( string eventName )
    {
      object[] userData = null;
      m_userDataList.TryGetValue( eventName, out userData );
      return( userData );
    }

    public void ResetUserData()
    {
      m_userDataList.Clear();
    }
  }
}
