using System;
using System.Collections.Generic;
using System.IO;

using Xceed.FileSystem;
using Xceed.Utils.Paths;
using Xceed.Utils.Streams;

namespace Xceed.Utils.Storage
{
  // Summary:
  //     A base class for managing a Storage object for an real file system object that stores
  //     multiple items.
  internal abstract class StorageHandler
  {
    // Summary:
    //     Initializes a new instance of the Xceed.Utils.StorageHandler class.
    //
    // Parameters:
    //   mainFile:
    //     An AbstractFile file object.
    protected StorageHandler( AbstractFile mainFile )
    {
      // A handler is never built without a main file; the MainFile setter does not repeat this
      // check.
      if( mainFile == null )
        throw new ArgumentNullException( "mainFile" );

      m_mainFile = mainFile;
    }

    #region Static members

    // Summary:
    //     Gets or sets the default temp folder for the StorageHandler.
    //
    // Returns:
    //     Xceed.FileSystem.AbstractFolder.
    public static AbstractFolder DefaultTempFolder
    {
      get
      {
        return mg_defaultTempFolder;
      }
      set
      {
        if( value != null )
        {
          mg_defaultTempFolder = value;
        }
        else
        {
          // Null restores the system temp path, so the default is never left unset.
          mg_defaultTempFolder = new DiskFolder( System.IO.Path.GetTempPath() );
        }
      }
    }

    #endregion Static members

    #region Public properties

    // Summary:
    //     Gets or sets the root main file of the StorageHandler.
    //
    // Returns:
    //     Xceed.FileSystem.AbstractFile.
    public AbstractFile MainFile
    {
      get
      {
        return m_mainFile;
      }
      set
      {
        m_mainFile = value;
      }
    }

    public Storage MainStorage
    {
      get
      {
        return m_mainStorage;
      }
    }

    // Summary:
    //     Gets or sets the temporary folder in a StorageHandler.
    //
    // Returns:
    //     Xceed.FileSystem.AbstractFolder.
    public AbstractFolder TempFolder
    {
      get
      {
        return m_tempFolder;
      }
      set
      {
        if( value != null )
        {
          m_tempFolder = value;
        }
        else
        {
          // Null takes the default in force at this moment. Later changes to DefaultTempFolder do
          // not reach this instance.
          m_tempFolder = mg_defaultTempFolder;
        }
      }
    }

    // Summary:
    //     Gets an IList of StorageItemHandler biects that represents the items in the archive.
    public IList<StorageItemHandler> ItemHandlers
    {
      get
      {
        // Values come back in the order of the case-insensitive ordinal comparer, not in insertion
        // order.
        return m_itemHandlers.Values;
      }
    }

    #endregion Public properties

    #region Protected properties

    public abstract uint LastDiskNumber
    {
      get;
    }

    public abstract bool CanSplit
    {
      get;
    }

    public abstract ulong SplitSize
    {
      get;
      set;
    }

    public abstract bool AllowSpanning
    {
      get;
      set;
    }

    public abstract bool IsSplittingOrSpanning
    {
      get;
      set;
    }

    public abstract bool IsSplitOrSpanned
    {
      get;
      set;
    }

    #endregion Protected properties

    #region Public methods

