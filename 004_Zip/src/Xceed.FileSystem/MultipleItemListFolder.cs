using System;
using System.Collections.Generic;
using System.IO;
using Xceed.FileSystem.Threading;

namespace Xceed.FileSystem
{
  public sealed class MultipleItemListFolder : AbstractFolder
  {
    /// <summary>
    /// The list is kept by reference, not copied, so later changes to it show up in BuildList and
    /// DoGetChildItems. When preservePaths is true, each item's directory is rebuilt under the
    /// destination; when it is false, items are placed directly in the destination.
    /// </summary>
    public MultipleItemListFolder( List<FileSystemItem> fileList, bool preservePaths )
    {
      m_fileSystemItemList = fileList;
      m_preservePaths = preservePaths;
    }

    /// <summary>
    /// Each List* loop reads this before it takes the next pair, so setting it stops the operation
    /// after the item in progress. Each loop resets it to false at the end, so one abort affects
    /// only one operation.
    /// </summary>
    public bool AbortCurrentOperation
    {
      get
      {
        return m_abortCurrentOperation;
      }
      set
      {
        m_abortCurrentOperation = value;
      }
    }

    protected override string DoName
    {
      get
      {
        return string.Empty;
      }

      set
      {
        // This member was created because of the abstract class.
      }
    }

    protected override string DoFullName
    {
      get
      {
        return string.Empty;
      }
    }