    /// <summary>
    /// Registers a handler for an item. Name clashes are resolved through OnDuplicateItem before
    /// the handler joins the map and its parent's children.
    /// </summary>
    public virtual void AddItem( StorageItem item )
    {
      StorageItemHandler newItemHandler = this.CreateItemHandler( item );

      string fullName = newItemHandler.FullName;

      if( m_itemHandlers.ContainsKey( fullName ) )
      {
        // A non-persisted handler never displaces an entry already registered under the same name.
        if( !newItemHandler.Persistent )
          return;

        StorageItemHandler existingItemHandler = m_itemHandlers[ fullName ];

        //If the item is persisted, we have to raise a duplicate item event
        if( existingItemHandler.Persistent )
        {
          DuplicateItemAction action = this
              .OnDuplicateItem( existingItemHandler, newItemHandler, false );

          switch( action )
          {
            case DuplicateItemAction.Replace:
              break;
            case DuplicateItemAction.Skip:
              return;
            case DuplicateItemAction.Rename:
              // The clash handler has changed a name, so the whole check runs again. This only
              // ends if the rename leaves the item with a name not yet in the map.
              this.AddItem( item );
              return;
            default:
              throw new FileSystemInternalException(
                  "Unknown DuplicateItemAction value." );
          }
        }

        //The item is not persisted or the user has specifed that we should
        //overwrite the existing item, so remove the old handler. 
        m_itemHandlers.Remove( fullName );

        // The replacement takes over the children of the replaced handler so that subtree stays
        // reachable.
        newItemHandler.ReplaceChildren( existingItemHandler );
      }
      else
      {
        //Check if the new item has a persisted parent, if so, check if we need
        //to raise a dupplicate item event.
        string parentFullName;
        StorageItemHandler parentHandler;

        // For a folder "a/b/" the name checked is "a/b", which is a file with the same name as the
        // folder being added.
        if( newItemHandler.IsFolder )
        {
          //The ParentFullName will return the folder we are trying to add, so
          //we nee to call substring to remove the directory separator.
          parentFullName = fullName.Substring(
              0, fullName.Length - 1 );

          //Check if we already have a non-persisted folder with name we are trying
          //to add
          if( m_itemHandlers.ContainsKey( parentFullName ) )
          {
            parentHandler = m_itemHandlers[ parentFullName ];

            if( parentHandler.Persistent )
            {
              DuplicateItemAction action = this
                  .OnDuplicateItem( parentHandler, newItemHandler, true );

              switch( action )
              {
                // With replaceExisting true, OnDuplicateItem has already renamed the existing
                // file, so the folder can be added under its own name.
                case DuplicateItemAction.Rename:
                  //This means we have to rename the parent folder, so we can
                  //attach the new item, so we go and do the work.
                  break;
                case DuplicateItemAction.Skip:
                  return;
                case DuplicateItemAction.Replace:
                  //This means remove the parent folder and append.
                  //Replacing an existing folder with a non-folder does not make sense.
                  throw new FileSystemInternalException(
                      "Invalid operation on duplicate item." );
                default:
                  throw new FileSystemInternalException(
                      "Unknown DuplicateItemAction value." );
              }
            }
          }
        }
        else
        {
          //If the handler isn't a folder the ParentFullName wont return the current
          //handler, so we build the checked folder name by adding the directory 
          //separator.
          string checkName = fullName
              + Xceed.Utils.Paths.Path.DirectorySeparatorString;

          // For a file "a/b" the name checked is "a/b/", which is a folder with the same name.
          if( m_itemHandlers.ContainsKey( checkName ) )
          {
            StorageItemHandler folderHandler = m_itemHandlers[ checkName ];

            if( folderHandler.Persistent )
            {
              DuplicateItemAction action = this
                  .OnDuplicateItem( folderHandler, newItemHandler, false );

              switch( action )
              {
                case DuplicateItemAction.Replace:
                  break;
                case DuplicateItemAction.Skip:
                  return;
                case DuplicateItemAction.Rename:
                  this.AddItem( item );
                  return;
                default:
                  throw new FileSystemInternalException(
                      "Unknown DuplicateItemAction value." );
              }
            }
          }
        }
      }

      m_itemHandlers.Add( fullName, newItemHandler );

      // Passing true creates any missing ancestor handlers as existing folders, so the new item is
      // always linked into the tree.
      this.GetItem( newItemHandler.ParentFullName, true )
          .AddChild( newItemHandler );
    }

    public StorageItemHandler FindItem( string fullName )
    {
      // Unlike GetItem, a null or empty name returns null instead of throwing.
      if( String.IsNullOrEmpty( fullName ) )
        return null;

      StorageItemHandler foundItem = null;

      // This throws while a rebuild is in progress, so lookups fail rather than read a
      // half-rewritten archive.
      this.AddReference();

      try
      {
        if( m_itemHandlers.ContainsKey( fullName ) )
          foundItem = m_itemHandlers[ fullName ];
      }
      finally
      {
        this.ReleaseReference();
      }

      return foundItem;
    }

    /// <summary>
    /// Returns the handler for fullName, creating it and, recursively, every missing ancestor. The
    /// recursion stops at the root handler registered by ResetContents.
    /// </summary>
    public virtual StorageItemHandler GetItem( string fullName, bool exists )
    {
      if( fullName == null )
        throw new ArgumentNullException( "fullName" );

      if( fullName.Length == 0 )
        throw new ArgumentException(
            "The fullName cannot be empty.", "fullName" );

      this.AddReference();

      try
      {
        if( m_itemHandlers.ContainsKey( fullName ) )
          return m_itemHandlers[ fullName ];

        StorageItemHandler newItemHandler = this.CreateItemHandler( fullName, exists );

        m_itemHandlers.Add( fullName, newItemHandler );

        //Add the new Item to its parent children list, by doing this we will form a tree.
        this.GetItem( newItemHandler.ParentFullName, exists )
            .AddChild( newItemHandler );

        return newItemHandler;
      }
      finally
      {
        this.ReleaseReference();
      }
    }

    #region Tree access

    public StorageItemHandler GetFirstItem()
    {
      // Requires a main storage, which exists only after Refresh has run.
      StorageItem firstItem = m_mainStorage.FirstItem;

      if( firstItem == null )
        return null;

      return GetItem( firstItem.FullName, false );
    }

    #endregion Tree access

    public virtual void RenameItem( StorageItemHandler itemHandler, string currentFullName, string newFullName )
    {
      // A handler under the target name that no longer exists is dropped so the renamed one can
      // take its key. One that still exists blocks the rename.
      if( m_itemHandlers.ContainsKey( newFullName ) )
      {
        // FindItem will find the deleted item, which is fine, except if we try to rename
        // an item to the exact same capitalization as the deleted item, which isn't really deleted.

        if( m_itemHandlers[ newFullName ].Exists )
          throw new ItemAlreadyExistsException( "The new filename already exists.", null );
        else
          m_itemHandlers.Remove( newFullName );
      }

      m_itemHandlers.Remove( currentFullName );
      m_itemHandlers.Add( newFullName, itemHandler );
    }

    #endregion Public methods

    #region private and protected methods

    /// <summary>
    /// Count of active users. While it is above zero, Refresh does nothing. When it returns to
    /// zero, FinalRelease runs and, if anything changed, a rebuild.
    /// </summary>
    long m_references;

    // Summary:
    //     Gets a value indicating the current reference count in a StorageHandler.
    //
    // Returns:
    //     An Int64.
    public long ReferenceCount
    {
      get
      {
        return m_references;
      }
    }

    public virtual void AddReference()
    {
      lock( m_lock )
      {
        this.CheckRebuilding();

        // Overflow raises OverflowException instead of wrapping to a negative count.
        checked
        {
          ++m_references;
        }

      }
    }

    //Set the modified flag in a StorageHandler to true.
    public virtual void RequiresUpdate()
    {
      lock( m_lock )
      {
        m_modified = true;
      }
    }

    public virtual void ReleaseReference()
    {
      this.ReleaseReference( null );
    }

    // Summary:
    //     Releases a StorageHandler.
    //
    // Parameters:
    //   session:
    //     The current FileSystemEventsSession object.
    public virtual void ReleaseReference( FileSystemEventsSession session )
    {
      bool finalRelease = false;
      lock( m_lock )
      {
        // A release with no outstanding reference is ignored, so the count never goes below zero.
        if( m_references > 0 )
        {
          checked
          {
            if( --m_references == 0 )
            {
              finalRelease = true;
              m_references = 0;
              m_mainStorage.FinalRelease();

              // m_rebuilding is set inside the lock, so from here on AddReference, FindItem and
              // GetItem throw until the rebuild ends. The rebuild itself runs outside the lock.
              if( m_modified )
                m_rebuilding = true;
            }
          }
        }
      }

      if( finalRelease && m_rebuilding )
      {
        // A rebuild always gets a session; an empty events session is created when the caller gave
        // none.
        if( session == null )
          session = FileSystemEvents.Empty.CreateSession( this, null );

        bool failed = false;

        try
        {
          this.Rebuild( session );
        }
        catch
        {
          failed = true;
          throw;
        }
        finally
        {
          //Refresh
          if( m_rebuilding && !failed )
          {
            // Snapshot the rewritten file's size and write time. The next Refresh then sees no
            // change and does not reload the items just written.
            if( m_mainFile.Exists )
              m_refreshedSize = m_mainFile.Size;
            else
              m_refreshedSize = 0;

            if( m_mainFile.HasLastWriteDateTime )
            {
              m_mainFile.Refresh();
              m_refreshedLastWriteDateTime = m_mainFile.LastWriteDateTime;
            }

            if( finalRelease )
              this.OnFinalRelease( session );
          }

          lock( m_lock )
          {
            // Cleared on both success and failure; leaving m_rebuilding set would make every later
            // AddReference throw.
            m_rebuilding = false;
            m_modified = false;
          }

          //Refresh should be done after the set of the m_rebuilding and m_modified
          //the variable in the lock. Otherwise it will throw the exception "Cannot
          //read archive while it's being updated."
          try
          {
            // After a failed rebuild the item list is reloaded from the file. Errors from this
            // reload are swallowed, so the caller sees the rebuild exception already rethrown.
            if( failed )
              this.Refresh( session, true );
          }
          catch
          { }
        }
      }
    }