    /// <summary>
    /// None of the Has* members report values, and every matching value property throws
    /// NotSupportedException, so callers must check Has* before reading.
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
        throw new NotSupportedException();
      }
      set
      {
        throw new NotSupportedException();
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
        throw new NotSupportedException();
      }
      set
      {
        throw new NotSupportedException();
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
        throw new NotSupportedException();
      }
      set
      {
        throw new NotSupportedException();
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
        throw new NotSupportedException();
      }
      set
      {
        throw new NotSupportedException();
      }
    }

    /// <summary>
    /// Both parent and root are null, which agrees with DoIsRoot returning true.
    /// </summary>
    protected override AbstractFolder DoParentFolder
    {
      get
      {
        return null;
      }
    }

    protected override AbstractFolder DoRootFolder
    {
      get
      {
        return null;
      }
    }

    protected override bool DoIsRoot
    {
      get
      {
        // The MultipleItemListFolder is by convention a "root folder" because it has no
        // parent or file system.
        return true;
      }
    }

    protected override bool DoExists
    {
      get
      {
        // Cannot throw, since it is often called.
        return false;
      }
    }

    /// <summary>
    /// Returns a new array on each call, so changing the returned array leaves the stored list
    /// untouched.
    /// </summary>
    protected override FileSystemItem[] DoGetChildItems( FileSystemEventsSession session )
    {
      return m_fileSystemItemList.ToArray();
    }

    /// <summary>
    /// Items are not looked up by name here, so any name gives null.
    /// </summary>
    protected override AbstractFile DoGetFile( FileSystemEventsSession session, string fileName )
    {
      return null;
    }

    protected override AbstractFolder DoGetFolder( FileSystemEventsSession session, string folderName )
    {
      return null;
    }

    protected override void DoRefresh( FileSystemEventsSession session )
    {
      throw new NotSupportedException();
    }

    protected override void DoCreate( FileSystemEventsSession session )
    {
      throw new NotSupportedException();
    }

    protected override void DoDelete( FileSystemEventsSession session )
    {
      throw new NotSupportedException();
    }

    public override bool IsSameAs( FileSystemItem target )
    {
      throw new NotSupportedException();
    }

    protected override bool IsPathRooted( string path )
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Queues each listed item once, in list order, as a (source, target) pair. BuildList applies
    /// no filters and does not walk into folders itself. How the target is chosen depends on
    /// m_preservePaths and on whether the item is a file.
    /// </summary>
    protected override void BuildList( FileSystemEventsSession session, FileSystemItem destination, bool forward, bool recursive,
      bool includeFolders, Filter[] filters )
    {
      foreach( FileSystemItem fileSystemItem in m_fileSystemItemList )
      {
        string fileParentPath = string.Empty;
        try
        {
          // For "C:\data\sub\a.txt" this gives "C:\data\sub". A PathTooLongException is rethrown
          // as FileSystemIOException so that the message names the failing item.
          fileParentPath = Path.GetDirectoryName( fileSystemItem.FullName );
        }
        catch( PathTooLongException ex )
        {
          // A PathTooLongException thrown by GetDirectoryName is reported for the item being processed.
          throw new FileSystemIOException( "The parent folder full name is too long for item : " + fileSystemItem.FullName, null, ex );
        }

        bool isFileTopLevel = false;
        // Null or empty means the path has no directory part, for example a bare "a.txt", or that
        // the path is itself a root. Such items go straight into the destination.
        if( string.IsNullOrEmpty( fileParentPath ) )
        {
          isFileTopLevel = true;
          fileParentPath = ".";
        }

        // This is null when the destination is not a folder. The non-preserving branch checks for
        // that before it builds a file target.
        AbstractFolder destinationFolder = destination as AbstractFolder;

        if( m_preservePaths )
        {
          AbstractFolder destinationFolderWithPath = null;
          string pathRoot = string.Empty;
          try
          {
            // We need this information because we cannot create the path starting from the drive path.
            pathRoot = Path.GetPathRoot( fileSystemItem.FullName );
          }
          catch( PathTooLongException ex )
          {
            // A PathTooLongException thrown by GetPathRoot is reported for the item being processed.
            throw new FileSystemIOException( "The parent's full name is too long for item : " + fileSystemItem.FullName, null, ex );
          }

          // The destination is used as is for bare names, for relative paths with no root (such as
          // "sub\a.txt") and for items sitting directly in a root such as "C:\a.txt", where the
          // parent equals the root "C:\".
          if( isFileTopLevel == true || string.IsNullOrEmpty( pathRoot ) || fileParentPath == pathRoot )
          {
            destinationFolderWithPath = destinationFolder;
          }
          else
          {
            // Folder, just add the original path to the destination
            string destinationFolderWithPathString = fileParentPath.Substring( pathRoot.Length );
            // Example: "C:\data\sub\a.txt" has parent "C:\data\sub" and root "C:\". Stripping the
            // 3-character root leaves "data\sub", so the item is sent to destination\data\sub.
            destinationFolderWithPath = destinationFolder.GetFolder( destinationFolderWithPathString );
          }

          AbstractFile fileSystemItemAsAbstractFile = fileSystemItem as AbstractFile;
          if( fileSystemItemAsAbstractFile != null ) // A file
          {
            // A file is paired with a same-named file inside the rebuilt folder. A folder item is
            // paired with the rebuilt folder that holds it, not with a subfolder named after the
            // item.
            session.OnNewItemToProcess( fileSystemItem, destinationFolderWithPath.GetFile( fileSystemItem.Name ) );
          }
          else // A folder
          {
            session.OnNewItemToProcess( fileSystemItem, destinationFolderWithPath );
          }
        }
        else
        {
          AbstractFile fileSystemItemAsAbstractFile = fileSystemItem as AbstractFile;
          // Without path preservation, a file goes to a same-named file directly in a destination
          // folder. Folders, and any item whose destination is not a folder, are paired with the
          // destination itself.
          if( destinationFolder != null && fileSystemItemAsAbstractFile != null )
          {
            session.OnNewItemToProcess( fileSystemItem, destinationFolder.GetFile( fileSystemItem.Name ) );
          }
          else
          {
            session.OnNewItemToProcess( fileSystemItem, destination );
          }
        }
      }
    }

    protected override FileSystemItem ListCopyTo( FileSystemEventsSession session, bool replaceExistingFiles )
    {
      // The first pair is fetched before the loop, so its target is returned even if an abort was
      // already requested.
      ItemPair itemPair = session.GetNextItemPair( true );
      ItemPair firstItemPair = itemPair;

      while( !m_abortCurrentOperation )
      {
        if( itemPair != null )
        {
          ListCopyToCore( session, itemPair, replaceExistingFiles );
          itemPair = session.GetNextItemPair( true );
        }
        else
        {
          break;
        }
      }

      // The multithread manager, when present, processes its queued items after the loop ends,
      // whether the loop finished or was aborted.
      IMultiThreadManager manager = session.MultiThreadManager;
      if( manager != null )
        manager.ProcessItems( true );

      if( m_abortCurrentOperation )
        m_abortCurrentOperation = false;

      if( firstItemPair != null )
        return firstItemPair.target;

      // Reached only when the list produced no pairs at all, for example when the item list is
      // empty.
      throw new FileSystemInternalException( "The firstItemPair is null in ListCopyTo" );
    }

    /// <summary>
    /// Creates items pair by pair until the session runs out of pairs or an abort is requested.
    /// Nothing is returned.
    /// </summary>
    protected override void ListCreate( FileSystemEventsSession session )
    {
      ItemPair itemPair;
      while( !m_abortCurrentOperation )
      {
        itemPair = session.GetNextItemPair( false );
        if( itemPair != null )
        {
          ListCreateCore( session, itemPair );
        }
        else
        {
          break;
        }
      }

      if( m_abortCurrentOperation )
        m_abortCurrentOperation = false;
    }

    /// <summary>
    /// Uses the same drain-and-abort loop as ListCreate, but deletes each pair.
    /// </summary>
    protected override void ListDelete( FileSystemEventsSession session )
    {
      ItemPair itemPair;
      while( !m_abortCurrentOperation )
      {
        itemPair = session.GetNextItemPair( false );
        if( itemPair != null )
        {
          ListDeleteCore( session, itemPair );
        }
        else
        {
          break;
        }
      }

      if( m_abortCurrentOperation )
        m_abortCurrentOperation = false;
    }

    protected override FileSystemItem ListMoveTo( FileSystemEventsSession session, bool replaceExistingFiles )
    {
      ItemPair itemPair;
      // Unlike ListCopyTo, the first pair is recorded inside the loop. If an abort is set before
      // the first item, no pair is recorded and the method throws.
      ItemPair firstItemPair = null;

      while( !m_abortCurrentOperation )
      {
        itemPair = session.GetNextItemPair( true );
        if( itemPair != null )
        {
          if( firstItemPair == null )
            firstItemPair = itemPair;

          ListMoveToCore( session, itemPair, replaceExistingFiles );
        }
        else
        {
          break;
        }
      }

      if( m_abortCurrentOperation )
        m_abortCurrentOperation = false;

      if( firstItemPair != null )
        return firstItemPair.target;

      throw new FileSystemInternalException( "The lastItemPair is null in ListMoveTo" );
    }

    private List<FileSystemItem> m_fileSystemItemList;
    private bool m_preservePaths;
    private bool m_abortCurrentOperation;
  }
}