    static AbstractFolder mg_defaultTempFolder = new DiskFolder( System.IO.Path.GetTempPath() );

    // Summary:
    //     Creates a storage object that is not assigned to a file.
    //
    // Returns:
    //     A Xceed.Utils.Storage.Storage object.
    public virtual Storage CreateNewStorage()
    {
      // Each call creates a new temporary file in the current TempFolder.
      AbstractFile tempFile = this.TempFolder.CreateTempFile();

      return this.CreateStorage( tempFile );
    }

    // Summary:
    //     Creates a storage for prefix purposes that is not assigned to a file.
    //
    // Returns:
    //     A Xceed.Utils.Storage.Storage object.
    public virtual Storage CreateNewPrefixStorage()
    {
      AbstractFile tempFile = this.TempFolder.CreateTempFile();

      return this.CreateStorage( tempFile );
    }

    // Summary:
    //     Creates a CommitFile object that matches an existing file, reuses the Alternate
    //     Drive and Folder if previously used, or if null, default to a local temp folder.
    //
    // Parameters:
    //   matchingFile:
    //     A AbstractFile file object.
    //
    //   alternateWorkingFolder:
    //     A AbstractFolder object.
    //
    // Returns:
    //     A Xceed.Utils.Storage.CommitFile object.
    public virtual CommitFile CreateNewCommitFile( AbstractFile matchingFile, AbstractFolder alternateWorkingFolder )
    {
      return new CommitFile( matchingFile, alternateWorkingFolder );
    }

    public virtual CommitFile CreateNewCommitFile( FileSystemEventsSession session, ISpannedStorage storage, uint diskNumber, AbstractFolder alternateWorkingFolder )
    {
      return new CommitFile( storage.StorageFile, alternateWorkingFolder );
    }

    // Summary:
    //     Checks a file name to ensure that it is unique.
    public virtual bool NewFileNameUnique( string fileName )
    {
      // A name counts as taken if it exists as a file or, with a trailing separator, as a folder.
      // For example, "a/x" is taken if "a/x/" is registered. Case is ignored.
      if( !m_itemHandlers.ContainsKey( fileName ) )
      {
        string checkName = fileName + Xceed.Utils.Paths.Path.DirectorySeparatorString;
        if( !m_itemHandlers.ContainsKey( checkName ) )
          return true;
      }
      return false;
    }

    public void Refresh( FileSystemEventsSession session )
    {
      this.Refresh( session, false );
    }

    public virtual void Refresh( FileSystemEventsSession session, bool forceRefresh )
    {
      lock( m_lock )
      {
        // Contents are never reloaded while references are held, because live handlers point into
        // the current list.
        if( m_references > 0 )
          return;
      }

      //Step one, check if we need to refresh the list
      bool needRefresh = ( m_refreshedSize != 0 ) || forceRefresh;

      // m_refreshedSize starts at -1, so the first Refresh always loads. A recorded size of 0
      // means nothing was found last time; then only an existing file that differs triggers a
      // reload. Errors while probing the file keep this initial decision.
      try
      {
        //The file must exists for the refresh to make any sense.
        if( m_mainFile.Exists )
        {
          m_mainFile.Refresh();

          if( !forceRefresh )
          {
            //If the file content is the same, no refresh is needed.
            //Otherwise, sizes could be the same but content different!!
            if( m_mainFile.HasLastWriteDateTime )
            {
              // Size alone is not enough: a file rewritten to the same length is still reloaded
              // when its write time differs.
              needRefresh = ( m_refreshedLastWriteDateTime != m_mainFile.LastWriteDateTime )
                  || ( m_refreshedSize != m_mainFile.Size );
            }
            else
            {
              needRefresh = m_refreshedSize != m_mainFile.Size;
            }
          }
        }
      }
      catch
      {
        //We just can't handle that exception, so we ignore it for the moment.
      }

      try
      {
        if( needRefresh )
        {
          //The file has changed since the last Refresh, re-load the item list from the new
          //file

          this.ResetContents();

          // ResetContents has cleared every handler except the root, so the new storage starts
          // from an empty tree.
          m_mainStorage = this.CreateStorage( m_mainFile );

          Stream stream = null;
          FileSystemEvents events = FileSystemEvents.Empty;

          FileShare shareAccess = FileShare.Read; // by default, a shared reads stream is generated
          FileOptions fileOptions = FileOptions.RandomAccess;

          // A missing or zero-length file is not opened, and the storage stays empty.
          if( m_mainFile.Exists && ( m_mainFile.Size != 0 ) )
          {
            try
            {
              stream = m_mainFile.OpenRead( events, null, shareAccess, fileOptions );
            }
            catch( FileSystemNotSupportedException )
            {
              // When a shared read stream is not supported, an exclusive one is tried. If that
              // also fails, only a file reporting a positive size rethrows. A negative size is
              // treated as empty.
              try
              {
                shareAccess = FileShare.None; // we look for a stream that generated exclusively

                stream = m_mainFile.OpenRead( events, null, shareAccess, fileOptions );
              }
              catch
              {
                //  'stream' will still be null after these operations, for a file of unknown size
                //  that cannot be read (a write-only stream); one that holds bytes is not empty
                if( m_mainFile.Size > 0 )
                  throw;
              }
            }
          }

          if( stream == null )
          {
            // Recorded as empty, so the next plain Refresh reloads only if the file has changed
            // since.
            m_refreshedSize = 0;

            if( m_mainFile.HasLastWriteDateTime )
              m_refreshedLastWriteDateTime = m_mainFile.LastWriteDateTime;
          }
          else
          {
            // Order matters. The storage stream wraps the raw file stream first, then the subclass
            // hook runs, and forward seeking is added last around whatever the hook returned.
            stream = this.CreateNewStorageStream( session, m_mainStorage,
                stream, false );

            stream = this.OnPreparingRefreshStream( session, shareAccess, stream );

            if( !stream.CanSeek )
              stream = new ForwardSeekableStream( stream );

            try
            {
              m_mainStorage.ReadItems( session, stream );

              // The snapshot is taken only after ReadItems succeeds. If it throws, the old
              // snapshot stays and the stream is still closed.
              m_refreshedSize = m_mainFile.Size;

              if( m_mainFile.HasLastWriteDateTime )
                m_refreshedLastWriteDateTime = m_mainFile.LastWriteDateTime;
            }
            finally
            {
              stream.Close();
            }
          }
        }
      }
      catch( IOException ex )
      {
        // An IOException is rethrown wrapped with the main file; other exception types pass
        // through unchanged.
        throw new FileSystemIOException( m_mainFile, ex );
      }
    }

    #endregion private and protected methods

    #region Update handling

    /// <summary>
    /// Holds m_lock until the token is disposed. Dispose it exactly once, on the same thread, or
    /// Monitor.Exit throws SynchronizationLockException. Monitor is reentrant, so that thread can
    /// still call AddReference.
    /// </summary>
    public IDisposable AcquireLockToken()
    {
      return new LockToken( m_lock );
    }

    public void BeginUpdate( FileSystemEventsSession session )
    {
      bool wasEmpty = false;
      lock( m_lock )
      {
        wasEmpty = ( m_references == 0 );
      }

      // Refresh must run before AddReference, because it does nothing once a reference is held.
      if( wasEmpty )
      {
        this.OnFirstReference( session );
        this.Refresh( session );
      }

      this.AddReference();
    }

    public void EndUpdate( FileSystemEventsSession session )
    {
      // The last EndUpdate performs the rebuild on the caller's thread, and any rebuild exception
      // reaches the caller.
      this.ReleaseReference( session );      
    }

    public Storage FindStorageForUpdate( StorageItem item )
    {
      Storage storage = this.MainStorage;

      // A storage that cannot be updated in place hands the item to a slave storage.
      if( !storage.CanUpdateInPlace )
      {
        storage = storage.FindSlaveStorage( item );
      }

      return storage;
    }

    protected virtual void ResetContents()
    {
      m_mainStorage = null;

      m_itemHandlers.Clear();

      //Add the Root and the base reference..
      StorageItemHandler rootItemHandler = this.CreateRootItemHandler();
      // The root must always be registered, since GetItem's upward recursion ends on it.
      m_itemHandlers.Add( rootItemHandler.FullName, rootItemHandler );
    }

    protected abstract Storage CreateStorage( AbstractFile file );
    protected abstract StorageItemHandler CreateItemHandler( StorageItem item );
    protected abstract StorageItemHandler CreateItemHandler( string fullName, bool exists );
    protected abstract StorageItemHandler CreateRootItemHandler();

    protected virtual void Rebuild()
    {
      this.Rebuild( null );
    }

    // Summary:
    //     Rebuilds the item Archive.
    //
    // Parameters:
    //   session:
    //     A FileSystemEventsSession object.
    protected virtual void Rebuild( FileSystemEventsSession session )
    {
      try
      {
        m_mainStorage.Update( session );
      }
      finally
      {
        // Slave storages are cleaned up even when Update throws.
        m_mainStorage.CleanUpSlaveStorages();
      }
    }

    protected void CheckRebuilding()
    {
      lock( m_lock )
      {
        if( m_rebuilding )
          throw new FileSystemInternalException( "Cannot read archive while it's being updated.", m_mainFile );
      }
    }

    protected virtual DuplicateItemAction OnDuplicateItem( StorageItemHandler existingItemHandler, StorageItemHandler newItemHandler, bool replaceExisting )
    {
      // Two folders with the same name are merged: AddItem keeps the new handler and moves the old
      // children to it.
      if( ( existingItemHandler.IsFolder == true ) && ( newItemHandler.IsFolder == true ) )
        return DuplicateItemAction.Replace;

      if( replaceExisting )
      {
        string currentFullName = existingItemHandler.FullName;
        // With replaceExisting, the existing item moves aside under a new unique name. Its
        // parent's child list and the handler map both follow, so the new item can take the
        // original name.
        existingItemHandler.ForceFullName( existingItemHandler.GetNextUniqueFullName() );

        //Use GetItem and not FindItem, as we need to create an handler if the parent item
        //doesn't exists. If we don't, the new item will never be added to the tree. Now the
        //parent item is optional.
        StorageItemHandler parentHandler = this.GetItem( existingItemHandler.ParentFullName, false );
        parentHandler.RenameChild( existingItemHandler, currentFullName, existingItemHandler.FullName );

        this.RenameItem( existingItemHandler, currentFullName, existingItemHandler.FullName );
        return DuplicateItemAction.Rename;
      }

      string newFullName = string.Empty;

      // A new folder takes its numbered name from the existing item, and a new file from itself.
      // The handler whose counter is used is the one that advances.
      if( newItemHandler.IsFolder )
      {
        newFullName = existingItemHandler.GetNextUniqueFullName();
      }
      else
      {
        newFullName = newItemHandler.GetNextUniqueFullName();
      }

      newItemHandler.ForceFullName( newFullName );
      return DuplicateItemAction.Rename;
    }

    #endregion Update handling

    protected virtual Stream OnPreparingRefreshStream( FileSystemEventsSession session, System.IO.FileShare share, Stream stream )
    {
      return stream;
    }

    protected virtual void OnFirstReference( FileSystemEventsSession session )
    {
    }

    protected virtual void OnFinalRelease( FileSystemEventsSession session )
    {
    }

    //Abstract methods, need to be implemented in derived classes
    public abstract Stream CreateNewStorageStream( FileSystemEventsSession session, ISpannedStorage storage, Stream innerStream, bool writing );

    #region Private fields

    private AbstractFile m_mainFile;
    private Storage m_mainStorage;
    private bool m_modified;
    private bool m_rebuilding;
    private object m_lock = new object();
    private DateTime m_refreshedLastWriteDateTime = DateTime.MaxValue;
    /// <summary>
    /// -1 matches no real size, so the first Refresh always reloads.
    /// </summary>
    private long m_refreshedSize = -1;
    private AbstractFolder m_tempFolder = mg_defaultTempFolder;
    /// <summary>
    /// Names that differ only in case are the same key here.
    /// </summary>
    private SortedList<string, StorageItemHandler> m_itemHandlers = new SortedList<string, StorageItemHandler>( StringComparer.OrdinalIgnoreCase );

    #endregion Private fields

    #region Nested classes
    #region LockToken

    /// <summary>
    /// Enters the monitor in the constructor and exits it on Dispose, so a using block holds the
    /// handler's lock.
    /// </summary>
    private class LockToken : IDisposable
    {
      private object m_lock;

      public LockToken( object locked )
      {
        if( locked == null )
          throw new ArgumentNullException( "locked" );

        m_lock = locked;

        System.Threading.Monitor.Enter( locked );
      }

      void IDisposable.Dispose()
      {
        System.Threading.Monitor.Exit( m_lock );
      }
    }

    #endregion LockToken

    #endregion Nested classes
  }
}
